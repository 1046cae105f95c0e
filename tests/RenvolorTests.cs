/*
 * Exercises the humanoid companions built from CompanionSetup and its helper components: config
 * defaults, the shrine piece and its roster menu, the HUD panel, the Harmony handlers, the job
 * rules that pause following, and graves with timed respawns. Spawn assembles an HC_Companion
 * prefab from components when the scene has none, then writes the owner id and name into the new
 * object's ZDO so the mod treats it as the player's companion. Named finds a living companion by
 * its character name, and Shrine pays for the shrine, builds it and opens its menu. Roster and
 * respawn-queue entries are stored in the player's custom data, and the tests read and rewrite
 * them there directly.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Companions.Tests
{
    /// <summary>The other version's parts: settings, Odin's Shrine and the roster, the HUD panel, its handlers, follow pause, graves and respawns.</summary>
    public class RenvolorTests
    {
        /// <summary>A companion of the other version: its prefab is not in the mod, so the test builds one from the mod's parts.</summary>
        private static CompanionSetup Spawn(TestWorld w, string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("HC_Companion");
            // The prefab is created and added to the scene only once, so later calls reuse the
            // same registered prefab.
            if (prefab == null)
            {
                prefab = StandInWorld.NewPrefab("HC_Companion", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Humanoid),
                    typeof(CompanionAI), typeof(CompanionSetup), typeof(CompanionCombatAI), typeof(CompanionStamina), typeof(CompanionTalk));
                ZNetScene.instance.AddPrefab(prefab);
            }
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            // The owner is stored as the player id in text form. Owner and name are both set
            // before the short wait so that the mod's next update sees a named, owned companion.
            zdo.Set(CompanionSetup.OwnerHash, w.Player.GetPlayerID().ToString());
            zdo.Set(CompanionSetup.NameHash, name);
            go.GetComponent<Character>().m_name = name;
            // A 0.2-second wait lets the new companion's components run their first updates before
            // it is returned.
            w.Do("wait 0.2");
            return go.GetComponent<CompanionSetup>();
        }

        /// <summary>
        /// Dead bodies are skipped, so after a death this returns the respawned companion, or null
        /// while it is still waiting to respawn.
        /// </summary>
        private static CompanionSetup Named(string name) =>
            CompanionSetup.AllCompanions.FirstOrDefault(c => c.GetComponent<Character>().m_name == name && !c.GetComponent<Character>().IsDead());

        /// <summary>
        /// Gives exactly the default Stone 10 and Wood 5 cost, builds the shrine 3 units ahead,
        /// uses it, and returns the text of its menu screen.
        /// </summary>
        private static string Shrine(TestWorld w) => w.Do("give Stone 10", "give Wood 5", "build HC_CompanionShrine 0 3", "look 0 3", "use", "screen");

        /// <summary>
        /// The config file must contain each section with its default, for example a 300-second
        /// respawn delay, protection switched on, Foods set to * and the shrine recipe.
        /// </summary>
        [Fact]
        public void SettingsAreInTheConfigFileWithTheirDefaults()
        {
            using TestWorld w = new TestWorld();
            string cfg = File.ReadAllText(w.Host.Plugins.OfType<CompanionsPlugin>().Single().Config.ConfigFilePath);
            foreach (string s in new[] { "[Roster]", "AutoRespawnDelaySeconds = 300", "[General]", "ProtectCompanions = true", "[Cooking]", "Foods = *", "[Shrine]", "ShrineRecipe = Stone:10,Wood:5" })
                Assert.Contains(s, cfg);
        }

        /// <summary>
        /// The shrine's cost matches the config default and it is on the Hammer's build list. With
        /// no companion added yet, its menu says the roster is empty, and OK closes every screen.
        /// </summary>
        [Fact]
        public void ShrineIsOnTheHammerAndShowsAnEmptyRoster()
        {
            using TestWorld w = new TestWorld();
            Piece shrine = ZNetScene.instance.GetPrefab("HC_CompanionShrine").GetComponent<Piece>();
            Assert.Equal("Stone:10,Wood:5", string.Join(",", shrine.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Contains(shrine.gameObject, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            string menu = Shrine(w);
            Assert.Contains("[Screen] Odin's Shrine", menu);
            Assert.Contains("[Screen] No companions on your roster in this world yet.", menu);
            Assert.DoesNotContain("[Screen]", w.Do("click OK", "screen"));
        }

        /// <summary>
        /// The panel exists from the start but shows no health line until a companion is spawned;
        /// then it shows the companion's name and health of 10 out of 10.
        /// </summary>
        [Fact]
        public void HudPanelExistsAndHidesWithoutACompanion()
        {
            using TestWorld w = new TestWorld();
            Assert.NotNull(CompanionHudPanel.Instance);
            Assert.DoesNotContain("[Screen] Health  ", w.Do("screen"));
            Spawn(w, "Astrid", new Vector3(2f, 0f, 0f));
            string hud = w.Do("screen");
            Assert.Contains("[Screen] Astrid", hud);
            Assert.Contains("[Screen] Health  10 / 10", hud);
        }

        /// <summary>
        /// About 13 seconds after spawning, the roster records the companion with its single stack
        /// of items. Destroying the companion marks it Lost, and Yes at the shrine brings back a
        /// companion that still holds the 7 wood and whose ZDO value for GenHash is 1.
        /// </summary>
        [Fact]
        public void ShrineShowsTheRosterAndBringsBackALostCompanion()
        {
            using TestWorld w = new TestWorld();
            Shrine(w);
            w.Do("click OK");
            CompanionSetup astrid = Spawn(w, "Astrid", new Vector3(2f, 0f, 0f));
            astrid.GetComponent<Humanoid>().GetInventory().AddItem("Wood", 7, 1, 0, 0L, "");
            Assert.Contains("[Roster] Added \"Astrid\" to your companion roster for this world (1 item(s))", w.Do("wait 13"));
            Assert.Contains("[Screen] Astrid: Alive", w.Do("use", "screen", "click OK"));
            astrid.GetComponent<ZNetView>().Destroy();
            string menu = w.Do("wait 0.2", "use", "screen");
            Assert.Contains("[Screen] Astrid: Lost", menu);
            Assert.Contains("Bring Astrid back here?", menu);
            Assert.Contains("Astrid has been recovered!", w.Do("click Yes"));
            CompanionSetup back = Named("Astrid");
            Assert.Equal(7, back.GetComponent<Humanoid>().GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, back.GetComponent<ZNetView>().GetZDO().GetInt(RENVOLOR_Roster.GenHash, 0));
        }

        /// <summary>
        /// The roster is saved one entry per line under HC_Roster_ plus the world id. A new Player
        /// object with the same id and the saved data, with an unreadable line added in front,
        /// replaces the old one; loading skips that line and still restores the companion.
        /// </summary>
        [Fact]
        public void RosterComesBackWithTheCharacterAndSkipsABadEntry()
        {
            using TestWorld w = new TestWorld();
            Spawn(w, "Astrid", new Vector3(2f, 0f, 0f));
            w.Do("wait 13");
            string key = "HC_Roster_" + ZNet.instance.GetWorldUID();
            string saved = w.Player.m_customData[key];
            Assert.Single(saved.Split('\n', System.StringSplitOptions.RemoveEmptyEntries));
            // The character logs in again: a new player object with the saved data, one entry of it unreadable.
            GameObject again = new GameObject("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player), typeof(Skills));
            Player p = again.GetComponent<Player>();
            p.SetPlayerID(w.Player.GetPlayerID(), "Player");
            p.m_customData[key] = "not-a-roster-entry\n" + saved;
            Object.Destroy(w.Player.gameObject);
            // The old player object is destroyed and the new one is made the local player, so the
            // roster is read from the new object's custom data.
            Player.m_localPlayer = p;
            string log = w.Do("wait 0.2", "look 0 3");
            // The skip message may be logged during the wait or when the shrine menu reads the
            // roster, so both logs are searched together.
            Assert.Contains("[Roster] Skipped an unreadable roster entry", log + Shrine(w));
            Assert.Equal("Astrid", RENVOLOR_Roster.GetRoster().Single().Key.Name);
        }

        /// <summary>
        /// Every listed game method must have a patch owned by the mod's Harmony id. The checks
        /// that follow show ordinary players and creatures are left alone: the player runs, is not
        /// crouching and takes input; a spawned boar runs, drops from 10 to 6 health after one
        /// 4-slash hit and dies on the third; an ordinary grave opens normally; and the player's
        /// death shows its message and sets ReturnLogic.OwnerDead.
        /// </summary>
        [Fact]
        public void HandlersAreAppliedAndLeavePlayersAndCreaturesAlone()
        {
            using TestWorld w = new TestWorld();
            foreach (MethodBase m in new MethodBase[]
            {
                AccessTools.Method(typeof(Character), "Damage"), AccessTools.Method(typeof(Character), "OnDeath"), AccessTools.Method(typeof(Character), "SetRun"),
                AccessTools.Method(typeof(Character), "IsCrouching"), AccessTools.Method(typeof(Character), "OnJump"), AccessTools.Method(typeof(Character), "UpdateGroundContact"),
                AccessTools.Method(typeof(Player), "OnDeath"), AccessTools.Method(typeof(Player), "OnSpawned"), AccessTools.Method(typeof(Player), "TakeInput"),
                AccessTools.Method(typeof(Game), "SavePlayerProfile"), AccessTools.Method(typeof(TombStone), "Interact"), AccessTools.Method(typeof(TombStone), "UpdateDespawn"),
                AccessTools.Method(typeof(ZNetScene), "Destroy"), AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(Container), "Awake"),
                AccessTools.Method(typeof(Bed), "GetHoverText"), AccessTools.Method(typeof(BaseAI), "Follow"), AccessTools.Method(typeof(Hud), "InRadial"),
                AccessTools.Method(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }),
                AccessTools.Method(typeof(FishingFloat), "Setup"), AccessTools.Method(typeof(AutoJumpLedge), "OnTriggerStay"), AccessTools.Method(typeof(Pathfinding), "SetupAgents"),
            })
                Assert.Contains("caldebex.Companions", Harmony.GetPatchInfo(m).Owners);

            Player me = w.Player;
            me.SetRun(true);
            Assert.True(me.m_run);
            Assert.False(me.IsCrouching());
            Assert.True(me.TakeInput());
            w.Do("spawn Boar 4 0");
            Character boar = Character.GetAllCharacters().Single(c => c.m_name == "$enemy_boar");
            boar.SetRun(true);
            Assert.True(boar.m_run);
            HitData hit = new HitData();
            hit.m_damage.m_slash = 4f;
            hit.SetAttacker(me);
            boar.Damage(hit);
            Assert.Equal(6f, boar.GetHealth());
            boar.Damage(hit);
            boar.Damage(hit);
            w.Do("wait 0.2");
            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // confirms the dead boar was removed from the scene.
            Assert.True(boar == null);
            GameObject grave = Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), new Vector3(0f, 0f, 2f), Quaternion.identity);
            grave.GetComponent<Container>().GetInventory().AddItem("Wood", 3, 1, 0, 0L, "");
            Assert.Contains("[Window] Grave: Wood x3", w.Do("look 0 2", "use"));
            me.SetHealth(0f);
            w.Do("wait 0.1");
            Assert.Contains("[Center] You died", w.All);
            Assert.True(ReturnLogic.OwnerDead);
        }

        /// <summary>
        /// Spawned at 2, 0 while the player walks 30 units away, the companion keeps the player as
        /// its follow target and is within 12 units after 8 seconds.
        /// </summary>
        [Fact]
        public void AJobPausesFollowAndFollowComesBackWhenItEnds()
        {
            using TestWorld w = new TestWorld();
            CompanionSetup astrid = Spawn(w, "Astrid", new Vector3(2f, 0f, 0f));
            CompanionAI ai = astrid.GetComponent<CompanionAI>();
            w.Do("goto 30 0", "wait 8");
            Assert.Equal(w.Player.gameObject, ai.GetFollowTarget());
            Assert.True(Vector3.Distance(astrid.transform.position, w.Player.transform.position) < 12f);

            // Job mode 1 turns follow off and clears the AI's target; setting mode None afterwards
            // restores both. IsJobMode counts 1 as a job but not Talk.
            RENVOLOR_JobRules.OnJobSet(astrid, 1);
            Assert.False(astrid.GetFollow());
            Assert.Null(ai.GetFollowTarget());
            Assert.True(RENVOLOR_JobRules.IsJobMode(1) && !RENVOLOR_JobRules.IsJobMode((int)Mode.Talk));
            RENVOLOR_JobRules.OnJobSet(astrid, (int)Mode.None);
            Assert.True(astrid.GetFollow());
            Assert.Equal(w.Player.gameObject, ai.GetFollowTarget());

            // A job that keeps the companion following leaves follow on.
            RENVOLOR_JobRules.OnJobSet(astrid, (int)Mode.Guard);
            Assert.True(astrid.GetFollow());
            // Follow set by hand while a job paused it is not turned back on by the job ending.
            RENVOLOR_JobRules.OnJobSet(astrid, 2);
            RENVOLOR_JobRules.FollowSetByPlayer(astrid);
            RENVOLOR_JobRules.OnJobSet(astrid, (int)Mode.None);
            Assert.False(astrid.GetFollow());
        }

        /// <summary>
        /// With the respawn delay set to 5 seconds, a companion that dies holding 7 wood leaves a
        /// tombstone. The tombstone is queued in HC_PendingRespawns and gets a map pin named after
        /// the companion's grave. After 6 seconds the companion respawns and the queue key is
        /// removed; 8 more seconds give it time to walk to the grave and take back the wood.
        /// </summary>
        [Fact]
        public void ADeadCompanionLeavesItsGraveAndRespawnsFromTheQueue()
        {
            using TestWorld w = new TestWorld();
            // The delay is set before the death, so the 6-second wait below is long enough for the
            // respawn to come due.
            ModConfig.AutoRespawnDelaySeconds.Value = 5;
            CompanionSetup astrid = Spawn(w, "Astrid", new Vector3(2f, 0f, 0f));
            astrid.GetComponent<Humanoid>().GetInventory().AddItem("Wood", 7, 1, 0, 0L, "");
            astrid.GetComponent<Character>().SetHealth(0f);
            w.Do("wait 0.2");
            Assert.Contains("[Death] \"Astrid\" died - its tombstone holds 1 item(s)", w.All);
            TombStone grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            ZDO tomb = grave.GetComponent<ZNetView>().GetZDO();
            // A queue entry starts with the tombstone ZDO's UserID and ID followed by a comma, so
            // the test matches only that prefix.
            Assert.Contains(tomb.m_uid.UserID + "," + tomb.m_uid.ID + ",", w.Player.m_customData["HC_PendingRespawns"]);
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Astrid grave");

            // Not due yet; then it comes back by itself, and walks back for what it left in its grave.
            Assert.Null(Named("Astrid"));
            Assert.Contains("Astrid has been resurrected!", w.Do("wait 6"));
            Assert.False(w.Player.m_customData.ContainsKey("HC_PendingRespawns"));
            w.Do("wait 8");
            Assert.Equal(7, Named("Astrid").GetComponent<Humanoid>().GetInventory().CountItems("$item_wood"));

            // A grave that is not loaded when the time comes: the queue brings the companion back.
            Named("Astrid").GetComponent<Character>().SetHealth(0f);
            w.Do("wait 0.2");
            // The companion's grave is picked out by its CompanionTombstoneResurrect component and
            // destroyed, so the respawn after the 7-second wait can only come from the queue.
            TombStone far = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single(t => t.GetComponent<CompanionTombstoneResurrect>() != null);
            Object.Destroy(far.gameObject);
            Assert.Contains("[Respawn] Respawn time reached for a companion whose tombstone is far away", w.Do("wait 7"));
            Assert.NotNull(Named("Astrid"));
            Assert.False(w.Player.m_customData.ContainsKey("HC_PendingRespawns"));
        }
    }
}
