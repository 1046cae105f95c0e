/*
 * Builds a set of the prefab names that carry a Fish component, once the game's prefab scene
 * exists. It also writes a sorted reference file listing each fish with its display name and bait
 * chances into the BepInEx config folder. IsFish reads that set and builds it on first use.
 * Allowed and Target check a fish against the configured fish list, and PrefabName maps a spawned
 * object back to its prefab name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Companions
{
    internal static class FishCatalog
    {
        private static bool s_built;

        internal static void Ensure()
        {
            // Returns without marking as built while ZNetScene.instance is null, so a later call
            // can still build once the scene exists.
            if (s_built || ZNetScene.instance == null) return;
            // Set before the scan, so an exception caught below leaves the set as far as it got
            // and is never retried.
            s_built = true;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Offline Companions Reborn - names for the [Fishing] settings. Written at every start from the game's own data, mods included.");
                sb.AppendLine();
                sb.AppendLine("FISH (Fishing > Fish)  name = in-game name  (baits it takes, with the chance)");
                // Keyed by prefab name so the file lists fish sorted by name; a repeated name
                // keeps only its last line.
                SortedDictionary<string, string> line = new SortedDictionary<string, string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Fish fish = prefab != null ? prefab.GetComponent<Fish>() : null;
                    if (fish == null) continue;
                    s_fish.Add(prefab.name);
                    line[prefab.name] = prefab.name + " = " + Local(fish) + "  (" + BaitsText(fish) + ")";
                }
                foreach (string value in line.Values) sb.AppendLine("  " + value);
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "OfflineCompanionsReborn.Fishing.txt"), sb.ToString());
                CompanionsPlugin.Log.LogInfo("[Fish] " + s_fish.Count + " kinds of fish");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Fish] couldn't read the fish: " + e.Message); }
        }

        internal static bool IsFish(string prefab)
        {
            Ensure();
            return s_fish.Contains(prefab);
        }

        private static readonly HashSet<string> s_fish = new HashSet<string>();

        internal static string BaitsText(Fish fish)
        {
            List<string> lines = new List<string>();
            // Bait entries that are null or lack a bait item are skipped; a chance of 0.25 prints
            // as "25%".
            foreach (Fish.BaitSetting b in fish.m_baits)
                if (b != null && b.m_bait != null)
                    lines.Add(CookController.Name(b.m_bait.gameObject.name) + " " + (b.m_chance * 100f).ToString("F0") + "%");
            return lines.Count > 0 ? string.Join(", ", lines.ToArray()) : "no bait";
        }

        internal static string Local(Fish fish)
        {
            string key = fish.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? fish.m_name;
            return RENVOLOR_List.Local(key) ?? key;
        }

        internal static bool Allowed(string prefab, Fish fish)
        {
            return RENVOLOR_List.Get(ModConfig.FishList?.Value ?? "*").Allows(new string[] { prefab, Local(fish) });
        }

        internal static int Target(string prefab)
        {
            int max = ModConfig.FishTarget?.Value ?? 100;
            RENVOLOR_List list = RENVOLOR_List.Get(ModConfig.FishList?.Value ?? "*");
            // An amount set for the exact prefab name wins; otherwise the name from
            // CookController.Name is tried, with the FishTarget setting (100 if unset) passed as
            // max.
            if (list.HasAmount(prefab)) return list.AmountFor(prefab, max);
            string name = CookController.Name(prefab);
            return list.AmountFor(name, max);
        }

        internal static string PrefabName(GameObject go)
        {
            ZNetView nv = go.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab != null) return prefab.name;
            string n = go.name;
            // Fallback when no valid network object resolves a prefab, e.g. "Pike(Clone)" becomes
            // "Pike".
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i >= 0 ? n.Substring(0, i).Trim() : n;
        }
    }
}
