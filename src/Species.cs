/*
 * Holds the fixed list of pet species and the level formulas pets share. Each SpeciesDef gives a
 * base prefab, role, stats, four scales, favourite foods and four skin tints. Species with an
 * empty Starter are always available; the rest unlock through a global key, a player key or a
 * trophy. The level math covers growth stage, ritual gates, experience per level and linear health
 * and damage scaling.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal class SpeciesDef
    {
        public string Id;
        /// <summary>
        /// Derived name, for example "NC_wolf" for the wolf.
        /// </summary>
        public string Prefab => "NC_" + Id;
        public string BasePrefab;
        public Role Role;
        public float Health;
        public float Damage;
        public float[] Scale;
        public string[] Favorite;
        public string Starter;
        public string UnlockTrophy;
        public int BagRows;
        public bool CanWork;
        public bool Flying;
        public Color[] Skins;

        /// <summary>
        /// An empty or null Starter means no unlock requirement.
        /// </summary>
        public bool IsStarter => string.IsNullOrEmpty(Starter);
    }

    internal static class Species
    {
        public const int MaxLevel = 30;

        public static readonly List<SpeciesDef> All = new List<SpeciesDef>
        {
            new SpeciesDef
            {
                Id = "wolf", BasePrefab = "Wolf", Role = Role.Combat,
                Health = 140f, Damage = 16f,
                Scale = new[] { 0.62f, 0.8f, 0.9f, 1f },
                Favorite = new[] { "CookedDeerMeat", "DeerMeat", "RawMeat", "CookedMeat", "LoxMeat", "CookedLoxMeat", "Sausages", "BoarJerky" },
                Starter = "",
                BagRows = 0,
                Skins = new[] { Color.white, new Color(0.92f, 0.94f, 1f), new Color(0.32f, 0.30f, 0.30f), new Color(0.62f, 0.85f, 1f) }
            },
            new SpeciesDef
            {
                Id = "boar", BasePrefab = "Boar", Role = Role.Forage,
                Health = 110f, Damage = 11f,
                Scale = new[] { 0.75f, 0.95f, 1.08f, 1.25f },
                Favorite = new[] { "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "Carrot", "Turnip", "Onion" },
                Starter = "",
                BagRows = 1, CanWork = true,
                Skins = new[] { Color.white, new Color(1f, 0.82f, 0.70f), new Color(0.45f, 0.38f, 0.33f), new Color(1f, 0.85f, 0.45f) }
            },
            new SpeciesDef
            {
                Id = "raven", BasePrefab = "Crow", Role = Role.Messenger,
                Health = 1f, Damage = 4f,
                Scale = new[] { 1f, 1.15f, 1.3f, 1.5f },
                Favorite = new[] { "FishRaw", "NeckTail", "Blueberries", "Raspberry", "Amber", "AmberPearl", "Ruby" },
                Starter = "",
                BagRows = 1, Flying = true,
                Skins = new[] { Color.white, new Color(0.55f, 0.6f, 0.75f), new Color(0.85f, 0.85f, 0.85f), new Color(0.7f, 0.55f, 1f) }
            },
            new SpeciesDef
            {
                Id = "troll", BasePrefab = "Troll", Role = Role.Gather,
                Health = 200f, Damage = 18f,
                Scale = new[] { 0.34f, 0.41f, 0.48f, 0.58f },
                Favorite = new[] { "Honey", "QueensJam", "RawMeat", "Sausages", "CarrotSoup", "TurnipStew", "CookedMeat" },
                Starter = "defeated_gdking",
                UnlockTrophy = "TrophyTheElder",
                BagRows = 1, CanWork = true,
                Skins = new[] { Color.white, new Color(0.7f, 0.85f, 0.7f), new Color(0.8f, 0.7f, 0.95f), new Color(0.55f, 0.8f, 1f) }
            },
            new SpeciesDef
            {
                Id = "lox", BasePrefab = "Lox_Calf", Role = Role.Carry,
                Health = 260f, Damage = 12f,
                Scale = new[] { 1f, 1.22f, 1.42f, 1.65f },
                Favorite = new[] { "Barley", "Flax", "Cloudberry", "Carrot", "Turnip", "Onion", "BarleyFlour", "Bread" },
                Starter = "defeated_bonemass",
                UnlockTrophy = "TrophyBonemass",
                BagRows = 2,
                Skins = new[] { Color.white, new Color(1f, 0.9f, 0.75f), new Color(0.55f, 0.5f, 0.45f), new Color(0.85f, 0.95f, 1f) }
            },
        };

        /// <summary>
        /// Linear search by exact id; null for an unknown id.
        /// </summary>
        public static SpeciesDef Get(string id)
        {
            foreach (var s in All)
                if (s.Id == id)
                    return s;
            return null;
        }

        public static bool IsFavorite(SpeciesDef s, ItemDrop.ItemData item)
        {
            if (s == null || item == null || item.m_dropPrefab == null)
                return false;
            // Compares the item's drop prefab name with the species list, so an item without a
            // drop prefab never counts.
            return System.Array.IndexOf(s.Favorite, item.m_dropPrefab.name) >= 0;
        }

        // growth stage by level: 10, 20 and the level cap mark the steps
        public static int Stage(int level)
        {
            // Level 9 is stage 0, 10 to 19 is stage 1, 20 to 29 is stage 2, and 30 or more is
            // stage 3.
            if (level >= MaxLevel) return 3;
            if (level >= 20) return 2;
            if (level >= 10) return 1;
            return 0;
        }

        public static int RitualGate(int ritualsDone)
        {
            // Highest level reachable after the given rituals: 0 gives 9, 1 gives 19 and 2 gives
            // 29, each one below a stage step. Three or more reach the cap of 30.
            if (ritualsDone < 3)
                return ritualsDone * 10 + 9;
            return MaxLevel;
        }

        public static float XpToNext(int level)
        {
            // Rounded 80 * level^1.55: level 1 needs 80 and level 2 needs 234.
            return Mathf.Round(80f * Mathf.Pow(level, 1.55f));
        }

        public static float HealthMult(int level)
        {
            // Adds 8% per level above 1, so level 10 gives 1.72.
            return 1f + 0.08f * (level - 1);
        }

        public static float DamageMult(int level)
        {
            // Adds 6% per level above 1, so level 10 gives 1.54.
            return 1f + 0.06f * (level - 1);
        }

        // starter species are always available; the others need the boss key or the trophy
        public static bool ProgressReached(SpeciesDef s)
        {
            // Checks the world-wide key first, then the local player's own key, then the local
            // player's trophy set, read through reflection on its m_trophies field. Exceptions
            // from the two key checks are swallowed, and the next check runs.
            if (s.IsStarter)
                return true;
            var p = Player.m_localPlayer;
            try
            {
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(s.Starter))
                    return true;
            }
            catch { }
            // Without a local player, only the global key can unlock.
            if (p == null) return false;
            try
            {
                if (p.HaveUniqueKey(s.Starter))
                    return true;
            }
            catch { }
            if (string.IsNullOrEmpty(s.UnlockTrophy)) return false;
            var trophies = Traverse.Create(p).Field("m_trophies").GetValue<HashSet<string>>();
            return trophies != null && trophies.Contains(s.UnlockTrophy);
        }
    }
}
