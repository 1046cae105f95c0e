using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Auto-Respawn: while you're alive it works through the queue of your companions' tombstones
    /// and brings them back once their respawn time, set by a configurable delay, is reached.
    ///
    /// The respawn time is stored on the tombstone's ZDO (HC_RespawnAt), and the pending respawn
    /// queue lives in your Player.m_customData so it is saved with your character.
    /// </summary>
    public static class RENVOLOR_RespawnTracker
    {
        internal static readonly int RespawnAtHash = "HC_RespawnAt".GetStableHashCode();
        internal static readonly int CleanupHash = "HC_TombCleanup".GetStableHashCode();

        // sweep cadence
        private static float s_nextTick;

        // companions of yours that died while you were dead; added to the pending queue
        // once you're back.
        private static readonly List<string> s_deferred = new List<string>();

        internal static void Tick()
        {
            // Runs at most once per second of real time, so pausing or changing the time scale
            // does not stop the sweep.
            if (Time.unscaledTime < s_nextTick) return;
            s_nextTick = Time.unscaledTime + 1.0f;

            // These housekeeping calls run before the auto-respawn switch and the alive checks, so
            // they still happen when auto-respawn is off or the player is dead.
            CompanionTombstoneResurrect.RENVOLOR_SweepGravePins();
            CompanionManager.RENVOLOR_StarterFallbackTick();
            RENVOLOR_Diag.Tick();

            if (!ModConfig.AutoRespawnEnabled.Value) return;
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead() || ZDOMan.instance == null || ZNetScene.instance == null)
                return;

            // flush companions that died while you were dead
            if (s_deferred.Count > 0)
            {
                string p = GetPending(local);
                foreach (var d in s_deferred)
                {
                    // Each deferred entry is "user,id,respawnAt". It is cut back to "user,id," and
                    // checked with a leading ';' so a tombstone that is already queued is not
                    // added twice, whatever its stored time. For example, "5,12,900" is skipped
                    // when ";5,12,300" is already pending.
                    if (!p.Contains(";" + d.Substring(0, d.LastIndexOf(',') + 1))) p += ";" + d;
                }
                SetPending(local, p);
                CompanionsPlugin.Log.LogInfo($"[Respawn] Tracking {s_deferred.Count} companion(s) that died while you were dead");
                s_deferred.Clear();
            }

            // --- process pending companions (yours only) ---
            string pending = GetPending(local);
            if (!string.IsNullOrEmpty(pending))
            {
                long now = NowSeconds();
                foreach (var entry in pending.Split(';'))
                {
                    if (string.IsNullOrEmpty(entry)) continue;
                    var parts = entry.Split(',');
                    // A malformed entry is skipped but stays in the queue. Only entries that parse
                    // can ever be removed.
                    if (parts.Length != 3
                        || !long.TryParse(parts[0], out long uidUser)
                        || !uint.TryParse(parts[1], out uint uidId)
                        || !long.TryParse(parts[2], out long respawnAt)) continue;
                    if (now < respawnAt) continue; // not yet

                    var uid = new ZDOID(uidUser, uidId);
                    var zdo = ZDOMan.instance.GetZDO(uid);
                    //  gone -> three hours after the respawn time it's clearly been cleaned up elsewhere
                    if (zdo == null) { if (now > respawnAt + 10800) RemovePending(uid); continue; }
                    // owner cleared -> drop
                    if (string.IsNullOrEmpty(zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, "")))
                    { RemovePending(uid); continue; }
                    var tomb = ZNetScene.instance.FindInstance(zdo);
                    // A loaded tombstone is left alone here, and the queue entry is kept for
                    // later.
                    if (tomb != null) continue; // tombstone is loaded nearby -> leave it be

                    CompanionsPlugin.Log.LogInfo("[Respawn] Respawn time reached for a companion whose tombstone is far away; respawning it now");
                    CompanionTombstoneResurrect.RENVOLOR_ResurrectCore(zdo, null, true);
                    // The entry is dropped right after the resurrection is started, so the next
                    // sweep will not revive the same companion again.
                    RemovePending(uid);
                }
            }
        }

        internal static void OnCompanionDied(ZDO tombZdo, string ownerId)
        {
            if (tombZdo == null) return;
            // While the local player is null, the owner check uses the profile's player id
            // instead. A result of 0 means no profile, and nothing is queued.
            if (Player.m_localPlayer == null)
            {
                // your player object isn't set while you're dead - if this dead companion is
                // one of yours, queue it for when you're back
                string deferOwner = tombZdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, "");
                long deferId = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0;
                if (deferId != 0 && deferOwner == deferId.ToString())
                {
                    // The entry has the same "user,id,respawnAt" layout as the pending queue, so
                    // the flush can append it unchanged. A missing respawn time is stored as 0,
                    // which makes the entry due at once.
                    s_deferred.Add(EntryPrefix(tombZdo.m_uid) + tombZdo.GetLong(RespawnAtHash, 0).ToString());
                    CompanionsPlugin.Log.LogInfo("[Respawn] Companion died while you were dead - it's added to the respawn list when you're back");
                }
                return;
            }
            if (!IsLocalOwner(tombZdo))
            {
                CompanionsPlugin.Log.LogInfo("[Respawn] Companion died while another player's game was running it; its owner's game will respawn it when the owner is near the tombstone");
                return;
            }
            var me = Player.m_localPlayer;
            string prefix = EntryPrefix(tombZdo.m_uid);
            string pending = GetPending(me);
            // Guards against duplicate entries when the same tombstone is reported more than once.
            if (!pending.Contains(";" + prefix))
            {
                long respawnAt = tombZdo.GetLong(RespawnAtHash, 0);
                SetPending(me, pending + ";" + prefix + respawnAt);
                CompanionsPlugin.Log.LogInfo($"[Respawn] Tracking dead companion (tombstone {prefix}): respawns at world time {respawnAt}s, now {NowSeconds()}s");
            }
        }

        /// <summary>Drop a tombstone from your respawn queue (e.g. when it's been revived).</summary>
        internal static void RemovePending(ZDOID uid)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            string pending = GetPending(me);
            if (string.IsNullOrEmpty(pending)) return;
            string prefix = EntryPrefix(uid);
            string keep = "";
            bool removed = false;
            foreach (var e in pending.Split(';'))
            {
                if (string.IsNullOrEmpty(e)) continue;
                // StartsWith on the full "user,id," prefix drops every entry for this tombstone,
                // duplicates included.
                if (e.StartsWith(prefix)) { removed = true; continue; }
                // The queue is rebuilt with a leading ';' on each entry, the form that the
                // Contains checks elsewhere expect.
                keep += ";" + e;
            }
            if (removed)
            {
                SetPending(me, keep);
                CompanionsPlugin.Log.LogDebug($"[Respawn] Stopped tracking tombstone {prefix}");
            }
        }

        internal static bool IsDueForLocalOwner(ZDO zdo)
        {
            // Because IsLocalOwner returned true, the local player is known to be non-null here.
            if (!IsLocalOwner(zdo) || Player.m_localPlayer.IsDead()) return false;
            long at = zdo.GetLong(RespawnAtHash, 0);
            // A tombstone with no stored time gets one on first sight. It is never due on that
            // same call, so the full delay always runs.
            if (at == 0) { zdo.Set(RespawnAtHash, ComputeRespawnAt()); return false; }
            return NowSeconds() >= at;
        }

        internal static long ComputeRespawnAt()
        {
            // Uses world time in seconds. With a delay of 300 at world time 1000, the respawn time
            // is 1300.
            return NowSeconds() + ModConfig.AutoRespawnDelaySeconds.Value;
        }

        internal static long NowSeconds()
        {
            // Returns 0 when there is no network instance, so every stored time is treated as not
            // yet reached.
            if (ZNet.instance == null) return 0;
            return (long)ZNet.instance.GetTimeSeconds();
        }

        internal static bool IsLocalOwner(ZDO zdo)
        {
            if (zdo == null) return false;
            var me = Player.m_localPlayer;
            if (me == null) return false;
            return zdo.GetString(CompanionTombstoneResurrect.RespawnOwnerHash, "") == me.GetPlayerID().ToString();
        }

        private static string GetPending(Player p)
        {
            if (p.m_customData != null && p.m_customData.TryGetValue("HC_PendingRespawns", out var v) && v != null)
                return v;
            return "";
        }

        private static void SetPending(Player p, string queue)
        {
            if (p.m_customData == null) return;
            // An empty queue removes the key rather than saving an empty string.
            if (string.IsNullOrEmpty(queue)) p.m_customData.Remove("HC_PendingRespawns");
            else p.m_customData["HC_PendingRespawns"] = queue;
        }

        /// <summary>
        /// The trailing comma ends the id, so prefix matching on "5,1," can never also match
        /// tombstone "5,12,".
        /// </summary>
        private static string EntryPrefix(ZDOID uid) { return uid.UserID + "," + uid.ID + ","; }
    }
}
