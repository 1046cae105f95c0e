using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// A companion's night: with a home bed it walks there when night falls, claims the bed and
    /// sleeps until day; work pauses meanwhile. A bed's claim (the companion's id and name) is kept
    /// on the bed's ZDO.
    /// </summary>
    public class CompanionRest : MonoBehaviour
    {
        private static readonly int ClaimIdHash = "HC_BedClaimId".GetStableHashCode();
        private static readonly int ClaimNameHash = "HC_BedClaimName".GetStableHashCode();
        /// <summary>Claim names last seen, by bed instance id: the hover text falls back on them.</summary>
        internal static readonly Dictionary<int, string> _bedClaimNames = new Dictionary<int, string>();

        private CompanionSetup _setup;
        private CompanionAI _ai;
        private ZNetView _nview;
        private Bed _bed;
        private float _nextCheck;

        public bool IsNavigating { get; private set; }
        public bool IsSleeping { get; private set; }
        /// <summary>Seated to rest (set by the follow step).</summary>
        public bool IsResting => GetComponent<CompanionStamina>()?.IsResting ?? false;
        /// <summary>Sent to bed by an order rather than by nightfall.</summary>
        public bool IsDirectedOrder { get; private set; }

        private void Awake()
        {
            _setup = GetComponent<CompanionSetup>();
            _ai = GetComponent<CompanionAI>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>The player id owning the bed, 0 for none (or when it cannot be read).</summary>
        public static long GetBedOwnerSafe(Bed bed)
        {
            try { return bed != null ? bed.GetOwner() : 0L; }
            catch { return 0L; }
        }

        /// <summary>The name of the companion that claimed the bed, null when none or when that companion is gone.</summary>
        internal static string RENVOLOR_GetBedClaimName(Bed bed)
        {
            ZDO zdo = bed != null ? bed.GetComponent<ZNetView>()?.GetZDO() : null;
            string id = zdo != null ? zdo.GetString(ClaimIdHash, "") : "";
            if (id.Length == 0 || RENVOLOR_Roster.CompanionGone(id)) return null;
            string name = zdo.GetString(ClaimNameHash, "Companion");
            _bedClaimNames[bed.GetInstanceID()] = name;
            return name;
        }

        /// <summary>Makes every companion look at its bed again soon (the player's spawn bed changed).</summary>
        internal static void RENVOLOR_RecheckBedsSoon()
        {
            foreach (CompanionRest rest in Object.FindObjectsByType<CompanionRest>(FindObjectsSortMode.None))
                rest._nextCheck = Mathf.Min(rest._nextCheck, Time.time + 1f);
        }

        /// <summary>Whether the companion is asleep or on its way to bed, so its work waits.</summary>
        internal static bool RENVOLOR_ShouldPauseWork(Component c)
        {
            CompanionRest rest = c != null ? c.GetComponent<CompanionRest>() : null;
            return rest != null && (rest.IsSleeping || rest.IsNavigating);
        }

        private void Update()
        {
            if (_setup == null || _ai == null || _nview == null || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            if (Time.time >= _nextCheck && !IsNavigating && !IsSleeping)
            {
                _nextCheck = Time.time + 5f;
                _bed = zdo.GetBool(CompanionSetup.HasHomeBedHash, false) ? FindBed(zdo.GetVec3(CompanionSetup.HomeBedPosHash, Vector3.zero)) : null;
                if (_bed != null) Claim(_bed, zdo);
            }
            bool night = EnvMan.IsNight() && _bed != null && !_ai.IsInCombat;
            if (!night)
            {
                if (IsSleeping || IsNavigating) WakeUp();
                return;
            }
            if (IsSleeping) return;
            IsNavigating = true;
            if (_ai.RENVOLOR_Go(Time.deltaTime, _bed.transform.position, 1.5f, false, "Bed"))
            {
                IsNavigating = false;
                IsSleeping = true;
                RENVOLOR_Mover.Release(_ai);
            }
            else if (RENVOLOR_Mover.GaveUp(_ai)) WakeUp();
        }

        private void WakeUp()
        {
            IsNavigating = IsSleeping = IsDirectedOrder = false;
            RENVOLOR_Mover.Release(_ai);
            _setup.RestoreFollowTarget();
        }

        private void Claim(Bed bed, ZDO me)
        {
            ZDO zdo = bed.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            string id = _setup.RENVOLOR_EnsureCompanionId();
            if (zdo.GetString(ClaimIdHash, "") == id) return;
            zdo.Set(ClaimIdHash, id);
            zdo.Set(ClaimNameHash, me.GetString(CompanionSetup.NameHash, "Companion"));
        }

        private static Bed FindBed(Vector3 at)
        {
            foreach (Bed b in Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
                if (Vector3.Distance(b.transform.position, at) < 1f) return b;
            return null;
        }
    }
}
