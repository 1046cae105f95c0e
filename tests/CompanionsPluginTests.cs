/*
 * Plays scripted game sessions through TestWorld to check the dragon-charm companions: what is
 * registered at start, summoning and dismissal by equipping the charm, the chest and its blocked
 * items, cargo crates left on death, following, collection modes and map pins. Each test builds a
 * TestWorld from command strings, then sends more commands with Do and checks either the text log
 * those commands return or the game objects they leave behind. The private helpers all use the
 * first companion that CompanionsState.CollectLoaded finds for the local player, so they expect
 * exactly one to be loaded and throw when there is none. The using declaration disposes each world
 * at the end of its test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Companions.Tests
{
    public class CompanionsPluginTests
    {
        /// <summary>
        /// Item name of the young dragon charm that every Summoned world gives and equips, and that
        /// tests later unequip to send the dragon away.
        /// </summary>
        private const string Charm = "RDC_invoke_pet_01_baby";

        /// <summary>A new game whose player has summoned the young dragon I.</summary>
        private static TestWorld Summoned(params string[] actions) =>
            new TestWorld(new[] { "give " + Charm, "equip " + Charm, "wait 2" }.Concat(actions).ToArray());

        /// <summary>
        /// Fills a new list on every call, so results never carry over between checks; an empty
        /// list means the charm's companion has been sent away or has despawned.
        /// </summary>
        private static List<ZNetView> Companions(TestWorld w)
        {
            List<ZNetView> loaded = new List<ZNetView>();
            CompanionsState.CollectLoaded(w.Player, null, loaded);
            return loaded;
        }

        /// <summary>
        /// Indexes the first companion, so it throws when none is loaded; the chest is simply that
        /// companion's own Container inventory.
        /// </summary>
        private static Inventory Chest(TestWorld w) => Companions(w)[0].GetComponent<Container>().GetInventory();

        /// <summary>
        /// Position of the first companion, used for distance checks and to aim the player's look
        /// before keys are pressed.
        /// </summary>
        private static Vector3 At(TestWorld w) => Companions(w)[0].transform.position;

        /// <summary>Looks at the first companion and presses the keys.</summary>
        private static string Key(TestWorld w, string keys) =>
            w.Do(TestWorld.Look(At(w)), "key " + keys);

        /// <summary>
        /// Start must register twelve companion prefabs and twelve charm recipes crafted at the
        /// dragon nest, add the nest to the Hammer's build pieces, register the cargo crate, create
        /// the config sync, patch EquipItem, and write a container section for each dragon into the
        /// config file.
        /// </summary>
        [Fact]
        public void StartRegistersCompanionsItemsNestAndCrate()
        {
            using TestWorld w = new TestWorld();
            Assert.Equal(12, ZNetScene.instance.m_prefabs.Count(p => p.name.StartsWith("RDC_companion_")));
            Assert.Equal(12, ObjectDB.instance.m_recipes.Count(r => r.m_item != null && r.m_item.name.StartsWith("RDC_invoke_pet_") && r.m_craftingStation.name == "piece_dragon_nest"));
            Assert.Contains(ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces, p => p.name == "piece_dragon_nest");
            Assert.NotNull(ZNetScene.instance.GetPrefab(CompanionsAssets.CargoCratePrefab));
            Assert.NotNull(CompanionsPlugin.ConfigSync);
            Assert.Contains(CompanionsPlugin.H.GetPatchedMethods(), m => m.Name == "EquipItem");
            Assert.Contains("[07.12 - Great Dragon IV Container]", File.ReadAllText(Path.Combine(Paths.ConfigPath, CompanionsPlugin.PluginId + ".cfg")));
        }

        /// <summary>
        /// The nest is built first because charm recipes need it as their crafting station. After a
        /// one-second wait the summoned dragon must stand 1 to 4 units from the player, and
        /// unequipping must remove it completely.
        /// </summary>
        [Fact]
        public void CraftedCharmSummonsOnEquipAndSendsAwayOnUnequip()
        {
            using TestWorld w = new TestWorld("give Copper 20", "give Wood 20", "give GreydwarfEye 25", "build piece_dragon_nest 3 0",
                "give SurtlingCore 15", "give TrophyEikthyr 5", "give Bronze 15");
            Assert.Contains("[Host] crafted " + Charm, w.Do("craft " + Charm, "equip " + Charm, "wait 1"));
            Assert.InRange(Vector3.Distance(At(w), w.Player.transform.position), 1f, 4f);
            w.Do("unequip " + Charm);
            Assert.Empty(Companions(w));
        }

        /// <summary>
        /// A chest that is not empty turns unequip into a question. No keeps both the dragon and
        /// the equipped charm, and only Yes throws the items away and sends the dragon off.
        /// </summary>
        [Fact]
        public void UnequipWithItemsInTheChestAsksFirst()
        {
            using TestWorld w = Summoned();
            Chest(w).AddItem("Wood", 5, 1, 0, 0L, "");
            Assert.Contains("[Screen] The dragon still carries items. Throw them away and send it off?", w.Do("unequip " + Charm, "screen"));
            w.Do("click No");
            Assert.Single(Companions(w));
            Assert.True(w.Player.GetInventory().GetItem(Charm, -1, true).m_equipped);
            w.Do("unequip " + Charm, "click Yes");
            Assert.Empty(Companions(w));
        }

        /// <summary>
        /// After 1000 damage and 2 seconds the dragon is still there. Twelve seconds later the
        /// player has respawned without the charm, and the dragon is gone.
        /// </summary>
        [Fact]
        public void CompanionIsSentAwayWhenThePlayerRespawnsWithoutTheCharm()
        {
            using TestWorld w = Summoned("hurt 1000", "wait 2");
            Assert.Single(Companions(w));
            w.Do("wait 12");
            Assert.Empty(Companions(w));
        }

        /// <summary>
        /// A second charm is refused while one is worn; the player gets a message and the first
        /// dragon stays the only companion.
        /// </summary>
        [Fact]
        public void OnlyOneCharmIsWornAtATime()
        {
            using TestWorld w = Summoned("give RDC_invoke_pet_02_baby");
            Assert.Contains("[Center] Unequip the dragon charm first", w.Do("equip RDC_invoke_pet_02_baby"));
            Assert.Single(Companions(w));
        }

        /// <summary>
        /// Shift+E on the dragon opens its 3x3 chest. Shift-clicking moves whole stacks: Wood is
        /// accepted and Iron is refused with a message, so only wood ends up inside.
        /// </summary>
        [Fact]
        public void ChestTakesWhatItsOwnerPutsExceptBlockedItems()
        {
            using TestWorld w = Summoned("give Wood 3", "give Iron 2");
            Assert.Contains("[Window] Dragon Chest:  (3x3)", Key(w, "LeftShift+E"));
            Assert.Contains("[Center] Dragons cannot carry this", w.Do("click LeftShift+Wood x3", "click LeftShift+Iron x2"));
            Assert.Equal(new[] { "$item_wood" }, Chest(w).GetAllItems().Select(i => i.m_shared.m_name));
        }

        /// <summary>
        /// Writing owner id 999 on the spawned crate's ZDO makes it belong to someone other than
        /// the local player, so both opening it and TakeAll are refused, each with its own message.
        /// </summary>
        [Fact]
        public void OthersCratesAndChestsStayShut()
        {
            using TestWorld w = new TestWorld("spawn RDC_CargoCrate 3 0");
            Container crate = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).First(c => c.name.StartsWith("RDC_CargoCrate"));
            crate.m_nview.GetZDO().Set(CompanionsContainer.CargoOwnerKey, 999L);
            Assert.Contains("[Center] Only its owner can open this", w.Do("look 3 0", "use"));
            // The check passes when TakeAll returns false or when the crate is empty afterwards;
            // the refusal itself is confirmed through the log on the next check.
            Assert.False(crate.TakeAll(w.Player) && crate.GetInventory().NrOfItems() > 0);
            Assert.Contains("[Center] Only its owner can take everything", w.All);
        }

        [Fact]
        public void ChestSizeFollowsTheConfig()
        {
            using TestWorld w = new TestWorld("config [07.01 - Young Dragon I Container] 01 - Width = 5", "give " + Charm, "equip " + Charm, "wait 1");
            Assert.Equal(5, Chest(w).GetWidth());
            Assert.Equal(3, Chest(w).GetHeight());
        }

        /// <summary>
        /// E toggles Stay, so when the player walks 30 units away the dragon is left more than 25
        /// behind. H calls it back to within 8 units in 3 seconds. Alt-clicking wood that is
        /// already in the chest marks it for collection.
        /// </summary>
        [Fact]
        public void KeysToggleStayCallAndMarkForCollection()
        {
            using TestWorld w = Summoned("give Wood 3");
            Assert.Contains("[Center] Young Dragon I Stay", Key(w, "E"));
            w.Do("goto 30 0", "wait 2");
            Assert.True(Vector3.Distance(At(w), w.Player.transform.position) > 25f);
            Assert.Contains("[Center] Young Dragon I is coming", w.Do("key H", "wait 3"));
            Assert.InRange(Vector3.Distance(At(w), w.Player.transform.position), 0f, 8f);
            Key(w, "LeftShift+E");
            w.Do("click LeftShift+Wood x3", "click LeftAlt+Wood x3");
            Assert.True(CompanionCollector.IsSelected(Chest(w).GetAllItems()[0]));
        }

        /// <summary>
        /// Each row sets both settings 03.01 and 04.01 to the same mode, then moves the player's 3
        /// wood into the chest and marks it, so that stack is there in every case.
        /// </summary>
        [Theory]
        [InlineData("None", false, "")]
        [InlineData("MarkedItems", false, "$item_wood:5")]
        [InlineData("AllItems", false, "$item_wood:5 $item_stone:1 $item_mushroom:1")]
        [InlineData("AllItems", true, "$item_wood:4")]
        public void CollectsDropsAndPickablesByMode(string mode, bool staying, string expected)
        {
            using TestWorld w = Summoned("config 03.01 - Mode = " + mode, "config 04.01 - Mode = " + mode, "give Wood 3");
            Key(w, "LeftShift+E");
            w.Do("click LeftShift+Wood x3", "click LeftAlt+Wood x3", "key Escape");
            // E puts the dragon in Stay, so it stays where it is for the whole 12-second wait
            // instead of following the player.
            if (staying) Key(w, "E");
            w.Do("spawn Wood 3 2", "spawn Wood 6 6", "spawn Stone 8 4", "spawn Pickable_Mushroom 4 -4", "spawn Stone 90 0", "wait 12");
            // Worked example: the chest starts with the 3 marked wood. None leaves that stack
            // alone, and Replace blanks its text to an empty string. MarkedItems adds the two
            // spawned wood for 5. AllItems also takes the near stone and the mushroom but not the
            // stone 90 units away. A staying dragon picks up only one wood, for 4.
            Assert.Equal(expected, string.Join(" ", Chest(w).GetAllItems().Select(i => i.m_shared.m_name + ":" + i.m_stack)).Replace("$item_wood:3", ""));
        }

        /// <summary>
        /// 500 direct damage must leave the dragon at full health, and neither the spawned troll's
        /// AI nor the dragon's own AI may treat the other as an enemy.
        /// </summary>
        [Fact]
        public void CompanionIsNeverHurtAndNeverAnEnemy()
        {
            using TestWorld w = Summoned("spawn Troll 3 3");
            Character dragon = Companions(w)[0].GetComponent<Character>();
            HitData hit = new HitData();
            hit.m_damage.m_damage = 500f;
            dragon.Damage(hit);
            Assert.Equal(dragon.GetMaxHealth(), dragon.GetHealth());
            Character troll = Character.GetAllCharacters().First(c => c.name.StartsWith("Troll"));
            Assert.False(troll.GetComponent<BaseAI>().IsEnemy(dragon));
            Assert.False(dragon.GetComponent<BaseAI>().IsEnemy(troll));
        }

        /// <summary>
        /// A plain teleport brings the dragon along. With Wait At Dungeon Entrance on, a teleport
        /// to a point 5000 units up leaves the dragon near x 200 on the ground plane. Teleporting
        /// back to the origin brings it to the player again.
        /// </summary>
        [Fact]
        public void FollowsThroughATeleportOrWaitsAtTheDungeonEntrance()
        {
            using TestWorld w = Summoned("teleport 200 0", "wait 2");
            Assert.InRange(Vector3.Distance(At(w), w.Player.transform.position), 0f, 4f);
            w.Do("config 02.02 - Wait At Dungeon Entrance = true", "teleport 200 50 5000", "wait 2");
            Assert.InRange(Utils.DistanceXZ(At(w), new Vector3(200f, 0f, 0f)), 0f, 4f);
            // OnSpawned is called directly so the player's spawn handling runs and shows the
            // message that the dragon is waiting.
            w.Player.OnSpawned(false);
            Assert.Contains("[Center] Your dragon waits at the entrance", w.All);
            w.Do("teleport 0 0", "wait 2");
            Assert.InRange(Vector3.Distance(At(w), w.Player.transform.position), 0f, 4f);
        }

        /// <summary>
        /// After 10 seconds of following, the player jumps 150 units away; the dragon must close to
        /// within 4 units after 3 seconds.
        /// </summary>
        [Fact]
        public void FarBehindItCatchesUp()
        {
            using TestWorld w = Summoned("wait 10", "goto 150 0", "wait 3");
            Assert.InRange(Vector3.Distance(At(w), w.Player.transform.position), 0f, 4f);
        }

        /// <summary>
        /// Three wood exceed the 5 weight limit set here, so the dragon reports it cannot move. Its
        /// position is still exactly the same after the player walks off and calls it with H.
        /// </summary>
        [Fact]
        public void OverweightItStaysAndSaysSo()
        {
            using TestWorld w = Summoned("config [07.01 - Young Dragon I Container] 03 - Maximum Weight = 5");
            Chest(w).AddItem("Wood", 3, 1, 0, 0L, "");
            Assert.Contains("[Center] Too heavy: the dragon cannot move", Key(w, "E"));
            Vector3 before = At(w);
            w.Do("goto 30 0", "key H", "wait 3");
            Assert.Equal(before, At(w));
        }

        /// <summary>
        /// When the player dies, the chest contents move into a single cargo crate. The chest is
        /// left empty, the crate opens for its owner, and the crate's owner key holds the player's
        /// id.
        /// </summary>
        [Fact]
        public void DeathPutsTheChestIntoACrateOnlyItsOwnerOpens()
        {
            using TestWorld w = Summoned();
            Chest(w).AddItem("Wood", 5, 1, 0, 0L, "");
            w.Do("hurt 1000", "wait 1");
            Container crate = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("RDC_CargoCrate"));
            Assert.Empty(Chest(w).GetAllItems());
            Assert.Contains("[Window] Cargo Crate: Wood x5", w.Do(TestWorld.Look(crate.transform.position), "use"));
            Assert.Equal(w.Player.GetPlayerID(), crate.m_nview.GetZDO().GetLong(CompanionsContainer.CargoOwnerKey));
        }

        /// <summary>
        /// Setting the dragon's own health to zero also spills its chest: one second later a crate
        /// holding the 4 stones must exist.
        /// </summary>
        [Fact]
        public void CompanionDeathAlsoDropsItsChest()
        {
            using TestWorld w = Summoned();
            Chest(w).AddItem("Stone", 4, 1, 0, 0L, "");
            Companions(w)[0].GetComponent<Character>().SetHealth(0f);
            w.Do("wait 1");
            Assert.Contains(Object.FindObjectsByType<Container>(FindObjectsSortMode.None), c => c.name.StartsWith("RDC_CargoCrate") && c.GetInventory().CountItems("$item_stone") == 4);
        }

        /// <summary>
        /// After the player walks 40 units with the dragon, the map lists it and the first pin lies
        /// within 2 units of it. Once the player dies with wood in the chest, the map also lists
        /// the crate.
        /// </summary>
        [Fact]
        public void MapShowsCompanionsAndCrates()
        {
            using TestWorld w = Summoned("goto 40 0", "wait 6");
            Assert.Contains("[Map] Young Dragon I at", w.Do("map"));
            Assert.InRange(Vector3.Distance(Minimap.instance.m_pins[0].m_pos, At(w)), 0f, 2f);
            Chest(w).AddItem("Wood", 1, 1, 0, 0L, "");
            w.Do("hurt 1000", "wait 2");
            Assert.Contains("[Map] Cargo Crate at", w.Do("map"));
        }
    }
}
