using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Companions
{
    public static class RENVOLOR_GatherRules
    {
        /// <summary>
        /// Per-companion state, keyed by Unity instance ID. Entries are created on first use by StateOf
        /// and are never removed here.
        /// </summary>
        private static readonly Dictionary<int, State> s_states = new Dictionary<int, State>();
        private class State
        {
            public int     LimitRejects;
            public int     OtherRejects;
            public float   NextPlenty;

            public bool    PackFull;
            public float   DodgeUntil;
            public Vector3 DodgePoint;

            public int     ApproachFor;
            public Vector3 ApproachOffset;
            public bool    ApproachHas;

            public bool    TooHeavy;
            public float   LastHeavyCall;
            public float   NextDropOffCheck;
            public float   NextHeavySpeak;

            public bool    PileActive;
            public float   PileUntil;
            public Vector3 PilePoint;
            public bool    PileHas;
            public Vector3 PileSpot;
        }
        /// <summary>
        /// Returns this component's state, creating an empty one on first use. Use it only where a
        /// new entry is wanted. Read-only paths look the entry up with TryGetValue instead.
        /// </summary>
        private static State StateOf(Component c)
        {
            int id = c.GetInstanceID();
            State p;
            if (!s_states.TryGetValue(id, out p)) { p = new State(); s_states[id] = p; }
            return p;
        }

        /// <summary>
        /// Nothing in this file reads or writes this dictionary.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> s_listCache =
            new Dictionary<string, Dictionary<string, int>>();

        // ======================================================================
        //   LISTS
        // ======================================================================

        private static string ListFor(int mode)
        {
            switch (mode)
            {
                case 1: return ModConfig.GatherWood  == null ? null : ModConfig.GatherWood.Value;
                case 2: return ModConfig.GatherStone == null ? null : ModConfig.GatherStone.Value;
                case 3: return ModConfig.GatherOre   == null ? null : ModConfig.GatherOre.Value;
                default: return null;     // no resource list
            }
        }

        // The limit used when a list entry has no ":amount" of its own.
        private static int DefaultLimit(int mode)
        {
            ConfigEntry<int> e = mode == 3 ? ModConfig.OreLimit
                               : mode == 2 ? ModConfig.StoneLimit
                               : mode == 1 ? ModConfig.WoodLimit : null;
            // A missing config entry falls back to 500. Zero or a negative value means no limit,
            // because callers treat limit <= 0 as unlimited.
            return e == null ? 500 : e.Value;
        }

        // Parses one mode's list and checks its names.
        private static RENVOLOR_List Parse(int mode)
        {
            string src = ListFor(mode);
            if (src == null) return null;
            // Every parse also runs CheckKnown on each name. CheckKnown warns only once per mode
            // and name, so repeated calls stay quiet.
            RENVOLOR_List L = RENVOLOR_List.Get(src);
            foreach (string n in L.Order) CheckKnown(n, mode);
            return L;
        }

        // The in-game name of a prefab.
        private static string ItemLocal(string prefab)
        {
            try
            {
                GameObject go = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop   drop = go == null ? null : go.GetComponent<ItemDrop>();
                return drop == null ? null : RENVOLOR_List.Local(drop.m_itemData.m_shared.m_name);
            }
            catch { return null; }
        }

        // Warn once if a list entry isn't an item the game knows (typo).
        private static readonly HashSet<string> s_checkedNames = new HashSet<string>();
        private static void CheckKnown(string name, int mode)
        {
            // The key includes the mode, so the same typo in two lists gives two warnings.
            if (!s_checkedNames.Add(mode + ":" + name)) return;
            try
            {
                // The check is skipped while ObjectDB has no items yet, so names are not flagged
                // before the item database loads. A name skipped this way is already in
                // s_checkedNames and is never checked again.
                if (ObjectDB.instance != null && ObjectDB.instance.m_items != null
                    && ObjectDB.instance.m_items.Count > 0
                    && ObjectDB.instance.GetItemPrefab(name) == null)
                    Warn("\"" + name + "\" in "
                        + (mode == 2 ? "GatherStone" : (mode == 1 ? "GatherWood" : "GatherOre"))
                        + " isn't an item the game knows - check the spelling");
            }
            catch { }
        }

        // True if anything in any of the three lists matches - keep hands off it.
        private static bool OnAnyList(string name)
        {
            // Parses all three lists on every call. IsJunk calls this once for each pack item it
            // looks at.
            for (int mode = 1; mode <= 3; mode++)
            {
                RENVOLOR_List L = Parse(mode);
                if (L != null && L.Allows(name)) return true;
            }
            return false;
        }

        // ======================================================================
        //   WHAT A TARGET DROPS
        // ======================================================================

        // Every item a node drops, prefab names. Cached.
        private static readonly Dictionary<int, List<string>> s_dropsCache = new Dictionary<int, List<string>>();

        private static void AddTable(DropTable t, List<string> outList)
        {
            if (t == null || t.m_drops == null) return;
            for (int i = 0; i < t.m_drops.Count; i++)
            {
                GameObject it = t.m_drops[i].m_item;
                // The list keeps each prefab name once, even when several tables or logs drop it.
                if (it != null && !outList.Contains(it.name)) outList.Add(it.name);
            }
        }

        private static void AddLog(GameObject logPrefab, List<string> outList, int depth)
        {
            // The depth cap follows the sub-log chain at most five levels (depth 0 to 4). This
            // also stops a prefab that refers back to itself.
            if (logPrefab == null || depth > 4) return;
            TreeLog l = logPrefab.GetComponent<TreeLog>();
            if (l == null) return;
            AddTable(l.m_dropWhenDestroyed, outList);
            AddLog(l.m_subLogPrefab, outList, depth + 1);
        }

        /// <summary>
        /// Collects every item the node can drop: its own tables plus those of each log it splits
        /// into. The cache is keyed by instance ID and is wiped whole once it passes 2000 entries.
        /// </summary>
        private static List<string> DropsOf(GameObject go)
        {
            List<string> list;
            int id = go.GetInstanceID();
            if (s_dropsCache.TryGetValue(id, out list)) return list;
            list = new List<string>();

            TreeBase tb = go.GetComponent<TreeBase>();
            if (tb != null) { AddTable(tb.m_dropWhenDestroyed, list); AddLog(tb.m_logPrefab, list, 0); }

            TreeLog lg = go.GetComponent<TreeLog>();
            if (lg != null) { AddTable(lg.m_dropWhenDestroyed, list); AddLog(lg.m_subLogPrefab, list, 0); }

            MineRock  m1 = go.GetComponent<MineRock>();
            if (m1 != null) AddTable(m1.m_dropItems, list);
            MineRock5 m5 = go.GetComponent<MineRock5>();
            if (m5 != null) AddTable(m5.m_dropItems, list);

            DropOnDestroyed dod = go.GetComponent<DropOnDestroyed>();
            if (dod != null) AddTable(dod.m_dropWhenDestroyed, list);

            if (s_dropsCache.Count > 2000) s_dropsCache.Clear();
            s_dropsCache[id] = list;
            return list;
        }

        // ======================================================================
        //   WHAT WE ALREADY HAVE ENOUGH OF
        // ======================================================================

        // Companion inventory + chests + piles within 40m. Cached 10s per item.
        private static readonly Dictionary<string, float> s_countTime = new Dictionary<string, float>();
        private static readonly Dictionary<string, int>   s_countVal  = new Dictionary<string, int>();
        private static readonly List<Piece> s_piles = new List<Piece>();

        /// <summary>
        /// Counts one item across the companion's pack, chests and resource piles within 40m of his
        /// home (or of him if he has none). The cache is keyed by item name only, so every
        /// companion shares one count for 10s. For example, 120 wood carried plus 300 in chests
        /// plus a 50-wood pile gives 470.
        /// </summary>
        internal static int Stock(Component c, string item)
        {
            float t;
            if (s_countTime.TryGetValue(item, out t) && Time.time - t < 10f) return s_countVal[item];

            int total = 0;
            Humanoid hum = c.GetComponent<Humanoid>();
            if (hum != null && hum.GetInventory() != null) total += CountIn(hum.GetInventory(), item);

            CompanionSetup s = c.GetComponent<CompanionSetup>();
            Vector3 from = s != null && s.HasHomePosition() ? s.GetHomePosition() : c.transform.position;

            List<Container> chests = RENVOLOR_Chests.Near(from, 40f);
            for (int i = 0; i < chests.Count; i++)
            {
                Container ct = chests[i];
                // Containers on a character (a backpack) and graves are not counted as stock.
                if (ct == null || ct.GetComponentInParent<Character>() != null
                    || ct.GetComponent<TombStone>() != null || ct.GetInventory() == null)
                    continue;
                total += CountIn(ct.GetInventory(), item);
            }

            s_piles.Clear();
            Piece.GetAllPiecesInRadius(from, 40f, s_piles);
            for (int i = 0; i < s_piles.Count; i++)
            {
                Piece pile = s_piles[i];
                // For a pile, the first requirement's item and amount are taken as its stock.
                if (!UpkeepController.IsPile(pile)) continue;
                Piece.Requirement r = pile.m_resources[0];
                if (string.Equals(r.m_resItem.gameObject.name, item, StringComparison.OrdinalIgnoreCase))
                    total += r.m_amount;
            }

            s_countTime[item] = Time.time;
            s_countVal[item]  = total;
            return total;
        }

        /// <summary>
        /// Adds up the stack sizes of every item whose drop prefab name matches, ignoring case.
        /// Items with no drop prefab are never counted.
        /// </summary>
        private static int CountIn(Inventory inv, string prefab)
        {
            int n = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].m_dropPrefab != null
                    && string.Equals(all[i].m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase))
                    n += all[i].m_stack;
            return n;
        }

        // ======================================================================
        //   TARGET SELECTION
        // ======================================================================

        // Called in place of HarvestController.ScanForTarget. mode: 0 none, 1 wood,
        // 2 stone, 3 ore. Rejects against list+limit are counted per mode so the
        // idle sweep can go quiet and come back.
        public static GameObject Scan(HarvestController h, int mode)
        {
            // In ore mode, once he carries 50 stone or more, take it to the pile first.
            if (mode == 3)
            {
                Humanoid hum = h.GetComponent<Humanoid>();
                // Carrying 50 or more stone in ore mode sends him to the pile. He returns no
                // target so that the pile walk runs first.
                if (hum != null && hum.GetInventory() != null && CountIn(hum.GetInventory(), "Stone") >= 50
                    && StartPile(h)) { return null; }
            }

            // The counters are zeroed before the scan so that only rejects from this scan decide
            // whether he reports "at its limit".
            State p = StateOf(h);
            p.LimitRejects = 0;
            p.OtherRejects = 0;
            GameObject go = h.ScanForTarget(mode);

            // Nothing found and something hit its limit: say so, at most every 2 minutes.
            if (go == null && p.LimitRejects > 0 && mode >= 1 && mode <= 3 && Time.time >= p.NextPlenty)
            {
                p.NextPlenty = Time.time + 120f;
                Info("Everything it can reach on the "
                    + (mode == 2 ? "stone" : (mode == 1 ? "wood" : "ore")) + " list is at its limit - waiting");
                CompanionTalk tk = h.GetComponent<CompanionTalk>();
                if (tk != null) tk.Say(ModLocalization.Loc(
                    mode == 2 ? "hc_speech_plenty_stone"
                  : mode == 1 ? "hc_speech_plenty_wood" : "hc_speech_plenty_ore"), false);
            }
            return go;
        }
        public static bool AllowTarget(HarvestController h, GameObject go, int mode)
        {
            try
            {
                // With no target or no gathering mode, the list guard has nothing to say, so the
                // target is allowed.
                if (go == null || mode < 1 || mode > 3) return true;
                State p = StateOf(h);

                // Trees: skip listed species and ones close to a building.
                if (go.GetComponent<TreeBase>() != null)
                {
                    // Tree names the player has asked to skip.
                    string skips = ModConfig.WoodSkipTrees != null ? ModConfig.WoodSkipTrees.Value : "";
                    // Each comma-separated entry is a case-insensitive substring of the tree's
                    // object name. For example, "Birch" also skips "Birch2".
                    if (!string.IsNullOrEmpty(skips))
                    foreach (string part in skips.Split(','))
                    {
                        string nm = part.Trim();
                        if (nm.Length == 0) continue;
                        if (go.name.IndexOf(nm, StringComparison.OrdinalIgnoreCase) >= 0)
                        { p.OtherRejects++; return false; }
                    }

                    if (NearBuildings(go)) { p.OtherRejects++; return false; }
                }

                RENVOLOR_List L = Parse(mode);
                if (L == null) return true;

                List<string> drops = DropsOf(go);
                // A node whose drops can't be read is allowed rather than refused.
                if (drops.Count == 0) return true;

                bool wanted = false;
                // The target is allowed as soon as one listed drop is still under its limit. For
                // example, with "Wood:200": stock 150 is allowed, stock 200 is refused and counted
                // as a limit reject.
                for (int i = 0; i < drops.Count; i++)
                {
                    string name = drops[i];
                    if (!L.Allows(name, ItemLocal(name))) continue;   // not on this list at all
                    wanted = true;

                    int limit = L.AmountFor(name, DefaultLimit(mode));
                    if (limit <= 0) return true;                      // on the list, no limit
                    if (Stock(h, name) < limit) return true;          // still needs some
                }

                // Limit rejects feed the "everything's at its limit" message in Scan. Other
                // rejects don't.
                if (wanted) p.LimitRejects++; else p.OtherRejects++;
                return false;
            }
            catch (Exception ex)
            {
                Warn("AllowTarget: " + ex.Message);
                return true;      // fail open: a guard bug shouldn't leave him idle
            }
        }
        // A tree with a player-built piece inside BaseProtectRadius is left standing.
        // The answer is cached per tree for 30s.
        private static readonly Dictionary<int, KeyValuePair<float, bool>> s_protect =
            new Dictionary<int, KeyValuePair<float, bool>>();
        private static readonly List<Piece> s_pieces = new List<Piece>();

        /// <summary>
        /// True if any player-placed piece lies within BaseProtectRadius of the tree. A radius of 0
        /// or less turns this off. The result is cached per tree for 30s, and the cache is wiped
        /// whole above 2000 entries.
        /// </summary>
        private static bool NearBuildings(GameObject tree)
        {
            float r = ModConfig.BaseProtectRadius != null ? ModConfig.BaseProtectRadius.Value : 10f;
            if (r <= 0f) return false;

            int id = tree.GetInstanceID();
            KeyValuePair<float, bool> c;
            if (s_protect.TryGetValue(id, out c) && Time.time - c.Key < 30f) return c.Value;

            bool near = false;
            s_pieces.Clear();
            Piece.GetAllPiecesInRadius(tree.transform.position, r, s_pieces);
            // The loop stops at the first player-placed piece. Pieces not placed by a player never
            // protect a tree.
            for (int i = 0; i < s_pieces.Count && !near; i++)
            {
                Piece pc = s_pieces[i];
                if (pc == null || !pc.IsPlacedByPlayer()) continue;
                near = true;
            }
            if (s_protect.Count > 2000) s_protect.Clear();
            s_protect[id] = new KeyValuePair<float, bool>(Time.time, near);
            return near;
        }

        // ======================================================================
        //   LOOSE PICKUPS
        // ======================================================================

        // Is this one of the free-standing items the mode gathers at all?
        public static bool LooseItem(int mode, string item)
        {
            // Only Wood in wood mode and Stone or Flint in stone mode count as loose pickups. Ore
            // mode never picks up loose items here.
            return (mode == 1 && item == "Wood")
                || (mode == 2 && (item == "Stone" || item == "Flint"));
        }

        // List rules for a pickup: on the list and still under its limit.
        public static bool AllowLoose(HarvestController h, Pickable pick, int mode)
        {
            try
            {
                if (pick == null || pick.m_itemPrefab == null) return false;
                string item = pick.m_itemPrefab.name;
                if (!LooseItem(mode, item)) return false;

                RENVOLOR_List L = Parse(mode);
                // With no list, any loose item of the mode is allowed. Unlike the list checks, an
                // exception here refuses the pickup.
                if (L == null) return true;                         // no list = vanilla
                if (!L.Allows(item, ItemLocal(item))) return false;

                int limit = L.AmountFor(item, DefaultLimit(mode));
                return limit <= 0 || Stock(h, item) < limit;
            }
            catch (Exception ex)
            {
                Warn("AllowLoose: " + ex.Message);
                return false;
            }
        }

        // ======================================================================
        //   AUTO-PICKUP FILTER + FULL PACK
        // ======================================================================

        // What may be picked up off the ground. With a resource list in force,
        // only what is on the current mode's list.
        public static bool WantDrop(HarvestController h, ItemDrop drop)
        {
            try
            {
                if (drop == null || drop.m_itemData == null) return true;
                // An item already marked not to auto-pickup stays on the ground, whatever the
                // lists say.
                if (!drop.m_autoPickup) return false;     // he's already decided no

                int mode = Mode(h);
                if (mode < 1 || mode > 3) return true;    // not a gathering job

                RENVOLOR_List L = Parse(mode);
                if (L == null) return true;               // no list = vanilla

                // Without a drop prefab, the object name is used with Unity's "(Clone)" suffix
                // removed so it matches the list names.
                string prefab = drop.m_itemData.m_dropPrefab != null
                    ? drop.m_itemData.m_dropPrefab.name
                    : drop.gameObject.name.Replace("(Clone)", "");

                // Stone is always picked up in ore mode, even if it is not on the ore list,
                // because it is piled later.
                if (mode == 3 && prefab == "Stone") return true;   // stone goes to the pile

                return L.Allows(prefab, RENVOLOR_List.Local(drop.m_itemData.m_shared.m_name));
            }
            catch { return true; }
        }

        // Room for "incoming": with a chest to go to, flag the pack full and let him
        // unload there; otherwise, if JunkCleanup is on, drop junk until it fits.
        public static bool TryMakeRoom(HarvestController h, ItemDrop.ItemData incoming)
        {
            try
            {
                Humanoid hum = h.GetComponent<Humanoid>();
                if (hum == null || incoming == null) return false;
                Inventory inv = hum.GetInventory();
                if (inv == null) return false;

                CompanionSetup s = h.GetComponent<CompanionSetup>();
                Vector3 from = s != null && s.HasHomePosition() ? s.GetHomePosition() : h.transform.position;

                // He's stocking a pile - the stone will fit once it's unloaded.
                if (Mode(h) == 3 && StartPile(h)) return false;

                // There's a chest - take the load to it rather than shedding stuff.
                if (h.FindNearestChest(from) != null)
                {
                    // The message is logged only when the flag first turns on, not on every
                    // refused pickup.
                    if (!StateOf(h).PackFull) Info("Pack is full - taking a load to the chest");
                    StateOf(h).PackFull = true;
                    return false;
                }

                if (ModConfig.JunkCleanup == null || !ModConfig.JunkCleanup.Value) return false;

                // --- drop junk: off-list, no place to unload it, and not gear ---
                List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(inv.GetAllItems());
                int    dropped = 0;
                string last    = "";

                // Dropping stops as soon as the incoming stack fits. Items are checked in
                // inventory order.
                for (int i = 0; i < all.Count && !inv.CanAddItem(incoming, incoming.m_stack); i++)
                {
                    ItemDrop.ItemData it = all[i];
                    if (!IsJunk(hum, it)) continue;

                    string nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                    Vector3 spot = hum.transform.position + hum.transform.forward * 0.8f + Vector3.up * 0.5f;
                    ItemDrop drop = ItemDrop.DropItem(it, it.m_stack, spot, Quaternion.identity);
                    if (drop == null) continue;

                    // Turns off auto-pickup on the dropped item. Otherwise WantDrop would let him
                    // pick it straight back up.
                    drop.m_autoPickup = false;   // don't hand back what we just dropped
                    inv.RemoveItem(it);
                    dropped++;
                    last = last + (last.Length > 0 ? ", " : "") + nm;
                }

                if (dropped > 0) Info("Dropped " + dropped + " junk item(s) to make room: " + last);
                // Returns true only if the incoming stack now fits. Dropping junk may still leave
                // too little room.
                return inv.CanAddItem(incoming, incoming.m_stack);
            }
            catch (Exception ex) { Warn("TryMakeRoom: " + ex.Message); }
            return false;
        }

        // Junk we'll throw away to make room: unequipped materials, trophies and misc
        // items that aren't food, aren't on any resource list, aren't a seed the farm
        // plants, and don't match NeverDiscard.
        private static bool IsJunk(Humanoid hum, ItemDrop.ItemData it)
        {
            // Equipped items are never junk. Both the item flag and the humanoid's equip check are
            // tested.
            if (it == null || it.m_shared == null || it.m_equipped || hum.IsItemEquiped(it)) return false;

            ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.Material && t != ItemDrop.ItemData.ItemType.Trophy
              && t != ItemDrop.ItemData.ItemType.Misc)
                return false;

            // Anything with food or food-stamina value is kept, whatever its type.
            if (it.m_shared.m_food > 0f || it.m_shared.m_foodStamina > 0f) return false;   // keep food

            string nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            // Items with no drop prefab are never dropped, because list and seed checks match on
            // prefab names.
            if (nm.Length == 0) return false;
            // Any resource list protects its own items.
            if (OnAnyList(nm)) return false;

            // Seeds the farm plants stay.
            if (FarmController.s_seedToPlant != null && FarmController.s_seedToPlant.ContainsKey(nm)) return false;

            string never = ModConfig.NeverDiscard != null ? ModConfig.NeverDiscard.Value : "";
            if (!string.IsNullOrEmpty(never))
                foreach (string sub in never.Split(','))
                {
                    string x = sub.Trim();
                    if (x.Length == 0) continue;
                    // NeverDiscard entries match as case-insensitive substrings of either the
                    // prefab name or the item's m_name.
                    if (nm.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0
                     || (it.m_shared.m_name != null && it.m_shared.m_name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0))
                        return false;
                }

            return true;
        }

        // True while he's flagged full and the pack really has no empty slot.
        public static bool PackFull(HarvestController h)
        {
            // A read-only lookup, so asking about a companion with no state creates none.
            State p;
            if (!s_states.TryGetValue(h.GetInstanceID(), out p) || !p.PackFull) return false;
            Humanoid hum = h.GetComponent<Humanoid>();
            // The flag clears itself as soon as a slot is free or his inventory can't be read.
            if (hum == null || hum.GetInventory() == null || hum.GetInventory().HaveEmptySlot())
                { p.PackFull = false; return false; }
            return true;
        }

        // ======================================================================
        //   TIMBER - STEP OFF THE WAY
        // ======================================================================

        // A chop just ended. Pick a side step 4m left or right of where he faces,
        // whichever side's ground is higher.
        public static void OnTargetDestroyed(HarvestController h, string targetType)
        {
            try
            {
                // Only a finished tree or log triggers the step-aside. Other target types return
                // at once.
                if (targetType != "TreeBase" && targetType != "TreeLog") return;

                Transform t = h.transform;
                Vector3 f = t.forward; f.y = 0f;
                // A facing that is nearly vertical leaves no usable horizontal direction, so he
                // doesn't dodge.
                if (f.sqrMagnitude < 0.01f) return;
                f.Normalize();
                // This is the facing turned 90 degrees in the horizontal plane. Facing (0,0,1)
                // gives side (-1,0,0), so the two candidates are 4m to either side along x.
                Vector3 side = new Vector3(-f.z, 0f, f.x);    // perpendicular, horizontal

                Vector3 left  = t.position + side * 4f;
                Vector3 right = t.position - side * 4f;
                float gl = Ground(left);
                float gr = Ground(right);
                // On equal ground the first candidate (position + side) is used.
                Vector3 pick = gl >= gr ? left : right;

                State p = StateOf(h);
                p.DodgePoint = pick;
                p.DodgeUntil = Time.time + 2.5f;
                Debug("Stepping aside from the falling " + (targetType == "TreeBase" ? "tree" : "log"));
            }
            catch { }
        }

        // Called each tick: if a pile walk or a dodge is active, steer there; return
        // true so the stock logic skips. Clears once he's there or the timer's up.
        public static bool TickDodge(HarvestController h)
        {
            State p;
            if (!s_states.TryGetValue(h.GetInstanceID(), out p)) return false;
            // Pile in progress - walk to the stone spot and dump.
            if (p.PileActive)
            {
                CompanionAI pai = h.GetComponent<CompanionAI>();
                // In combat the pile walk pauses but stays active, so it resumes afterwards.
                if (pai == null || pai.IsInCombat) return false;
                // Arrival is measured in the horizontal plane only, so a height difference at the
                // pile spot doesn't stop him arriving.
                float pd = new Vector2(h.transform.position.x - p.PilePoint.x, h.transform.position.z - p.PilePoint.z).magnitude;
                // When he is within 1.5m, or once the 25s from StartPile run out, the stone is
                // dropped wherever he stands.
                if (pd <= 1.5f || Time.time >= p.PileUntil)
                {
                    pai.StopMoving(); DropStone(h, p); p.PileActive = false;
                    h.ResetToIdle(); return true;
                }
                pai.RENVOLOR_Go(Time.deltaTime, p.PilePoint, 1f, false, "Pile");
                return true;
            }
            if (Time.time >= p.DodgeUntil) return false;
            CompanionAI ai = h.GetComponent<CompanionAI>();
            // In combat the dodge is cancelled outright, unlike the pile walk.
            if (ai == null || ai.IsInCombat) { p.DodgeUntil = 0f; return false; }
            float d = Vector3.Distance(h.transform.position, p.DodgePoint);
            // He stops within 0.6m of the dodge point but keeps holding the tick until DodgeUntil.
            if (d > 0.6f) ai.RENVOLOR_Go(Time.deltaTime, p.DodgePoint, 0.4f, true, "Dodge");
            else ai.StopMoving();
            return true;
        }

        // ======================================================================
        //   FULL PACK
        // ======================================================================

        // Called while he's over weight. In ore mode stone goes to the pile; with a
        // chest in reach he takes the load there; otherwise the job pauses and he
        // says so.
        public static void HandleOverweight(HarvestController h)
        {
            try
            {
                State p = StateOf(h);
                float now = Time.time;
                // Reset the pause-window on a gap so a fresh overweight stretch
                // gets one check rather than inheriting a stale TooHeavy latch.
                if (now - p.LastHeavyCall > 1.5f) { p.TooHeavy = false; p.NextDropOffCheck = 0f; }
                p.LastHeavyCall = now;

                // Stock the pile if he's carrying stone - it has priority over all of this.
                if (p.PileActive) return;
                if (Mode(h) == 3 && StartPile(h)) return;

                CompanionAI ai      = h.GetComponent<CompanionAI>();
                Humanoid    hum     = h.GetComponent<Humanoid>();

                // Rate limit for the chest lookup and decision logging.
                if (now >= p.NextDropOffCheck)
                {
                    // The chest lookup and its log line run at most once every 5s while he stays
                    // overweight.
                    p.NextDropOffCheck = now + 5f;
                    // Walk his load to the chest.
                    CompanionSetup s = h.GetComponent<CompanionSetup>();
                    Vector3 from = s != null && s.HasHomePosition()
                        ? s.GetHomePosition() : h.transform.position;
                    Container chest = h.FindNearestChest(from);
                    if (chest != null && ai != null && hum != null)
                    {
                        Info("Too heavy - taking a load to \"" + chest.m_name + "\" "
                            + Vector3.Distance(h.transform.position, chest.transform.position).ToString("F0") + "m away");
                        h.ResetToIdle();
                        h.RestoreLoadout();
                        // A found chest hands off to the deposit and clears both flags. It returns
                        // before the pause, so the two behaviours don't both run.
                        ai.SetPendingDeposit(chest, hum);
                        p.TooHeavy = false;
                        p.PackFull  = false;        // going to the chest anyway
                        return;                     // don't stack the pause-and-speak behavior
                    }
                }

                // No chest to unload at - pause the job once and speak for him.
                if (!p.TooHeavy)
                {
                    p.TooHeavy = true;
                    Info("Too heavy and nowhere to put things - pausing the job until there's room");
                    h.ResetToIdle();
                    h.RestoreLoadout();
                }

                if (now >= p.NextHeavySpeak)
                {
                    p.NextHeavySpeak = now + 60f;
                    CompanionTalk tk = h.GetComponent<CompanionTalk>();
                    if (tk != null) tk.Say(ModLocalization.Loc("hc_speech_overweight"), false);
                }
            }
            catch (Exception ex) { Warn("HandleOverweight: " + ex.Message); }
        }

        // ======================================================================
        //   EMPTYING THE PACK INTO A CHEST
        // ======================================================================

        // The nearest reachable chest with a free slot that this companion may use:
        // not a grave or a backpack, not a wagon or ship while he's at home, not in
        // use, inside a ward he may access, and a private one only if his owner
        // built it.
        public static Container DropOff(HarvestController h, Vector3 searchCenter)
        {
            try
            {
                CompanionSetup s = h.GetComponent<CompanionSetup>();
                Vector3 worker = h.transform.position;
                // At home the search covers 50m around the home position. Away from home it covers
                // 30m around him.
                bool atHome = s != null && s.HasHomePosition() && RENVOLOR_ToolKeeper.NearHome(s);

                List<Container> all = atHome
                    ? RENVOLOR_Chests.Near(s.GetHomePosition(), 50f)
                    : RENVOLOR_Chests.Near(worker, 30f);
                Container best = null; float bestD = float.MaxValue;

                for (int i = 0; i < all.Count; i++)
                {
                    Container c = all[i];
                    // Chests with no empty slot are skipped even if they could stack what he
                    // carries.
                    if (c == null || c.GetInventory() == null || !c.GetInventory().HaveEmptySlot()) continue;
                    if (c.GetComponent<TombStone>() != null) continue;
                    if (c.GetComponentInParent<TombStone>() != null) continue;
                    if (c.GetComponentInParent<Character>() != null) continue;   // player's backpack
                    bool afloat = c.GetComponentInParent<Vagon>() != null
                               || c.GetComponentInParent<Ship>() != null;
                    if (afloat && atHome) continue;                 // wagon/ship stays for transport
                    if (RENVOLOR_Chests.InUse(c)) continue;
                    if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;

                    ZNetView zn = c.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;

                    if (c.m_privacy == Container.PrivacySetting.Private)
                    {
                        Piece pc = c.GetComponent<Piece>();
                        // A private chest is used only if its piece was built by the same creator
                        // ID as his owner. A private chest without a Piece component is skipped.
                        if (pc == null || pc.GetCreator() != RENVOLOR_Owner.CreatorId(h)) continue;
                    }

                    // Nearest reachable chest wins.
                    float d = Vector3.Distance(worker, c.transform.position);
                    // The distance test runs before CanReach, so the reach check is paid only for
                    // chests nearer than the current best. Wagons and ships skip the reach check.
                    if (d >= bestD) continue;
                    if (!afloat && !RENVOLOR_Chests.CanReach(worker, c)) continue;
                    bestD = d; best = c;
                }
                return best;
            }
            catch (Exception ex) { Warn("DropOff: " + ex.Message); }
            return null;
        }

        // ======================================================================
        //   LOGS AFTER THE CHOP
        // ======================================================================

        // The nearest log lying within 12m that isn't blacklisted and that the
        // current mode's rules allow.
        public static GameObject NearestLog(HarvestController h, Vector3 center)
        {
            try
            {
                int mode = Mode(h);
                GameObject best = null;
                float bestD = float.MaxValue;

                // Each log is counted once, even if it has several colliders. Logs are also
                // filtered through AllowTarget, so list limits apply to logs as well as standing
                // trees.
                Collider[] hits = Physics.OverlapSphere(center, 12f);
                HashSet<int> seen = new HashSet<int>();
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i] == null) continue;
                    TreeLog tl = hits[i].GetComponentInParent<TreeLog>();
                    if (tl == null || !seen.Add(tl.GetInstanceID())) continue;
                    GameObject go = tl.gameObject;

                    if (h._blacklist != null && h._blacklist.ContainsKey(go.GetInstanceID())) continue;
                    if (!AllowTarget(h, go, mode)) continue;

                    float d = Vector3.Distance(center, go.transform.position);
                    if (d < bestD) { bestD = d; best = go; }
                }
                return best;
            }
            catch { return null; }
        }

        // Where to look for drops: the node's spot for rocks, otherwise where he stands.
        public static Vector3 DropCenter(HarvestController h)
        {
            string tt = h._targetType;
            if (tt == "MineRock" || tt == "MineRock5" || tt == "Destructible")
                if (h._attackNodePos != Vector3.zero) return h._attackNodePos;
            return h.transform.position;
        }

        // ======================================================================
        //   NOT BLOCKING THE ROCK
        // ======================================================================

        // Puts the current target on the blacklist, stamped with the time.
        public static void BlacklistTarget(HarvestController h)
        {
            try
            {
                if (h._target != null && h._blacklist != null)
                    h._blacklist[h._target.GetInstanceID()] = Time.time;
            }
            catch { }
        }

        // ======================================================================
        //   MINED ORE IS CARRIED UNREFINED
        // ======================================================================

        // In ore mode the stone he carries is dumped on a pile near the work
        // instead of being hauled around.
        public static bool StartPile(HarvestController h)
        {
            // Returns true if piling is already under way or has just started. Callers then leave
            // their usual work.
            State p = StateOf(h);
            if (p.PileActive) return true;

            Humanoid hum = h.GetComponent<Humanoid>();
            // He doesn't pile unless he carries at least one Stone.
            if (hum == null || hum.GetInventory() == null || CountIn(hum.GetInventory(), "Stone") <= 0) return false;

            // Keep the pile where it was first placed unless he's moved more than
            // 25m away from it.
            Vector3 here = h.transform.position;
            // The spot is recalculated only the first time, or when he is more than 25m from the
            // last spot. Nearby nodes therefore share one pile.
            if (!p.PileHas || Vector3.Distance(here, p.PileSpot) > 25f)
            {
                // 6m out from the node, turned 50 degrees from the side he's
                // standing on.
                Vector3 anchor = h._attackNodePos != Vector3.zero ? h._attackNodePos : here;
                Vector3 side = here - anchor; side.y = 0f;
                // If he stands within 0.5m of the anchor, the direction is unreliable, so his
                // right-hand side is used instead.
                if (side.sqrMagnitude < 0.25f) side = h.transform.right;
                side.Normalize();
                // For example, if he stands due east of the node, the pile goes 6m out in that
                // direction turned 50 degrees about the vertical axis, placed at ground height.
                side = Quaternion.Euler(0f, 50f, 0f) * side;
                Vector3 spot = anchor + side * 6f;
                spot.y = Ground(spot);

                p.PileSpot = spot; p.PileHas = true;
            }

            p.PilePoint = p.PileSpot;
            p.PileActive = true;
            p.PileUntil = Time.time + 25f;
            Info("Taking the stone to a pile out of the way");
            return true;
        }

        private static void DropStone(HarvestController h, State p)
        {
            Humanoid hum = h.GetComponent<Humanoid>();
            if (hum == null || hum.GetInventory() == null) return;
            Inventory inv = hum.GetInventory();
            // Iterates over a copy because stacks are removed inside the loop.
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(inv.GetAllItems());
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != "Stone") continue;
                if (it.m_equipped) continue;
                // Each stack lands 0.4m up with up to 0.3m of random horizontal scatter, so the
                // stacks don't all spawn in one point.
                Vector3 d = p.PilePoint + Vector3.up * 0.4f + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
                int stack = it.m_stack;
                ItemDrop drop = ItemDrop.DropItem(it, stack, d, Quaternion.identity);
                if (drop == null) continue;
                // Auto-pickup is off so the piled stone isn't collected again.
                drop.m_autoPickup = false;
                inv.RemoveItem(it);
                n += stack;
            }
            // Dropping stone frees space, so the full-pack flag is cleared even if nothing was
            // dropped.
            p.PackFull = false;
            if (n > 0) Info("Piled " + n + " stone");
        }

        // ======================================================================
        //   APPROACH POINT
        // ======================================================================

        // For a tree or log target: if the ground 2.5m out in one of eight
        // directions is more than 0.4m higher, approach 0.8m toward the highest
        // one. Worked out once per target.
        public static Vector3 ApproachPoint(HarvestController h, Vector3 point)
        {
            try
            {
                GameObject tgt = h._target;
                if (tgt == null || (tgt.GetComponent<TreeBase>() == null
                                 && tgt.GetComponent<TreeLog>()   == null)) return point;
                State p = StateOf(h);
                int id = tgt.GetInstanceID();

                // The scan runs only when the target changes. Calls for the same target reuse the
                // stored offset.
                if (p.ApproachFor != id)
                {
                    p.ApproachFor = id; p.ApproachHas = false;

                    // The compass scan: the highest side of the tree wins.
                    float baseY = Ground(point);
                    float bestY = baseY;
                    Vector3 best = Vector3.zero;
                    for (int i = 0; i < 8; i++)
                    {
                        // Samples are taken every 45 degrees at 2.5m out. For example, a base of
                        // 10.0 with the highest sample at 10.6 gives a 0.8m step toward it; a
                        // sample of 10.3 gives no offset.
                        float a = i * Mathf.PI / 4f;
                        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        float g = Ground(point + dir * 2.5f);
                        // On equal heights the first (lowest-angle) direction is kept.
                        if (g > bestY) { bestY = g; best = dir; }
                    }
                    if (bestY - baseY > 0.4f) { p.ApproachHas = true; p.ApproachOffset = best * 0.8f; }
                }

                return p.ApproachHas ? point + p.ApproachOffset : point;
            }
            catch { return point; }
        }

        // ======================================================================
        //   HELPERS
        // ======================================================================

        private static float Ground(Vector3 pos)
        {
            // Without a ZoneSystem, the position's own height is returned.
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        }

        private static int Mode(Component c)
        {
            ZNetView z = c.GetComponent<ZNetView>();
            // Reads the action mode from the companion's network data. The result is 0 if the view
            // or its data isn't valid.
            return z != null && z.IsValid() && z.GetZDO() != null
                ? z.GetZDO().GetInt(CompanionSetup.ActionModeHash, 0) : 0;
        }

        private static void Info(string m)  { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogInfo("[Gather] " + m); }
        private static void Debug(string m) { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogDebug("[Gather] " + m); }
        private static void Warn(string m)  { if (CompanionsPlugin.Log != null) CompanionsPlugin.Log.LogWarning("[Gather] " + m); }
    }
}
