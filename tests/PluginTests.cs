/*
 * Plays scripted TestWorld sessions against the animal companions: prefabs and config at start,
 * the pet console command, the follow, stay and work orders, the companion window and its buttons,
 * the Lair piece, rituals, knockout and revival, raven post, lox unloading, herd swaps and
 * talents. The active companion is read through Manager.Pet, which the tests expect to be null
 * while the companion is knocked out and to point to the new animal after an adoption. Learn
 * writes a talent rank into Manager.Active and pushes it to the spawned pet's ZDO, so the live
 * animal uses it right away. Several tests set SwapCooldownMinutes to zero so that a second
 * adoption or a herd swap is not blocked.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Companions.Tests
{
    /// <summary>The jobs of the Plugin class (animal companions, Lair, pet command, window).</summary>
    public class PluginTests
    {
        /// <summary>
        /// Expression-bodied, so Manager.Pet is read again on every use and always reflects the
        /// latest adoption, knockout or revival.
        /// </summary>
        private static Companion Pet => Manager.Pet;

        /// <summary>
        /// Startup must log the species and talent counts, give each of the five species' prefabs a
        /// Companion component (and the raven also a RavenBird), register the Lair with its Wood,
        /// DeerHide and Resin cost and its localized name, write CatchUpDistance into the config
        /// file, and leave the pet command reporting that there is no companion yet.
        /// </summary>
        [Fact]
        public void StartsWithPrefabsPieceConfigAndCommand()
        {
            using TestWorld w = new TestWorld();
            Assert.Contains("Companions of Valteren 0.1.0 loaded (5 species, 60 talents)", w.All);
            foreach (string p in new[] { "NC_wolf", "NC_boar", "NC_raven", "NC_troll", "NC_lox" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(p).GetComponent<Companion>());
            Assert.NotNull(ZNetScene.instance.GetPrefab("NC_raven").GetComponent<RavenBird>());
            Piece lair = ZNetScene.instance.GetPrefab("NC_Lair").GetComponent<Piece>();
            Assert.Equal("Wood:10,DeerHide:4,Resin:4", string.Join(",", lair.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal("Companion Lair", Localization.instance.Localize("$nc_lair"));
            Assert.Contains("CatchUpDistance = 40", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            Assert.Contains("[Console] No companion. Ctrl+U to choose one.", w.Do("console pet info"));
        }

        /// <summary>
        /// Runs the pet command's subcommands in order. An unknown species lists the valid ones; xp
        /// 100 raises level 1 to level 2; level 40 is reported as 30 and level 0 as 1, so the
        /// command clamps to that range; an unknown word prints the usage line.
        /// </summary>
        [Fact]
        public void PetCommandAnswersEverySubcommand()
        {
            using TestWorld w = new TestWorld();
            Assert.Contains("Species: wolf, boar, raven, troll, lox", w.Do("console pet adopt dragon"));
            Assert.Contains("Active companion: boar", w.Do("console pet adopt boar", "wait 1"));
            Assert.Contains("reached level 2", w.Do("console pet xp 100"));
            w.Do("console pet level 40", "console pet bond 90", "console pet ritual");
            Assert.Contains("Boar (boar) level 30, xp 0/", w.Do("console pet info"));
            Assert.Contains("bond 90, rituals 3", w.Do("console pet info"));
            Assert.Contains("level 1,", w.Do("console pet level 0", "console pet info"));
            Assert.Contains("Companion lines reloaded (51 sections)", w.Do("console pet lines"));
            // Moves the pet 80 units away, so call has to bring it back to within 10 units
            // immediately, with no wait in between.
            Pet.transform.position = new Vector3(80f, 0f, 0f);
            w.Do("console pet call");
            Assert.True(Vector3.Distance(Pet.transform.position, w.Player.transform.position) < 10f);
            w.Do("console pet window");
            Assert.True(CompanionUI.IsOpen);
            // Escape closes the window first, and the unknown subcommand dance is then answered
            // with the usage list.
            Assert.Contains("Companions: window | info", w.Do("key Escape", "console pet dance"));
            Assert.Contains("All companions of this character removed.", w.Do("console pet reset"));
            Assert.Contains("No companion", w.Do("console pet info"));
        }

        /// <summary>
        /// Ctrl+U with Choose adopts the wolf as the first companion. U cycles the orders: after
        /// Stay the wolf remains more than 15 units behind when the player walks 20 away, and after
        /// Follow it closes to within 6 units.
        /// </summary>
        [Fact]
        public void FirstAdoptionThenOrdersFollowStayWork()
        {
            using TestWorld w = new TestWorld("key LeftControl+U", "click Choose", "key Escape", "wait 1");
            Assert.Equal("wolf", Pet.SpeciesId);
            Assert.Contains("Wolf: Stay", w.Do("key U"));
            w.Do("goto 20 0", "wait 4");
            Assert.True(Vector3.Distance(Pet.transform.position, w.Player.transform.position) > 15f);
            Assert.Contains("Wolf: Follow", w.Do("key U"));
            w.Do("wait 6");
            Assert.True(Vector3.Distance(Pet.transform.position, w.Player.transform.position) < 6f);

            // A zero cooldown lets the boar be adopted right after the wolf; two presses of U then
            // reach Work.
            Plugin.SwapCooldownMinutes.Value = 0f;
            w.Do("console pet adopt boar", "wait 1");
            Assert.Contains("Boar: Work", w.Do("key U", "key U"));
            w.Do("spawn Pickable_Mushroom 22 3", "wait 8");
            // An empty result means the working boar has picked the mushroom spawned near the
            // player.
            Assert.Empty(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// With a Flint dropped 5 units ahead and looked at, U sends the raven to fetch it, and
        /// within 8 seconds exactly one flint is in the inventory. A flint 40 units away is refused
        /// as too far.
        /// </summary>
        [Fact]
        public void RavenFetchesTheItemLookedAt()
        {
            using TestWorld w = new TestWorld("console pet adopt raven", "wait 1", "spawn Flint 5 0", "look 5 0");
            Assert.Contains("I'll bring it to you.", w.Do("key U"));
            Assert.Contains("Raven brought you 1× Flint", w.Do("wait 8"));
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_flint"));
            Assert.Contains("Too far for the raven", w.Do("spawn Flint 40 0", "look 40 0", "key U"));
        }

        /// <summary>
        /// Goes through the COMPANION, TALENTS and HERD tabs of the window opened with Ctrl+U.
        /// Rename, Feed and Stay act on the boar, one talent is raised and then reset for 100
        /// coins, after which the panel shows 11 free points at level 12. Opening the saddlebags
        /// closes the window, and Adopt on the HERD tab needs a Lair.
        /// </summary>
        [Fact]
        public void WindowButtonsDoWhatTheySay()
        {
            using TestWorld w = new TestWorld("console pet adopt boar", "console pet level 12", "wait 1", "key LeftControl+U", "click COMPANION");
            Assert.Contains("Name saved.", w.Do("field 1", "type Snout", "click Rename", "screen"));
            Assert.Equal("Snout", Pet.PetName);
            // Renaming with an empty field restores the species name, Boar, instead of leaving the
            // name blank.
            w.Do("field 1", "type ", "click Rename");
            Assert.Equal("Boar", Pet.PetName);
            Assert.Contains("You have none of its favorite food.", w.Do("click Feed favorite food", "screen"));
            w.Do("click Stay");
            Assert.Equal(Mode.Stay, Pet.Mode);
            // The talent button's label includes its current rank out of the maximum, so the click
            // must match the label text exactly.
            w.Do("click TALENTS", "click Snuffling  0/5");
            Assert.Contains("Talent raised.", w.Do("click Learn / raise talent", "screen"));
            Assert.Equal(1, Manager.Active.Rank("b_forage"));
            // The reset first fails and lists the missing coins, then succeeds once 100 coins are
            // given.
            Assert.Contains("Missing: 100× Coins", w.Do("click Reset talents (100× Coins)", "screen"));
            Assert.Contains("Talents reset", w.Do("give Coins 100", "click Reset talents (100× Coins)", "screen"));
            Assert.Contains("Free talent points: 11", w.Do("click COMPANION", "screen"));
            Assert.Contains("Saddlebags", w.Do("click Open saddlebags"));
            Assert.False(CompanionUI.IsOpen);
            w.Do("key Escape", "key LeftControl+U", "click HERD");
            Assert.Contains("rituals, swapping and reviving need a Lair", w.Do("click Adopt", "screen"));
            w.Do("key Escape");
            Assert.False(CompanionUI.IsOpen);
        }

        /// <summary>
        /// Use pets the boar and alternate use opens its saddlebags. Feeding checks the food: stone
        /// is refused, the first raspberry is eaten as its favorite, and the second is refused
        /// because it is full, so one of the two raspberries is left.
        /// </summary>
        [Fact]
        public void CompanionAnswersPettingBagAndFood()
        {
            using TestWorld w = new TestWorld("console pet adopt boar", "wait 6");
            w.Do(TestWorld.Look(Pet.transform.position));
            Assert.Contains("That feels nice.", w.Do("use"));
            Assert.Contains("[Window] Saddlebags", w.Do("use alt"));
            w.Do("key Escape", "give Raspberry 2", "give Stone 1");
            Assert.Contains("I don't eat that.", w.Do("wait 2", "use Stone"));
            Assert.Contains("My favourite!", w.Do("wait 2", "use Raspberry"));
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_raspberry"));
            Assert.Contains("I'm full", w.Do("wait 2", "use Raspberry"));
        }

        /// <summary>
        /// Building without materials fails with missing requirements. With Wood 10, DeerHide 4 and
        /// Resin 4 the Lair is placed; use opens its menu and alternate use opens its chest.
        /// </summary>
        [Fact]
        public void LairBuildsOpensAndHoldsTheChest()
        {
            using TestWorld w = new TestWorld("build NC_Lair 3 3");
            Assert.Contains("Missing requirements", w.All);
            w.Do("give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 3 3", "look 3 3");
            Assert.Contains("At the Lair", w.Do("use", "screen"));
            Assert.Contains("[Window] Lair chest", w.Do("key Escape", "use alt"));
        }

        /// <summary>
        /// At level 9 next to a Lair, the growth ritual first lists what is missing. Once a
        /// HardAntler and five cooked deer meat are in the inventory, it counts one ritual and uses
        /// up the antler.
        /// </summary>
        [Fact]
        public void RitualNeedsTheOfferingAtALair()
        {
            using TestWorld w = new TestWorld("console pet adopt wolf", "wait 1", "console pet level 9",
                "give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 1 1", "key LeftControl+U", "click COMPANION");
            Assert.Contains("Missing: ", w.Do("click Growth ritual", "screen"));
            w.Do("give HardAntler 1", "give CookedDeerMeat 5", "click Growth ritual");
            Assert.Contains("rituals 1", w.Do("key Escape", "console pet info"));
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_hardantler"));
        }

        /// <summary>
        /// With b_pouch learned, five stacks of 50 stone go into the bags. Zero health then knocks
        /// the boar out instead of killing it: Pet becomes null and U replies that it is still
        /// knocked out. Revive at the Lair with a raspberry brings it back; the final 50 stone in
        /// the inventory are what the talent reset handed out of the 250 loaded.
        /// </summary>
        [Fact]
        public void KnockoutInsteadOfDeathThenReviveAtTheLair()
        {
            using TestWorld w = new TestWorld("console pet adopt boar", "wait 1", "console pet level 12",
                "give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 1 1");
            Learn("b_pouch");
            for (int i = 0; i < 5; i++) Pet.Bag.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
            Pet.GetComponent<Character>().SetHealth(0f);
            w.Do("wait 1");
            Assert.Contains("Boar is knocked out", w.All);
            Assert.Null(Pet);
            Assert.Contains("still knocked out", w.Do("key U"));
            // Talents reset while it is knocked out: the saddlebags' second row goes back to the player.
            w.Do("give Coins 100", "key LeftControl+U", "click TALENTS", "click Reset talents (100× Coins)", "click COMPANION");
            Assert.Contains("gets back on its feet", w.Do("give Raspberry 1", "click Revive", "screen"));
            w.Do("key Escape", "wait 2");
            Assert.NotNull(Pet);
            Assert.Equal(50, w.Player.GetInventory().CountItems("$item_stone"));
        }

        /// <summary>
        /// After its owner dies, the wolf comes back on its own within 15 seconds, logs a greeting,
        /// and info reports it as spawned.
        /// </summary>
        [Fact]
        public void ComesBackAfterItsOwnerDied()
        {
            using TestWorld w = new TestWorld("console pet adopt wolf", "wait 3", "hurt 1000", "wait 15");
            Assert.Contains("You're back!", w.All);
            Assert.Contains("spawned True", w.Do("console pet info"));
        }

        /// <summary>
        /// The player's attack leaves the wolf's health unchanged, and BaseAI.IsEnemy does not
        /// treat the two as enemies. A Greyling spawned 4 units away is killed within 6 seconds,
        /// and the kill is counted for the active companion.
        /// </summary>
        [Fact]
        public void CompanionsNeitherHurtNorAreHurtByFriends()
        {
            using TestWorld w = new TestWorld("console pet adopt wolf", "wait 1");
            Character wolf = Pet.GetComponent<Character>();
            float hp = wolf.GetHealth();
            w.Do(TestWorld.Look(wolf.transform.position), "attack");
            Assert.Equal(hp, wolf.GetHealth());
            Assert.False(BaseAI.IsEnemy(wolf, w.Player));

            w.Do("spawn Greyling 4 0", "wait 6");
            Assert.DoesNotContain(Object.FindObjectsByType<Character>(FindObjectsSortMode.None), c => c.name.StartsWith("Greyling"));
            Assert.Contains("xp", w.Do("console pet info"));
            Assert.NotEqual(0, Manager.Active.Kills);
        }

        /// <summary>
        /// Hover name and text show the species. SetLevel 3 leaves the level at 1. Copper in the
        /// saddlebags stops the player's teleport with a message, so x stays 0; after the bags are
        /// emptied the teleport goes through. Escape after Ctrl+U closes the window without opening
        /// the game menu.
        /// </summary>
        [Fact]
        public void HoverLevelLockPortalAndMenuRules()
        {
            using TestWorld w = new TestWorld("console pet adopt boar", "wait 1");
            Character boar = Pet.GetComponent<Character>();
            Assert.Equal("Boar", boar.GetHoverName());
            Assert.Contains("Boar", boar.GetHoverText());
            boar.SetLevel(3);
            Assert.Equal(1, boar.GetLevel());
            Pet.Bag.GetInventory().AddItem("Copper", 1, 1, 0, 0L, "");
            Assert.Contains("can't pass through a portal", w.Do("teleport 100 100"));
            Assert.Equal(0f, w.Player.transform.position.x);
            Pet.Bag.GetInventory().RemoveAll();
            w.Do("teleport 100 100");
            Assert.Equal(100f, w.Player.transform.position.x);
            w.Do("key LeftControl+U", "key Escape");
            Assert.False(global::Menu.IsVisible());
        }

        /// <summary>
        /// Each press of U, 2 seconds apart, moves to the next order and speaks its line. After the
        /// language setting changes, the same press answers in Polish. The language is set back to
        /// English before the dig check.
        /// </summary>
        [Fact]
        public void SpeaksInEnglishOrPolishAndBoarDigs()
        {
            using TestWorld w = new TestWorld("console pet adopt boar", "wait 1");
            Assert.Contains("Right behind you.", w.Do("key U", "wait 2", "key U", "wait 2", "key U"));
            Assert.Contains("Poczekam tutaj.", w.Do("setting Language = Polish", "wait 2", "key U"));
            w.Do("setting Language = English");

            Learn("b_dig");
            // NextDig is set to 1 so that a dig comes due within the following 8-second wait.
            Manager.Active.NextDig = 1;
            Assert.Contains("Boar dug up: ", w.Do("wait 8"));
        }
        /// <summary>
        /// Sets the talent to rank 1 in the active companion's data, then pushes that data to the
        /// spawned pet's ZDO so the change reaches the live animal.
        /// </summary>
        private static void Learn(string talent)
        {
            Manager.Active.Talents[talent] = 1;
            Manager.PushToZdo(Pet, Manager.Active);
        }

        /// <summary>
        /// An empty pouch cannot be sent. Three amber sent to the Lair mailbox arrive within 45
        /// seconds, and collecting the mailbox moves that one stack to the player. After
        /// r_messenger is learned, typing the player's name sends 2 rubies, which a raven delivers
        /// within 45 seconds.
        /// </summary>
        [Fact]
        public void RavenPostReachesTheLairMailboxAndAPlayer()
        {
            using TestWorld w = new TestWorld("console pet adopt raven", "wait 1",
                "give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 2 2", "key LeftControl+U", "click COMPANION");
            Assert.Contains("pouch is empty", w.Do("click Send the pouch to the Lair mailbox", "screen"));
            Pet.Bag.GetInventory().AddItem("Amber", 3, 1, 0, 0L, "");
            w.Do("click Send the pouch to the Lair mailbox");
            Assert.Contains("delivered your parcel to the Lair mailbox", w.Do("key Escape", "wait 45"));
            w.Do("key LeftControl+U", "click COMPANION");
            Assert.Contains("Collected 1 stacks.", w.Do("click Collect the mailbox (1 stacks)", "screen"));
            Assert.Equal(3, w.Player.GetInventory().CountItems("$item_amber"));

            Pet.Bag.GetInventory().AddItem("Ruby", 2, 1, 0, 0L, "");
            // Before r_messenger is learned the Send to player button does not exist, so the click
            // reports that there is no such button.
            Assert.Contains("no button: Send to player", w.Do("click Send to player"));
            Learn("r_messenger");
            w.Do("wait 1", "field 2", "type Player", "click Send to player", "key Escape");
            Assert.Contains("A raven lands next to you with a parcel from Player!", w.Do("wait 45"));
            Assert.Equal(2, w.Player.GetInventory().CountItems("$item_ruby"));
        }

        /// <summary>
        /// Unloading the lox puts all 20 stones into the chest of the Lair within 6 units. After
        /// the wolf and then the lox are adopted, Make active on the HERD tab switches back to the
        /// wolf.
        /// </summary>
        [Fact]
        public void LoxUnloadsAndHerdSwapsAtTheLair()
        {
            using TestWorld w = new TestWorld();
            Plugin.SwapCooldownMinutes.Value = 0f;
            w.Do("console pet adopt lox", "wait 1", "give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 2 2");
            Pet.Bag.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
            w.Do("key LeftControl+U", "click COMPANION");
            Assert.Contains("Saddlebags unloaded.", w.Do("click Unload the lox's saddlebags", "screen"));
            Assert.Equal(20, Lair.Nearest(w.Player.transform.position, 6f).Chest.GetInventory().CountItems("$item_stone"));

            w.Do("key Escape", "console pet adopt wolf", "console pet adopt lox", "key LeftControl+U", "click HERD");
            Assert.Contains("Wolf is now your companion.", w.Do("click Make active", "screen"));
            Assert.Equal("wolf", Manager.Roster.Active);
        }
        /// <summary>
        /// A working boar puts a picked mushroom into its bags. After three 50-stone stacks are
        /// added and b_pantry is learned, the mushroom ends up in the chest of the Lair at 4, -4. A
        /// working troll with t_haul breaks a spawned rock and keeps at least two stone.
        /// </summary>
        [Fact]
        public void WorkTalentsFillTheBagsAndEmptyThemIntoAChest()
        {
            using TestWorld w = new TestWorld();
            Plugin.SwapCooldownMinutes.Value = 0f;
            w.Do("console pet adopt boar", "wait 1", "key U", "key U", "spawn Pickable_Mushroom 3 3", "wait 8");
            Assert.Equal(1, Pet.Bag.GetInventory().CountItems("$item_mushroom"));
            w.Do("give Wood 10", "give DeerHide 4", "give Resin 4", "build NC_Lair 4 -4");
            for (int i = 0; i < 3; i++) Pet.Bag.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
            Learn("b_pantry");
            w.Do("wait 8");
            Assert.Equal(1, Lair.Nearest(new Vector3(4f, 0f, -4f), 1f).Chest.GetInventory().CountItems("$item_mushroom"));

            w.Do("console pet adopt troll", "wait 1", "key U", "key U", "spawn Rock_3 5 0");
            Learn("t_haul");
            w.Do("wait 12");
            Assert.Empty(Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None));
            Assert.True(Pet.Bag.GetInventory().CountItems("$item_stone") >= 2);
        }

        /// <summary>
        /// w_lick raises the wolf from half health within 8 seconds. With w_rescue and w_taunt
        /// learned and the player at 20% health, a Greyling is placed 3 units away and aimed at the
        /// player; within 2 seconds the wolf's buff must be active and the Greyling must be
        /// targeting the wolf.
        /// </summary>
        [Fact]
        public void FightTalentsAnswerWhatHappensToTheOwner()
        {
            using TestWorld w = new TestWorld("console pet adopt wolf", "wait 1");
            Character wolf = Pet.GetComponent<Character>();
            Learn("w_lick");
            wolf.SetHealth(wolf.GetMaxHealth() / 2f);
            w.Do("wait 8");
            Assert.True(wolf.GetHealth() > wolf.GetMaxHealth() / 2f);

            Learn("w_rescue");
            Learn("w_taunt");
            w.Player.SetHealth(w.Player.GetMaxHealth() * 0.2f);
            w.Do("spawn Greyling 30 0");
            MonsterAI foe = Object.FindObjectsByType<MonsterAI>(FindObjectsSortMode.None).First(a => a.name.StartsWith("Greyling"));
            foe.transform.position = w.Player.transform.position + Vector3.right * 3f;
            foe.SetTarget(w.Player);
            w.Do("wait 2");
            Assert.True(Pet.BuffUntil > Time.time);
            Assert.Equal(wolf, foe.GetTargetCreature());
        }
    }
}
