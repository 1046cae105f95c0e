/*
 * Attaches companion behaviour to a networked creature and keeps its owner, name, level, skin,
 * talents, mode, stay point, bond, bag rows and away flag in the object's ZDO. Awake caches
 * components, the species definition and the unscaled size and speeds. Start registers valid
 * instances in a shared list and hands owned ones to Manager. Update then re-applies looks on a
 * timer, but the work only runs when growth stage or skin changes. Talent ranks are parsed from a
 * ZDO string and cached. Health, speed, damage and damage taken combine species stats, level
 * multipliers, config and talent values. Petting, feeding and the bag are limited to the owner's
 * client.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Companions
{
    /// <summary>
    /// One companion instance. Owner, name, level, skin, talents, mode and bond live in ZDO fields
    /// so the state survives restarts.
    /// </summary>
    public class Companion : MonoBehaviour, Interactable
    {
        /// <summary>
        /// State is read back under these keys, so a renamed key makes existing companions read
        /// that field's default.
        /// </summary>
        public const string ZOwner   = "nc_owner";
        public const string ZSpecies = "nc_species";
        public const string ZName    = "nc_name";
        public const string ZLevel   = "nc_level";
        public const string ZSkin    = "nc_skin";
        public const string ZTalents = "nc_talents";
        public const string ZMode    = "nc_mode";
        public const string ZStay    = "nc_stay";
        public const string ZBond    = "nc_bond";
        public const string ZRows    = "nc_rows";
        public const string ZAway    = "nc_away";

        internal ZNetView NView;
        internal Character Char;
        internal Container Bag;
        internal SpeciesDef Def;
        public string SpeciesId = "";

        private Dictionary<string, int> _talents = new Dictionary<string, int>();
        private string _talentSrc;
        /// <summary>
        /// Sentinel value so that the first non-forced ApplyLooks still runs.
        /// </summary>
        private int _looksHash = int.MinValue;
        private float _looksTimer;
        private Vector3 _baseScale = Vector3.one;
        private GameObject _aura;
        private Light _glow;

        // Base speeds (captured at spawn) so we can apply growth/talent multipliers relative to them.
        private float _baseWalk, _baseSpeed, _baseRun;

        // Cooldown timestamps / buff windows.
        internal float FenrirReady, UnbrokenReady, FrenzyReady, BulwarkReady, StompReady;
        internal float TauntTimer, DistractTimer, HarassTimer;
        internal float BuffUntil, BulwarkUntil, FrenzyUntil;
        internal float LastHurt = -100f, LastCombat = -100f;
        internal Character LastTarget, ChargedTarget;
        /// <summary>
        /// Shared registry of live companions. It gains an entry only in Start when the view is
        /// valid, and loses it in OnDestroy.
        /// </summary>
        public static readonly List<Companion> All = new List<Companion>();

        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            Char = GetComponent<Character>();
            Bag = GetComponent<Container>();
            // Def is resolved once from SpeciesId's value at Awake time. Later changes to
            // SpeciesId do not update it.
            Def = Species.Get(SpeciesId);
            _baseScale = transform.localScale;
            // Unmodified speeds are captured here so RefreshSpeed always scales from them and
            // repeated refreshes never compound.
            if (Char != null) { _baseWalk = Char.m_walkSpeed; _baseSpeed = Char.m_speed; _baseRun = Char.m_runSpeed; }
        }

        private void Start()
        {
            // Instances without a valid network view are never registered or adopted.
            if (NView == null || !NView.IsValid()) return;
            All.Add(this);
            ApplyLooks(true);
            // Only the owner's client hands the companion to Manager.
            if (IsMine) Manager.Adopt(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (IsMine) Manager.OnPetDestroyed(this);
        }

        private void Update()
        {
            if (NView == null || !NView.IsValid()) return;
            _looksTimer -= Time.deltaTime;
            if (_looksTimer <= 0f)
            {
                // Throttles looks checks to once every 1.5 seconds. A non-forced ApplyLooks
                // returns early unless the stage or skin changed.
                _looksTimer = 1.5f;
                ApplyLooks(false);
            }
        }

        // ---------------- state accessors ----------------

        internal ZDO Zdo => NView != null && NView.IsValid() ? NView.GetZDO() : null;

        public long OwnerId
        {
            get { var z = Zdo; return z == null ? 0L : z.GetLong(ZOwner, 0L); }
        }

        public bool IsMine
        {
            get
            {
                Player p = Player.m_localPlayer;
                // An OwnerId of 0 means unowned. With no local player, such as on a headless host,
                // this is false.
                return p != null && OwnerId != 0L && OwnerId == p.GetPlayerID();
            }
        }

        public Player OwnerPlayer
        {
            get { long id = OwnerId; return id == 0L ? null : Player.GetPlayer(id); }
        }

        public int Level
        {
            // Stored levels below 1 are raised to 1.
            get { var z = Zdo; return z == null ? 1 : Mathf.Max(1, z.GetInt(ZLevel, 1)); }
        }

        public string PetName
        {
            // An empty stored name falls back to the localized species name.
            get { var z = Zdo; string n = z == null ? "" : z.GetString(ZName, ""); return n.Length > 0 ? n : Loc.T("nc_species_" + SpeciesId); }
        }

        internal Mode Mode
        {
            // Without a ZDO, or with no stored mode, this yields mode value 0. Follow is returned
            // explicitly when the ZDO is missing.
            get { var z = Zdo; return z == null ? Mode.Follow : (Mode)z.GetInt(ZMode, 0); }
        }

        public Vector3 StayPoint
        {
            // With no stored stay point, the current position is used.
            get { var z = Zdo; return z == null ? transform.position : z.GetVec3(ZStay, transform.position); }
        }

        public float Bond
        {
            get { var z = Zdo; return z == null ? 50f : z.GetFloat(ZBond, 50f); }
        }

        public bool Away
        {
            get { var z = Zdo; return z != null && z.GetBool(ZAway, false); }
        }

        public int Rank(string id)
        {
            var z = Zdo;
            string src = z == null ? "" : z.GetString(ZTalents, "");
            // Reparses only when the stored talent string differs from the last one parsed. The
            // cached dictionary is reused otherwise.
            if (src != _talentSrc) { _talentSrc = src; _talents = PetData.ParseTalents(src); }
            // Talents that were never learned have rank 0.
            return _talents.TryGetValue(id, out int r) ? r : 0;
        }

        public float Val(string id)
        {
            var t = Talents.Get(id);
            // Unknown talent ids contribute 0. Otherwise the talent converts its current rank into
            // a value.
            return t == null ? 0f : t.Value(Rank(id));
        }

        // ---------------- growth / looks ----------------

        internal void ApplyLooks(bool force)
        {
            var z = Zdo;
            if (z == null || Def == null) return;
            int level = Level;
            int stage = Species.Stage(level);
            int skin = z.GetInt(ZSkin, 0);
            // Packs stage and skin into one key. For example, stage 2 with skin 3 gives 203.
            int hash = stage * 100 + skin;
            if (!force && hash == _looksHash) return;
            _looksHash = hash;

            // The stage index is clamped to the scale table. With 4 entries, stage 5 uses index 3.
            float sc = Def.Scale[Mathf.Clamp(stage, 0, Def.Scale.Length - 1)];
            transform.localScale = _baseScale * sc;

            // A tint failure is logged only with debug logging on and does not stop the stage
            // extras below.
            try { Visuals.Tint(gameObject, Def.Skins[Mathf.Clamp(skin, 0, Def.Skins.Length - 1)], stage, skin); }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Companion tint: " + e.Message); }

            // Stage-based extras.
            if (stage >= 2 && _glow == null && !GUIManager.IsHeadless())
                _glow = Visuals.AddEyeGlow(this);
            // The glow is removed when the stage falls back under 2. Creation is skipped on
            // headless instances.
            if (stage < 2 && _glow != null) { Destroy(_glow.gameObject); _glow = null; }

            if (stage >= 3 && _aura == null && !GUIManager.IsHeadless())
                _aura = Visuals.AddAura(this, Def.Skins[Mathf.Clamp(skin, 0, Def.Skins.Length - 1)]);
            if (stage < 3 && _aura != null) { Destroy(_aura); _aura = null; }

            // Only the owning instance updates max health.
            if (Char != null && NView.IsOwner())
                RefreshMaxHealth();
        }

        internal void RefreshMaxHealth()
        {
            if (Char == null || Def == null) return;
            // Base health depends on species health, level multiplier and the configured
            // multiplier. The four talent values below add together into a single multiplier.
            float baseHp = Def.Health * Species.HealthMult(Level) * Plugin.HealthMultiplier.Value;
            float bonus = 1f + Val("w_coat") + Val("b_thick") + Val("t_stone") + Val("l_hide");
            float hp = baseHp * bonus;
            float current = Char.GetMaxHealth();
            // Differences under 0.5 are ignored, so repeated calls leave health untouched.
            if (Mathf.Abs(current - hp) < 0.5f) return;
            // Keeps the health fraction. For example, 100 of 200 gives 0.5, so a new maximum of
            // 300 sets health to 150. A zero fraction restores full health.
            float frac = current > 0f ? Mathf.Clamp01(Char.GetHealth() / current) : 1f;
            Char.SetMaxHealth(hp);
            Char.SetHealth(hp * (frac <= 0f ? 1f : frac));
        }

        /// <summary>Recompute movement speed from talents, active buffs and carried weight.</summary>
        internal void RefreshSpeed()
        {
            if (Char == null) return;
            // Bonuses add together. For example, stride 0.1 plus an active frenzy gives 1.4 before
            // any carry penalty.
            float mul = 1f + Val("l_stride");
            if (Time.time < BuffUntil) mul += Val("w_rescue");
            if (Time.time < FrenzyUntil) mul += 0.3f;
            if (Bag != null && Def != null && Def.Role == Role.Carry)
            {
                float weight = Bag.GetInventory().GetTotalWeight();
                // The penalty is capped at 0.4 and reduced by l_light. Carrying 250 weight gives
                // 0.25; with l_light 0.4 that becomes 0.15, so speed is multiplied by 0.85.
                float penalty = Mathf.Min(0.4f, weight / 1000f) * Mathf.Max(0f, 1f - Val("l_light"));
                mul *= 1f - penalty;
            }
            Char.m_walkSpeed = _baseWalk * mul;
            Char.m_speed = _baseSpeed * mul;
            Char.m_runSpeed = _baseRun * mul;
        }

        internal float HitDamage(Character target)
        {
            // Without a species definition, hits deal a flat 10.
            if (Def == null) return 10f;
            float dmg = Def.Damage * Species.DamageMult(Level) * Plugin.DamageMultiplier.Value;
            float bonus = 1f + Val("w_jaws") + Val("b_charge") + Val("t_slam");
            var owner = OwnerPlayer;
            if (target != null)
            {
                var ai = target.GetBaseAI();
                // The hunter bonus applies when the target's AI is targeting this companion's
                // owner.
                if (owner != null && ai != null && ai.GetTargetCreature() == owner) bonus += Val("w_hunter");
                if (target.IsStaggering()) bonus += Val("w_steel");
            }
            if (Time.time < BuffUntil) bonus += Val("w_rescue");
            if (Time.time < FrenzyUntil) bonus += 0.5f;
            if (Mode == Mode.Stay && Rank("t_guardian") > 0) bonus += Val("t_guardian");
            // All bonuses add together before multiplying. For example, base 20 with jaws 0.2 and
            // an active frenzy gives 20 × 1.7 = 34.
            return dmg * bonus;
        }

        internal float DamageTakenFactor()
        {
            // Reductions subtract from 1. For example, hide 0.3 and wall 0.2 give 0.5, and an
            // active bulwark halves that to 0.25.
            float f = 1f - Val("w_hide") - Val("l_wall");
            if (Rank("b_mud") > 0)
            {
                if (EnvMan.IsWet() || Heightmap.FindBiome(transform.position) == Heightmap.Biome.Swamp)
                    f -= Val("b_mud");
            }
            if (Time.time < BulwarkUntil) f *= 0.5f;
            // The result never goes below 0.2 or above 1, so damage is never fully negated or
            // amplified.
            return Mathf.Clamp(f, 0.2f, 1f);
        }

        // ---------------- interaction ----------------

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, or any user other than the local player, is reported as not
            // handled.
            if (hold || user != Player.m_localPlayer) return false;
            if (!IsMine)
            {
                // Non-owners get a message, and the interaction still counts as handled.
                user.Message(MessageHud.MessageType.Center, Loc.T("not_yours", PetName));
                return true;
            }
            // The alternate use opens the bag; plain use pets the companion.
            if (alt) { OpenBag(); return true; }
            Manager.PetPet(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || item == null) return false;
            // Only the owner can feed the companion. Other players' items are reported as not
            // used.
            if (!IsMine) return false;
            Manager.Feed(this, item);
            return true;
        }

        internal void OpenBag()
        {
            // A stored row count of 0 or less means no bag is available, and the local player is
            // told so.
            if (Bag == null || Zdo == null || Zdo.GetInt(ZRows, 0) <= 0)
            {
                Player p = Player.m_localPlayer;
                if (p != null) p.Message(MessageHud.MessageType.Center, Loc.T("no_bag", PetName));
                return;
            }
            Bag.Interact(Player.m_localPlayer, false, false);
        }

        // ---------------- UI helpers ----------------

        internal string HoverText()
        {
            // The stage label is derived from the current level through Species.Stage.
            string nm = "<color=#F4C870>" + PetName + "</color>  <color=#A8A8A8>" + Loc.T("hover_level", Level, Loc.T("stage_" + Species.Stage(Level))) + "</color>";
            return HoverWithMode(nm);
        }

        private string HoverWithMode(string nm)
        {
            // Non-owners see only the owner's name, or "?" when that player can't be found.
            if (!IsMine)
            {
                var owner = OwnerPlayer;
                return nm + "\n<color=#A8A8A8>" + Loc.T("hover_owner", owner != null ? owner.GetPlayerName() : "?") + "</color>";
            }
            string txt = nm + "\n<color=#A8A8A8>" + Loc.T("mode_" + (int)Mode) + "</color>";
            txt += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("hover_pet");
            if (Zdo != null && Zdo.GetInt(ZRows, 0) > 0)
                txt += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T("hover_bag");
            txt += "\n<color=#A8A8A8>" + Loc.T("hover_feed") + "</color>";
            // Localize resolves the $KEY tokens into the player's bound keys.
            return Localization.instance.Localize(txt);
        }

        internal void Say(string text)
        {
            // Speech shows only on the owner's client and only when the Speech setting is on.
            if (string.IsNullOrEmpty(text) || Chat.instance == null || !IsMine || !Plugin.Speech.Value) return;
            // Flying species use a fixed 0.6. Others use 1.05 times their height, at least 1.2;
            // for example, height 2 gives 2.1. Without a Character, 1.5 is used.
            float height = Def != null && Def.Flying ? 0.6f : (Char != null ? Mathf.Max(1.2f, Char.GetHeight() * 1.05f) : 1.5f);
            Chat.instance.SetNpcText(gameObject, Vector3.up * height, 30f, 7f, "", "<i>" + text + "</i>", false);
        }
    }
}
