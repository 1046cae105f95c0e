/*
 * Splits a comma-separated config value into listed names, '-' excluded names, 'name:amount'
 * counts and a '*' wildcard, all compared without regard to case. Get returns the same instance
 * for the same raw text until the cache is cleared, so a change to one instance's sets is seen by
 * every caller using that text.
 */
using System;
using System.Collections.Generic;

namespace Companions
{
    /// <summary>A parsed "Name,Name:amount,-Excluded,*" list; parsed lists are cached by their raw text.</summary>
    public sealed class RENVOLOR_List
    {
        private static readonly Dictionary<string, RENVOLOR_List> s_cache = new Dictionary<string, RENVOLOR_List>();

        public readonly HashSet<string> Named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> Amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Listed names in first-seen order, each once.
        /// </summary>
        public readonly List<string> Order = new List<string>();

        public bool All { get; private set; }

        public static RENVOLOR_List Get(string raw)
        {
            // Null and empty text share one cache entry.
            raw = raw ?? "";
            if (s_cache.TryGetValue(raw, out RENVOLOR_List list)) return list;

            list = new RENVOLOR_List();
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                if (name == "*") { list.All = true; continue; }
                if (name.StartsWith("-"))
                {
                    // An excluded name is never added to Named or Amounts; '-Wood:5' is excluded
                    // as the literal text 'Wood:5'.
                    name = name.Substring(1).Trim();
                    if (name.Length > 0) list.Excluded.Add(name);
                    continue;
                }
                int colon = name.IndexOf(':');
                if (colon >= 0)
                {
                    string amountText = name.Substring(colon + 1).Trim();
                    name = name.Substring(0, colon).Trim();
                    // 'Wood:5' stores 5 and 'Wood:-3' stores 0; 'Wood:x' lists Wood without an
                    // amount, ':5' is dropped, and a later amount for the same name replaces an
                    // earlier one.
                    if (name.Length > 0 && int.TryParse(amountText, out int amount)) list.Amounts[name] = Math.Max(0, amount);
                }
                if (name.Length != 0 && list.Named.Add(name)) list.Order.Add(name);
            }

            // Past 64 entries the whole cache is emptied before storing, so it never holds more
            // than 65 lists.
            if (s_cache.Count > 64) s_cache.Clear();
            s_cache[raw] = list;
            return list;
        }

        /// <summary>False if any name is excluded; otherwise true for "*" or when any name is listed.</summary>
        public bool Allows(params string[] names)
        {
            bool named = false;
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                // An exclusion wins at once: with '*,-Troll', Allows("Troll") is false while
                // Allows("Boar") is true; with no usable names the result is just All.
                if (Excluded.Contains(n)) return false;
                if (Named.Contains(n)) named = true;
            }
            return All | named;
        }

        public bool IsExcluded(params string[] names)
        {
            foreach (string n in names)
            {
                if (!string.IsNullOrEmpty(n) && Excluded.Contains(n)) return true;
            }
            return false;
        }

        public int AmountFor(string name, int dflt)
        {
            // Listed names without an amount also get dflt, while a clamped amount of 0 is
            // returned as 0.
            if (name == null || !Amounts.TryGetValue(name, out int amount)) return dflt;
            return amount;
        }

        public bool HasAmount(string name) => name != null && Amounts.ContainsKey(name);

        public static string Local(string token)
        {
            // Null when the token is empty, no Localization instance exists yet, or localizing
            // throws.
            if (string.IsNullOrEmpty(token)) return null;
            try { return Localization.instance != null ? Localization.instance.Localize(token) : null; }
            catch { return null; }
        }
    }
}
