namespace Companions
{
    /// <summary>
    /// The Cultivator's seed rules.
    ///
    /// "Plant = everything"   - the PlantAny list: what gets planted and carried. "*" = all it knows that
    ///                          needs cultivated ground.
    /// "Don't waste seed"     - if the thing you plant CAN BE GROWN FROM A SEED, keep planting it until there
    ///                          are SeedTarget (default 100) near home, counting the pack and the chests there.
    /// </summary>
    public static class RENVOLOR_SeedRules
    {
        // ========== item lookup ==========

        /// <summary>By prefab name, else the normal lookup.</summary>
        public static ItemDrop.ItemData GetItemByPrefab(Inventory inv, string prefab, int quality, bool worstQuality)
        {
            if (inv == null || string.IsNullOrEmpty(prefab)) return null;
            System.Collections.Generic.List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData d = items[i];
                if (d == null || d.m_dropPrefab == null) continue;
                // A match on the prefab name wins over the normal lookup, because the stored name
                // may differ from the name GetItem matches.
                if (d.m_dropPrefab.name == prefab) return d;
            }
            return inv.GetItem(prefab, quality, worstQuality);
        }

        // ========== "don't waste seed" ==========
        static int Min()      { return ModConfig.SeedReserve != null ? UnityEngine.Mathf.Max(0, ModConfig.SeedReserve.Value) : 20; }
        /// <summary>
        /// The target is never below the reserve, so a family plant kept above Min() can still grow
        /// towards Target().
        /// </summary>
        static int Target()   { return UnityEngine.Mathf.Max(Min(), ModConfig.SeedTarget != null ? ModConfig.SeedTarget.Value : 100); }

        /// <summary>A seed source is planted only while its output is short of the target near home.</summary>
        public static bool AllowPlant(UnityEngine.Component farm, string item)
        {
            try
            {
                if (!IsSeedSource(item)) return true;
                // Anything that is not a seed source is always allowed. A source is allowed only
                // while its output near home is below the target.
                return CountNear(farm, OutputOf(item)) < Target();
            }
            catch { return true; }
        }

        static System.Collections.Generic.Dictionary<string, float> s_countTime = new System.Collections.Generic.Dictionary<string, float>();
        static System.Collections.Generic.Dictionary<string, int>   s_countVal  = new System.Collections.Generic.Dictionary<string, int>();

        // per farm and zone key: the plant currently being worked and how many of it were planted in this group
        class Rotation { public string Cur; public int Count; }
        /// <summary>
        /// Keyed by the farm's instance ID and then the zone key ("*" for Any zones), so each farm
        /// rotates each zone separately.
        /// </summary>
        static System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, Rotation>> s_rot
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, Rotation>>();

        // ========== the PlantAny list ==========
        // Only crops actually on the list get planted.
        class Family
        {
            public string Seed;     // the plant that is planted and counted
            public string Source;   // the item whose planting yields Seed, else null
        }

        static System.Collections.Generic.Dictionary<string, string> s_sourceFor   // output -> the item that grows it
            = new System.Collections.Generic.Dictionary<string, string>();
        static System.Collections.Generic.Dictionary<string, string> s_lower = new System.Collections.Generic.Dictionary<string, string>();
        static int s_mapCount = -1;
        static System.Collections.Generic.List<Family> s_list = new System.Collections.Generic.List<Family>();
        static System.Collections.Generic.HashSet<string> s_warned = new System.Collections.Generic.HashSet<string>();

        // the next plant to put in the ground for a zone (null = nothing)
        public static string PickSeed(UnityEngine.Component farm, string zoneCrop)
        {
            try
            {
                // Before the plantable map exists there is nothing to resolve, so fall back to the
                // zone's own crop, or to nothing for an Any zone.
                if (farm == null || FarmController.s_seedToPlant == null) return string.IsNullOrEmpty(zoneCrop) ? null : zoneCrop;
                CheckMap();
                string key = string.IsNullOrEmpty(zoneCrop) ? "*" : zoneCrop;

                System.Collections.Generic.List<Family> fams;

                if (!string.IsNullOrEmpty(zoneCrop))
                {
                    // a zone with its own crop plants that crop's family
                    Family z = Resolve(zoneCrop);
                    // An unknown zone crop is planted as given. A zone crop that is itself a seed
                    // source is planted directly, with no rotation or counting.
                    if (z == null || zoneCrop == z.Source) return zoneCrop;
                    fams = new System.Collections.Generic.List<Family> { z };
                }
                else
                {
                    fams = ListFams();
                }

                int min = Min(), target = Target(), group = GroupSize();

                // the plants in play: each family's plant, then its source when it has one
                System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<bool> want = new System.Collections.Generic.List<bool>();
                System.Text.StringBuilder counts = new System.Text.StringBuilder();

                for (int i = 0; i < fams.Count; i++)
                {
                    Family f = fams[i];
                    int c = CountNear(farm, f.Seed), cs = f.Source != null ? CountNear(farm, f.Source) : 0;
                    if (counts.Length > 0) counts.Append("; ");
                    counts.Append(f.Seed).Append(' ').Append(c);
                    if (f.Source != null) counts.Append('/').Append(min).Append(", ").Append(f.Source).Append(' ').Append(cs);
                    items.Add(f.Seed);

                    // A plain plant (no source) is wanted while any is near home. A family plant
                    // with a source is wanted only above the reserve Min(), so the last Min() stay
                    // as stock for growing more. Once the source is gone, the family plant is
                    // planted anyway so long as any is left.
                    bool w = f.Source == null ? (c > 0)
                        : c > min || (c > 0 && cs == 0);

                    int amount = CropAmount(f);
                    // A per-crop amount on the list caps the family: it counts the source when
                    // there is one, else the plant itself. Reaching it turns the plant off even if
                    // the rules above wanted it.
                    if (amount > 0 && (f.Source != null ? cs : c) >= amount)
                    { w = false; counts.Append(" (enough, ").Append(amount).Append(')'); }
                    want.Add(w);
                    // The source is wanted while its output is short of the target and there is
                    // source to plant. With a target of 100 and 60 of the output near home, the
                    // source keeps being planted.
                    if (f.Source != null) { items.Add(f.Source); want.Add(c < target && cs > 0); }
                }

                int n = items.Count;
                if (n == 0) return null;

                Rotation r = GetRot(farm, key);
                int curi = r.Cur != null ? items.IndexOf(r.Cur) : -1;

                // keep the current plant until its group is full
                if (curi >= 0 && want[curi] && r.Count < group) return r.Cur;

                for (int step = 1; step <= n; step++)
                {
                    // Double modulo keeps the index in range when curi is -1 and no plant is
                    // current: with n = 4 and step 1 it gives 0, so the scan starts at the first
                    // item. The scan begins one past the current plant, which is what rotates the
                    // groups.
                    int i = (((curi + step) % n) + n) % n;
                    if (want[i])
                    {
                        r.Cur = items[i];
                        r.Count = 0;
                        if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Farm] Planting group: next up \"" + r.Cur + "\" (" + (key == "*" ? "Any zone" : "zone " + key) + ")");
                        return r.Cur;
                    }
                }

                // nothing wanted: nothing planted, so say why (throttled - it is on a repeating path)
                if (UnityEngine.Time.time >= s_nextNothingLog && CompanionsPlugin.Log != null)
                {
                    s_nextNothingLog = UnityEngine.Time.time + 60f;
                    CompanionsPlugin.Log.LogInfo("[Farm] Nothing to plant in " + (key == "*" ? "Any zones" : "\"" + key + "\" zones") + " (pack + chests near home): "
                        + (counts.Length > 0 ? counts.ToString() : "the PlantAny list is empty"));
                }
                return null;
            }
            catch (System.Exception e) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Farm] PickSeed: " + e.Message); return string.IsNullOrEmpty(zoneCrop) ? null : zoneCrop; }
        }
        static float s_nextNothingLog;

        static int GroupSize()
        {
            // Never below 1, so a group always holds at least one planting.
            return UnityEngine.Mathf.Max(1, ModConfig.PlantGroupSize != null ? ModConfig.PlantGroupSize.Value : 4);
        }

        // ========== "don't carry more seed than it uses" ==========
        /// <summary>How much of each seed the Cultivator carries.</summary>
        public static int Carry()
        {
            // Never below 1, so a zero setting still carries one seed.
            return UnityEngine.Mathf.Max(1, ModConfig.SeedCarry != null ? ModConfig.SeedCarry.Value : 40);
        }
        /// <summary>
        /// The pack keeps at least the reserve, even when the carry setting is lower.
        /// </summary>
        static int Keep()      { return UnityEngine.Mathf.Max(Min(), Carry()); }

        // ========== CropAmount: the list's amount for a family (0 = none) ==========
        static int CropAmount(Family f)
        {
            RENVOLOR_List l = RENVOLOR_List.Get(ModConfig.PlantAny != null ? ModConfig.PlantAny.Value : "");
            int v = l.AmountFor(f.Seed, 0);
            // A per-crop amount listed under the source name counts for the family when none is
            // listed under the plant name.
            if (v <= 0 && f.Source != null) v = l.AmountFor(f.Source, 0);
            return v;
        }

        static Rotation GetRot(UnityEngine.Component farm, string key)
        {
            int id = farm.GetInstanceID();
            System.Collections.Generic.Dictionary<string, Rotation> h;
            // A Rotation is created on first use, so a new farm or zone starts with no current plant.
            if (!s_rot.TryGetValue(id, out h)) { h = new System.Collections.Generic.Dictionary<string, Rotation>(); s_rot[id] = h; }
            Rotation r;
            if (!h.TryGetValue(key, out r)) { r = new Rotation(); h[key] = r; }
            return r;
        }

        /// <summary>True once a full group of this plant has been planted for this farm.</summary>
        public static bool GroupDone(UnityEngine.Component farm, string item)
        {
            try
            {
                if (farm == null || item == null) return false;
                Rotation r; System.Collections.Generic.Dictionary<string, Rotation> h;
                if (!s_rot.TryGetValue(farm.GetInstanceID(), out h)) return false;
                int n = GroupSize();
                System.Collections.Generic.Dictionary<string, Rotation>.ValueCollection.Enumerator e = h.Values.GetEnumerator();
                // Any zone entry on this plant with a full group counts, whichever zone planted
                // it.
                try { while (e.MoveNext()) { r = e.Current; if (r.Cur == item && r.Count >= n) return true; } } finally { e.Dispose(); }
            }
            catch { }
            return false;
        }

        /// <summary>Tops the pack up from a chest to Carry() with each listed plant, and with the sources
        /// whose plant is still short of the target near home.</summary>
        public static int TakeExtras(UnityEngine.Component farm, Inventory chest, Inventory pack)
        {
            int took = 0;
            try
            {
                if (farm == null || chest == null || pack == null || FarmController.s_seedToPlant == null) return 0;
                CheckMap();
                int carry = Carry(), target = Target();

                System.Collections.Generic.List<Family> fams = ListFams();
                System.Collections.Generic.List<string> want = new System.Collections.Generic.List<string>();
                for (int i = 0; i < fams.Count; i++)
                {
                    want.Add(fams[i].Seed);
                    // A source is taken only while its family plant is short of the target near
                    // home. Family plants are always topped up.
                    if (fams[i].Source != null && CountNear(farm, fams[i].Seed) < target) want.Add(fams[i].Source);
                }

                for (int pi = 0; pi < want.Count; pi++)
                {
                    string prefab = want[pi];
                    int need = carry - CountIn(pack, prefab);
                    if (need <= 0) continue;
                    // A copy of the item list is taken because chest items are removed inside the
                    // loop.
                    System.Collections.Generic.List<ItemDrop.ItemData> items = new System.Collections.Generic.List<ItemDrop.ItemData>(chest.GetAllItems());
                    for (int i = 0; i < items.Count && need > 0; i++)
                    {
                        ItemDrop.ItemData d = items[i];
                        if (d == null || d.m_dropPrefab == null || d.m_dropPrefab.name != prefab) continue;
                        int give = UnityEngine.Mathf.Min(need, d.m_stack);
                        ItemDrop.ItemData bit = d.Clone(); bit.m_stack = give;
                        // Stop on this prefab once the pack cannot take more, before anything is
                        // removed from the chest.
                        if (!pack.CanAddItem(bit, give) || !pack.AddItem(bit)) break;
                        if (give >= d.m_stack) chest.RemoveItem(d); else chest.RemoveItem(d, give);
                        need -= give; took += give;
                        // The chest and pack changed, so the cached count for this prefab is
                        // dropped.
                        s_countTime.Remove(prefab);
                        if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Farm]   Also took " + give + "x \"" + prefab + "\"");
                    }
            }
            }
            catch (System.Exception e) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Farm] TakeExtras: " + e.Message); }
            return took;
        }

        /// <summary>Counts a plant put in the ground towards the group of that plant.</summary>
        public static void OnPlanted(UnityEngine.Component farm, string item)
        {
            try
            {
                if (farm == null || item == null) return;
                s_countTime.Remove(item);                // the cached count is stale now

                Rotation r; System.Collections.Generic.Dictionary<string, Rotation> h;
                if (!s_rot.TryGetValue(farm.GetInstanceID(), out h)) return;
                System.Collections.Generic.Dictionary<string, Rotation>.ValueCollection.Enumerator e = h.Values.GetEnumerator();
                // Every zone whose current plant is this item counts the planting.
                try { while (e.MoveNext()) { r = e.Current; if (r.Cur == item) r.Count++; } } finally { e.Dispose(); }
            }
            catch { }
        }

        /// <summary>True for a storable crop that isn't needed for seeds, else for whatever the pack holds
        /// more of than it keeps.</summary>
        public static bool WantsStore(UnityEngine.Component farm, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;
            // A stored crop not needed for seeds is always offered for storage. Anything else goes
            // only above the amount the pack keeps.
            if (IsStorableCrop(name) && !NeededForSeeds(farm, name)) return true;
            Humanoid me = farm != null ? farm.GetComponent<Humanoid>() : null;
            if (me == null || me.GetInventory() == null) return false;
            return CountIn(me.GetInventory(), name) > Keep();
        }

        /// <summary>A seed source whose output is still short of the target near home.</summary>
        static bool NeededForSeeds(UnityEngine.Component farm, string item)
        {
            if (!IsSeedSource(item)) return false;
            string output = OutputOf(item);
            return output != null && CountNear(farm, output) < Target();
        }

        // moves the crops from the pack into a chest, keeping a reserve of what is still needed
        public static int StoreOutput(FarmController farm, Inventory pack, Inventory chest)
        {
            int moved = 0;
            if (farm == null || pack == null || chest == null) return 0;

            // Walks a copy from the end, because stacks are removed during the loop.
            System.Collections.Generic.List<ItemDrop.ItemData> items = new System.Collections.Generic.List<ItemDrop.ItemData>(pack.GetAllItems());
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData d = items[i];
                try
                {
                    if (d == null || d.m_dropPrefab == null) continue;
                    if (!farm.IsCropItem(d)) continue;

                    string prefab = d.m_dropPrefab.name;
                    int give = d.m_stack;
                    // Plants still needed for growing are moved only past Keep(). For example,
                    // with 50 in the pack and Keep() at 40, at most 10 go to the chest.
                    if (!IsStorableCrop(prefab) || NeededForSeeds(farm, prefab))
                    {
                        int extra = CountIn(pack, prefab) - Keep();
                        if (extra <= 0) continue;
                        give = UnityEngine.Mathf.Min(extra, d.m_stack);
                    }

                    ItemDrop.ItemData bit = d.Clone(); bit.m_stack = give;
                    // When the chest is full, the stack stays in the pack and the next one is
                    // tried.
                    if (!chest.CanAddItem(bit, give) || !chest.AddItem(bit)) continue;
                    if (give >= d.m_stack) pack.RemoveItem(d); else pack.RemoveItem(d, give);
                    s_countTime.Remove(prefab);
                    moved++;
                    if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Farm]   Stored \"" + prefab + "\" x" + give);
                }
                catch (System.Exception e) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Farm] Store: " + e.Message); }
            }
            return moved;
        }

        public static bool IsSeedSource(string item)
        {
            FarmController.SeedPlantInfo info;
            if (string.IsNullOrEmpty(item) || FarmController.s_seedToPlant == null
                || !FarmController.s_seedToPlant.TryGetValue(item, out info) || info.PlantPrefab == null) return false;
            // only an item planted as a seed plant whose output is another, itself plantable item
            if (info.PlantPrefab.name.IndexOf("seed", System.StringComparison.OrdinalIgnoreCase) < 0) return false;
            string output = OutputOf(item);
            // The output must differ from the item and be plantable itself. This stops an item
            // counting as its own source.
            return output != null && output != item && FarmController.s_seedToPlant.ContainsKey(output);
        }

        /// <summary>Unplantable items are storable; a plantable one only if it is a seed source.</summary>
        public static bool IsStorableCrop(string item)
        {
            if (string.IsNullOrEmpty(item) || FarmController.s_seedToPlant == null) return true;
            if (!FarmController.s_seedToPlant.ContainsKey(item)) return true;              // an unplantable
            return IsSeedSource(item);
        }

        // rebuilds the lower-case map and the output -> source map when the plantable set changes
        static void CheckMap()
        {
            int c = FarmController.s_seedToPlant != null ? FarmController.s_seedToPlant.Count : 0;
            // The map is rebuilt only when the number of plantable items changes. A same-sized
            // change to the set goes unnoticed.
            if (c == s_mapCount) return;
            // Clearing s_listRaw forces ListFams to resolve the list again against the new maps.
            s_mapCount = c; s_sourceFor.Clear(); s_lower.Clear(); s_listRaw = null;
            if (FarmController.s_seedToPlant == null) return;

            System.Collections.Generic.List<string> what = new System.Collections.Generic.List<string>(FarmController.s_seedToPlant.Keys);
            what.Sort(System.StringComparer.OrdinalIgnoreCase);
            if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Farm] Things a cultivator can plant (" + what.Count + "): " + string.Join(", ", what.ToArray()));

            foreach (System.Collections.Generic.KeyValuePair<string, FarmController.SeedPlantInfo> kv in FarmController.s_seedToPlant)
            {
                s_lower[kv.Key.ToLowerInvariant()] = kv.Key;
                if (IsSeedSource(kv.Key))
                {
                    string output = OutputOf(kv.Key);
                    // When several sources yield the same output, the first one enumerated is
                    // kept.
                    if (output != null && !s_sourceFor.ContainsKey(output)) s_sourceFor[output] = kv.Key;
                }
            }
        }

        // how many of an item are in the pack and in the chests within 30 m of home, cached for 10 s
        static int CountNear(UnityEngine.Component farm, string prefab)
        {
            float t;
            // The count is cached per prefab name only, not per farm, so farms with different
            // homes share it for 10 s. Callers that move items drop the entry.
            if (s_countTime.TryGetValue(prefab, out t) && UnityEngine.Time.time - t < 10f) return s_countVal[prefab];
            int total = 0;
            // the pack
            Humanoid me = farm.GetComponent<Humanoid>();
            if (me != null && me.GetInventory() != null) total += CountIn(me.GetInventory(), prefab);
            // the chests near home (near the farm when no home is set)
            CompanionSetup setup = farm.GetComponent<CompanionSetup>();
            // Chests are counted around the home when one is set, else around the farm's current
            // position.
            UnityEngine.Vector3 home = setup != null && setup.HasHomePosition() ? setup.GetHomePosition() : farm.transform.position;
            System.Collections.Generic.List<Container> chests = RENVOLOR_Chests.Near(home, 30f);
            for (int i = 0; i < chests.Count; i++)
            {
                Container c = chests[i];
                // A container under a Character is a companion's own pack, not a store.
                if (c == null || c.GetComponentInParent<Character>() != null) continue;   // a companion's own pack
                if (c.GetComponent<TombStone>() != null) continue;                        // a grave isn't a store
                if (c.GetInventory() == null) continue;
                total += CountIn(c.GetInventory(), prefab);
            }
            s_countTime[prefab] = UnityEngine.Time.time; s_countVal[prefab] = total; return total;
        }

        static int CountIn(Inventory inv, string prefab)
        {
            int n = 0;
            System.Collections.Generic.List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData d = items[i];
                if (d == null || d.m_dropPrefab == null) continue;
                if (d.m_dropPrefab.name == prefab) n += d.m_stack;
            }
            return n;
        }

        // ========== the PlantAny list ==========

        static string s_listRaw;

        /// <summary>The current PlantAny list, rebuilt when the setting changes.</summary>
        static System.Collections.Generic.List<Family> ListFams()
        {
            string raw = ModConfig.PlantAny != null ? ModConfig.PlantAny.Value : "";
            if (raw == s_listRaw) return s_list;
            s_listRaw = raw;
            s_list = new System.Collections.Generic.List<Family>();

            RENVOLOR_List l = RENVOLOR_List.Get(raw);
            System.Collections.Generic.HashSet<string> done = new System.Collections.Generic.HashSet<string>();
            // "*" adds everything that needs cultivated ground, after the listed entries
            System.Collections.Generic.List<string> order = new System.Collections.Generic.List<string>(l.Order);
            // Entries from "*" are added after the listed ones and keep the plantable map's own
            // order.
            if (l.All && FarmController.s_seedToPlant != null)
                foreach (System.Collections.Generic.KeyValuePair<string, FarmController.SeedPlantInfo> kv in FarmController.s_seedToPlant)
                    if (kv.Value.NeedsCultivated && !order.Contains(kv.Key)) order.Add(kv.Key);

            for (int si = 0; si < order.Count; si++)
            {
                string item = order[si];
                Family f = Resolve(item);
                // An unplantable entry is warned about once per name for the whole session.
                if (f == null) { if (s_warned.Add(item) && CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Farm] PlantAny: \"" + item + "\" isn't something a cultivator can plant - skipped"); continue; }
                // An exclusion hits when it names the entry as written, the family plant or the
                // source.
                if (l.IsExcluded(new string[] { item, f.Seed, f.Source })) continue;
                // Different spellings or a source and its output that resolve to the same family
                // are added once, the first time seen.
                if (done.Add(f.Seed)) s_list.Add(f);
            }
            return s_list;
        }

        /// <summary>The item the grown plant yields, else null.</summary>
        static string OutputOf(string item)
        {
            FarmController.SeedPlantInfo info;
            if (FarmController.s_seedToPlant == null || !FarmController.s_seedToPlant.TryGetValue(item, out info) || info.PlantPrefab == null) return null;
            Plant p = info.PlantPrefab.GetComponent<Plant>();
            if (p == null || p.m_grownPrefabs == null) return null;
            for (int i = 0; i < p.m_grownPrefabs.Length; i++)
            {
                UnityEngine.GameObject g = p.m_grownPrefabs[i];
                if (g == null) continue;
                Pickable k = g.GetComponent<Pickable>();
                // Only the first grown prefab that yields an item counts.
                if (k != null && k.m_itemPrefab != null) return k.m_itemPrefab.name;
            }
            return null;
        }

        /// <summary>The family for a name: exact, case-insensitive or a unique suffix match; null if nothing
        /// plantable goes by it.</summary>
        static Family Resolve(string name)
        {
            if (string.IsNullOrEmpty(name) || FarmController.s_seedToPlant == null) return null;

            if (!FarmController.s_seedToPlant.ContainsKey(name))
            {
                string d; if (!s_lower.TryGetValue(name.ToLowerInvariant(), out d))
                {
                    // the one plantable name that ends in it
                    string low = name.ToLowerInvariant(); d = null; int n = 0;
                    // The suffix match compares lower-cased names. A name matching no entries, or
                    // more than one, resolves to nothing.
                    foreach (System.Collections.Generic.KeyValuePair<string, string> kv in s_lower) if (kv.Key.EndsWith(low)) { d = kv.Value; n++; }
                    if (n != 1) return null;
                }
                name = d;
            }

            if (IsSeedSource(name))
                return new Family { Seed = OutputOf(name), Source = name };      // a seed source: its output is the plant
            string s;
            return new Family { Seed = name, Source = s_sourceFor.TryGetValue(name, out s) ? s : null };
        }
    }
}
