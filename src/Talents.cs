/*
 * Defines every talent as a row in one static list filled when the class is first used, and
 * provides lookup, point counting, a spend check and display text. A talent's value is Base plus
 * PerRank times rank once at least one rank is held, else zero. A pet gets level minus one points;
 * CanRaise checks the rank cap, free points, the tier's level gate and the points already in the
 * same branch. Fmt turns a value into text by its unit, with fractions stored for percentages and
 * shown multiplied by 100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Companions
{
    /// <summary>
    /// Talent trees — three branches per companion, four tiers deep, ranks spent off one point a level.
    /// Values are plain arithmetic at the moment a number is read,
    /// so a change is immediate and there is no cached state to go stale.
    /// </summary>
    internal class TalentDef
    {
        /// <summary>
        /// Looked up by linear search in Get and used as the key in PetData.Talents; Get returns
        /// the first match, so ids must be unique.
        /// </summary>
        public string Id;
        public string Species;
        /// <summary>
        /// 0 to 2 in the table below; PointsInBranch sums ranks by this number.
        /// </summary>
        public int Branch;
        /// <summary>0–3, gated by <see cref="Talents.TierLevel"/> and <see cref="Talents.TierPoints"/>.</summary>
        public int Tier;
        public int MaxRank;
        /// <summary>
        /// A negative PerRank with a positive Base makes the value fall as ranks rise, as w_taunt
        /// does.
        /// </summary>
        public float PerRank;
        /// <summary>Flat base added once at least one rank is taken.</summary>
        public float Base;
        /// <summary>% percent, m metres, min minutes, s seconds, anything else bare.</summary>
        public string Unit;

        /// <summary>
        /// Rank 0 gives 0 even when Base is set; b_forage at rank 1 is 10 + 3 = 13 m, at rank 5 is
        /// 25 m.
        /// </summary>
        public float Value(int rank) => rank <= 0 ? 0f : Base + PerRank * rank;
    }

    internal static class Talents
    {
        // Tier unlocks are by level.
        public static readonly int[] TierLevel = { 1, 6, 12, 22 };
        // …and how many points must be in the branch already before the next tier opens: 2 → 5 → 8.
        public static readonly int[] TierPoints = { 0, 2, 5, 8 };

        /// <summary>
        /// Filled once by the static constructor, species by species and branch by branch, tier 0
        /// to 3.
        /// </summary>
        public static readonly List<TalentDef> All = new List<TalentDef>();

        /// <summary>
        /// Base defaults to 0, so most rows grow purely by rank.
        /// </summary>
        static void T(string sp, int branch, int tier, string id, int max, float per, string unit, float baseVal = 0f)
            => All.Add(new TalentDef { Id = id, Species = sp, Branch = branch, Tier = tier, MaxRank = max, PerRank = per, Unit = unit, Base = baseVal });

        /// <summary>
        /// Five species with twelve rows each: three branches of four tiers, every tier 3 row
        /// capped at one rank.
        /// </summary>
        static Talents()
        {
            // ---------------- Wolf ----------------
            T("wolf", 0, 0, "w_jaws", 5, 0.07f, "%");
            // Percent rows hold fractions: 0.10 per rank shows as +10% at rank 1 and +30% at rank
            // 3.
            T("wolf", 0, 1, "w_trip", 3, 0.10f, "%");
            T("wolf", 0, 2, "w_hunter", 3, 0.12f, "%");
            // Integer literals widen to float; one rank gives 45 s with no base.
            T("wolf", 0, 3, "w_fenrir", 1, 45, "s");
            T("wolf", 1, 0, "w_coat", 5, 0.10f, "%");
            T("wolf", 1, 1, "w_lick", 3, 0.01f, "%");
            T("wolf", 1, 2, "w_hide", 3, 0.07f, "%");
            T("wolf", 1, 3, "w_unbroken", 1, 300, "s");
            // 26 − 2 × rank: rank 1 gives 24 s, rank 5 gives 16 s.
            T("wolf", 2, 0, "w_taunt", 5, -2f, "s", 26f);
            T("wolf", 2, 1, "w_rescue", 3, 0.15f, "%");
            T("wolf", 2, 2, "w_steel", 3, 0.15f, "%");
            T("wolf", 2, 3, "w_lastbreath", 1, 900, "s");

            // ---------------- Boar ----------------
            T("boar", 0, 0, "b_forage", 5, 3f, "m", 10f);
            // 15 − 3 × rank: rank 1 gives 12 min, rank 3 gives 6 min.
            T("boar", 0, 1, "b_dig", 3, -3f, "min", 15f);
            T("boar", 0, 2, "b_pouch", 3, 1f, "");
            T("boar", 0, 3, "b_truffle", 1, 1f, "");
            T("boar", 1, 0, "b_harvest", 5, 2f, "m", 6f);
            T("boar", 1, 1, "b_replant", 3, 0.34f, "%");
            T("boar", 1, 2, "b_pantry", 3, 5f, "m", 5f);
            T("boar", 1, 3, "b_keeper", 1, 2f, "");
            T("boar", 2, 0, "b_charge", 5, 0.08f, "%");
            T("boar", 2, 1, "b_thick", 3, 0.12f, "%");
            T("boar", 2, 2, "b_mud", 3, 0.08f, "%");
            T("boar", 2, 3, "b_frenzy", 1, 120, "s");

            // ---------------- Raven ----------------
            T("raven", 0, 0, "r_pouch", 3, 1f, "");
            T("raven", 0, 1, "r_courier", 3, 0.2f, "%");
            T("raven", 0, 2, "r_messenger", 1, 1f, "");
            T("raven", 0, 3, "r_twins", 1, 1f, "");
            T("raven", 1, 0, "r_fetch", 5, 5f, "m", 15f);
            T("raven", 1, 1, "r_talons", 3, 1f, "");
            T("raven", 1, 2, "r_arrows", 3, 5f, "m", 5f);
            T("raven", 1, 3, "r_catch", 1, 1f, "");
            T("raven", 2, 0, "r_harass", 5, 2f, "", 3f);
            T("raven", 2, 1, "r_warn", 3, 7f, "m", 8f);
            // 44 − 8 × rank: 36, 28 and 20 s across the three ranks.
            T("raven", 2, 2, "r_distract", 3, -8f, "s", 44f);
            T("raven", 2, 3, "r_shield", 1, 120, "s");

            // ---------------- Troll ----------------
            T("troll", 0, 0, "t_axe", 5, 0.12f, "%");
            T("troll", 0, 1, "t_tier", 3, 1f, "");
            T("troll", 0, 2, "t_split", 3, 1f, "");
            T("troll", 0, 3, "t_sapling", 1, 1f, "");
            T("troll", 1, 0, "t_pick", 5, 0.12f, "%");
            T("troll", 1, 1, "t_knuckles", 3, 1f, "");
            T("troll", 1, 2, "t_haul", 3, 1f, "");
            T("troll", 1, 3, "t_tireless", 1, 0.4f, "%");
            T("troll", 2, 0, "t_stone", 5, 0.10f, "%");
            T("troll", 2, 1, "t_slam", 3, 0.10f, "%");
            // 0.007 per rank displays as +0.7%, +1.4% and +2.1%.
            T("troll", 2, 2, "t_regen", 3, 0.007f, "%");
            T("troll", 2, 3, "t_guardian", 1, 0.3f, "%");

            // ---------------- Lox ----------------
            T("lox", 0, 0, "l_packs", 5, 1f, "");
            T("lox", 0, 1, "l_light", 3, 0.33f, "%");
            T("lox", 0, 2, "l_sort", 3, 6f, "m", 2f);
            T("lox", 0, 3, "l_bottomless", 1, 2f, "");
            T("lox", 1, 0, "l_stride", 5, 0.05f, "%");
            // 40 − 5 × rank shrinks from 35 m to 25 m.
            T("lox", 1, 1, "l_sure", 3, -5f, "m", 40f);
            T("lox", 1, 2, "l_calm", 3, 0.25f, "%");
            T("lox", 1, 3, "l_lairbag", 1, 1f, "");
            T("lox", 2, 0, "l_hide", 5, 0.10f, "%");
            T("lox", 2, 1, "l_stomp", 3, 10f, "", 20f);
            T("lox", 2, 2, "l_wall", 3, 0.08f, "%");
            T("lox", 2, 3, "l_bulwark", 1, 90, "s");
        }

        /// <summary>
        /// Linear scan over all rows; null for an unknown id.
        /// </summary>
        public static TalentDef Get(string id)
        {
            foreach (var t in All) if (t.Id == id) return t;
            return null;
        }

        /// <summary>
        /// Builds a new list each call, in table order.
        /// </summary>
        public static List<TalentDef> For(string species)
        {
            var result = new List<TalentDef>();
            foreach (var t in All) if (t.Species == species) result.Add(t);
            return result;
        }

        /// <summary>
        /// Level 1 gives 0 points and level 22 gives 21; nothing here clamps below zero.
        /// </summary>
        public static int PointsTotal(int level) => level - 1;

        /// <summary>
        /// Ids with no row are skipped, so stale saved talents add nothing.
        /// </summary>
        public static int PointsInBranch(PetData d, int branch)
        {
            int n = 0;
            foreach (var kv in d.Talents)
            {
                var t = Get(kv.Key);
                if (t != null && t.Branch == branch) n += kv.Value;
            }
            return n;
        }

        /// <summary>Why a point can't be spent on it right now, or null if it can.</summary>
        public static string CanRaise(PetData d, TalentDef t)
        {
            // The checks run in this order, so the first failing reason is the one returned as a
            // text key.
            if (t == null || d == null || t.Species != d.Species) return "tal_err";
            int rank = d.Rank(t.Id);
            if (rank >= t.MaxRank) return "tal_maxed";
            if (d.PointsFree <= 0) return "tal_no_points";
            if (d.Level < TierLevel[t.Tier]) return "tal_need_level";
            // A tier 2 talent needs 5 points already in its branch; with 4 spent there it returns
            // tal_need_branch even at level 12.
            if (PointsInBranch(d, t.Branch) < TierPoints[t.Tier]) return "tal_need_branch";
            return null;
        }

        /// <summary>Human number for the tree: "+35%", "12 m", "45 s", "2".</summary>
        public static string Fmt(TalentDef t, int rank)
        {
            float v = t.Value(rank);
            // Unranked talents show a dash rather than 0.
            if (rank <= 0) return "—";
            switch (t.Unit)
            {
                // Only positive values get a plus sign, since negatives already carry a minus;
                // w_jaws at rank 5 is 0.35 → "+35%".
                case "%": return (v > 0 ? "+" : "") + Format(v * 100f) + "%";
                case "s": return Format(v) + " s";
                case "min": return Format(v) + " min";
                case "m": return Format(v) + " m";
                default: return Format(v);
            }
        }

        /// <summary>
        /// Rounds to one decimal, then "0.#" drops a trailing zero with a dot separator in every
        /// culture: 24.0 → "24", 0.69999 → "0.7".
        /// </summary>
        static string Format(float v) => Mathf2.Round1(v).ToString("0.#", CultureInfo.InvariantCulture);
    }

    internal static class Mathf2
    {
        /// <summary>
        /// Math.Round on a double defaults to round-half-to-even, so 0.25 becomes 0.2 and 0.35
        /// becomes 0.4.
        /// </summary>
        public static float Round1(float v) => (float)Math.Round(v, 1);
    }
}
