/*
 * Holds one pet's saved state: species id, name, level, experience, bond, talent ranks, skin and
 * several timestamps. Talent ranks round-trip through a comma-separated "id:rank" string via
 * TalentString and ParseTalents. Unlocked skins are kept as a string of digit characters.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Companions
{
    // Permanent per-pet stats
    internal class PetData
    {
        public string Species = "";
        public string Name = "";
        public int Level = 1;
        public float Xp;
        public float Bond = 50f;
        public int Rituals;
        public int Skin;
        // talents spent, keyed by id
        public readonly Dictionary<string, int> Talents = new Dictionary<string, int>();
        public string Bag = "";
        public string Unlocked = "";
        public long KoUntil;
        public long FedUntil;
        public long PetCooldown;
        public long NextDig;
        public long LastTruffleDay;

        public long Adopted;

        public int Kills;

        public float Travelled;

        /// <summary>
        /// Looked up on every access by a linear search of the species list; null when Species
        /// matches no id.
        /// </summary>
        public SpeciesDef Def => Companions.Species.Get(this.Species);

        public int Rank(string id)
        {
            int n;
            return Talents.TryGetValue(id, out n) ? n : 0;
        }

        public int PointsSpent
        {
            get
            {
                int n = 0;
                foreach (int v in Talents.Values) n += v;
                return n;
            }
        }

        public int PointsFree => Companions.Talents.PointsTotal(Level) - PointsSpent;

        /// <summary>
        /// Zero ranks are left out, so ranks {bite:2, howl:0} become "bite:2", which ParseTalents
        /// reads back.
        /// </summary>
        public string TalentString()
        {
            var parts = new List<string>();
            foreach (var kv in Talents)
                if (kv.Value > 0)
                    parts.Add(kv.Key + ":" + kv.Value);
            return string.Join(",", parts.ToArray());
        }

        public static Dictionary<string, int> ParseTalents(string s)
        {
            var d = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(','))
            {
                int colon = part.IndexOf(':');
                int v;
                // Entries with no key before the colon, a non-numeric rank or a rank of zero or
                // less are dropped; a repeated key keeps its last value.
                if (colon > 0 && int.TryParse(part.Substring(colon + 1), out v) && v > 0)
                    d[part.Substring(0, colon)] = v;
            }
            return d;
        }

        /// <summary>
        /// Skin 0 is always available; skin i counts as unlocked when the digit character for i
        /// occurs in Unlocked, so "13" unlocks skins 1 and 3.
        /// </summary>
        public bool SkinUnlocked(int i) { return i == 0 || Unlocked.IndexOf((char)('0' + i)) >= 0; }
        public void UnlockSkin(int i) { if (!SkinUnlocked(i)) Unlocked += (char)('0' + i); }
    }
}
