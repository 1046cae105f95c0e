using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Companions
{
    // Who can be hunted, and what they give.
    internal static class HuntCatalog
    {
        // prefab name -> the meats it drops.
        private static readonly Dictionary<string, List<string>> s_meatsOf = new Dictionary<string, List<string>>();
        /// <summary>
        /// Every item counted as a drop, from creatures and birds both; IsMeat answers from this
        /// set alone.
        /// </summary>
        private static readonly HashSet<string> s_meats = new HashSet<string>();

        /// <summary>
        /// Case-insensitive, so a name typed into the settings matches whatever its case.
        /// </summary>
        private static readonly HashSet<string> s_allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> s_deny = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set before the reading starts, so a throw partway leaves the catalog as far as it got
        /// and it is never read again.
        /// </summary>
        private static bool s_built;

        // Prefab names of the birds.
        private static readonly HashSet<string> s_birds = new HashSet<string>();

        internal static void Ensure()
        {
            if (s_built) return;
            // Called too early, before the scene or the recipes exist, it returns with nothing
            // marked, and the next call tries again.
            if (ZNetScene.instance == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null
                || ObjectDB.instance.m_recipes.Count == 0) return;
            s_built = true;

            try
            {
                // The cooking catalog has to be ready first, since LooksLikeMeat asks it what goes
                // on the grill.
                CookCatalog.Ensure();

                // An animal drops the raw piece of its own meat. Nothing here names a kind of game,
                // and that is what keeps this working under any mod that renames the animals.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    Character c = prefab.GetComponent<Character>();
                    CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                    // A prefab lacking either component, or with no drop list, has nothing to hunt
                    // for.
                    if (c == null || drop == null || drop.m_drops == null) continue;
                    // players, bosses and companions are skipped
                    if (c.IsPlayer() || c.m_boss || prefab.GetComponent<CompanionSetup>() != null) continue;
                    List<string> raws = null;
                    foreach (CharacterDrop.Drop d in drop.m_drops)
                    {
                        string item = d?.m_prefab?.name;
                        if (item == null || !LooksLikeMeat(item)) continue;
                        if (raws == null) raws = new List<string>();
                        // A creature listing the same meat in two drop entries still gets it once.
                        if (!raws.Contains(item)) raws.Add(item);
                        s_meats.Add(item);
                    }
                    // Only a creature with at least one meat gets an entry, so being in s_meatsOf
                    // means "drops meat".
                    if (raws != null) s_meatsOf[prefab.name] = raws;
                }

                // The birds. No CharacterDrop - RandomFlyingBird, with what they leave read from
                // DropOnDestroyed.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    if (prefab.GetComponent<RandomFlyingBird>() == null) continue;
                    DropOnDestroyed dod = prefab.GetComponent<DropOnDestroyed>();
                    // A bird with no drop table on being destroyed is left out altogether.
                    if (dod?.m_dropWhenDestroyed?.m_drops == null) continue;
                    List<string> got = new List<string>();
                    foreach (DropTable.DropData d in dod.m_dropWhenDestroyed.m_drops)
                    {
                        // Every item a bird leaves counts, whether or not it looks like meat.
                        if (d.m_item == null || got.Contains(d.m_item.name)) continue;
                        got.Add(d.m_item.name);
                        s_meats.Add(d.m_item.name);
                    }
                    // A bird is added to s_meatsOf too, so the creature count in the log is
                    // s_meatsOf less s_birds.
                    if (got.Count > 0) { s_meatsOf[prefab.name] = got; s_birds.Add(prefab.name); }
                }

                // Written only on the pass that builds the catalog, once per run.
                WriteReference();
                CompanionsPlugin.Log.LogInfo($"[Hunt] {s_meatsOf.Count - s_birds.Count} creatures drop meat, {s_birds.Count} kinds of bird " +
                    $"({s_meats.Count} kinds of drops counted)");
            }
            catch (Exception e)
            {
                CompanionsPlugin.Log.LogWarning("[Hunt] couldn't read the creatures: " + e.Message);
            }
        }

        // Only what comes off a CharacterDrop: something that goes on the grill, or is called meat.
        static bool LooksLikeMeat(string item)
        {
            return CookCatalog.IsGrillInput(item)
                || item.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The gate for the birds: a known bird that the prey list allows.
        internal static bool CanHuntBird(string prefab)
        {
            Ensure();
            // The same prefab name is passed as both names, since a bird here has no Character to
            // give an in-game name.
            return s_birds.Contains(prefab) && Allowed(prefab, prefab);
        }

        internal static bool IsMeat(string item)
        {
            Ensure();
            return s_meats.Contains(item);
        }

        internal static List<string> MeatsOf(string prefab)
        {
            Ensure();
            // Null for anything that drops no meat; the list returned is the catalog's own.
            return s_meatsOf.TryGetValue(prefab, out List<string> m) ? m : null;
        }

        internal static bool CanHunt(Character c, string prefab)
        {
            Ensure();
            // Checked on the live character, so a tamed animal of a huntable kind is still
            // refused.
            if (c.IsPlayer() || c.IsTamed() || c.IsBoss()) return false;  // the companion's own kind, in every form
            if (c.GetComponent<CompanionSetup>() != null) return false;   // the body of a companion not with you right now
            // Birds go through CanHuntBird instead and are refused here even though they are in
            // s_meatsOf.
            if (!s_meatsOf.ContainsKey(prefab) || s_birds.Contains(prefab)) return false;   // not a creature that drops meat

            return Allowed(prefab, c.m_name);
        }

        // Matched against the prefab name (what the game calls it) and the current language's
        // name (what the player is looking at) both - so boar and wildschwein both work.
        static bool Allowed(string prefab, string token)
        {
            // No prey setting means "*", the whole list.
            RENVOLOR_List list = RENVOLOR_List.Get(ModConfig.HuntPrey?.Value ?? "*");
            return list.Allows(prefab, RENVOLOR_List.Local(token));
        }

        // What he has been asked for of this creature - the creature's name, needed as a fallback
        // wherever the item's is not also written down.
        internal static int Target(string prefab, string item, int dflt)
        {
            RENVOLOR_List list = RENVOLOR_List.Get(ModConfig.HuntPrey?.Value ?? "*");
            // An amount written for the item wins; otherwise the creature's amount, and otherwise
            // dflt.
            return list.HasAmount(item) ? list.AmountFor(item, dflt) : list.AmountFor(prefab, dflt);
        }

        static void WriteReference()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Offline Companions Reborn - names for the [Hunting] settings." +
                    " Written at every start from the game's own data, mods included.");
                sb.AppendLine();
                sb.AppendLine("PREY (Hunting > Prey)  name = in-game name  (meat it drops)");
                sb.AppendLine("Tamed animals, bosses and companions are never hunted.");
                // Sorted, so a diff of two copies of the file shows what changed.
                SortedDictionary<string, string> preys = new SortedDictionary<string, string>();
                foreach (var kv in s_meatsOf)
                {
                    // A prefab missing from the scene, or without a Character as birds are, shows
                    // its prefab name as the in-game name.
                    GameObject p = ZNetScene.instance.GetPrefab(kv.Key);
                    Character ch = p != null ? p.GetComponent<Character>() : null;
                    bool bird = s_birds.Contains(kv.Key);
                    List<string> drops = new List<string>();
                    foreach (string raw in kv.Value) drops.Add(raw + " = " + CookController.Name(raw));
                    preys[kv.Key] = kv.Key + " = "
                        + (ch != null ? CookController.Loc(ch.m_name) : kv.Key)
                        + (bird ? " (bird, needs Hunting > Birds)" : "")
                        + "  (" + string.Join(", ", drops.ToArray()) + ")";
                }
                foreach (string line in preys.Values) sb.AppendLine("  " + line);
                // Overwritten in full at every start.
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "OfflineCompanionsReborn.Hunting.txt"), sb.ToString());
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Hunt] couldn't write OfflineCompanionsReborn.Hunting.txt: " + e.Message); }
        }
    }
}
