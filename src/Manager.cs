/*
 * Keeps the local player's single active companion in the world and holds its progress between
 * sessions. Update runs once per frame. On a character change it loads the roster from the
 * player's custom data. After that it spawns or removes the creature depending on death,
 * teleporting, knockout and Stay mode, and while the creature is out it calls Watch for distance,
 * travel, XP and bond upkeep. The other methods change the same static state: Pet, _petId,
 * _parked, _respawnAt and _dirty. Examples are spawn and despawn, bag storage, levelling,
 * commands, roster changes and raven couriering. Any change sets _dirty, and Update then writes at
 * most once per five seconds through SaveNow.
 */
using System; using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    // Drives who is out, where, and how.
    internal static class Manager
    {
        /// <summary>
        /// Replaced by Roster.Load whenever a different local player appears, and by an empty
        /// roster on Reset.
        /// </summary>
        internal static Roster Roster = new Roster();
        private static Player _player;
        /// <summary>
        /// The live component of the spawned creature. It is null while nothing is spawned, while
        /// the body is parked out of reach, and after a knockout.
        /// </summary>
        internal static Companion Pet;
        /// <summary>
        /// Lets DestroyParked and the parked-body check in Update reach the world object through
        /// ZDOMan while Pet is null.
        /// </summary>
        private static ZDOID _petId = ZDOID.None;   // network ID of the live creature, tracked even when the component handle dies

        /// <summary>
        /// True only while Despawn is destroying the pet. OnPetDestroyed then skips its park and
        /// respawn handling.
        /// </summary>
        private static bool _despawning;
        /// <summary>
        /// Set when the pet is destroyed by something other than Despawn or a knockout while in
        /// Stay mode. Update then avoids spawning a duplicate until the player is back near the
        /// stay point.
        /// </summary>
        private static bool _parked;
        /// <summary>
        /// Ensures the greeting line is queued at most once. It is cleared on reset, revive, swap
        /// and first adoption.
        /// </summary>
        private static bool _greeted;
        /// <summary>
        /// The previous frame's death state, used to detect the moment the player comes back to
        /// life.
        /// </summary>
        private static bool _wasDead;
        /// <summary>
        /// Time.time when the player first came back within range of a parked body. Zero means no
        /// wait is running.
        /// </summary>
        private static float _parkedNearSince;
        /// <summary>
        /// Earliest Time.time at which Update may try a spawn. Teleports, failed spawns, mode
        /// changes and swaps push it forward.
        /// </summary>
        private static float _respawnAt;
        /// <summary>
        /// Counts down by frame time. SaveNow resets it to 5, so Update saves pending changes at
        /// most every five seconds.
        /// </summary>
        private static float _saveTimer;
        /// <summary>
        /// Travel, ambient lines and digging are sampled when this reaches zero, every two seconds.
        /// </summary>
        private static float _travelSampleTimer;
        /// <summary>
        /// Accumulates frame time toward the 30-second "together" XP grant.
        /// </summary>
        private static float _xpTick;
        /// <summary>
        /// Accumulates frame time toward the 600-second hunger check on bond.
        /// </summary>
        private static float _bondTimer;
        private static bool _dirty;
        private static Vector3 _lastPetPos;
        /// <summary>
        /// Position the pet was told to stay at. It is recorded by SetMode and by OnPetDestroyed,
        /// and used as the respawn point for a parked pet.
        /// </summary>
        private static Vector3? _stayPoint;
        /// <summary>
        /// Chooses the death greeting instead of the normal one for the next greet line, and is
        /// cleared once that line runs.
        /// </summary>
        private static bool _wasDeadGreeting;
        /// <summary>
        /// Keeps the ritual-gate warning to a single showing. It is cleared by a level gain or a
        /// ritual.
        /// </summary>
        private static bool _gateWarned;
        /// <summary>
        /// True for 0.1 seconds after OnKnockout, covering the destroy of the knocked-out body.
        /// </summary>
        private static bool _knockingOut;

        /// <summary>
        /// Pairs of due time (Time.time) and action, run by Update. Reset clears the list, so
        /// actions pending for a previous character never run.
        /// </summary>
        private static readonly List<KeyValuePair<float, Action>> Delayed = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Entries are only removed by Reset. RecentlyDropped ignores entries older than 120
        /// seconds.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Dropped = new Dictionary<ZDOID, float>();   // recently-thrown/fetched pickables (time)
        /// <summary>
        /// Parcels are matched by their serialized string and removed when their arrival action
        /// runs.
        /// </summary>
        internal static readonly List<string> InFlight = new List<string>();   // sent this session, not yet delivered or returned

        public static PetData Active { get { return Roster.ActivePet; } }

        /// <summary>
        /// Every stored timestamp (KoUntil, FedUntil, PetCooldown, SwapCooldown, NextDig) is
        /// compared against this tick value. It uses network time when a session exists and UTC
        /// otherwise.
        /// </summary>
        private static long Now { get { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks; } }
        /// <summary>
        /// Converts seconds to ticks. For example, 1.5 becomes 15,000,000 ticks at 10,000,000 ticks
        /// per second.
        /// </summary>
        private static long Secs(double s) { return (long)(s * TimeSpan.TicksPerSecond); }

        // ------------------------------------------------------------------------------
        // lifecycle

        public static void Reset()
        {
            // Pending changes are written to the outgoing player before the reference is dropped.
            // The spawned creature itself is not removed here.
            if (_player != null && _dirty) SaveNow();
            _player = null;
            Roster = new Roster();
            Pet = null; _petId = ZDOID.None; _parked = false; _greeted = false;
            Delayed.Clear(); Dropped.Clear(); InFlight.Clear();
            Lines.ResetCooldowns();
        }

        /// <summary>
        /// Per-frame driver. It handles session changes first, then due delayed actions, then the
        /// death edge. Next it either removes the creature or spawns and watches it, and finally it
        /// runs the throttled save.
        /// </summary>
        public static void Update()
        {
            Player p = Player.m_localPlayer;
            // Without a local player or a network instance the session is torn down, but only
            // once, because _player is null afterwards.
            if (p == null || ZNet.instance == null)
            {
                if (_player != null) Reset();
                return;
            }

            if (p != _player)
            {
                Reset();
                _player = p;
                string data;
                // When the key is missing, data stays null and Roster.Load receives null.
                p.m_customData.TryGetValue("Valteren.Companions", out data);
                Roster = Roster.Load(data);
                // An unreadable save is copied to a backup key before the next SaveNow overwrites
                // the main key with the fresh roster.
                if (Roster.LoadFailed && !string.IsNullOrEmpty(data))
                    p.m_customData["Valteren.Companions.bak"] = data;
                // The first spawn attempt waits three seconds after the character appears.
                _respawnAt = Time.time + 3f;
            }

            // Walks backwards so RemoveAt leaves unvisited entries in place. An action that calls
            // Delay appends at the end, which this pass has already passed, so it waits for a
            // later frame.
            for (int i = Delayed.Count - 1; i >= 0; i--)
                if (Time.time >= Delayed[i].Key)
                {
                    Action a = Delayed[i].Value;
                    Delayed.RemoveAt(i);
                    // A throwing action is logged and discarded. It does not stop the remaining
                    // actions or the rest of Update.
                    try { a(); } catch (Exception e) { Plugin.Log.LogWarning("Companion delayed action: " + e.Message); }
                }

            PetData d = Active;
            bool dead = p.IsDead();

            // Revive edge: the spawn waits two more seconds and the greeting is allowed again.
            if (_wasDead && !dead)
            {
                _respawnAt = Time.time + 2f;   // after a death everything is slow to rematerialise
                _greeted = false;
            }
            _wasDead = dead;

            // The companion belongs in the world only when one is active, the player is alive and
            // not teleporting or in the intro, and any knockout has expired.
            bool present = d != null && !dead && !p.IsTeleporting() && !p.InIntro() && d.KoUntil <= Now;

            if (!present)
            {
                // Stay mode is dropped on teleport, so the companion respawns next to the player
                // on arrival instead of being left behind.
                if (Pet != null && p.IsTeleporting() && Roster.Mode == Mode.Stay)
                { Roster.Mode = Mode.Follow; _dirty = true; }
                // The only case where a spawned pet survives here is Stay mode with an active pet
                // while the player is alive and not teleporting, for example during the intro.
                if (Pet != null && (d == null || dead || p.IsTeleporting() || Roster.Mode != Mode.Stay))
                    Despawn();
                // Keeps spawns from happening until two seconds after the teleport ends.
                if (p.IsTeleporting()) _respawnAt = Time.time + 2f;
                // Clears an expired knockout timestamp even while the pet is absent, so later
                // checks see zero.
                if (d != null && d.KoUntil > 0 && d.KoUntil <= Now)
                { d.KoUntil = 0; _dirty = true; }
            }
            else
            {
                // Being present already means KoUntil is not in the future, so any nonzero value
                // left here is stale.
                if (d.KoUntil != 0) { d.KoUntil = 0; _dirty = true; }

                if (Pet == null && Time.time >= _respawnAt)
                {
                    // Not parked: a normal spawn at SpawnPoint. When parked and the player is
                    // farther than 45 units, nothing happens and the body is left where it is.
                    if (!_parked)
                        Spawn(p, d, null);
                    else if (ParkedNearPlayer(p))
                    {
                        // A parked body that is still around after a grace period is removed and respawned at the stay point.
                        ZDO parked = _petId != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_petId) : null;
                        // Example: the player returns at t=100. Attempts repeat every second until
                        // t>110, when a body still found in world data is destroyed, and the pet
                        // is spawned fresh at the stay point.
                        if (_parkedNearSince <= 0f) _parkedNearSince = Time.time;
                        if (parked != null && Time.time - _parkedNearSince > 10f)
                        { DestroyParked(); parked = null; }
                        // Spawn happens once no world object is found under _petId, or after the
                        // body was destroyed above. Otherwise the check repeats a second later.
                        if (parked == null)
                        { _parked = false; _parkedNearSince = 0f; Spawn(p, d, StayPointOrNull()); }
                        else
                            _respawnAt = Time.time + 1f;
                    }
                }

                // Watch runs only on frames where a Pet handle exists. It needs both the player
                // and the active data.
                if (Pet != null) Watch(p, d);
            }

            _saveTimer -= Time.deltaTime;
            // Only dirty data is written, and only once the countdown has run out.
            if (_dirty && _saveTimer <= 0f) SaveNow();
        }

        public static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// The timer is reset even without a player. _dirty is cleared before the write, so a write
        /// that throws is not retried until something marks the data dirty again.
        /// </summary>
        public static void SaveNow()
        {
            _saveTimer = 5f;
            if (_player == null) return;
            _dirty = false;
            try { _player.m_customData["Valteren.Companions"] = Roster.Save(); }
            catch (Exception e) { Plugin.Log.LogError("Saving companion data failed: " + e); }
        }

        /// <summary>
        /// The action runs on the first Update whose Time.time is at or past the due time.
        /// </summary>
        public static void Delay(float seconds, Action a) { Delayed.Add(new KeyValuePair<float, Action>(Time.time + seconds, a)); }

        private static Vector3? StayPointOrNull() { return _stayPoint; }
        /// <summary>
        /// Horizontal distance only. Without a recorded stay point the body counts as near, so
        /// Update goes on to spawn.
        /// </summary>
        private static bool ParkedNearPlayer(Player p)
        {
            if (!_stayPoint.HasValue) return true;
            return Utils.DistanceXZ(_stayPoint.Value, p.transform.position) < 45f;
        }

        // ------------------------------------------------------------------------------
        // spawn / despawn

        private static void Spawn(Player p, PetData d, Vector3? at)
        {
            // A missing species definition or prefab, or a prefab without Companion and a valid
            // ZNetView, makes Update retry ten seconds later.
            SpeciesDef s = d.Def;
            GameObject prefab = s != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(s.Prefab) : null;
            if (prefab == null) { _respawnAt = Time.time + 10f; return; }

            // An explicit position is used for a stay point. Otherwise the spot behind the player
            // from SpawnPoint is used.
            Vector3 pos = at ?? SpawnPoint(p, s);
            // Faces the new creature toward the player in the horizontal plane. The zero check
            // avoids asking LookRotation for a zero vector when spawning exactly on the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.LookRotation((p.transform.position - pos) == Vector3.zero ? Vector3.forward : new Vector3(p.transform.position.x - pos.x, 0f, p.transform.position.z - pos.z)));

            Companion c = go.GetComponent<Companion>();
            ZNetView nv = go.GetComponent<ZNetView>();
            if (c == null || nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); _respawnAt = Time.time + 10f; return; }

            ZDO z = nv.GetZDO();
            // These keys tag the world object. Adopt later compares nc_species with the active
            // species to reclaim an existing body.
            z.Set("nc_owner", p.GetPlayerID());
            z.Set("nc_species", s.Id);
            z.Set("nc_mode", (int)Roster.Mode);
            // In Stay mode the anchor is the requested point, or the spawn position when none was
            // given.
            if (Roster.Mode == Mode.Stay) z.Set("nc_stay", at ?? pos);

            PushToZdo(c, d);
            // Pet is assigned before LoadBag, whose change handler only saves while its companion
            // is still Pet.
            Pet = c; _petId = z.m_uid; _lastPetPos = pos;
            LoadBag(c, d);
            c.ApplyLooks(true);
            // Every spawn starts at full health, after PushToZdo has set the level-based maximum
            // through RefreshMaxHealth.
            if (c.Char != null) c.Char.SetHealth(c.Char.GetMaxHealth());
            Visuals.Burst(pos + Vector3.up * 0.5f, new Color(1f, 0.85f, 0.5f), 24);

            if (!_greeted)
            {
                _greeted = true;
                // The line is spoken by whatever Pet exists 2.5 seconds later, and the
                // death/normal choice is read at that moment.
                Delay(2.5f, delegate
                {
                    Line(Pet, _wasDeadGreeting ? "owner_died" : "greet", true);   // set by OnPlayerDied before this spawn
                    _wasDeadGreeting = false;
                });
            }
        }

        internal static void OnPlayerDied() { _wasDeadGreeting = true; }

        /// <summary>
        /// Ground pets go 2.2 units behind and 0.8 to the right of the player. Flying pets go 4 up
        /// and 3 behind. The terrain height is used only when it lies within 3 units of the
        /// player's height, and otherwise the pet is placed 0.2 above the player's feet.
        /// </summary>
        private static Vector3 SpawnPoint(Player p, SpeciesDef s)
        {
            Vector3 back = -p.transform.forward;
            Vector3 pos = p.transform.position + back * 2.2f + p.transform.right * 0.8f;
            if (s.Flying) return p.transform.position + Vector3.up * 4f + back * 3f;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground)
                && Mathf.Abs(ground - p.transform.position.y) < 3f)
                pos.y = ground + 0.1f;
            else
                pos.y = p.transform.position.y + 0.2f;
            return pos;
        }

        /// <summary>
        /// The bag is saved while its inventory still exists. Ownership is claimed so the network
        /// destroy is accepted. _despawning makes the OnPetDestroyed call raised by this destroy
        /// return early. The park state and world id are then cleared.
        /// </summary>
        public static void Despawn()
        {
            if (Pet == null) return;
            SaveBag(Pet, Active);
            _despawning = true;
            try
            {
                ZNetView nv = Pet.NView;
                if (nv != null && nv.IsValid())
                { if (!nv.IsOwner()) nv.ClaimOwnership(); ZNetScene.instance.Destroy(Pet.gameObject); }
                else
                    UnityEngine.Object.Destroy(Pet.gameObject);
            }
            finally { _despawning = false; }
            Pet = null; _petId = ZDOID.None; _parked = false;
        }

        /// <summary>
        /// Only the current Pet is handled. Its bag is saved before the handle is dropped. For a
        /// destroy this manager did not start, Stay mode marks the pet parked and keeps _petId and
        /// the stay point, so Update waits for the player to come near instead of spawning a second
        /// copy.
        /// </summary>
        internal static void OnPetDestroyed(Companion c)
        {
            if (c != Pet) return;
            SaveBag(c, Active);
            Pet = null;
            // _despawning: our own Despawn destroying the pet.
            // _knockingOut: the KO cleanup destroy — must not touch park state either.
            if (_despawning || _knockingOut) return;
            if (Roster.Mode == Mode.Stay)
            { _parked = true; _stayPoint = c.StayPoint; }
            // Outside Stay mode the pet simply respawns near the player after one second.
            _respawnAt = Time.time + 1f;
        }

        internal static void Adopt(Companion c)
        {
            // Only instances marked as belonging to this client are considered, and the current
            // Pet is ignored.
            if (c == null || !c.IsMine || c == Pet) return;
            ZDO z = c.Zdo;
            PetData d = Active;
            // A matching body is taken over when no pet is out, which ends any parked wait. Its
            // bag is reloaded from the stored data.
            if (Pet == null && d != null && z != null && z.GetString("nc_species", "") == d.Species)
            { Pet = c; _petId = z.m_uid; _parked = false; _parkedNearSince = 0f; LoadBag(c, d); return; }
            ZNetView nv = c.NView;
            // Any other owned instance is destroyed, so only one copy of this player's companion
            // is kept.
            if (nv != null && nv.IsValid() && nv.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
        }

        // ------------------------------------------------------------------------------
        // per-frame monitoring while spawned

        private static void Watch(Player p, PetData d)
        {
            // Returns early until the network object exists.
            Companion c = Pet;
            ZDO z = c.Zdo;
            if (z == null) return;

            // Taking ownership within 60 units lets this client control the creature and save its
            // bag.
            if (!c.NView.IsOwner() && Utils.DistanceXZ(c.transform.position, p.transform.position) < 60f)
                c.NView.ClaimOwnership();

            float dist = Utils.DistanceXZ(c.transform.position, p.transform.position);
            if (Roster.Mode != Mode.Stay)
            {
                // The l_sure talent value replaces the configured warp distance once ranked. A
                // flying pet that reports Away is never warped.
                float warp = c.Rank("l_sure") > 0 ? c.Val("l_sure") : Plugin.WarpDistance.Value;
                if (dist > warp && (!c.Def.Flying || !c.Away)) WarpNear(c, p);
            }

            _travelSampleTimer -= Time.deltaTime;
            if (_travelSampleTimer <= 0f)
            {
                _travelSampleTimer = 2f;
                // Straight-line distance moved since the last two-second sample.
                float moved = Vector3.Distance(_lastPetPos, c.transform.position);
                _lastPetPos = c.transform.position;
                // Jumps of 40 units or more in one sample, such as warps, add neither travel nor
                // carry XP.
                if (moved < 40f)
                {
                    d.Travelled += moved;
                    if (c.Def.Role == Role.Carry && c.Bag != null)
                    {
                        float w = c.Bag.GetInventory().GetTotalWeight();
                        // Carrying 50 weight over 10 units gives 50 × 10 / 250 = 2 XP, before the
                        // multipliers in AddXp.
                        if (w > 1f && moved > 0.5f) AddXp(c, w * moved / 250f, "carry");
                    }
                }

                Lines.Ambient(c, p);
                Dig(c, d);
            }

            _xpTick += Time.deltaTime;
            if (_xpTick >= 30f)
            {
                _xpTick = 0f;
                // One XP every 30 seconds, but only when the pet is within 30 units at that
                // moment.
                if (dist < 30f) AddXp(c, 1f, "together");
            }

            _bondTimer += Time.deltaTime;
            if (_bondTimer >= 600f)
            {
                // every 10 real minutes
                _bondTimer = 0f;
                // Bond drops by one each ten minutes if the last feeding ran out more than an hour
                // ago.
                if (d.FedUntil < Now - Secs(3600)) ChangeBond(d, -1f);
            }
        }

        internal static void WarpNear(Companion c, Player p)
        {
            if (c == null || p == null) return;
            // Reuses SpawnPoint and stops any residual physics motion. _lastPetPos is reset so the
            // jump is not counted as travel.
            Vector3 pos = SpawnPoint(p, c.Def);
            c.transform.position = pos;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb != null) rb.velocity = Vector3.zero;
            _lastPetPos = pos;
        }

        // ------------------------------------------------------------------------------
        // pushing everything the client needs onto the pet's replicated instance data

        internal static void PushToZdo(Companion c, PetData d)
        {
            // Publishes the persistent data on the world object so every client sees name, level,
            // skin, talents and bag size. Shrinking the bag may hand items back through
            // ApplyBagSize. Only the owner recalculates maximum health.
            if (c == null || d == null) return;
            ZDO z = c.Zdo;
            if (z == null) return;

            z.Set("nc_name", d.Name ?? "");
            z.Set("nc_level", d.Level);
            z.Set("nc_skin", d.Skin);
            z.Set("nc_talents", d.TalentString());
            z.Set("nc_bond", d.Bond);
            int rows = BagRows(d);
            z.Set("nc_rows", rows);
            ApplyBagSize(c, rows);
            c.ApplyLooks(false);
            if (c.NView.IsOwner()) c.RefreshMaxHealth();
        }

        internal static int BagRows(PetData d)
        {
            SpeciesDef s = d.Def;
            // Example: species rows 2, b_pouch rank 1, l_packs rank 2 and any l_bottomless rank
            // gives 2 + 1 + 2 + 2 = 7. A pet without a definition gets 0.
            if (s == null) return 0;
            int r = s.BagRows;
            r += d.Rank("b_pouch") + d.Rank("t_haul") + d.Rank("r_pouch") + d.Rank("l_packs");
            if (d.Rank("l_bottomless") > 0) r += 2;
            return r;
        }

        private static void ApplyBagSize(Companion c, int rows)
        {
            if (c.Bag == null) return;
            Inventory inv = c.Bag.GetInventory();
            // The grid never goes below one row. With rows of zero or less, every item is pushed
            // out even though one row remains.
            int h = System.Math.Max(1, rows);
            if (inv.GetHeight() == h) return;
            inv.SetHeight(h);
            // Drop anything that no longer fits back to the player.
            List<ItemDrop.ItemData> over = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_gridPos.y >= h || rows <= 0) over.Add(it);
            foreach (ItemDrop.ItemData it in over) { inv.RemoveItem(it); GiveOrDrop(it); }
        }

        private static void LoadBag(Companion c, PetData d)
        {
            if (c.Bag == null || d == null) return;
            Inventory inv = c.Bag.GetInventory();
            // Height is first raised to at least 40 rows so a bag saved with more rows loads
            // completely. ApplyBagSize then shrinks it and hands the overflow to the player.
            inv.SetHeight(System.Math.Max(40, BagRows(d)));
            if (!string.IsNullOrEmpty(d.Bag))
            {
                try { inv.Load(new ZPackage(d.Bag)); }
                catch (Exception e) { Plugin.Log.LogWarning("Companion bag could not be loaded: " + e.Message); }
            }
            ApplyBagSize(c, BagRows(d));
            // Saves on every change, but only while this companion is still the current Pet.
            inv.m_onChanged += delegate { if (c == Pet) SaveBag(c, Active); };
        }

        internal static void SaveBag(Companion c, PetData d)
        {
            // The species check prevents a bag from being written into a different pet's data, for
            // example after Active has changed.
            if (c == null || d == null || c.Bag == null || c.Def == null || c.Def.Id != d.Species) return;
            try
            {
                ZPackage pkg = new ZPackage();
                c.Bag.GetInventory().Save(pkg);
                string s = pkg.GetBase64();
                // The data is marked dirty only when the serialized text differs from what is
                // stored.
                if (s != d.Bag) { d.Bag = s; _dirty = true; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Companion bag could not be saved: " + e.Message); }
        }

        internal static bool BagBlocksTeleport()
        {
            // The live bag answers when a pet is out. Otherwise the stored bag is loaded into a
            // temporary 8×12 grid and checked.
            if (Pet != null && Pet.Bag != null) return !Pet.Bag.GetInventory().IsTeleportable(false);
            PetData d = Active;
            if (d == null || string.IsNullOrEmpty(d.Bag)) return false;
            Inventory tmp = TempInventory(d.Bag, 8, 12);
            return tmp != null && !tmp.IsTeleportable(false);
        }

        internal static Inventory TempInventory(string data, int w, int h)
        {
            // Empty data yields an empty inventory. Data that throws while loading yields null,
            // which callers treat as unreadable.
            Inventory inv = new Inventory("tmp", null, w, h);
            if (string.IsNullOrEmpty(data)) return inv;
            try { inv.Load(new ZPackage(data)); } catch { return null; }
            return inv;
        }

        internal static string Serialize(Inventory inv)
        {
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetBase64();
        }

        internal static int Transfer(Inventory from, Inventory to)
        {
            int moved = 0;
            // Walks a copy so items can be removed from the source. A clone is added and the
            // original is removed only when the add succeeds. The count is of item stacks, and
            // anything that does not fit stays in the source.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(from.GetAllItems()))
                if (to.CanAddItem(it, -1))
                {
                    ItemDrop.ItemData copy = it.Clone();
                    if (to.AddItem(copy)) { from.RemoveItem(it); moved++; }
                }
            return moved;
        }

        internal static void GiveOrDrop(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            if (p == null || it == null) return;
            // Falls back to dropping the whole stack in front of and above the player.
            if (p.GetInventory().CanAddItem(it, -1) && p.GetInventory().AddItem(it)) return;
            ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        // ------------------------------------------------------------------------------
        // XP and levels

        internal static void AddXp(Companion c, float amount, string kind)
        {
            // XP goes only to this client's current pet and only for positive amounts.
            if (c == null || !c.IsMine || c != Pet) return;
            PetData d = Active;
            if (d == null || amount <= 0f) return;
            // Bond scales XP from 0.6 to 1.4. A bond of 0 gives 0.6, 50 gives 1.0 and 100 gives
            // 1.4, all multiplied by the configured XP multiplier.
            float bondScale = 0.6f + 0.8f * Mathf.Clamp01(d.Bond / 100f);
            d.Xp += amount * Plugin.XpMultiplier.Value * bondScale;
            _dirty = true;

            int gate = Species.RitualGate(d.Rituals);
            bool leveled = false;
            // A large gain can pass several levels in one call, each paying its own XpToNext cost.
            while (d.Level < Species.MaxLevel)
            {
                float needed = Species.XpToNext(d.Level);
                if (d.Xp < needed) break;
                if (d.Level >= gate)
                {
                    // At the ritual gate the surplus is capped to exactly one level's worth and
                    // kept until DoRitual lets the loop continue.
                    d.Xp = needed;   // banked; only the ritual releases it
                    if (!_gateWarned) { _gateWarned = true; Line(c, "ritual_needed", true); Message(Loc.T("msg_ritual_needed", PetNameOf(d), d.Level + 1)); }
                    break;
                }
                d.Xp -= needed;
                d.Level++;
                leveled = true;
                OnLevelUp(c, d);
            }
            // XP does not accumulate once the maximum level is reached.
            if (d.Level >= Species.MaxLevel) d.Xp = 0f;
            if (leveled) _gateWarned = false;
        }

        private static void OnLevelUp(Companion c, PetData d)
        {
            // Comparing the stage before and after detects crossing into a new stage, which
            // unlocks that stage's skin and shows the larger message and burst.
            int stage = Species.Stage(d.Level);
            bool newStage = stage != Species.Stage(d.Level - 1);
            if (newStage) d.UnlockSkin(stage);
            PushToZdo(c, d);
            if (c.Char != null) c.Char.SetHealth(c.Char.GetMaxHealth());
            Visuals.Burst(c.transform.position + Vector3.up * 0.8f, new Color(1f, 0.85f, 0.35f), newStage ? 60 : 30);
            Message(Loc.T(newStage ? "msg_stage" : "msg_levelup", PetNameOf(d), d.Level, Loc.T("stage_" + stage)));
            Line(c, newStage ? "stage" : "levelup", true);
            // Saved immediately instead of waiting for the throttled save.
            SaveNow();
        }

        internal static void ChangeBond(PetData d, float delta)
        {
            if (d == null) return;
            float before = d.Bond;
            // Clamped to 0–100. Example: 98 + 3 becomes 100, and at 100 another +3 changes
            // nothing.
            d.Bond = Mathf.Clamp(d.Bond + delta, 0f, 100f);
            // Changes of 0.01 or less are ignored. The world object is only updated when the
            // changed data belongs to the spawned active pet.
            if (Mathf.Abs(before - d.Bond) > 0.01f)
            {
                _dirty = true;
                if (Pet != null && Pet.Zdo != null && d == Active) Pet.Zdo.Set("nc_bond", d.Bond);
            }
        }

        internal static string PetNameOf(PetData d)
        {
            // An empty or missing name falls back to the localized species name.
            return d == null || string.IsNullOrEmpty(d.Name) ? Loc.T("nc_species_" + (d != null ? d.Species : "")) : d.Name;
        }

        internal static void Message(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        internal static void TopLeft(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        // ------------------------------------------------------------------------------
        // interaction

        internal static void PetPet(Companion c)
        {
            // The effects play on every pet, but the +3 bond is granted at most once per 600
            // seconds, tracked by PetCooldown.
            PetData d = Active;
            if (c != Pet || d == null) return;
            if (Prefabs.PetEffect != null)
                Prefabs.PetEffect.Create(c.transform.position, c.transform.rotation, null, 1f);
            Visuals.Burst(c.transform.position + Vector3.up * (c.Def.Flying ? 0.3f : 1f), new Color(1f, 0.45f, 0.55f), 10);
            if (d.PetCooldown <= Now)
            {
                d.PetCooldown = Now + Secs(600);
                ChangeBond(d, 3f);
            }
            Line(c, "pet", true);
        }

        internal static void Feed(Companion c, ItemDrop.ItemData item)
        {
            PetData d = Active;
            Player p = Player.m_localPlayer;
            if (c != Pet || d == null || p == null || item == null) return;
            // A favorite item is accepted even without food value. Other items need a positive
            // food value.
            bool favorite = Species.IsFavorite(c.Def, item);
            bool eats = favorite || item.m_shared.m_food > 0f;
            if (!eats) { Line(c, "not_food", true); return; }
            // While still fed, nothing is consumed.
            if (d.FedUntil > Now) { Line(c, "full", true); return; }
            p.GetInventory().RemoveItem(item, 1);
            // Exactly one item is taken. Fullness lasts the configured number of minutes, bond
            // rises by 12 for a favorite and 4 otherwise, and healing is 50% or 25% of maximum
            // health.
            d.FedUntil = Now + Secs(60f * Plugin.FedMinutes.Value);
            ChangeBond(d, favorite ? 12f : 4f);
            if (c.Char != null) c.Char.Heal(c.Char.GetMaxHealth() * (favorite ? 0.5f : 0.25f), true);
            Visuals.Burst(c.transform.position + Vector3.up * 0.6f, favorite ? new Color(1f, 0.8f, 0.3f) : new Color(0.9f, 0.9f, 0.8f), favorite ? 20 : 8);
            Line(c, favorite ? "fav_food" : "food", true, item.m_shared.m_name);
            _dirty = true;
        }

        internal static void OnKnockout(Companion c)
        {
            PetData d = Active;
            if (c != Pet || d == null) return;
            SaveBag(c, d);
            d.KoUntil = Now + Secs(Plugin.KnockoutSeconds.Value);
            ChangeBond(d, -2f);
            _knockingOut = true;
            Pet = null; _petId = ZDOID.None;
            Delay(0.1f, delegate { _knockingOut = false; });
            // The message shows the knockout length in whole minutes. For example, 300 seconds
            // shows 5.
            Message(Loc.T("msg_knockout", PetNameOf(d), Mathf.RoundToInt(Plugin.KnockoutSeconds.Value / 60f)));
            SaveNow();
            // The "back" line is queued for five seconds after the knockout ends, and only if the
            // same pet is still active.
            Delay(Plugin.KnockoutSeconds.Value + 3f, delegate
            {
                PetData now = Active;
                if (now == d) Delay(2f, delegate { if (Pet != null) Line(Pet, "back", true); });
            });
        }

        internal static void Revive()
        {
            PetData d = Active;
            // Only acts during a running knockout. Clearing KoUntil lets Update respawn after half
            // a second.
            if (d == null || d.KoUntil <= Now) return;
            d.KoUntil = 0;
            _respawnAt = Time.time + 0.5f;
            _dirty = true;
            Delay(2.5f, delegate { if (Pet != null) Line(Pet, "back", true); });
        }

        internal static float KoSecondsLeft(PetData d)
        {
            if (d == null || d.KoUntil <= Now) return 0f;
            // Example: 12,500,000 remaining ticks gives 1.25 seconds.
            return (float)((d.KoUntil - Now) / (double)TimeSpan.TicksPerSecond);
        }

        // ------------------------------------------------------------------------------
        // commands

        public static void Command()
        {
            // A flying pet with a hovered dropped item tries a fetch. Otherwise the mode cycles
            // Follow → Stay → Work → Follow, and Stay goes straight back to Follow for species
            // that cannot work.
            Player p = Player.m_localPlayer;
            PetData d = Active;
            if (p == null) return;
            if (d == null) { Message(Loc.T("msg_no_companion")); return; }
            if (d.KoUntil > Now) { Message(Loc.T("msg_ko_wait", PetNameOf(d), Mathf.CeilToInt(KoSecondsLeft(d)))); return; }

            // Raven: look at a shiny and the command sends it after it
            if (Pet != null && Pet.Def.Flying)
            {
                GameObject hover = p.GetHoverObject();
                ItemDrop item = hover != null ? hover.GetComponentInParent<ItemDrop>() : null;
                if (item != null)
                {
                    // The r_fetch value sets the reach once ranked, otherwise the reach is 15
                    // units. Non-teleportable items are refused before the distance check.
                    float reach = Pet.Rank("r_fetch") > 0 ? Pet.Val("r_fetch") : 15f;
                    RavenBird raven = Pet.GetComponent<RavenBird>();
                    if (!item.m_itemData.m_shared.m_teleportable) { Line(Pet, "too_heavy", true); return; }
                    if (Vector3.Distance(item.transform.position, p.transform.position) > reach)
                    { Message(Loc.T("msg_fetch_far", Mathf.RoundToInt(reach))); return; }
                    if (raven != null && raven.Fetch(item)) Line(Pet, "fetch", true);
                    return;
                }
            }

            Mode next = Roster.Mode == Mode.Follow ? Mode.Stay : (Roster.Mode == Mode.Stay && d.Def.CanWork ? Mode.Work : Mode.Follow);
            SetMode(next);
        }

        internal static void SetMode(Mode m)
        {
            Player p = Player.m_localPlayer;
            PetData d = Active;
            if (p == null || d == null) return;
            // Work is downgraded to Follow for species that cannot work.
            if (m == Mode.Work && !d.Def.CanWork) m = Mode.Follow;
            Roster.Mode = m;
            _dirty = true;

            // Leaving Stay while the body is parked away removes that body and respawns the pet
            // near the player after 0.3 seconds.
            if (_parked && m != Mode.Stay)
            {
                _parked = false;
                DestroyParked();
                _respawnAt = Time.time + 0.3f;
            }
            if (Pet != null && Pet.Zdo != null)
            {
                Pet.Zdo.Set("nc_mode", (int)m);
                // Entering Stay anchors the pet at its current position, both on the world object
                // and for later parking.
                if (m == Mode.Stay) { Pet.Zdo.Set("nc_stay", Pet.transform.position); _stayPoint = Pet.transform.position; }
                Line(Pet, m == Mode.Work ? "work_start" : (m == Mode.Stay ? "stay" : "follow"), true);
            }
            TopLeft(Loc.T("msg_mode", PetNameOf(d), Loc.T("mode_" + (int)m)));
        }

        private static void DestroyParked()
        {
            // Ownership is taken first so the destroy is applied to the world object. _petId is
            // cleared whether or not the object was found.
            if (_petId == ZDOID.None || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(_petId);
            if (z != null)
            {
                if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            _petId = ZDOID.None;
        }

        // --- roster -----------------------------------------------------------------------

        internal static string Swap(string species)
        {
            // Returns a localized error or null on success. The cooldown is skipped while the
            // current pet is knocked out or none is active. Example: 90 seconds left gives 1.5,
            // shown as 2 minutes.
            PetData d = Active;
            if (!Roster.Has(species)) return Loc.T("err_not_adopted");
            if (Roster.Active == species) return null;
            if (Roster.SwapCooldown > Now && d != null && d.KoUntil <= Now)
                return Loc.T("err_swap_cd", Mathf.CeilToInt((float)((Roster.SwapCooldown - Now) / (double)TimeSpan.TicksPerSecond / 60d)));
            // Any parked body and the live pet are removed before the active species changes, so
            // neither is left behind for the old species.
            if (_parked) DestroyParked();
            Despawn();
            Roster.Active = species;
            Roster.Mode = Mode.Follow;
            Roster.SwapCooldown = Now + Secs(60f * Plugin.SwapCooldownMinutes.Value);
            _greeted = false; _parked = false;
            _respawnAt = Time.time + 0.5f;
            SaveNow();
            return null;
        }

        internal static string Adopt(string species)
        {
            // Unknown species return an error. Already adopted ones return null with no change.
            SpeciesDef def = Species.Get(species);
            if (def == null) return Loc.T("tal_err");
            if (Roster.Has(species)) return null;
            string why = WhyLocked(def);
            if (why != null) return why;

            // New pets start with bond 50. They become active only when no valid pet is active
            // yet.
            PetData d = new PetData { Species = species, Adopted = Now, Bond = 50f };
            Roster.Pets[species] = d;
            if (Roster.Active.Length == 0 || Active == null)
            {
                Roster.Active = species;
                Roster.Mode = Mode.Follow;
                _greeted = false;
                _respawnAt = Time.time + 0.5f;
            }
            SaveNow();
            return null;
        }

        internal static string WhyLocked(SpeciesDef s)
        {
            // The first adoption must be a starter species. A second starter needs any owned pet
            // at the configured level. Every other species depends on Species.ProgressReached.
            if (Roster.Pets.Count == 0)
                return s.IsStarter ? null : Loc.T("lock_first_starter");
            if (s.IsStarter)
            {
                foreach (PetData d in Roster.Pets.Values)
                    if (d.Level >= Plugin.SecondStarterLevel.Value) return null;
                return Loc.T("lock_level", Plugin.SecondStarterLevel.Value);
            }
            return Species.ProgressReached(s) ? null : Loc.T("lock_" + s.Id);
        }

        internal static string RitualCost(PetData d)
        {
            // The first ritual costs Ritual1, the second Ritual2, and every later value uses
            // Ritual3.
            switch (d.Rituals) { case 0: return Plugin.Ritual1.Value; case 1: return Plugin.Ritual2.Value; default: return Plugin.Ritual3.Value; }
        }

        internal static bool RitualReady(PetData d)
        {
            // At most three rituals. Ready once the level has reached the current gate.
            return d != null && d.Rituals < 3 && d.Level >= Species.RitualGate(d.Rituals);
        }

        internal static string DoRitual()
        {
            Player p = Player.m_localPlayer;
            PetData d = Active;
            if (p == null || d == null) return Loc.T("msg_no_companion");
            if (!RitualReady(d)) return Loc.T("err_ritual_not_yet", Species.RitualGate(d.Rituals));
            // The cost string is checked for missing items before anything is taken.
            string missing = Costs.Missing(p, RitualCost(d));
            if (missing != null) return Loc.T("err_missing", missing);
            Costs.Take(p, RitualCost(d));
            d.Rituals++;
            _gateWarned = false;
            Message(Loc.T("msg_ritual", PetNameOf(d)));
            if (Pet != null)
            {
                Visuals.Burst(Pet.transform.position + Vector3.up, new Color(0.6f, 0.85f, 1f), 70);
                Line(Pet, "ritual", true);
                // Re-enters AddXp so the leveling loop runs again under the new gate and converts
                // the banked XP.
                AddXp(Pet, 0.01f, "ritual");   // tiny, so the banked XP releases now
            }
            SaveNow();
            return null;
        }

        internal static string RaiseTalent(string id)
        {
            PetData d = Active;
            TalentDef t = Talents.Get(id);
            string deny = Talents.CanRaise(d, t);
            if (deny != null) return Loc.T(deny);
            d.Talents[id] = d.Rank(id) + 1;
            if (Pet != null) PushToZdo(Pet, d);
            // The first rank of b_dig starts the dig timer, unless one is already running.
            if (t.Species == "boar" && id == "b_dig" && d.NextDig == 0L)
                d.NextDig = Now + Secs(t.Value(d.Rank(id)) * 60f);
            SaveNow();
            return null;
        }

        internal static string Respec()
        {
            Player p = Player.m_localPlayer;
            PetData d = Active;
            // Nothing is charged when no points have been spent.
            if (p == null || d == null) return Loc.T("msg_no_companion");
            if (d.PointsSpent == 0) return Loc.T("err_nothing_to_reset");
            string missing = Costs.Missing(p, Plugin.RespecCost.Value);
            if (missing != null) return Loc.T("err_missing", missing);
            Costs.Take(p, Plugin.RespecCost.Value);
            // Every talent rank is removed. The new state is pushed to the spawned pet, which also
            // resizes the bag.
            d.Talents.Clear();
            if (Pet != null) PushToZdo(Pet, d);
            SaveNow();
            return null;
        }

        internal static void Rename(string name)
        {
            PetData d = Active;
            if (d == null) return;
            // Trimmed, cut to 20 characters, and stripped of angle brackets. An empty result makes
            // PetNameOf fall back to the species name.
            name = (name ?? "").Trim();
            if (name.Length > 20) name = name.Substring(0, 20);
            name = name.Replace("<", "").Replace(">", "");
            d.Name = name;
            if (Pet != null) PushToZdo(Pet, d);
            SaveNow();
        }

        internal static void NextSkin()
        {
            PetData d = Active;
            if (d == null || d.Def == null) return;
            // Tries each later skin in turn and wraps around. Example: four skins, current 1,
            // unlocked {0,1}: tries 2, 3, then 0 and picks 0. When nothing else is unlocked, the
            // last step lands on the current skin again.
            for (int step = 1; step <= d.Def.Skins.Length; step++)
            {
                int idx = (d.Skin + step) % d.Def.Skins.Length;
                if (d.SkinUnlocked(idx)) { d.Skin = idx; break; }
            }
            if (Pet != null) PushToZdo(Pet, d);
            SaveNow();
        }

        // ------------------------------------------------------------------------------
        // skills (written here, executed by CompanionAI)

        private static void Dig(Companion c, PetData d)
        {
            // Called every two-second sample. Only a boar with b_dig ranked digs, and the first
            // call just schedules the next dig.
            if (c.Def.Id != "boar" || c.Rank("b_dig") == 0) return;
            long now = Now;
            if (d.NextDig == 0) { d.NextDig = now + Secs(c.Val("b_dig") * 60f); _dirty = true; return; }
            if (now < d.NextDig) return;
            CompanionAI ai = c.GetComponent<CompanionAI>();
            // A busy AI leaves NextDig unchanged, so the request is retried on the next sample.
            if (ai == null || ai.Busy) return;
            d.NextDig = now + Secs(c.Val("b_dig") * 60f); _dirty = true;
            ai.RequestDig();
        }

        internal static void CompleteDig(Companion c)
        {
            PetData d = Active;
            if (c != Pet || d == null) return;
            bool truffle = c.Rank("b_truffle") > 0;
            long today = Now / TimeSpan.TicksPerDay;
            List<string> whatLine = new List<string>();   // what was found, in full
            List<KeyValuePair<string, int>> found = new List<KeyValuePair<string, int>>();
            if (truffle && d.LastTruffleDay != today)
            {
                d.LastTruffleDay = today;
                found.Add(new KeyValuePair<string, int>("Coins", UnityEngine.Random.Range(40, 81)));
                found.Add(new KeyValuePair<string, int>(UnityEngine.Random.value < 0.5f ? "AmberPearl" : "Ruby", 1));
                Line(c, "truffle", true);
            }
            else
                found.Add(DigTable.Roll(Heightmap.FindBiome(c.transform.position), truffle));

            foreach (KeyValuePair<string, int> f in found)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(f.Key) : null;
                ItemDrop add = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Prefabs that cannot be resolved are skipped silently.
                if (add == null) continue;
                ItemDrop.ItemData item = add.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // The stack is clamped between 1 and the item's maximum stack.
                item.m_stack = Mathf.Clamp(f.Value, 1, item.m_shared.m_maxStackSize);
                // To the pet's own bag when it has one and there is room; otherwise on the ground.
                bool kept = c.Bag != null && c.Zdo.GetInt("nc_rows", 0) > 0
                    && c.Bag.GetInventory().CanAddItem(item, -1) && c.Bag.GetInventory().AddItem(item);
                // Items are kept in the pet's bag only when the published row count is positive
                // and the item fits. Otherwise they are dropped in front of the pet.
                if (!kept) ItemDrop.DropItem(item, item.m_stack, c.transform.position + c.transform.forward * 0.6f + Vector3.up * 0.3f, Quaternion.identity);
                whatLine.Add(item.m_stack + "× " + Localization.instance.Localize(item.m_shared.m_name));
            }
            string info = string.Join(", ", whatLine.ToArray());
            // The message and line appear only when something was found. The 30 XP is granted
            // either way.
            if (info.Length > 0) { TopLeft(Loc.T("msg_dug", PetNameOf(d), info)); Line(c, "dig", false, info); }
            AddXp(c, 30f, "dig");
            Visuals.Burst(c.transform.position + c.transform.forward * 0.5f, new Color(0.55f, 0.42f, 0.3f), 18);
        }

        internal static void GiveFetched(Companion c, ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            // The player's inventory is tried first, then the pet's bag when its published row
            // count is positive. Anything else is dropped in front of the player.
            if (p == null || it == null) return;
            if (p.GetInventory().CanAddItem(it, -1) && p.GetInventory().AddItem(it))
            { TopLeft(Loc.T("msg_fetched", PetNameOf(Active), it.m_stack + "× " + Localization.instance.Localize(it.m_shared.m_name))); return; }
            // What does not fit into the player's inventory goes into the pet's bag, when there is one.
            if (c != null && c.Bag != null && c.Zdo.GetInt("nc_rows", 0) > 0 && c.Bag.GetInventory().CanAddItem(it, -1) && c.Bag.GetInventory().AddItem(it))
            { TopLeft(Loc.T("msg_fetched_bag", PetNameOf(Active))); return; }
            ItemDrop.DropItem(it, it.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
        }

        // --- messaging, couriering, defence ------------------------------------------------

        internal static void NoteDropped(ItemDrop d)
        {
            // Records the drop time by network id. Items without a valid network view are ignored.
            if (d == null) return;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            Dropped[nv.GetZDO().m_uid] = Time.time;
        }

        internal static bool RecentlyDropped(ItemDrop d)
        {
            // True only for drops noted in the last 120 seconds.
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            float t;
            return Dropped.TryGetValue(nv.GetZDO().m_uid, out t) && Time.time - t < 120f;
        }

        private static float CourierSeconds(Companion c, float distance)
        {
            // A known distance takes distance/25 seconds, clamped to 20–180. For example, 1000
            // units gives 40 and 100 units gives 20. Zero distance uses the configured time.
            // r_courier then shortens it, so 0.3 gives ×0.7, never below ×0.2.
            float secs = distance > 0f ? Mathf.Clamp(distance / 25f, 20f, 180f) : Plugin.CourierSeconds.Value;
            return secs * Mathf.Max(0.2f, 1f - c.Val("r_courier"));
        }

        internal static string SendToLair()
        {
            Companion c = Pet;
            PetData d = Active;
            string err = CourierCheck(c, d);
            if (err != null) return err;
            Inventory from = c.Bag.GetInventory();
            Inventory mail = TempInventory(Roster.Mailbox, 8, 3);
            if (mail == null) return Loc.T("err_mailbox");
            // Each item is tested on its own against the mailbox as it is now.
            foreach (ItemDrop.ItemData it in from.GetAllItems())
                if (!mail.CanAddItem(it, -1)) return Loc.T("err_mailbox_full");

            string parcel = Serialize(from);
            from.RemoveAll();
            InFlight.Add(parcel);
            float secs = CourierSeconds(c, 0f);
            RavenBird raven = c.GetComponent<RavenBird>();
            Line(c, "courier_sent", true);
            Action arrive = delegate
            {
                InFlight.Remove(parcel);
                // When the stored mailbox cannot be read, an empty 8×3 box is used instead.
                Inventory box = TempInventory(Roster.Mailbox, 8, 3) ?? new Inventory("tmp", null, 8, 3);
                Inventory contents = TempInventory(parcel, 4, 12);
                if (contents != null)
                    foreach (ItemDrop.ItemData it in contents.GetAllItems())
                        if (!box.AddItem(it.Clone())) GiveOrDrop(it.Clone());
                Roster.Mailbox = Serialize(box);
                SaveNow();
                TopLeft(Loc.T("msg_courier_lair", PetNameOf(Active)));
                if (Pet != null) { AddXp(Pet, 25f, "courier"); Line(Pet, "courier_done", false); }
            };
            // With a raven component, its Depart call receives the duration and the arrival
            // action. Without one, the action is queued with Delay.
            if (raven != null) raven.Depart(secs, arrive); else Delay(secs, arrive);
            return null;
        }

        internal static string SendToPlayer(string name)
        {
            Companion c = Pet;
            PetData d = Active;
            string err = CourierCheck(c, d);
            if (err != null) return err;
            if (c.Rank("r_messenger") == 0) return Loc.T("err_need_messenger");

            ZNet.PlayerInfo info;
            if (!FindPlayer(name, out info)) return Loc.T("err_player_offline", name);
            Player me = Player.m_localPlayer;
            float dist = info.m_publicPosition && me != null ? Vector3.Distance(info.m_position, me.transform.position) : 0f;

            Inventory from = c.Bag.GetInventory();
            string parcel = Serialize(from);
            from.RemoveAll();
            InFlight.Add(parcel);
            string targetName = info.m_name;
            float secs = CourierSeconds(c, dist);
            Line(c, "courier_sent", true);

            Action arrive = delegate
            {
                InFlight.Remove(parcel);
                ZNet.PlayerInfo target;
                // The recipient is looked up again on arrival. If online, an RPC carries the
                // sender name and the parcel. If not, the parcel's items come back to the sender.
                if (FindPlayer(targetName, out target) && ZRoutedRpc.instance != null)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(me != null ? me.GetPlayerName() : "?");
                    pkg.Write(parcel);
                    ZRoutedRpc.instance.InvokeRoutedRPC(target.m_characterID.UserID, Rpc.Parcel, pkg);
                    TopLeft(Loc.T("msg_courier_player", PetNameOf(Active), targetName));
                    if (Pet != null) { AddXp(Pet, 35f, "courier"); Line(Pet, "courier_done", false); }
                }
                else
                {
                    Inventory keep = TempInventory(parcel, 4, 12);
                    if (keep != null) foreach (ItemDrop.ItemData it in keep.GetAllItems()) GiveOrDrop(it.Clone());
                    TopLeft(Loc.T("msg_courier_back", PetNameOf(Active), targetName));
                }
            };
            RavenBird raven = c.GetComponent<RavenBird>();
            if (raven != null) raven.Depart(secs, arrive); else Delay(secs, arrive);
            return null;
        }

        private static string CourierCheck(Companion c, PetData d)
        {
            if (c == null || d == null || !c.Def.Flying) return Loc.T("err_need_raven");
            RavenBird raven = c.GetComponent<RavenBird>();
            if (raven != null && raven.IsAway && c.Rank("r_twins") == 0) return Loc.T("err_raven_away");
            if (c.Bag == null || c.Bag.GetInventory().NrOfItems() == 0) return Loc.T("err_pouch_empty");
            if (!c.Bag.GetInventory().IsTeleportable(false)) return Loc.T("err_not_teleportable");
            return null;
        }

        internal static bool FindPlayer(string name, out ZNet.PlayerInfo info)
        {
            info = new ZNet.PlayerInfo();
            if (ZNet.instance == null || string.IsNullOrEmpty(name)) return false;
            foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                if (string.Equals(p.m_name, name.Trim(), StringComparison.OrdinalIgnoreCase) && p.m_characterID != ZDOID.None)
                { info = p; return true; }
            return false;
        }

        internal static void ReceiveParcel(string from, string data)
        {
            Inventory tmp = TempInventory(data, 4, 12);
            if (tmp == null) return;
            foreach (ItemDrop.ItemData it in tmp.GetAllItems()) GiveOrDrop(it.Clone());
            Message(Loc.T("msg_parcel", from));
        }

        internal static int TakeMailbox()
        {
            Player p = Player.m_localPlayer;
            Inventory box = TempInventory(Roster.Mailbox, 8, 3);
            if (p == null || box == null) return 0;
            int n = Transfer(box, p.GetInventory());
            Roster.Mailbox = Serialize(box);
            SaveNow();
            return n;
        }

        internal static int MailboxCount()
        {
            // Counts item stacks, and gives 0 when the data is unreadable.
            Inventory box = TempInventory(Roster.Mailbox, 8, 3);
            return box == null ? 0 : box.NrOfItems();
        }

        internal static string UnloadLox(Lair lair)
        {
            PetData d;
            if (!Roster.Pets.TryGetValue("lox", out d)) return Loc.T("err_no_lox");
            bool here = Pet != null && Active == d;
            if (!here && Roster.Active == "lox" && d.KoUntil <= Now) return Loc.T("err_lox_far");
            if (!here && d.Rank("l_lairbag") == 0) return Loc.T("err_lox_far");
            if (here && Vector3.Distance(Pet.transform.position, lair.transform.position) > 12f) return Loc.T("err_lox_far");

            Inventory bag = here ? Pet.Bag.GetInventory() : TempInventory(d.Bag, 4, 40);
            if (bag == null || bag.NrOfItems() == 0) return Loc.T("err_bag_empty");

            int moved = 0;
            // l_sort rank 2 searches containers within 2 × 6 + 2 = 14 units of the lair. Rank 0
            // skips sorting.
            float sortRange = d.Rank("l_sort") > 0 ? d.Rank("l_sort") * 6f + 2f : 0f;
            if (sortRange > 0f)
            {
                Collider[] cols = Physics.OverlapSphere(lair.transform.position, sortRange, LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
                for (int i = 0; i < cols.Length; i++)
                {
                    // Only placed pieces count. Lairs, containers in use, containers the player
                    // cannot access and containers whose ownership cannot be taken are skipped.
                    Container cnt = cols[i].GetComponentInParent<Container>();
                    if (cnt == null || cnt.GetComponent<Piece>() == null) continue;
                    if (cnt.GetComponent<Lair>() != null) continue;
                    if (cnt.IsInUse()) continue;
                    if (!CompanionAI.CanAccess(cnt, Player.m_localPlayer.GetPlayerID())) continue;
                    ZNetView nv = cnt.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    if (!nv.IsOwner()) continue;
                    // An item goes only to containers that already hold an item of the same name,
                    // and only when it fits.
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(bag.GetAllItems()))
                        if (cnt.GetInventory().ContainsItemByName(it.m_shared.m_name)
                            && cnt.GetInventory().CanAddItem(it, -1) && cnt.GetInventory().AddItem(it.Clone()))
                        { bag.RemoveItem(it); moved++; }
                }
            }

            Container lockbox = lair.GetComponent<Container>();
            if (lockbox != null)
            {
                ZNetView nv = lockbox.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner() && !lockbox.IsInUse()) nv.ClaimOwnership();
                // Whatever is left goes to the lair's own container when this client owns it.
                if (nv != null && nv.IsValid() && nv.IsOwner()) moved += Transfer(bag, lockbox.GetInventory());
            }

            // A bag unloaded from afar is written back to the pet data, because no live inventory
            // holds it.
            if (!here) { d.Bag = Serialize(bag); SaveNow(); }
            if (moved == 0) return Loc.T("err_nowhere");
            if (here) Line(Pet, "unloaded", true);
            return null;
        }

        internal static void OnCombatStart(Companion c, Character target)
        {
            // 18% chance of a line, with a separate key for bosses.
            if (UnityEngine.Random.value < 0.18f)
                Line(c, target.IsBoss() ? "boss" : "fight");
        }

        internal static void OnKill(Companion c)
        {
            PetData d = Active;
            if (c != Pet || d == null) return;
            d.Kills++; _dirty = true;
            // Every kill is counted. A line follows 25% of the time.
            if (UnityEngine.Random.value < 0.25f) Line(c, "kill");
        }

        internal static void Line(Companion c, string key) { Line(c, key, false, null); }
        internal static void Line(Companion c, string key, bool force) { Line(c, key, force, null); }

        internal static void Line(Companion c, string key, bool force, string item)
        {
            // Only this client's companion speaks. An empty pick from Lines.Pick means no speech.
            if (c == null || !c.IsMine) return;
            string said = Lines.Pick(c.SpeciesId, key, force, item, c);
            if (!string.IsNullOrEmpty(said)) c.Say(said);
        }
    }
}
