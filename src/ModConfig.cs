/*
 * Declares every setting of the mod as a static BepInEx config entry and binds them all in one
 * call, each under a section, key, default and description. Readers use the static fields after
 * Bind has run, and before that the fields are null. Each value comes from the mod's .cfg file
 * when the file holds that section and key, otherwise from the default here. Host's config and
 * setting actions edit these same lines and entries.
 */
using BepInEx.Configuration;

namespace Companions
{
    /// <summary>
    /// The settings of the companions of the other version (jobs, follow, movement, roster, respawn,
    /// shrine). Bound once by <see cref="CompanionsPlugin"/>; each default is the one its readers
    /// fall back on when the entry is missing.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Switches, each written as true or false in the file.
        /// </summary>
        public static ConfigEntry<bool> AutoRespawnEnabled, AutoRespawnAtWorldSpawnWhenNoBed, ShowCompanionRoster, RecoverLostCompanion, ShrineBuildable,
            ShowMinimapHudPanel, ShowOverheadBars, ResetStarterFlag, ProtectCompanions, CompanionNavMesh,
            FollowRegroup, FollowSitIndoors, FollowStuckTeleport, IdleEnabled, IdleWander, IdleSit, IdleSocialize, IdleChores,
            EngageOnNotice, UseTorchOpener, LootKills, HuntBirds, HuntThrowSpear, JunkCleanup,
            CookCookingStation, CookIronCookingStation, CookCauldron, CookMeadKetill, CookPrepTable, CookOven, CookFermenter, CookBeehives,
            CookOtherStations, CookMakeMead, CookStoreWithCookedFood, CookUsePiles,
            UpkeepRepair, UpkeepRestock, UpkeepSort, UpkeepSortGear, UpkeepHoney, UpkeepPiles,
            RefuelHearths, RefuelBraziers, RefuelStandingTorches, RefuelWallTorches, RefuelHotTubs, RefuelFires, RefuelOther;
        /// <summary>
        /// Counts and limits kept as whole numbers.
        /// </summary>
        public static ConfigEntry<int> AutoRespawnDelaySeconds, ShieldMultiAttackerCount, WoodLimit, StoneLimit, OreLimit, SeedTarget, SeedReserve,
            SeedCarry, PlantGroupSize, FishTarget, HuntMeatTarget, HuntFeatherTarget, CookBatchSize, CookFoodTarget, CookIngredientReserve,
            CookMeadTarget, CookMeadBaseTarget, UpkeepPileKeep;
        /// <summary>
        /// Distances, times and shares; entries described as a share are fractions, e.g. 0.3 for 30
        /// %.
        /// </summary>
        public static ConfigEntry<float> RosterSaveInterval, HealthRetreatPct, WaterStaminaFleeThreshold, StaminaSwimDrain, WeaponSwitchMargin,
            BowSwitchDistance, MeleeSwitchDistance, TorchOpenerTimeout, TorchOpenerCooldown, TorchOpenerMinTargetHealth,
            FollowMaxDistance, FollowIndoorDistance, FollowRegroupTime, WorkRunDistance, HomeTripRange, BaseProtectRadius,
            MaxDrop, StuckDrop, JumpGap, JumpWaterDepth, JumpWaterWidth, JobSwim, DryDetour,
            IdleStartAfter, IdleRadius, IdleChoreRadius, IdleSpeechInterval, LootRadius, LootMaxDistance, LootWait,
            RepairDurabilityThreshold, RepairHomeThreshold, HuntRange, HuntFollowRange, HuntChaseExtra, HuntSwitchCloserBy, HuntSwitchShare,
            HuntBagFull, HuntThrowRange, HuntThrowStandoff, CookRange, CookFuelLevel,
            UpkeepScanInterval, UpkeepAwayRadius, UpkeepReach, UpkeepWorkTime, UpkeepGiveUp, UpkeepOrderWait, UpkeepFuelBelow,
            UpkeepRepairBelow, UpkeepHoneyAt;
        /// <summary>
        /// Texts: names, lists and recipes, several of which use "*" for all.
        /// </summary>
        public static ConfigEntry<string> ShrineModel, ShrineRecipe, GatherWood, GatherStone, GatherOre, WoodSkipTrees, NeverDiscard, PlantAny,
            FishList, HuntPrey, CookFoods, CookMeadFocus, UpkeepPileItems, UpkeepSortItems;

        internal static void Bind(ConfigFile c)
        {
            // Sections and keys as the messages name them ("General > ProtectCompanions", "Cooking > Foods").
            const string G = "General", R = "Roster", F = "Follow", C = "Combat", J = "Jobs", K = "Cooking", U = "Upkeep", I = "Idle", S = "Shrine";
            // The key text is what appears in the file under its [Section] header, e.g.
            // "AutoRespawnEnabled = true" under [Roster]; Host's config action matches exactly
            // that form.
            AutoRespawnEnabled = c.Bind(R, "AutoRespawnEnabled", true, "A dead companion comes back by itself once its respawn delay has passed.");
            // 300 world seconds is five minutes of world time after death.
            AutoRespawnDelaySeconds = c.Bind(R, "AutoRespawnDelaySeconds", 300, "World seconds from a companion's death to its automatic respawn.");
            AutoRespawnAtWorldSpawnWhenNoBed = c.Bind(R, "AutoRespawnAtWorldSpawnWhenNoBed", false, "A companion without a bed respawns at the world spawn instead of near you.");
            // 60 means one roster snapshot a minute.
            RosterSaveInterval = c.Bind(R, "RosterSaveInterval", 60f, "Seconds between snapshots of your companions into the roster.");
            // This entry, RecoverLostCompanion and ResetStarterFlag default to false and, by their
            // descriptions, set themselves back after running once, so setting one to true is a
            // one-time request.
            ShowCompanionRoster = c.Bind(R, "ShowCompanionRoster", false, "Set to true to show your companion roster once (it turns itself off).");
            RecoverLostCompanion = c.Bind(R, "RecoverLostCompanion", false, "Set to true to bring back a lost companion from the roster (it turns itself off).");
            // The only entry bound under General; every other entry has a different section.
            ProtectCompanions = c.Bind(G, "ProtectCompanions", true, "Companions cannot be deleted by other mods or commands.");
            ResetStarterFlag = c.Bind(R, "ResetStarterFlag", false, "Set to true to offer the starter companion again (it turns itself off).");
            // Outdoors and indoors have separate limits: 10 m outside and 4 m inside by default.
            FollowMaxDistance = c.Bind(F, "FollowMaxDistance", 10f, "Farthest a follower stays from you outdoors.");
            FollowIndoorDistance = c.Bind(F, "FollowIndoorDistance", 4f, "Farthest a follower stays from you indoors.");
            FollowRegroup = c.Bind(F, "FollowRegroup", true, "Followers close in after you have stood still a while.");
            // By the descriptions this applies only with FollowRegroup on; 8 s of standing still
            // starts a regroup.
            FollowRegroupTime = c.Bind(F, "FollowRegroupTime", 8f, "Seconds standing still before followers regroup.");
            FollowSitIndoors = c.Bind(F, "FollowSitIndoors", true, "Followers sit down indoors when you stand still.");
            FollowStuckTeleport = c.Bind(F, "FollowStuckTeleport", true, "A follower stuck out of sight for 15 s catches up to you.");
            // With the default of 25, work 30 m away is run to and work 20 m away is walked to.
            WorkRunDistance = c.Bind(F, "WorkRunDistance", 25f, "Past this distance a companion runs to its work.");
            // Trips home for tools and storage happen within 60 m of home by default.
            HomeTripRange = c.Bind(F, "HomeTripRange", 60f, "Within this distance of home a companion walks home for tools and storage.");
            // A 10 m circle around home is left uncut, so trees and rocks beside the base stay.
            BaseProtectRadius = c.Bind(F, "BaseProtectRadius", 10f, "No trees or rocks are cut within this radius of home.");
            // MaxDrop of 3 m applies normally and StuckDrop of 8 m when the companion is stuck, so
            // a stuck companion accepts higher drops.
            MaxDrop = c.Bind(F, "MaxDrop", 3f, "Highest drop a companion jumps down.");
            StuckDrop = c.Bind(F, "StuckDrop", 8f, "Highest drop a stuck companion jumps down.");
            JumpGap = c.Bind(F, "JumpGap", 1.5f, "Widest gap a companion jumps.");
            // Together with JumpWaterWidth, water 0.3 m or deeper and at most 3 m wide is jumped
            // over.
            JumpWaterDepth = c.Bind(F, "JumpWaterDepth", 0.3f, "Water at least this deep is jumped over rather than waded.");
            JumpWaterWidth = c.Bind(F, "JumpWaterWidth", 3f, "Widest water a companion jumps over.");
            // JobSwim caps a swim at 20 m, and DryDetour caps a detour to stay dry at 30 m.
            JobSwim = c.Bind(F, "JobSwim", 20f, "Longest swim a companion takes on the way to a job.");
            DryDetour = c.Bind(F, "DryDetour", 30f, "Longest detour a companion walks to keep dry.");
            StaminaSwimDrain = c.Bind(F, "StaminaSwimDrain", 10f, "Stamina a companion loses per second while swimming.");
            // A share of stamina: with 100 stamina, a swimmer heads for shore below 25, and a
            // drain of 10 per second takes 100 stamina in 10 s.
            WaterStaminaFleeThreshold = c.Bind(F, "WaterStaminaFleeThreshold", 0.25f, "Below this share of stamina a swimming companion heads for shore.");
            CompanionNavMesh = c.Bind(F, "CompanionNavMesh", true, "Companions use their own path agent.");
            // A share of health: a companion with 200 health backs off below 60.
            HealthRetreatPct = c.Bind(C, "HealthRetreatPct", 0.3f, "Below this share of health a companion backs off.");
            // Counts alerted enemies around the companion; three or more make it take the shield
            // by default.
            ShieldMultiAttackerCount = c.Bind(C, "ShieldMultiAttackerCount", 3, "This many alerted enemies around make a companion take its shield.");
            WeaponSwitchMargin = c.Bind(C, "WeaponSwitchMargin", 0.1f, "How much better another weapon must be before a companion switches.");
            // A bow past 15 m and melee within 12 m leave a band from 12 to 15 m that neither
            // description covers.
            BowSwitchDistance = c.Bind(C, "BowSwitchDistance", 15f, "Past this distance a companion takes its bow.");
            MeleeSwitchDistance = c.Bind(C, "MeleeSwitchDistance", 12f, "Within this distance a companion takes its melee weapon.");
            EngageOnNotice = c.Bind(C, "EngageOnNotice", true, "Companions engage a creature that targets them before it is alerted.");
            // Off by default; the three torch entries below matter only when it is on.
            UseTorchOpener = c.Bind(C, "UseTorchOpener", false, "Companions open a fight against fire-weak creatures with a torch.");
            TorchOpenerTimeout = c.Bind(C, "TorchOpenerTimeout", 4f, "Seconds a companion keeps the torch out.");
            TorchOpenerCooldown = c.Bind(C, "TorchOpenerCooldown", 10f, "Seconds between torch openers.");
            // A target with under 40 health is not worth the torch.
            TorchOpenerMinTargetHealth = c.Bind(C, "TorchOpenerMinTargetHealth", 40f, "Least health of a target worth the torch.");
            LootKills = c.Bind(C, "LootKills", true, "Companions pick up what their kills drop.");
            // Looting covers 6 m around the kill, ends at 30 m from it, and waits up to 10 s for
            // drops.
            LootRadius = c.Bind(C, "LootRadius", 6f, "Radius around a kill that is looted.");
            LootMaxDistance = c.Bind(C, "LootMaxDistance", 30f, "A loot run ends when the companion or you get this far from the kill.");
            LootWait = c.Bind(C, "LootWait", 10f, "Seconds a companion waits at a kill for its drops.");
            // List syntax from the description: item names, "*" for every item, and ":amount"
            // after a name for a limit, e.g. Wood:200.
            GatherWood = c.Bind(J, "GatherWood", "*", "Items kept when gathering wood (names, * for all, :amount for a limit).");
            GatherStone = c.Bind(J, "GatherStone", "*", "Items kept when gathering stone.");
            GatherOre = c.Bind(J, "GatherOre", "*", "Items kept when mining ore.");
            // 0 turns a default limit off; each of the three gather kinds has its own limit.
            WoodLimit = c.Bind(J, "WoodLimit", 500, "Default limit of a wood item at home (0 = none).");
            StoneLimit = c.Bind(J, "StoneLimit", 500, "Default limit of a stone item at home (0 = none).");
            OreLimit = c.Bind(J, "OreLimit", 500, "Default limit of an ore item at home (0 = none).");
            // Empty by default, so no tree is skipped.
            WoodSkipTrees = c.Bind(J, "WoodSkipTrees", "", "Trees never cut (prefab names).");
            JunkCleanup = c.Bind(J, "JunkCleanup", true, "Companions get rid of junk they gathered.");
            // Empty by default, so any junk item may be thrown away while JunkCleanup is on.
            NeverDiscard = c.Bind(J, "NeverDiscard", "", "Items never thrown away as junk.");
            PlantAny = c.Bind(J, "PlantAny", "", "Seeds planted anywhere, not only beside their own kind.");
            PlantGroupSize = c.Bind(J, "PlantGroupSize", 4, "Plants of one kind set out together.");
            // By the descriptions, 100 seeds of a kind are kept at home, 20 are never planted and
            // 40 are carried out; with 100 seeds of a kind, 80 lie above the reserve.
            SeedTarget = c.Bind(J, "SeedTarget", 100, "Seeds of a kind kept at home.");
            SeedReserve = c.Bind(J, "SeedReserve", 20, "Seeds of a kind never planted.");
            SeedCarry = c.Bind(J, "SeedCarry", 40, "Seeds carried to the field.");
            FishList = c.Bind(J, "FishList", "*", "Fish caught.");
            FishTarget = c.Bind(J, "FishTarget", 100, "Fish of a kind kept at home.");
            // Away from home a tool waits until it is under half durability; at home anything
            // under 80 % is repaired.
            RepairDurabilityThreshold = c.Bind(J, "RepairDurabilityThreshold", 0.5f, "Below this share of durability a tool goes for repair.");
            RepairHomeThreshold = c.Bind(J, "RepairHomeThreshold", 0.8f, "At home, tools below this share of durability are repaired.");
            HuntPrey = c.Bind(J, "HuntPrey", "*", "Creatures hunted.");
            // The radius is 40 m around home while working there and 25 m around the player while
            // following, and prey is chased up to 15 m past either.
            HuntRange = c.Bind(J, "HuntRange", 40f, "Hunting radius around home.");
            HuntFollowRange = c.Bind(J, "HuntFollowRange", 25f, "Hunting radius around you while following.");
            HuntChaseExtra = c.Bind(J, "HuntChaseExtra", 15f, "How far past the hunting radius prey is chased.");
            // Two switch tests for prey, 5 m closer or 0.6 of the distance; for prey 20 m away
            // they name 15 m and 12 m.
            HuntSwitchCloserBy = c.Bind(J, "HuntSwitchCloserBy", 5f, "Another prey must be this much closer to be switched to.");
            HuntSwitchShare = c.Bind(J, "HuntSwitchShare", 0.6f, "Another prey must be this share of the distance to be switched to.");
            HuntMeatTarget = c.Bind(J, "HuntMeatTarget", 100, "Meat of a kind kept at home.");
            HuntFeatherTarget = c.Bind(J, "HuntFeatherTarget", 100, "Feathers kept at home.");
            HuntBirds = c.Bind(J, "HuntBirds", true, "Birds are shot with the bow.");
            // A share of carry weight: with a capacity of 300, hunting stops at 270.
            HuntBagFull = c.Bind(J, "HuntBagFull", 0.9f, "Share of carry weight at which hunting stops.");
            HuntThrowSpear = c.Bind(J, "HuntThrowSpear", true, "Skittish prey gets the spear thrown at it.");
            // Spear throws reach 12 m while the thrower keeps 10 m away from skittish prey.
            HuntThrowRange = c.Bind(J, "HuntThrowRange", 12f, "Longest spear throw.");
            HuntThrowStandoff = c.Bind(J, "HuntThrowStandoff", 10f, "Distance a spear thrower keeps from its prey.");
            // The Cooking keys drop the Cook prefix of their fields: CookRange is written as Range
            // under [Cooking], and that is the name to use in the file or in a setting action.
            CookRange = c.Bind(K, "Range", 25f, "Radius around home that is cooked in.");
            CookFoods = c.Bind(K, "Foods", "*", "Foods cooked.");
            CookFoodTarget = c.Bind(K, "FoodTarget", 20, "Food of a kind kept at home.");
            CookBatchSize = c.Bind(K, "BatchSize", 5, "Food cooked in one go.");
            // With 30 of an ingredient and a reserve of 20, only 10 may be cooked.
            CookIngredientReserve = c.Bind(K, "IngredientReserve", 20, "Ingredients of a kind never cooked.");
            // A station under half its fuel is refuelled; fires under Upkeep use UpkeepFuelBelow,
            // 0.8, instead.
            CookFuelLevel = c.Bind(K, "FuelLevel", 0.5f, "Share of fuel below which a station is refuelled.");
            CookMakeMead = c.Bind(K, "MakeMead", true, "Meads are brewed.");
            CookMeadTarget = c.Bind(K, "MeadTarget", 20, "Meads of a kind kept at home.");
            // Meads and mead bases have separate targets: 20 and 10 of each kind.
            CookMeadBaseTarget = c.Bind(K, "MeadBaseTarget", 10, "Mead bases of a kind kept at home.");
            CookMeadFocus = c.Bind(K, "MeadFocus", "", "Meads brewed first.");
            CookStoreWithCookedFood = c.Bind(K, "StoreWithCookedFood", true, "Food is stored beside food of its kind.");
            CookUsePiles = c.Bind(K, "UsePiles", true, "Fuel is taken from stack piles.");
            // One switch per station kind, with OtherStations covering the rest.
            CookCookingStation = c.Bind(K, "CookingStation", true, "The cooking station is used.");
            CookIronCookingStation = c.Bind(K, "IronCookingStation", true, "The iron cooking station is used.");
            CookCauldron = c.Bind(K, "Cauldron", true, "The cauldron is used.");
            CookMeadKetill = c.Bind(K, "MeadKetill", true, "The mead ketill is used.");
            CookPrepTable = c.Bind(K, "PrepTable", true, "The prep table is used.");
            CookOven = c.Bind(K, "Oven", true, "The oven is used.");
            CookFermenter = c.Bind(K, "Fermenter", true, "The fermenter is used.");
            // Hives are switched both here and by UpkeepHoney under Upkeep, as two separate
            // entries.
            CookBeehives = c.Bind(K, "Beehives", true, "Beehives are emptied.");
            CookOtherStations = c.Bind(K, "OtherStations", true, "Other stations are used.");
            // Upkeep looks for work every 5 s within 30 m of home and works from 4.5 m away.
            UpkeepScanInterval = c.Bind(U, "UpkeepScanInterval", 5f, "Seconds between looks for upkeep work.");
            UpkeepAwayRadius = c.Bind(U, "UpkeepAwayRadius", 30f, "Radius around home that is kept up.");
            UpkeepReach = c.Bind(U, "UpkeepReach", 4.5f, "Reach for upkeep work.");
            UpkeepWorkTime = c.Bind(U, "UpkeepWorkTime", 1f, "Seconds one upkeep action takes.");
            // An upkeep task is dropped after 90 s, and an order holds upkeep for 30 s.
            UpkeepGiveUp = c.Bind(U, "UpkeepGiveUp", 90f, "Seconds before an upkeep task is given up.");
            UpkeepOrderWait = c.Bind(U, "UpkeepOrderWait", 30f, "Seconds an order holds upkeep.");
            UpkeepRepair = c.Bind(U, "UpkeepRepair", true, "Damaged buildings are repaired.");
            // A share of building health: at 1, any damage at all qualifies, e.g. a building at 99
            // %.
            UpkeepRepairBelow = c.Bind(U, "UpkeepRepairBelow", 1f, "Share of health below which a building is repaired.");
            UpkeepRestock = c.Bind(U, "UpkeepRestock", true, "Fires and torches are refuelled.");
            UpkeepFuelBelow = c.Bind(U, "UpkeepFuelBelow", 0.8f, "Share of fuel below which a fire is refuelled.");
            UpkeepSort = c.Bind(U, "UpkeepSort", true, "Chests are sorted.");
            // "*" sorts every item; UpkeepSortGear adds gear and is off by default.
            UpkeepSortItems = c.Bind(U, "UpkeepSortItems", "*", "Items sorted.");
            UpkeepSortGear = c.Bind(U, "UpkeepSortGear", false, "Gear is sorted too.");
            UpkeepHoney = c.Bind(U, "UpkeepHoney", true, "Beehives are emptied.");
            // A hive is emptied at half its honey.
            UpkeepHoneyAt = c.Bind(U, "UpkeepHoneyAt", 0.5f, "Share of honey at which a hive is emptied.");
            UpkeepPiles = c.Bind(U, "UpkeepPiles", true, "Stack piles are taken down into chests.");
            UpkeepPileItems = c.Bind(U, "UpkeepPileItems", "*", "Stack piles taken down.");
            // With 100 of an item already in chests, a pile of that item is left standing.
            UpkeepPileKeep = c.Bind(U, "UpkeepPileKeep", 100, "Items of a kind kept in chests before a pile is left.");
            // Seven refuel switches split fires by kind, and RefuelOther takes any fire outside
            // the six named kinds.
            RefuelHearths = c.Bind(U, "RefuelHearths", true, "Hearths and fire pits are refuelled.");
            RefuelBraziers = c.Bind(U, "RefuelBraziers", true, "Braziers are refuelled.");
            RefuelStandingTorches = c.Bind(U, "RefuelStandingTorches", true, "Standing torches are refuelled.");
            RefuelWallTorches = c.Bind(U, "RefuelWallTorches", true, "Wall torches and sconces are refuelled.");
            RefuelHotTubs = c.Bind(U, "RefuelHotTubs", true, "Hot tubs are refuelled.");
            RefuelFires = c.Bind(U, "RefuelFires", true, "Campfires and bonfires are refuelled.");
            RefuelOther = c.Bind(U, "RefuelOther", true, "Other fires are refuelled.");
            IdleEnabled = c.Bind(I, "IdleEnabled", true, "A companion without orders finds something to do.");
            // Idling starts after 10 s without orders, wanders within 8 m and looks for chores
            // within 15 m.
            IdleStartAfter = c.Bind(I, "IdleStartAfter", 10f, "Seconds without orders before idling starts.");
            IdleRadius = c.Bind(I, "IdleRadius", 8f, "Radius an idle companion wanders.");
            IdleWander = c.Bind(I, "IdleWander", true, "Idle companions wander.");
            IdleSit = c.Bind(I, "IdleSit", true, "Idle companions sit down.");
            IdleSocialize = c.Bind(I, "IdleSocialize", true, "Idle companions talk to each other.");
            IdleChores = c.Bind(I, "IdleChores", true, "Idle companions do chores.");
            IdleChoreRadius = c.Bind(I, "IdleChoreRadius", 15f, "Radius an idle companion looks for chores.");
            // 300 s is five minutes between remarks.
            IdleSpeechInterval = c.Bind(I, "IdleSpeechInterval", 300f, "Seconds between idle remarks.");
            ShrineBuildable = c.Bind(S, "ShrineBuildable", true, "Odin's Shrine is on the hammer.");
            // Only Coffin or Ward, by the description.
            ShrineModel = c.Bind(S, "ShrineModel", "Coffin", "The shrine's look: Coffin or Ward.");
            // The format is Item:amount joined by commas; the default costs 10 Stone and 5 Wood.
            ShrineRecipe = c.Bind(S, "ShrineRecipe", "Stone:10,Wood:5", "What the shrine costs (Item:amount, ...).");
            // These two display switches are bound under the Shrine section, so their lines sit
            // under [Shrine] in the file.
            ShowMinimapHudPanel = c.Bind(S, "ShowMinimapHudPanel", true, "Your companions' bars show below the minimap.");
            ShowOverheadBars = c.Bind(S, "ShowOverheadBars", true, "Companions show stamina above their heads.");
        }
    }
}
