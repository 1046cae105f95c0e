/*
 * Reads "Prefab:amount" cost strings from the config, then counts, describes or removes those
 * items in a player's inventory. It also rolls what a dug-up stash holds, by biome. Parse is the
 * only reader of cost text, and Describe, Missing and Take all parse again on each call. Prefab
 * names are resolved through ObjectDB to the shared name token, and inventory counting and removal
 * match against that token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Companions;

internal static class Costs
{
    public static List<KeyValuePair<string, int>> Parse(string s)
    {
        List<KeyValuePair<string, int>> costs = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrEmpty(s)) return costs;
        foreach (string part in s.Split(','))
        {
            string[] pair = part.Split(':');
            // Malformed entries are dropped without a warning. "Wood:10, Resin:0,Stone" yields
            // only Wood×10, because Resin's amount is not positive and Stone has no colon. A
            // repeated prefab stays as separate entries.
            if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int n) || n <= 0) continue;
            costs.Add(new KeyValuePair<string, int>(pair[0].Trim(), n));
        }
        return costs;
    }

    public static string Describe(string s)
    {
        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, int> kv in Parse(s)) parts.Add(kv.Value + "× " + ItemName(kv.Key));
        return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : Loc.T("free");
    }

    public static string ItemName(string prefab)
    {
        // Falls back to the raw prefab name when ObjectDB is not ready or the prefab has no
        // ItemDrop.
        GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
        return d != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : prefab;
    }

    private static string SharedName(string prefab)
    {
        GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
        return d != null ? d.m_itemData.m_shared.m_name : null;
    }

    public static string Missing(Player p, string cost)
    {
        List<string> bad = new List<string>();
        foreach (KeyValuePair<string, int> kv in Parse(cost))
        {
            string name = SharedName(kv.Key);
            // A prefab that cannot be resolved counts as zero held, so its full amount is reported
            // missing.
            int have = name != null ? p.GetInventory().CountItems(name) : 0;
            // Example: a cost of Coins:100 with 40 held adds "60× " followed by the item's display
            // name.
            if (have < kv.Value) bad.Add((kv.Value - have) + "× " + ItemName(kv.Key));
        }
        // Null, not an empty string, means nothing is missing.
        return bad.Count > 0 ? string.Join(", ", bad.ToArray()) : null;
    }

    public static void Take(Player p, string cost)
    {
        foreach (KeyValuePair<string, int> kv in Parse(cost))
        {
            string name = SharedName(kv.Key);
            // Amounts are not checked again here, and an unresolved prefab removes nothing.
            if (name != null) p.GetInventory().RemoveItem(name, kv.Value);
        }
    }
}

/// <summary>What a buried stash gives when dug up, by biome.</summary>
internal static class DigTable
{
    public static KeyValuePair<string, int> Roll(Heightmap.Biome b, bool truffle)
    {
        float rareChance = truffle ? 0.2f : 0.08f;
        // One roll decides everything. The rare check comes first, and the same value is then
        // tested against the other thresholds, so the rare band takes from the first item's share.
        // In Meadows without a truffle: below 0.08 Amber, 0.08 to 0.45 Flint (37%), up to 0.75
        // Coins, and the rest Stone. With a truffle, Amber grows to 0.2 and Flint shrinks to 25%.
        float r = UnityEngine.Random.value;
        switch (b)
        {
            case Heightmap.Biome.Meadows:
                if (r < rareChance) return P("Amber", 1);
                // The integer overload of Random.Range excludes the upper bound, so Range(2, 5)
                // yields 2 to 4.
                return r < 0.45f ? P("Flint", UnityEngine.Random.Range(2, 5))
                     : r < 0.75f ? P("Coins", UnityEngine.Random.Range(5, 16))
                                 : P("Stone", UnityEngine.Random.Range(3, 6));
            case Heightmap.Biome.BlackForest:
                if (r < rareChance) return P("AmberPearl", 1);
                return r < 0.4f ? P("Coins", UnityEngine.Random.Range(8, 21))
                     : r < 0.7f ? P("Resin", UnityEngine.Random.Range(3, 6))
                                : P("Amber", 1);
            case Heightmap.Biome.Swamp:
                if (r < rareChance) return P("Ruby", 1);
                return r < 0.5f ? P("Coins", UnityEngine.Random.Range(10, 26))
                     : r < 0.75f ? P("Guck", UnityEngine.Random.Range(1, 3))
                                 : P("Amber", UnityEngine.Random.Range(1, 3));
            case Heightmap.Biome.Mountain:
                // Mountain and Plains scale the rare chance by 0.7: 0.056 normally, 0.14 with a
                // truffle.
                if (r < rareChance * 0.7f) return P("SilverNecklace", 1);
                return r < 0.45f ? P("Coins", UnityEngine.Random.Range(10, 31))
                     : r < 0.7f ? P("Obsidian", UnityEngine.Random.Range(2, 5))
                                : P("Ruby", 1);
            case Heightmap.Biome.Plains:
                if (r < rareChance * 0.7f) return P("SilverNecklace", 1);
                return r < 0.5f ? P("Coins", UnityEngine.Random.Range(15, 36))
                     : r < 0.75f ? P("AmberPearl", 1)
                                 : P("Ruby", 1);
            case Heightmap.Biome.AshLands:
            case Heightmap.Biome.DeepNorth:
            case Heightmap.Biome.Mistlands:
                if (r < rareChance) return P("SilverNecklace", 1);
                // The last band splits on the same roll: Coins below 0.6, Ruby up to 0.8,
                // AmberPearl above.
                return r < 0.6f ? P("Coins", UnityEngine.Random.Range(20, 46))
                                : P(r < 0.8f ? "Ruby" : "AmberPearl", 1);
            default:
                return P("Coins", UnityEngine.Random.Range(5, 16));
        }
    }

    private static KeyValuePair<string, int> P(string s, int n) { return new KeyValuePair<string, int>(s, n); }
}
