using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Companions
{
    // What can be cooked, read from the game's cooking stations, fermenters and recipes rather
    // than from a list of vanilla names, so a mod's food counts too. Built lazily and once:
    // ObjectDB is empty until the game loads it.
    //
    //   "Cooking.Foods"     - which foods to make and how many; default "*".
    //   "Cooking.MeadFocus" - ';'-separated "stage:base,base" entries; "start" applies until a
    //                         named boss is beaten, then that boss's entry takes over.
    static internal class CookCatalog
    {
        static bool s_built;
        static readonly Dictionary<string, string> s_convTo = new Dictionary<string, string>();
        static readonly Dictionary<string, string> s_meadOf = new Dictionary<string, string>();
        static readonly HashSet<string> s_meads = new HashSet<string>();
        static readonly HashSet<string> s_made = new HashSet<string>();
        static readonly HashSet<string> s_stationNames = new HashSet<string>();
        static readonly Dictionary<string, Recipe> s_recipeFor = new Dictionary<string, Recipe>();
        internal static readonly List<Recipe> Recipes = new List<Recipe>();

        static readonly HashSet<string> s_allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> s_deny = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> s_focus = new List<string>();
        static string s_focusKey, s_focusStage;
        class Boss { public string Key, Prefab, Name; }
        static List<Boss> s_bosses;

        internal static void Ensure()
        {
            // Returns without marking the catalogue built while ObjectDB has no recipes, so an
            // early call leaves the work for a later one once the game has loaded its data.
            if (s_built || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null
                        || ObjectDB.instance.m_recipes.Count == 0) return;
            // Set before the reading starts, so an exception part-way still counts as built: the
            // catalogue stays as far as it got and is not read again.
            s_built = true;
            try
            {
                // the fermenters' conversions: mead base -> mead
                foreach (var f in Resources.FindObjectsOfTypeAll<Fermenter>())
                    if (f?.m_conversion != null)
                        foreach (var c in f.m_conversion)
                            if (c?.m_from != null && c.m_to != null)   // a blank row from another mod's config
                            {
                                // A later fermenter or cooking station with the same input
                                // overwrites the earlier output; the outputs of both stay in the
                                // sets.
                                s_meadOf[c.m_from.gameObject.name] = c.m_to.gameObject.name;
                                s_meads.Add(c.m_to.gameObject.name);
                            }
                // the cooking stations' conversions: raw -> cooked
                foreach (var cs in Resources.FindObjectsOfTypeAll<CookingStation>())
                    if (cs?.m_conversion != null)
                        foreach (var c in cs.m_conversion)
                            if (c?.m_from != null && c.m_to != null)
                            {
                                s_convTo[c.m_from.gameObject.name] = c.m_to.gameObject.name;
                                s_made.Add(c.m_to.gameObject.name);
                            }

                foreach (var r in ObjectDB.instance.m_recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_craftingStation == null) continue;
                    string made = r.m_item.gameObject.name;
                    var sd = r.m_item.m_itemData?.m_shared;
                    if (sd == null) continue;
                    // kept: a food itself, a mead base, or something a cooking station turns into food;
                    // a mead is never crafted directly
                    if ((Value(sd) <= 0f && !s_meadOf.ContainsKey(made)
                                 && !(s_convTo.TryGetValue(made, out string produce) && Value(produce) > 0f))
                                || s_meads.Contains(made)) continue;
                    Recipes.Add(r);
                    s_made.Add(made);
                    s_stationNames.Add(r.m_craftingStation.m_name);
                    // With several recipes for one item, the first in ObjectDB order is the one
                    // returned by RecipeFor.
                    if (!s_recipeFor.ContainsKey(made)) s_recipeFor[made] = r;
                }
                WriteReference();
                CompanionsPlugin.Log.LogInfo($"[Cook] {Recipes.Count} recipes, {s_convTo.Count} cooking station items, {s_meadOf.Count} mead bases");
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Cook] couldn't read the cooking recipes: " + e.Message); }
        }

        // every mead base a fermenter knows
        internal static List<string> MeadBases    { get { return new List<string>(s_meadOf.Keys); } }

        internal static bool  IsCookingStation(string stationName) { return s_stationNames.Contains(stationName); }
        internal static bool  IsMade(string item)     { return s_made.Contains(item); }
        /// <summary>
        /// The only query here that builds the catalogue first; the others read whatever Ensure has
        /// filled so far and answer false or null before that.
        /// </summary>
        internal static bool  IsGrillInput(string item) { Ensure(); return s_convTo.ContainsKey(item); }
        internal static bool  IsMeadBase(string item) { return s_meadOf.ContainsKey(item); }
        internal static bool  IsMead(string item)     { return s_meads.Contains(item); }
        // the fermenter's conversion for a base - what it ferments into (mead), or null
        internal static string MeadOf(string meadBase) { return s_meadOf.TryGetValue(meadBase, out string s) ? s : null; }
        internal static Recipe RecipeFor(string item)  { return s_recipeFor.TryGetValue(item, out Recipe r) ? r : null; }

        // the food an item ends up as: itself if it is food (and no mead base), else what a
        // cooking station makes of it, else null
        internal static string FinalFood(string item)
        {
            // A mead base with food value is still not final food, so it is left for the fermenter
            // rather than eaten.
            if (Value(item) > 0f && !IsMeadBase(item)) return item;
            return s_convTo.TryGetValue(item, out string cooked) && Value(cooked) > 0f ? cooked : null;
        }

        // health + stamina + eitr; consumables only
        internal static float Value(string item)
        {
            // Any missing link in the chain, including an unknown prefab, gives 0, which the
            // callers treat as not food.
            var sd = ObjectDB.instance?.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            return sd == null ? 0f : Value(sd);
        }
        static float Value(ItemDrop.ItemData.SharedData s)
        {
            if (s.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return 0f;
            // Eitr is added at equal weight, e.g. 50 health, 20 stamina and 0 eitr give 70.
            return s.m_food + s.m_foodStamina + s.m_foodEitr;
        }

        internal static bool Allowed(string item)
        {
            var l = RENVOLOR_List.Get(ModConfig.CookFoods?.Value ?? "*");
            // Both names are offered so a setting may use either the prefab or the in-game name.
            return l.Allows(new string[] { item, CookController.Name(item) });   // prefab name first, then the shown name
        }
        // 536870911 = no limit
        internal static int Target(string item, int dflt)
        {
            var l = RENVOLOR_List.Get(ModConfig.CookFoods?.Value ?? "*");
            int n = l.AmountFor(item, -1);
            if (n < 0) n = l.AmountFor(CookController.Name(item), dflt);
            // Zero or a negative amount also means no limit; an amount under the prefab name is
            // looked up first and, only if absent, the shown name with the caller's default.
            return n > 0 ? n : 536870911;
        }

        // the mead priority list for the current boss progress; "start:..." holds until a later
        // entry's boss is beaten, then that entry applies
        internal static List<string> Focus()
        {
            string key = ModConfig.CookMeadFocus?.Value ?? "";
            var parts = new List<KeyValuePair<string, string>>();
            foreach (string part in key.Split(';'))
            {
                int c = part.IndexOf(':');
                // Requires a label before the colon; "start:" with nothing after still picks the
                // stage and yields an empty list.
                if (c > 0) parts.Add(new KeyValuePair<string, string>(part.Substring(0, c).Trim(), part.Substring(c + 1)));
            }
            string stage = null, focus = null;
            foreach (var p in parts)
                if (p.Key.Equals("start", StringComparison.OrdinalIgnoreCase)) { if (stage == null) { stage = p.Key; focus = p.Value; } }
                else if (Beaten(p.Key)) { stage = p.Key; focus = p.Value; }

            // Rebuilds only when the setting text or the reached stage changes; otherwise the same
            // list instance is returned, so callers share it and see it change in place.
            if (key == s_focusKey && stage == s_focusStage) return s_focus;
            s_focusKey = key; s_focusStage = stage;
            s_focus.Clear();
            if (focus != null)
                foreach (string n in focus.Split(','))
                {
                    string name = n.Trim();
                    if (name.Length == 0) continue;
                    if (IsMeadBase(name)) s_focus.Add(name);
                    else CompanionsPlugin.Log.LogWarning("[Cook] MeadFocus: \"" + name + "\" isn't a mead base (see OfflineCompanionsReborn.Cooking.txt)");
                }
            CompanionsPlugin.Log.LogInfo("[Cook] Mead priority (" + (stage ?? "no entry") + "): " + (s_focus.Count > 0 ? string.Join(", ", s_focus) : "none"));
            return s_focus;
        }

        // the bosses: characters flagged m_boss that set a global key on defeat
        static List<Boss> Bosses()
        {
            // Only a non-empty result is cached, so a call made before any boss prefab is loaded
            // is retried on the next call instead of fixing an empty list for the session.
            if (s_bosses != null) return s_bosses;                  // not cached until a boss is found
            var found = new List<Boss>();
            try
            {
                foreach (var ch in Resources.FindObjectsOfTypeAll<Character>())
                    if (ch != null && ch.m_boss && !string.IsNullOrEmpty(ch.m_defeatSetGlobalKey)
                        && !found.Exists(b => b.Key == ch.m_defeatSetGlobalKey))
                    {
                        found.Add(new Boss {
                            Key = ch.m_defeatSetGlobalKey, Prefab = ch.gameObject.name,
                            Name = CookController.Loc(ch.m_name) });
                    }
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Cook] couldn't read the bosses: " + e.Message); }
            if (found.Count > 0) s_bosses = found;
            return found;
        }

        // letters and digits only, lower-cased
        static string Norm(string s)
        {
            var sb = new StringBuilder();
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
                if (char.IsLetterOrDigit(v[i])) sb.Append(char.ToLowerInvariant(v[i]));
            return sb.ToString();
        }
        static bool Beaten(string label)
        {
            string want = Norm(label);
            if (want.Length == 0) return false;
            var keys = new List<string>();
            foreach (var b in Bosses())
                if (Norm(b.Key) == want || Norm(b.Key) == "defeated" + want
                    || Norm(b.Key).EndsWith(want) || Norm(b.Name).Contains(want)
                    || Norm(b.Prefab).Contains(want)) keys.Add(b.Key);
            // With no matching boss, falls back to a key built as "defeated_" plus the label, e.g.
            // "Foo Bar" becomes "defeated_foo bar"; the spaces are kept.
            if (keys.Count == 0) keys.Add("defeated_" + label.Trim().ToLowerInvariant());   // a mod's boss
            foreach (string key in keys)
                if ((ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
                    || (Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(key))) return true;
            return false;
        }

        // the names, so a setting can be written without hunting for a prefab name: every
        // discoverable food, mead base and boss - vanilla and mods alike
        static void WriteReference()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Offline Companions Reborn - names for the [Cooking] settings. Written at every start from the game's own data, mods included.");
                sb.AppendLine();
                sb.AppendLine("FOODS (Cooking > Foods)  name = in-game name  (health + stamina + eitr, where it's made)");
                var foods = new SortedDictionary<string, string>();
                foreach (var r in Recipes)
                {
                    string item = r.m_item.gameObject.name;
                    if (IsMeadBase(item) || Value(item) <= 0) continue;
                    foods[item] = item + " = " + CookController.Name(item) + "  (" + Value(item).ToString("F0")
                                + ", " + CookController.Loc(r.m_craftingStation.m_name) + ")";
                }
                foreach (var kv in s_convTo)
                    if (Value(kv.Value) > 0) foods[kv.Value] = kv.Value + " = " + CookController.Name(kv.Value)
                        + "  (" + Value(kv.Value).ToString("F0") + ", from " + CookController.Name(kv.Key) + " on a cooking station / oven)";
                foreach (string f in foods.Values) sb.AppendLine("  " + f);
                sb.AppendLine();
                sb.AppendLine("MEAD BASES (Cooking > MeadFocus)  name = in-game name -> mead");
                foreach (var kv in s_meadOf) sb.AppendLine("  " + kv.Key + " = " + CookController.Name(kv.Key) + " -> " + CookController.Name(kv.Value));
                sb.AppendLine();
                sb.AppendLine("BOSSES (Cooking > MeadFocus: name a boss by any part of its name or key; start = none beaten yet)");
                foreach (var b in Bosses()) sb.AppendLine("  " + b.Name + "  (key " + b.Key + ", prefab " + b.Prefab + ")");
                // Rewritten on every build, so edits to this file are lost.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "OfflineCompanionsReborn.Cooking.txt"), sb.ToString());
            }
            catch (Exception e) { CompanionsPlugin.Log.LogWarning("[Cook] couldn't write OfflineCompanionsReborn.Cooking.txt: " + e.Message); }
        }
    }
}
