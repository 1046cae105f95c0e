/*
 * Keeps a per-world roster of the local player's companions inside the player's custom data and
 * uses it to respawn a companion the world no longer holds. EnsureLoaded parses the roster for the
 * current player object and world key on demand, and the public entry points call it before
 * touching s_entries. Tick then removes outdated copies, takes periodic snapshots and reacts to
 * two config toggles that act as one-shot buttons, while OnProfileSave, OnDied and Forget keep
 * entries in step with outside events. Each recovery raises a generation number kept both in the
 * entry and on the spawned companion's ZDO, so a copy whose generation is below its entry's counts
 * as old and is despawned. Statuses come from loaded companions, and on the server also from every
 * ZDO reached through reflection.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace Companions
{
    // Keeps a roster of the companions in this world and can recover one that
    // has disappeared. A companion that dies leaves its grave behind, so it can
    // come back by looting that - this is for a companion whose grave this copy
    // of the game can no longer see.
    //
    // Everything is stored with the player's own save (Player.m_customData), so
    // the roster is tied to the character, not the computer the game runs on.
    internal static class RENVOLOR_Roster
    {
        /// <summary>
        /// ZDO key for the generation of a companion copy, compared against Entry.Gen. A companion
        /// that never had it set reads as 0, which matches the Gen of an entry that has never been
        /// recovered.
        /// </summary>
        internal static readonly int GenHash = "HC_Gen".GetStableHashCode();
        // a grave's companion generation - stamped when it is dropped
        internal static readonly int RespawnGenHash = "HC_Respawn_Gen".GetStableHashCode();

        /// <summary>
        /// Written as the first int of every serialized entry. Read drops any entry whose first int
        /// differs, so a change to the field layout in Write and Read has to come with a new value
        /// here, or old data would be misread.
        /// </summary>
        private const int Version = 1;

        // Recovering a companion that might still exist somewhere not loaded
        // needs this twice, within 60 s, so recovering one by mistake does not
        // spawn a duplicate.
        private const float ConfirmSeconds = 60f;

        // Don't snapshot a companion that only just woke up: its inventory may
        // not have loaded yet.
        private const float LoadSettleSeconds = 10f;

        /// <summary>
        /// The in-memory roster for s_loadedFor in world s_loadedKey. Snapshot adds an entry only
        /// when Find misses, so each Id appears once.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();
        /// <summary>
        /// True only while Save forces a profile write, so OnProfileSave does not snapshot again in
        /// the middle of that write.
        /// </summary>
        private static bool s_saving;
        /// <summary>
        /// Together with s_loadedFor, identifies which player object and world the in-memory roster
        /// belongs to; EnsureLoaded reloads when either changes.
        /// </summary>
        private static string s_loadedKey;
        private static Player s_loadedFor;
        /// <summary>
        /// Unscaled time of the next periodic snapshot, pushed forward by Tick and reset on each
        /// load.
        /// </summary>
        private static float s_nextSnapshot;

        /// <summary>
        /// The Unknown entry waiting for a second recovery request, and the unscaled time until
        /// which that second request is accepted.
        /// </summary>
        private static string s_confirmId;
        private static float s_confirmUntil;

        /* ------------------------------------------------------------------ */
        /* Storage - the character's own save                                  */
        /* ------------------------------------------------------------------ */

        // keyed per world, so two worlds on the same character each keep their
        // own companions
        private static string Key()
        {
            // Null while there is no network instance, which makes EnsureLoaded fail and so stops
            // almost every entry point. Example: world UID 12345 gives the key "HC_Roster_12345".
            ZNet net = ZNet.instance;
            return net == null ? null : "HC_Roster_" + net.GetWorldUID();
        }

        private static string MyId()
        {
            // Empty when there is no local player; IsMine treats an empty ID as owning nothing.
            return Player.m_localPlayer?.GetPlayerID().ToString() ?? "";
        }

        private static bool EnsureLoaded()
        {
            Player p = Player.m_localPlayer;
            string key = Key();
            if (p == null || key == null)
                return false;
            // Fast path: the same Player object and the same world key mean the roster in memory
            // is current. A different Player object forces a reload even in the same world.
            if (ReferenceEquals(s_loadedFor, p) && s_loadedKey == key)
                return true;

            s_loadedFor = p;
            s_loadedKey = key;
            // Clearing the entries and any pending confirmation keeps nothing from the previous
            // character or world around after the switch.
            s_entries.Clear();
            s_confirmId = null;
            // The first snapshot after a load waits LoadSettleSeconds plus 2, that is 12 s, so
            // companions that woke up with the world have settled first.
            s_nextSnapshot = Time.unscaledTime + LoadSettleSeconds + 2f;

            if (p.m_customData.TryGetValue(key, out string data) && !string.IsNullOrEmpty(data))
            {
                // One base64 entry per line; RemoveEmptyEntries drops the empty piece after the
                // trailing newline Save writes. Base64 text never contains a newline, so splitting
                // cannot cut an entry.
                foreach (string line in data.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Entries Read rejects are not kept in memory, so they disappear from the
                    // stored data the next time Save rewrites the key.
                    Entry e = Read(line);
                    if (e != null)
                        s_entries.Add(e);
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites the whole roster string for the loaded key each time. With toDisk false the
        /// change only sits in m_customData until the profile is next written; true forces that
        /// write at once.
        /// </summary>
        private static void Save(bool toDisk)
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_loadedKey == null)
                return;

            StringBuilder sb = new StringBuilder();
            foreach (Entry e in s_entries)
                sb.Append(Write(e)).Append('\n');
            // Uses s_loadedKey rather than Key(), so the data goes to the world the entries were
            // loaded for.
            p.m_customData[s_loadedKey] = sb.ToString();

            if (toDisk && Game.instance != null)
            {
                // The flag is cleared in finally, so an exception during the profile write cannot
                // leave OnProfileSave switched off for good.
                s_saving = true;
                try { Game.instance.SavePlayerProfile(false, false); }
                finally { s_saving = false; }
            }
        }

        /// <summary>
        /// One companion's saved state: its ZDO settings, skills, inventory, home and bed, last
        /// position and time, whether it was last known dead, and Gen, the number of times it has
        /// been recovered.
        /// </summary>
        internal class Entry
        {
            public string Id = "";
            public int Gen;
            public string Name = "";
            public string Prefab = "";
            public string Appearance = "";
            public string Owner = "";
            public int ActionMode;
            public int Schema;
            public bool Follow = true;
            public bool FollowPaused;
            public bool StayHome;
            public bool AutoPickup = true;
            public bool Wander;
            public int Commandable = 1;
            public int Formation = -1;
            public string Skills = "";
            public bool HasHome;
            public Vector3 HomePos;
            public int CombatStance;
            public bool HasBed;
            public Vector3 BedPos;
            public string Inventory = "";
            public Vector3 LastPos;
            public double LastSeen;
            public bool Dead;
        }

        /// <summary>
        /// ZPackage fields are read back strictly in order, so this sequence must match Read field
        /// for field; Version comes first so Read can reject other layouts before reading anything
        /// else.
        /// </summary>
        private static string Write(Entry e)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(e.Id);
            pkg.Write(e.Gen);
            pkg.Write(e.Name);
            pkg.Write(e.Prefab);
            pkg.Write(e.Appearance);
            pkg.Write(e.Owner);
            pkg.Write(e.ActionMode);
            pkg.Write(e.Schema);
            pkg.Write(e.Follow);
            pkg.Write(e.FollowPaused);
            pkg.Write(e.StayHome);
            pkg.Write(e.AutoPickup);
            pkg.Write(e.Wander);
            pkg.Write(e.Commandable);
            pkg.Write(e.Formation);
            pkg.Write(e.Skills);
            pkg.Write(e.HasHome);
            pkg.Write(e.HomePos);
            pkg.Write(e.CombatStance);
            pkg.Write(e.HasBed);
            pkg.Write(e.BedPos);
            pkg.Write(e.Inventory);
            pkg.Write(e.LastPos);
            pkg.Write(e.LastSeen);
            pkg.Write(e.Dead);
            // Base64 turns the binary package into text that fits on one line of the roster
            // string.
            return pkg.GetBase64();
        }

        // null for an entry of another version or one that can't be read -
        // it is skipped, not an error
        private static Entry Read(string data)
        {
            try
            {
                ZPackage pkg = new ZPackage(data);
                // An entry of another version returns null straight away, without an exception or
                // a log line.
                if (pkg.ReadInt() != Version)
                    return null;
                Entry e = new Entry();
                e.Id = pkg.ReadString();
                e.Gen = pkg.ReadInt();
                e.Name = pkg.ReadString();
                e.Prefab = pkg.ReadString();
                e.Appearance = pkg.ReadString();
                e.Owner = pkg.ReadString();
                e.ActionMode = pkg.ReadInt();
                e.Schema = pkg.ReadInt();
                e.Follow = pkg.ReadBool();
                e.FollowPaused = pkg.ReadBool();
                e.StayHome = pkg.ReadBool();
                e.AutoPickup = pkg.ReadBool();
                e.Wander = pkg.ReadBool();
                e.Commandable = pkg.ReadInt();
                e.Formation = pkg.ReadInt();
                e.Skills = pkg.ReadString();
                e.HasHome = pkg.ReadBool();
                e.HomePos = pkg.ReadVector3();
                e.CombatStance = pkg.ReadInt();
                e.HasBed = pkg.ReadBool();
                e.BedPos = pkg.ReadVector3();
                e.Inventory = pkg.ReadString();
                e.LastPos = pkg.ReadVector3();
                e.LastSeen = pkg.ReadDouble();
                e.Dead = pkg.ReadBool();
                return e;
            }
            catch (Exception ex)
            {
                // Any exception while decoding or reading is logged and the entry is skipped, so
                // one bad line does not stop the rest of the roster from loading.
                CompanionsPlugin.Log.LogWarning("[Roster] Skipped an unreadable roster entry: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Linear search by Id; a null or empty id never matches, so a companion without an ID is
        /// never found on the roster.
        /// </summary>
        private static Entry Find(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            foreach (Entry e in s_entries)
                if (e.Id == id)
                    return e;
            return null;
        }

        // how many times a recovered companion has been recovered - lets a
        // companion the cleanup has already removed tell whether it is stale
        internal static int GenOf(string id)
        {
            // 0 when the roster cannot be loaded or the id is not on it, which equals the default
            // generation of a companion that was never recovered, so such a companion is not
            // treated as outdated.
            return EnsureLoaded() ? (Find(id)?.Gen ?? 0) : 0;
        }

        /* ------------------------------------------------------------------ */
        /* Main loop                                                           */
        /* ------------------------------------------------------------------ */

        private static bool IsMine(CompanionSetup c, out ZNetView nview, out ZDO zdo)
        {
            // Both null-conditional steps let a null companion, a missing ZNetView or a missing
            // ZDO fall through to the zdo == null check and return false.
            nview = c?.GetComponent<ZNetView>();
            zdo = nview?.GetZDO();
            // Requires this client to be the network owner of the ZDO as well as the companion's
            // owner, so only the client holding the object reads or changes it here.
            if (zdo == null || !nview.IsOwner())
                return false;
            string me = MyId();
            // The owner string stored on the ZDO must equal the local player's ID as text; an
            // empty local ID never matches.
            return me.Length > 0 && zdo.GetString(CompanionSetup.OwnerHash, "") == me;
        }

        internal static void Tick()
        {
            // Nothing happens until the network, the scene and the roster for this player and
            // world are all available.
            if (ZNet.instance == null || ZNetScene.instance == null || !EnsureLoaded())
                return;

            Player me = Player.m_localPlayer;
            // Skipped while the local player is dead or in the intro.
            if (me.IsDead() || me.InIntro())
                return;

            // Outdated copies are checked on every call, not only on the snapshot interval.
            RemoveStaleCopies();

            if (Time.unscaledTime >= s_nextSnapshot)
            {
                // The next time is set before snapshotting, using the configured interval in
                // seconds.
                s_nextSnapshot = Time.unscaledTime + ModConfig.RosterSaveInterval.Value;
                SnapshotAll();
            }

            if (ModConfig.ShowCompanionRoster.Value)
            {
                // The config value acts as a button: it is set back to false first, so turning it
                // on runs the action once.
                ModConfig.ShowCompanionRoster.Value = false;
                ShowRoster();
            }
            if (ModConfig.RecoverLostCompanion.Value)
            {
                ModConfig.RecoverLostCompanion.Value = false;
                RecoverNext();
            }
        }

        // Removes a copy that is no longer current. Without it, a companion that
        // is recovered while its grave still exists leaves the two - the grave's
        // and the recovered one's - trading each other's position, stops and
        // task as each one's changes find their way back to it.
        private static void RemoveStaleCopies()
        {
            // Allocated only when the first outdated copy is found.
            List<CompanionSetup> stale = null;
            foreach (CompanionSetup c in CompanionSetup.AllCompanions)
            {
                if (!IsMine(c, out ZNetView _, out ZDO zdo))
                    continue;
                Entry e = Find(zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, ""));
                // A copy is outdated when its entry's Gen is higher than its own. Example: after a
                // second recovery the entry has Gen 2; a copy carrying HC_Gen 1 is removed and the
                // one carrying 2 stays. Companions with no entry are left alone.
                if (e == null || e.Gen <= zdo.GetInt(GenHash, 0))
                    continue;
                Character ch = c.GetComponent<Character>();
                // Copies already at zero health, without a Character, or already marked are left
                // out.
                if (ch == null || ch.GetHealth() <= 0f || c._renvolorStale)
                    continue;
                (stale ?? (stale = new List<CompanionSetup>())).Add(c);
            }
            if (stale == null)
                return;

            foreach (CompanionSetup c in stale)
            {
                ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
                string name = zdo.GetString(CompanionSetup.NameHash, "Companion");
                // The entry is looked up again for the message; it exists, since only copies with
                // an entry were collected.
                CompanionsPlugin.Log.LogWarning(string.Format(
                    "[Roster] Found an old copy of \"{0}\" at {1:F1} (copy {2}, the recovered one is copy {3}) - removing it",
                    name, c.transform.position, zdo.GetInt(GenHash, 0),
                    Find(zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, "")).Gen));
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    "An old copy of " + name + " was found and removed (" + name + " was recovered).",
                    0, null, false);

                // so its death below cannot delete the grave - the recovered
                // copy has to be able to come back the same way
                c._renvolorStale = true;
                // The flag is set before anything else, and Forget and SnapshotAll both skip
                // flagged copies, so the roster entry the recovered copy relies on is neither
                // removed nor overwritten.
                c.PrepareForDespawn();
                Humanoid h = c.GetComponent<Humanoid>();
                // Clearing m_onDeath keeps the humanoid's death callback from running for this
                // copy.
                if (h != null)
                    h.m_onDeath = null;

                // Destroys through the ZNetView, which this client owns as checked by IsMine.
                c.GetComponent<ZNetView>().Destroy();
            }
        }

        // called when the profile is saved: make sure the companions' final
        // state reaches the profile just before it is written out
        internal static void OnProfileSave()
        {
            // Saves started by Save itself are ignored, since the roster was just written.
            if (s_saving)
                return;
            try
            {
                // SnapshotAll ends with Save(false), which puts the fresh roster into m_customData
                // before the profile data goes out.
                if (ZNet.instance != null && ZNetScene.instance != null && EnsureLoaded())
                    SnapshotAll();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so a roster problem cannot interrupt the profile
                // save.
                CompanionsPlugin.Log.LogWarning("[Roster] Couldn't save the roster with the character: " + ex.Message);
            }
        }

        private static void SnapshotAll()
        {
            bool any = false;
            foreach (CompanionSetup c in CompanionSetup.AllCompanions)
            {
                // Copies that are marked outdated, being despawned or dying are left out, so their
                // last moments do not overwrite the entry.
                if (c._renvolorStale || c._renvolorDespawning || c._renvolorDying)
                    continue;
                // Uses game time (Time.time) measured from the companion's own awake time, unlike
                // the unscaled timer in Tick.
                if (Time.time - c._renvolorAwakeTime < LoadSettleSeconds)
                    continue;
                if (!IsMine(c, out _, out ZDO zdo))
                    continue;
                Character ch = c.GetComponent<Character>();
                if (ch == null || ch.GetHealth() <= 0f)
                    continue;

                string id = c.RENVOLOR_EnsureCompanionId();
                // A companion that still has no ID cannot be tracked and is skipped.
                if (string.IsNullOrEmpty(id))
                    continue;
                Entry e = Find(id);
                // Skips a copy whose generation is behind its entry. Example: entry Gen 1, copy
                // HC_Gen 0 is skipped, copy HC_Gen 1 is snapshotted. A copy with no entry counts
                // as 0 and is always snapshotted.
                if ((e?.Gen ?? 0) > zdo.GetInt(GenHash, 0))
                    continue;                                       // an older copy of a recovered companion
                Snapshot(c, zdo, id);
                any = true;
            }
            // Save(false) only updates the custom data; the write to disk comes with the next
            // profile save.
            if (any)
                Save(false);
        }

        private static void Snapshot(CompanionSetup c, ZDO zdo, string id)
        {
            // The only place an entry is added to the roster.
            Entry e = Find(id);
            if (e == null)
            {
                e = new Entry { Id = id };
                s_entries.Add(e);
                CompanionsPlugin.Log.LogInfo("[Roster] Added \"" + zdo.GetString(CompanionSetup.NameHash, "Companion")
                    + "\" to your companion roster for this world ("
                    + (c.GetComponent<Humanoid>()?.GetInventory()?.NrOfItems() ?? 0) + " item(s))");
            }

            // The entry takes the copy's generation, which SnapshotAll has already checked is not
            // behind it.
            e.Gen = zdo.GetInt(GenHash, 0);
            e.Name = zdo.GetString(CompanionSetup.NameHash, "Companion");

            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Falls back to the default companion prefab name when the ZDO's prefab hash does not
            // resolve.
            e.Prefab = prefab != null ? prefab.name : CompanionTierData.Companion.PrefabName;

            e.Appearance = zdo.GetString(CompanionSetup.AppearanceHash, "");
            e.Owner = zdo.GetString(CompanionSetup.OwnerHash, "");

            e.ActionMode = zdo.GetInt(CompanionSetup.ActionModeHash, 0);
            e.Schema = zdo.GetInt(CompanionSetup.ActionModeSchemaHash, 0);
            e.Follow = zdo.GetBool(CompanionSetup.FollowHash, true);
            e.FollowPaused = zdo.GetBool(CompanionTombstoneResurrect.FollowPausedByJobHash, false);
            e.StayHome = zdo.GetBool(CompanionSetup.StayHomeHash, false);
            e.AutoPickup = zdo.GetBool(CompanionSetup.AutoPickupHash, true);
            e.Wander = zdo.GetBool(CompanionSetup.WanderHash, false);
            e.Commandable = zdo.GetInt(CompanionSetup.IsCommandableHash, 1);
            e.Formation = zdo.GetInt(CompanionSetup.FormationSlotHash, -1);

            CompanionSkills skills = c.GetComponent<CompanionSkills>();
            // The live skills component is preferred; the string stored on the ZDO is used only
            // when there is none.
            e.Skills = skills != null ? skills.SerializeSkills() : zdo.GetString(CompanionSkills.SkillsHash, "");

            e.HasHome = c.HasHomePosition();
            e.HomePos = e.HasHome ? c.GetHomePosition() : Vector3.zero;
            e.CombatStance = zdo.GetInt(CompanionSetup.CombatStanceHash, 0);
            e.HasBed = zdo.GetBool(CompanionSetup.HasHomeBedHash, false);
            e.BedPos = zdo.GetVec3(CompanionSetup.HomeBedPosHash, Vector3.zero);

            // Without an inventory the previous Inventory value is kept, not cleared.
            Inventory inv = c.GetComponent<Humanoid>()?.GetInventory();
            if (inv != null)
            {
                ZPackage pkg = new ZPackage();
                inv.Save(pkg);
                e.Inventory = pkg.GetBase64();
            }

            e.LastPos = c.transform.position;
            e.LastSeen = ZNet.instance.GetTimeSeconds();
            // A companion seen alive clears any earlier death mark.
            e.Dead = false;
        }

        // The companion is dying - its grave will carry it back into the roster,
        // so it isn't forgotten.
        internal static void OnDied(CompanionSetup c)
        {
            if (!EnsureLoaded() || !IsMine(c, out _, out ZDO zdo))
                return;
            // Companions whose ID is not on the roster are ignored.
            Entry e = Find(zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, ""));
            if (e == null)
                return;
            // The entry stays on the roster, only marked dead with the place and time of death.
            e.Dead = true;
            e.LastPos = c.transform.position;
            e.LastSeen = ZNet.instance.GetTimeSeconds();
            // Memory only: the flag reaches disk with the next profile save.
            Save(false);
        }

        // The companion is being despawned for good - it is taken off the
        // roster too.
        internal static void Forget(CompanionSetup c)
        {
            // Outdated copies are skipped so that removing one does not take the entry away from
            // the recovered copy.
            if (c._renvolorStale || !EnsureLoaded() || !IsMine(c, out _, out ZDO zdo))
                return;
            Entry e = Find(zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, ""));
            if (e != null)
            {
                s_entries.Remove(e);
                // Written to disk straight away, so the removal is kept even if no other profile
                // save follows.
                Save(true);
                CompanionsPlugin.Log.LogInfo("[Roster] \"" + e.Name + "\" was despawned - removed from your companion roster");
            }
        }

        /* ------------------------------------------------------------------ */
        /* Status - read from the ZDOs in the world right now                  */
        /* ------------------------------------------------------------------ */

        private static bool IsLoaded(string id)
        {
            // True when any loaded companion not marked outdated has this ID and positive health;
            // ownership and generation are not checked here.
            foreach (CompanionSetup c in CompanionSetup.AllCompanions)
            {
                if (c._renvolorStale)
                    continue;
                ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null || zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, "") != id)
                    continue;
                Character ch = c.GetComponent<Character>();
                if (ch != null && ch.GetHealth() > 0f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Alive: present. Dead: a grave that can bring it back exists. Lost: the server has
        /// neither. Unknown: not in what this client can see.
        /// </summary>
        internal enum Status { Alive, Dead, Lost, Unknown }

        // The server already has a ZDO for everything in its zone area, loaded
        // or not. On a client only what is near the player is here - so a
        // companion whose grave is far away reads as Unknown, not Lost.
        internal static Dictionary<string, Status> GetStatuses()
        {
            // Each entry starts as Alive if loaded nearby, otherwise Unknown; on a client this is
            // the final answer.
            var result = new Dictionary<string, Status>();
            foreach (Entry e in s_entries)
                result[e.Id] = IsLoaded(e.Id) ? Status.Alive : Status.Unknown;

            if (!ZNet.instance.IsServer() || ZDOMan.instance == null)
                return result;
            // Reads ZDOMan's private ZDO dictionary through reflection; if the field or its value
            // is missing, the statuses stay as above.
            var byId = s_objectsById?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            if (byId == null)
                return result;

            var alive = new HashSet<string>();
            var respawning = new HashSet<string>();
            foreach (object o in byId.Values)
            {
                ZDO zdo = o as ZDO;
                if (zdo == null)
                    continue;
                string id = zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, "");
                // A ZDO carrying a companion ID on the roster counts as a living copy only if its
                // generation is not behind the entry; Find cannot return null, because every key
                // in result is an entry's Id.
                if (id.Length > 0 && result.ContainsKey(id))
                {
                    if (zdo.GetInt(GenHash, 0) >= Find(id).Gen)
                        alive.Add(id);
                    // A ZDO that holds a roster companion ID is not also checked as a grave.
                    continue;
                }
                // A grave that carries this companion's ID and an owner to
                // respawn it for brings it back when looted - one dropped by an
                // older copy does not count.
                id = zdo.GetString(CompanionSetup.RENVOLOR_TombCompanionIdHash, "");
                if (id.Length > 0 && result.ContainsKey(id)
                    && zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, "").Length > 0
                    && zdo.GetInt(RespawnGenHash, 0) >= Find(id).Gen)
                    respawning.Add(id);
            }
            // Alive from either pass wins, then Dead for a usable grave, then Lost; so on the
            // server no entry is left as Unknown.
            foreach (Entry e in s_entries)
                if (result[e.Id] != Status.Alive)
                    result[e.Id] = alive.Contains(e.Id) ? Status.Alive
                                 : respawning.Contains(e.Id) ? Status.Dead : Status.Lost;
            return result;
        }

        /// <summary>
        /// Null if the field is not found, which GetStatuses and CompanionGone both check for.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_objectsById =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        // Whether the companion named by a bed's claim is kept by this world
        // anywhere. A claim whose companion is not is left over from one that
        // was meant to be removed - and it is stopping anyone else from taking
        // the bed.
        private static readonly Dictionary<string, KeyValuePair<bool, float>> s_goneCache =
            new Dictionary<string, KeyValuePair<bool, float>>();
        /// <summary>
        /// IDs already logged as gone, so each is reported once per session.
        /// </summary>
        private static readonly HashSet<string> s_goneLogged = new HashSet<string>();

        internal static bool CompanionGone(string id)
        {
            // Returns false on a client, for an empty ID, or without ZDOMan, so a bed claim stands
            // unless the server shows otherwise.
            if (string.IsNullOrEmpty(id) || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return false;
            if (s_goneCache.TryGetValue(id, out KeyValuePair<bool, float> cached)
                && Time.unscaledTime - cached.Value < 120f)
                return cached.Key;

            bool gone = true;
            var byId = s_objectsById?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            if (byId != null)
                foreach (object o in byId.Values)
                {
                    ZDO zdo = o as ZDO;
                    if (zdo == null)
                        continue;
                    // Present if any ZDO carries the ID as a companion, or as a grave with a
                    // respawn owner; unlike GetStatuses, generations are not compared here.
                    if (zdo.GetString(CompanionSetup.RENVOLOR_CompanionIdHash, "") == id
                        || (zdo.GetString(CompanionSetup.RENVOLOR_TombCompanionIdHash, "") == id
                            && zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, "").Length > 0))
                    {
                        gone = false;
                        break;
                    }
                }
            else
                gone = false;

            s_goneCache[id] = new KeyValuePair<bool, float>(gone, Time.unscaledTime);
            if (gone && s_goneLogged.Add(id))
                CompanionsPlugin.Log.LogInfo("[Rest] A bed is claimed by a companion that no longer exists (ID " + id
                    + ") - the claim is ignored");
            return gone;
        }

        /* ------------------------------------------------------------------ */
        /* Showing and recovering                                              */
        /* ------------------------------------------------------------------ */

        internal static string Describe(Entry e, Status s)
        {
            string line = string.Format("{0}: {1}", e.Name, s);
            switch (s)
            {
                case Status.Dead:
                    line += " (its tombstone will bring it back)";
                    break;
                case Status.Lost:
                    line += " (nothing left of it in the world - it can be recovered)";
                    break;
                case Status.Unknown:
                    // Example: an entry named Scout, not dead, last at x 120.4 and z -55.6, gives
                    // "Scout: Unknown (last seen near 120, -56)".
                    line += (e.Dead ? " (last known: died" : " (last seen")
                            + string.Format(" near {0:F0}, {1:F0})", e.LastPos.x, e.LastPos.z);
                    break;
            }
            return line;
        }

        private static void ShowRoster()
        {
            if (s_entries.Count == 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "No companions on your roster in this world yet.", 0, null, false);
                CompanionsPlugin.Log.LogInfo("[Roster] No companions on the roster for this character in this world yet");
                return;
            }

            // Statuses are computed once for the whole list.
            var statuses = GetStatuses();
            StringBuilder sb = new StringBuilder();
            foreach (Entry e in s_entries)
            {
                string line = Describe(e, statuses[e.Id]);
                sb.Append(line).Append('\n');
                CompanionsPlugin.Log.LogInfo("[Roster] " + line);
            }
            // The trailing newline is trimmed so the message has no empty last line.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, sb.ToString().TrimEnd('\n'), 0, null, false);
        }

        private static void RecoverNext()
        {
            if (s_entries.Count == 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "No companions on your roster in this world yet.", 0, null, false);
                return;
            }

            var statuses = GetStatuses();
            Entry lost = null;

            // The first Lost entry in roster order is recovered straight away, without
            // confirmation.
            foreach (Entry e in s_entries)
                if (statuses[e.Id] == Status.Lost)
                {
                    lost = e;
                    break;
                }
            if (lost == null)
            {
                // Only the first Unknown entry is considered; it needs a second request before it
                // is recovered.
                foreach (Entry e in s_entries)
                    if (statuses[e.Id] == Status.Unknown)
                    {
                        // Arms the confirmation if it is for another entry or has run out.
                        // Example: a request at t = 100 arms until 160; another at 130 recovers;
                        // one at 170 arms again.
                        if (s_confirmId != e.Id || Time.unscaledTime > s_confirmUntil)
                        {
                            s_confirmId = e.Id;
                            s_confirmUntil = Time.unscaledTime + ConfirmSeconds;
                            string warn = string.Format(
                                "{0}'s status is Unknown - it may still be alive somewhere that isn't loaded. Turn RecoverLostCompanion on again within {1:F0} s to recover it anyway. If the old {2} turns up later, it will be removed.",
                                e.Name, ConfirmSeconds, e.Name);
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, warn, 0, null, false);
                            CompanionsPlugin.Log.LogInfo("[Roster] " + warn);
                            return;
                        }
                        lost = e;
                        break;
                    }
            }
            // Reached after a Lost choice, a confirmed Unknown, or nothing to recover; a later
            // Unknown recovery then needs a fresh confirmation.
            s_confirmId = null;

            if (lost == null)
            {
                string msg = "No lost companions to recover.";
                foreach (Entry e in s_entries)
                    msg += "\n" + Describe(e, statuses[e.Id]);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg, 0, null, false);
                CompanionsPlugin.Log.LogInfo("[Roster] Recover: nothing to recover");
                return;
            }

            Recover(lost, statuses[lost.Id]);
        }

        /// <summary>
        /// Returns each entry with its status for other code to display; empty when the roster
        /// cannot be loaded.
        /// </summary>
        internal static List<KeyValuePair<Entry, Status>> GetRoster()
        {
            var result = new List<KeyValuePair<Entry, Status>>();
            if (ZNet.instance == null || ZNetScene.instance == null || !EnsureLoaded())
                return result;
            var statuses = GetStatuses();
            foreach (Entry e in s_entries)
                result.Add(new KeyValuePair<Entry, Status>(e, statuses[e.Id]));
            return result;
        }

        /// <summary>
        /// Entry must be the object held in s_entries, compared by reference since Entry does not
        /// override Equals. Unknown entries are recovered here without the confirmation RecoverNext
        /// asks for.
        /// </summary>
        internal static bool RecoverAt(Entry e, Vector3 near)
        {
            if (e == null || ZNet.instance == null || ZNetScene.instance == null
                || !EnsureLoaded() || !s_entries.Contains(e))
                return false;
            Status status = GetStatuses()[e.Id];
            if (status != Status.Lost && status != Status.Unknown)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Describe(e, status), 0, null, false);
                return false;
            }
            Recover(e, status, near);
            return true;
        }

        // Spawns a companion from its entry, near `near` if given, otherwise
        // near the player.
        private static void Recover(Entry e, Status status, Vector3? near = null)
        {
            // Callers have gone through EnsureLoaded, which needs a local player, so p is set.
            Player p = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance.GetPrefab(e.Prefab);
            if (prefab == null)
            {
                CompanionsPlugin.Log.LogError("[Roster] Recover: prefab not found: " + e.Prefab);
                return;
            }

            Vector3 pos = CompanionManager.FindSpawnPosition(near ?? p.transform.position, 3f);
            // Spawned with a random rotation around the vertical axis.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                CompanionsPlugin.Log.LogError("[Roster] Recover: spawn failed - no ZDO");
                // Without a ZDO nothing can be stored on the new object, so it is destroyed and
                // the entry is left unchanged.
                UnityEngine.Object.Destroy(go);
                return;
            }

            // a copy of the recovered companion that is still alive somewhere
            // that wasn't loaded notices the change and removes itself
            int gen = e.Gen + 1;
            int items = 0;

            // Everything from the entry is written to the new companion's ZDO.
            zdo.Set(CompanionSetup.AppearanceHash, e.Appearance);
            zdo.Set(CompanionSetup.OwnerHash, e.Owner);
            zdo.Set(CompanionSetup.NameHash, e.Name);
            zdo.Set(CompanionSetup.RENVOLOR_CompanionIdHash, e.Id);
            zdo.Set(GenHash, gen, false);

            zdo.Set(CompanionSetup.FollowHash, e.Follow);
            zdo.Set(CompanionTombstoneResurrect.FollowPausedByJobHash, e.FollowPaused);
            zdo.Set(CompanionSetup.ActionModeHash, e.ActionMode, false);
            zdo.Set(CompanionSetup.ActionModeSchemaHash, e.Schema, false);
            zdo.Set(CompanionSetup.StayHomeHash, e.StayHome);
            zdo.Set(CompanionSetup.AutoPickupHash, e.AutoPickup);
            zdo.Set(CompanionSetup.WanderHash, e.Wander);
            zdo.Set(CompanionSetup.IsCommandableHash, e.Commandable, false);
            zdo.Set(CompanionSetup.FormationSlotHash, e.Formation, false);
            zdo.Set(CompanionSetup.CombatStanceHash, e.CombatStance, false);
            if (e.HasHome)
            {
                zdo.Set(CompanionSetup.HomePosHash, e.HomePos);
                zdo.Set(CompanionSetup.HomePosSetHash, true);
            }
            if (!string.IsNullOrEmpty(e.Skills))
                zdo.Set(CompanionSkills.SkillsHash, e.Skills);
            zdo.Set(CompanionSetup.HasHomeBedHash, e.HasBed);
            zdo.Set(CompanionSetup.HomeBedPosHash, e.BedPos);
            // Marked persistent so the recovered companion is kept with the world's saved objects.
            zdo.Persistent = true;

            if (!string.IsNullOrEmpty(e.Inventory))
            {
                Inventory inv = go.GetComponent<Humanoid>()?.GetInventory();
                if (inv != null)
                {
                    // Restores the inventory saved by Snapshot; the item count is kept for the log
                    // line.
                    inv.Load(new ZPackage(e.Inventory));
                    items = inv.NrOfItems();

                    // Every restored item has its equipped flag cleared, then the inventory's
                    // change callback is invoked.
                    foreach (ItemDrop.ItemData it in inv.GetAllItems())
                        it.m_equipped = false;
                    inv.m_onChanged?.Invoke();
                }
            }

            go.GetComponent<CompanionSetup>()?.ApplyAppearance(CompanionAppearance.Deserialize(e.Appearance));

            Character ch = go.GetComponent<Character>();
            if (ch != null)
                ch.m_name = e.Name;

            CompanionAI ai = go.GetComponent<CompanionAI>();
            if (ai != null)
            {
                // a companion with a patrol point at home should wander from
                // there again, not from wherever it happens to spawn
                if (e.HasHome)
                    ai.SetPatrolPointAt(e.HomePos);
                // Staying home needs a home position and then takes priority, so no follow target
                // is set; otherwise the follow flag decides whether it follows the player.
                if (e.StayHome && e.HasHome)
                    ai.SetFollowTarget(null);
                else if (e.Follow)
                    ai.SetFollowTarget(p.gameObject);
            }

            // The entry is updated only after a successful spawn and written to disk at once, so
            // the new generation is kept even if no other profile save follows.
            e.Gen = gen;
            e.Dead = false;
            e.LastPos = pos;
            e.LastSeen = ZNet.instance.GetTimeSeconds();
            Save(true);

            CompanionTombstoneResurrect.PlayResurrectEffects(pos);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                e.Name + " has been recovered!", 0, null, false);
            CompanionsPlugin.Log.LogInfo(string.Format(
                "[Roster] Recovered \"{0}\" ({1}) at {2:F1} as copy {3}, with {4} item(s) from the last roster save",
                e.Name, status, pos, gen, items));
        }
    }
}
