/*
 * Keeps a server-side index of companion and cargo crate world objects. Once per second it groups
 * them by owner, pulls far-away companions back to their player, and sends each player the map
 * positions of their own companions and crates. Harmony postfixes on object creation and
 * destruction keep the index current. An incremental prefab scan, run a few steps per frame, adds
 * objects that already existed, and IndexReady turns true when it finishes. The asset half checks
 * the embedded bundle, then registers companions, invoker items, the nest piece, the crate and
 * icons. Register reads Bundle, which only a successful LoadBundle sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ItemManager;
using PieceManager;
using UnityEngine;

namespace Companions;

/// <summary>
/// Drives the tracker from every network update frame; Update itself returns at once off the server
/// and does its heavy work only once per tick.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Update")]
internal static class ZNet_Update_CompanionTracker_Patch
{
	private static void Postfix()
	{
		CompanionsTracker.Update();
	}
}
/// <summary>
/// Hands each new ZDO with a companion or crate prefab to Observe, which ignores it on clients and
/// decides whether it is indexed.
/// </summary>
[HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
internal static class ZDOMan_CreateNewZDO_CompanionIndex_Patch
{
	private static void Postfix(ZDO __result)
	{
		if (__result != null && CompanionsTracker.IsTracked(__result.GetPrefab()))
		{
			CompanionsTracker.Observe(__result);
		}
	}
}
[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO", new Type[] { typeof(ZDOID) })]
internal static class ZDOMan_HandleDestroyedZDO_CompanionIndex_Patch
{
	// Only the server keeps the index, so clients skip this.
	private static void Postfix(ZDOID uid)
	{
		if (CompanionsState.IsServer)
		{
			CompanionsTracker.Forget(uid);
		}
	}
}
internal static class CompanionsTracker
{
	/// <summary>
	/// Seconds between grouping, catch-up and map passes.
	/// </summary>
	private const float TickInterval = 1f;

	/// <summary>
	/// Upper bound on iterative prefab lookups per frame while the initial scan runs.
	/// </summary>
	private const int ScanStepsPerFrame = 4;

	/// <summary>
	/// How long TryReserve refuses a repeat for the same player and prefab, unless Observe sees the
	/// owned companion first.
	/// </summary>
	private const float ReservationSeconds = 10f;

	private static readonly int CargoCrateHash = CompanionsAssets.CargoCratePrefab.GetStableHashCode();

	/// <summary>
	/// Companion ids in no particular owner order; ids that stop resolving to a companion are
	/// pruned in GroupByOwner.
	/// </summary>
	private static readonly HashSet<ZDOID> Known = new HashSet<ZDOID>();

	/// <summary>
	/// Rebuilt every tick, but lists are only cleared, so owner keys stay with empty lists and the
	/// list objects are reused.
	/// </summary>
	private static readonly Dictionary<long, List<ZDO>> ByOwner = new Dictionary<long, List<ZDO>>();

	/// <summary>
	/// Only crates that carried a nonzero cargo owner when observed.
	/// </summary>
	private static readonly HashSet<ZDOID> KnownCrates = new HashSet<ZDOID>();

	private static readonly Dictionary<long, List<ZDO>> CratesByOwner = new Dictionary<long, List<ZDO>>();

	/// <summary>
	/// Scratch lists reused every tick; FilterByAccount returns OwnedBuffer or CrateBuffer itself,
	/// so a result is only valid until the next call with the same buffer.
	/// </summary>
	private static readonly List<ZDO> MapBuffer = new List<ZDO>();

	private static readonly List<ZDO> OwnedBuffer = new List<ZDO>();

	private static readonly List<ZDO> CrateBuffer = new List<ZDO>();

	private static readonly List<ZDO> ScanBuffer = new List<ZDO>();

	private static readonly ZPackage MapPackage = new ZPackage();

	/// <summary>
	/// Entry count last sent per player, so an emptied list is sent once as zero entries and then
	/// no more messages follow.
	/// </summary>
	private static readonly Dictionary<long, int> LastMapCount = new Dictionary<long, int>();

	/// <summary>
	/// Consecutive ticks a companion has been eligible for catch-up.
	/// </summary>
	private static readonly Dictionary<ZDOID, int> FarTicks = new Dictionary<ZDOID, int>();

	/// <summary>
	/// Keyed by player id and stable prefab hash; the value is the Time.time at which the
	/// reservation expires.
	/// </summary>
	private static readonly Dictionary<(long, int), float> Reservations = new Dictionary<(long, int), float>();

	/// <summary>
	/// Ids are collected here because the sets cannot be changed while they are being enumerated.
	/// </summary>
	private static readonly List<ZDOID> Stale = new List<ZDOID>();

	private static string[] _scanPrefabs;

	/// <summary>
	/// Scan cursor: index into the scan prefab array, plus the position passed by ref to the
	/// iterative ZDOMan lookup.
	/// </summary>
	private static int _scanPrefab;

	private static int _scanIndex;

	private static bool _indexReady;

	private static float _nextTick;

	internal static bool IndexReady => _indexReady;

	internal static bool IsTracked(int prefabHash)
	{
		if (CompanionsRegistry.ForCompanion(prefabHash) == null)
		{
			return IsCrate(prefabHash);
		}
		return true;
	}

	private static bool IsCrate(int prefabHash)
	{
		return prefabHash == CargoCrateHash;
	}

	internal static void Observe(ZDO zdo)
	{
		// Companions are indexed whatever their owner, but crates only when a cargo owner is
		// already set.
		if (zdo == null || !CompanionsState.IsServer)
		{
			return;
		}
		int prefab = zdo.GetPrefab();
		CompanionDefinition companionDefinition = CompanionsRegistry.ForCompanion(prefab);
		if (companionDefinition != null)
		{
			Known.Add(zdo.m_uid);
			long owner = zdo.GetLong(CompanionsState.OwnerKey, 0L);
			// The companion now exists, so the player may request that prefab again without
			// waiting out the reservation.
			if (owner != 0L)
			{
				Reservations.Remove((owner, prefab));
			}
		}
		else if (IsCrate(prefab) && zdo.GetLong(CompanionsContainer.CargoOwnerKey, 0L) != 0L)
		{
			KnownCrates.Add(zdo.m_uid);
		}
	}

	/// <summary>
	/// Ids that are absent from a collection are simply not found there, so any id may be passed.
	/// </summary>
	internal static void Forget(ZDOID id)
	{
		Known.Remove(id);
		KnownCrates.Remove(id);
		FarTicks.Remove(id);
	}

	/// <summary>
	/// Builds a new list from live ZDO data rather than ByOwner, so it does not depend on the last
	/// tick's grouping. A null definition matches every companion type, and player 0 or a missing
	/// ZDOMan yields an empty list.
	/// </summary>
	internal static List<ZDO> GetOwned(long playerId, string platform, CompanionDefinition definition = null)
	{
		List<ZDO> owned = new List<ZDO>();
		if (playerId == 0L || ZDOMan.instance == null)
		{
			return owned;
		}
		foreach (ZDOID id in Known)
		{
			ZDO zdo = ZDOMan.instance.GetZDO(id);
			if (CompanionsState.IsCompanion(zdo) && (definition == null || CompanionsRegistry.ForCompanion(zdo) == definition) && CompanionsState.MatchesOwner(zdo, playerId, platform))
			{
				owned.Add(zdo);
			}
		}
		return owned;
	}

	/// <summary>
	/// Example: a reservation at time 100 lasts until 110. A call at 105 returns false, while a
	/// call at 110 succeeds because 110 &lt; 110 is false, and it then renews the reservation until
	/// 120.
	/// </summary>
	internal static bool TryReserve(long playerId, CompanionDefinition definition)
	{
		(long, int) key = (playerId, definition.CompanionPrefab.GetStableHashCode());
		float time = Time.time;
		if (Reservations.TryGetValue(key, out var until) && time < until)
		{
			return false;
		}
		Reservations[key] = time + ReservationSeconds;
		return true;
	}

	/// <summary>
	/// A null source returns null rather than an empty buffer, which is how Update tells an owner
	/// with no group from an empty match.
	/// </summary>
	private static List<ZDO> FilterByAccount(List<ZDO> source, int key, string platform, List<ZDO> buffer)
	{
		if (source == null)
		{
			return null;
		}
		buffer.Clear();
		for (int i = 0; i < source.Count; i++)
		{
			if (CompanionsState.PlatformMatches(source[i], key, platform))
			{
				buffer.Add(source[i]);
			}
		}
		return buffer;
	}

	/// <summary>
	/// Clears all runtime state, including the scan cursor, so the next server session rescans from
	/// the start. The cached prefab array is kept because it comes only from the registry.
	/// </summary>
	internal static void Reset()
	{
		Known.Clear();
		KnownCrates.Clear();
		CratesByOwner.Clear();
		LastMapCount.Clear();
		ByOwner.Clear();
		FarTicks.Clear();
		Reservations.Clear();
		ScanBuffer.Clear();
		_scanPrefab = 0;
		_scanIndex = 0;
		_indexReady = false;
		_nextTick = 0f;
		CompanionsPeers.Reset();
	}

	/// <summary>
	/// Built once, in registry order with the crate prefab last; ScanStep walks it by _scanPrefab.
	/// </summary>
	private static string[] GetScanPrefabs()
	{
		if (_scanPrefabs != null)
		{
			return _scanPrefabs;
		}
		List<string> prefabs = new List<string>();
		for (int i = 0; i < CompanionsRegistry.All.Length; i++)
		{
			prefabs.Add(CompanionsRegistry.All[i].CompanionPrefab);
		}
		prefabs.Add(CompanionsAssets.CargoCratePrefab);
		_scanPrefabs = prefabs.ToArray();
		return _scanPrefabs;
	}

	/// <summary>
	/// Each step makes one iterative lookup. When the lookup reports its prefab finished, the
	/// gathered ZDOs are observed and the cursor moves to the next prefab. Steps are spent even on
	/// unfinished lookups, so a frame never makes more than ScanStepsPerFrame calls.
	/// </summary>
	private static void ScanStep()
	{
		if (_indexReady)
		{
			return;
		}
		string[] prefabs = GetScanPrefabs();
		int steps = ScanStepsPerFrame;
		while (steps > 0 && !_indexReady)
		{
			if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabs[_scanPrefab], ScanBuffer, ref _scanIndex))
			{
				for (int i = 0; i < ScanBuffer.Count; i++)
				{
					Observe(ScanBuffer[i]);
				}
				ScanBuffer.Clear();
				_scanIndex = 0;
				if (++_scanPrefab >= prefabs.Length)
				{
					_indexReady = true;
				}
			}
			steps--;
		}
	}

	internal static void Update()
	{
		// Runs only where ZDOMan and ZNet exist and this instance is the server.
		if (!CompanionsState.IsServer || ZDOMan.instance == null || ZNet.instance == null)
		{
			return;
		}
		// The scan advances every frame, but everything after the tick check runs at most once per
		// TickInterval.
		ScanStep();
		float time = Time.time;
		if (time < _nextTick)
		{
			return;
		}
		_nextTick = time + TickInterval;
		CompanionsPeers.Update();
		GroupByOwner();
		// With map icons switched off, companions are left out but the player's crates are still
		// sent.
		bool showPets = CompanionsPlugin.ShowMapIcon?.Value ?? true;
		bool enabled = CompanionsCatchUp.Enabled;
		float distance = CompanionsCatchUp.Distance;
		List<ZDO> allCharacterZDOS = ZNet.instance.GetAllCharacterZDOS();
		for (int i = 0; i < allCharacterZDOS.Count; i++)
		{
			ZDO character = allCharacterZDOS[i];
			// Character ZDOs without a player id are not players and have nothing to own.
			long playerId = character.GetLong(ZDOVars.s_playerID, 0L);
			if (playerId == 0L)
			{
				continue;
			}
			string platformId = CompanionsState.GetPlatformId(character.m_uid);
			// owned stays null for a player who has never had a group, and FilterByAccount then
			// returns null.
			ByOwner.TryGetValue(playerId, out var owned);
			List<ZDO> source = FilterByAccount(owned, CompanionsState.OwnerPlatformKey, platformId, OwnedBuffer);
			if (enabled && source != null && source.Count > 0 && !CompanionsCatchUp.IsSuppressed(character))
			{
				CatchUp(character, playerId, platformId, source, distance);
			}
			MapBuffer.Clear();
			if (showPets && source != null)
			{
				MapBuffer.AddRange(source);
			}
			CratesByOwner.TryGetValue(playerId, out var crates);
			List<ZDO> ownCrates = FilterByAccount(crates, CompanionsContainer.CargoOwnerPlatformKey, platformId, CrateBuffer);
			if (ownCrates != null)
			{
				MapBuffer.AddRange(ownCrates);
			}
			LastMapCount.TryGetValue(playerId, out var lastCount);
			// Example: last count 3 and now 0 sends one empty list and stores 0; on the next tick
			// both are 0, so nothing is sent.
			if (MapBuffer.Count != 0 || lastCount != 0)
			{
				LastMapCount[playerId] = MapBuffer.Count;
				SendMap(character, MapBuffer);
			}
		}
	}

	private static void AddToGroup(Dictionary<long, List<ZDO>> groups, long owner, ZDO zdo)
	{
		if (!groups.TryGetValue(owner, out var group))
		{
			group = new List<ZDO>();
			groups[owner] = group;
		}
		group.Add(zdo);
	}

	private static void ClearGroups(Dictionary<long, List<ZDO>> groups)
	{
		foreach (List<ZDO> group in groups.Values)
		{
			group.Clear();
		}
	}

	/// <summary>
	/// Companions with no owner are grouped under key 0, which Update never looks up because it
	/// skips player id 0. Removing stale companions also drops their FarTicks entries.
	/// </summary>
	private static void GroupByOwner()
	{
		ClearGroups(ByOwner);
		Stale.Clear();
		foreach (ZDOID id in Known)
		{
			ZDO companion = ZDOMan.instance.GetZDO(id);
			if (!CompanionsState.IsCompanion(companion))
			{
				Stale.Add(id);
			}
			else
			{
				AddToGroup(ByOwner, companion.GetLong(CompanionsState.OwnerKey, 0L), companion);
			}
		}
		for (int i = 0; i < Stale.Count; i++)
		{
			Known.Remove(Stale[i]);
			FarTicks.Remove(Stale[i]);
		}
		ClearGroups(CratesByOwner);
		Stale.Clear();
		foreach (ZDOID knownCrate in KnownCrates)
		{
			ZDO zdo = ZDOMan.instance.GetZDO(knownCrate);
			// A crate whose ZDO is gone or whose cargo owner was reset to 0 is dropped from the
			// index.
			long owner = ((zdo == null) ? 0 : zdo.GetLong(CompanionsContainer.CargoOwnerKey, 0L));
			if (owner == 0L)
			{
				Stale.Add(knownCrate);
			}
			else
			{
				AddToGroup(CratesByOwner, owner, zdo);
			}
		}
		for (int j = 0; j < Stale.Count; j++)
		{
			KnownCrates.Remove(Stale[j]);
		}
	}

	/// <summary>
	/// A companion is moved only after it has been eligible on two consecutive ticks. For example,
	/// the first tick stores 1 and the second reaches 2, moves it and clears the counter. Any tick
	/// where it is in the owner's peer area or is ineligible resets the count.
	/// </summary>
	private static void CatchUp(ZDO character, long playerId, string platform, List<ZDO> companions, float maxDistance)
	{
		Vector3 position = character.GetPosition();
		Quaternion rotation = character.GetRotation();
		bool ownerIndoors = Character.InInterior(position);
		long owner = character.GetOwner();
		// The requester combines the character's network owner with the player id and carries the
		// character's position and yaw.
		CompanionRequester requester = new CompanionRequester(owner, playerId, platform, character.GetString(ZDOVars.s_playerName, string.Empty), position, rotation.eulerAngles.y, hasPosition: true);
		int moved = 0;
		for (int i = 0; i < companions.Count; i++)
		{
			ZDO zdo = companions[i];
			Vector3 at = zdo.GetPosition();
			float distance = Vector3.Distance(at, position);
			bool sameInterior = Character.InInterior(at) == ownerIndoors;
			if (CompanionsNetwork.IsInPeerArea(zdo, owner) || !CompanionsCatchUp.IsEligible(zdo, sameInterior, distance, maxDistance))
			{
				FarTicks.Remove(zdo.m_uid);
				continue;
			}
			FarTicks.TryGetValue(zdo.m_uid, out var ticks);
			ticks++;
			if (ticks < 2)
			{
				FarTicks[zdo.m_uid] = ticks;
				continue;
			}
			FarTicks.Remove(zdo.m_uid);
			// moved only counts pets actually moved this tick, so each one gets its own teleport
			// offset around the owner (0, 1, 2, ...).
			Vector3 arrival = CompanionsFlight.GetArrivalPosition(position, CompanionsLifecycle.GetTeleportOffset(moved++));
			CompanionsNetwork.MoveCompanion(zdo, requester, arrival, rotation, CompanionMove.Follow | CompanionMove.Effect);
		}
	}

	/// <summary>
	/// Packet layout: entry count, then for each entry its uid, prefab hash and position. It goes
	/// to the peer owning the character, and nothing is sent when that owner is 0.
	/// </summary>
	private static void SendMap(ZDO character, List<ZDO> entries)
	{
		long owner = character.GetOwner();
		if (owner != 0L)
		{
			MapPackage.Clear();
			MapPackage.Write(entries.Count);
			for (int i = 0; i < entries.Count; i++)
			{
				ZDO zdo = entries[i];
				MapPackage.Write(zdo.m_uid);
				MapPackage.Write(zdo.GetPrefab());
				MapPackage.Write(zdo.GetPosition());
			}
			CompanionsNetwork.SendMapPositions(owner, MapPackage);
		}
	}
}

internal static class CompanionsAssets
{
	/// <summary>
	/// Embedded resource and prefab names looked up in the bundle.
	/// </summary>
	private const string BundleName = "rd_comp";

	internal const string CargoCratePrefab = "RDC_CargoCrate";

	private const string DeathMapIconName = "ico_death";

	private const string MapIconName = "ico_map";

	internal const string DragonNestPrefab = "piece_dragon_nest";

	internal const string BirthEffectPrefab = "fx_companion_birth_rd_comp";

	private static readonly Dictionary<string, Sprite> MapIcons = new Dictionary<string, Sprite>();

	private static readonly string[] CompanionSoundEffects = new string[6] { "sfx_companion_flap_baby_rd_comp", "sfx_companion_flap_rd_comp", "sfx_companion_flap_big_rd_comp", "sfx_companion_idle_baby_rd_comp", "sfx_companion_idle_rd_comp", "sfx_companion_idle_big_rd_comp" };

	private static readonly string[] DragonNestEffects = new string[5] { "sfx_build_hammer_dragon_nest", "sfx_gui_craftitem_dragon_nest", "sfx_wood_destroyed_dragon_nest", "vfx_Place_dragon_nest", "vfx_SawDust_dragon_nest" };

	/// <summary>
	/// Effects registered only when present; they are not part of the required set, so a bundle
	/// without them still loads.
	/// </summary>
	private static readonly string[] OptionalEffects = new string[1] { "vfx_SawDust_rd_comp" };

	internal static AssetBundle Bundle { get; private set; } = null;

	internal static Sprite DeathMapIcon { get; private set; }

	internal static Sprite WeightIcon { get; private set; }

	internal static bool HasCargoCrate { get; private set; }

	/// <summary>
	/// The manifest resource is checked first so a missing embedded file gets its own message. Then
	/// every companion and invoker prefab and every required effect is checked, and all missing
	/// names are gathered into a single error. Bundle is set only when nothing is missing.
	/// </summary>
	internal static bool LoadBundle(out string error)
	{
		Assembly assembly = typeof(CompanionsAssets).Assembly;
		string resourceName = assembly.GetName().Name + ".assets." + BundleName;
		if (assembly.GetManifestResourceInfo(resourceName) == null)
		{
			error = "Embedded asset bundle '" + resourceName + "' was not found. The mod was not loaded.";
			return false;
		}
		AssetBundle assetBundle = ItemManager.PrefabManager.RegisterAssetBundle(BundleName, "assets");
		if (assetBundle == null)
		{
			error = "Asset bundle 'rd_comp' could not be loaded. The mod was not loaded.";
			return false;
		}
		List<string> missing = new List<string>();
		foreach (CompanionDefinition companionDefinition in CompanionsRegistry.All)
		{
			RequireAsset(assetBundle, companionDefinition.CompanionPrefab, missing);
			RequireAsset(assetBundle, companionDefinition.InvokerPrefab, missing);
		}
		RequireEffects(assetBundle, missing);
		if (missing.Count > 0)
		{
			error = "Asset bundle 'rd_comp' is missing: " + string.Join(", ", missing) + ". The mod was not loaded.";
			return false;
		}
		Bundle = assetBundle;
		error = string.Empty;
		return true;
	}

	/// <summary>
	/// HasCargoCrate is false when the crate prefab is absent, because LoadBundle does not require
	/// it. Every companion's icon is loaded from the same MapIconName asset and stored under its
	/// definition Id.
	/// </summary>
	internal static void Register()
	{
		RegisterEffects();
		foreach (CompanionDefinition definition in CompanionsRegistry.All)
		{
			RegisterCompanion(definition);
		}
		RegisterDragonNest();
		HasCargoCrate = RegisterCargoCrate();
		DeathMapIcon = LoadMapIcon(DeathMapIconName);
		WeightIcon = LoadMapIcon("ico_weigth");
		MapIcons.Clear();
		foreach (CompanionDefinition companionDefinition in CompanionsRegistry.All)
		{
			Sprite sprite = LoadMapIcon(MapIconName);
			if (sprite != null)
			{
				MapIcons[companionDefinition.Id] = sprite;
			}
		}
	}

	/// <summary>
	/// Returns null for a null definition or when no icon was stored for its Id.
	/// </summary>
	internal static Sprite GetMapIcon(CompanionDefinition definition)
	{
		if (definition == null || !MapIcons.TryGetValue(definition.Id, out var value))
		{
			return null;
		}
		return value;
	}

	/// <summary>
	/// Names already listed are skipped, so a prefab shared by several definitions is reported
	/// once.
	/// </summary>
	private static void RequireAsset(AssetBundle bundle, string name, List<string> missing)
	{
		if (!missing.Contains(name) && bundle.LoadAsset<GameObject>(name) == null)
		{
			missing.Add(name);
		}
	}

	/// <summary>
	/// Throws if the companion prefab or the invoker's ItemDrop is missing. The invoker becomes a
	/// misc item that stacks to 1 and has no equip effect, and it is bound to its definition before
	/// its crafting station and recipe are added.
	/// </summary>
	private static void RegisterCompanion(CompanionDefinition definition)
	{
		GameObject prefab = Bundle.LoadAsset<GameObject>(definition.CompanionPrefab);
		if (prefab == null)
		{
			throw new InvalidOperationException("The companion prefab could not be loaded: " + definition.CompanionPrefab);
		}
		CompanionsCreature.Configure(prefab, definition);
		ItemManager.PrefabManager.RegisterPrefab(prefab, false);
		Item item = new Item(Bundle, definition.InvokerPrefab);
		ItemDrop itemDrop = item.Prefab.GetComponent<ItemDrop>();
		if (itemDrop == null)
		{
			throw new MissingComponentException("ItemDrop");
		}
		itemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
		itemDrop.m_itemData.m_shared.m_maxStackSize = 1;
		itemDrop.m_itemData.m_shared.m_name = definition.InvokerNameToken;
		itemDrop.m_itemData.m_shared.m_description = definition.InvokerDescriptionToken;
		itemDrop.m_itemData.m_shared.m_equipStatusEffect = null;
		CompanionsRegistry.BindInvoker(definition, item.Prefab);
		item.Crafting.Add(definition.CraftingStation, definition.CraftingStationLevel);
		foreach (var (itemName, amount) in definition.Recipe)
		{
			item.RequiredItems.Add(itemName, amount, 0);
		}
		PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(item.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);
	}

	/// <summary>
	/// Renames every Container on the prefab, including inactive children, before registering it.
	/// </summary>
	private static bool RegisterCargoCrate()
	{
		GameObject prefab = Bundle.LoadAsset<GameObject>(CargoCratePrefab);
		if (prefab == null)
		{
			return false;
		}
		foreach (Container container in prefab.GetComponentsInChildren<Container>(includeInactive: true))
		{
			container.m_name = "$companions_cargo_name";
		}
		ItemManager.PrefabManager.RegisterPrefab(prefab, false);
		return true;
	}

	/// <summary>
	/// Tries the asset as a Sprite, then as a Texture2D wrapped in a full-size sprite with a
	/// centred pivot, and returns null if both fail.
	/// </summary>
	private static Sprite LoadMapIcon(string assetName)
	{
		Sprite sprite = Bundle.LoadAsset<Sprite>(assetName);
		if (sprite != null)
		{
			return sprite;
		}
		Texture2D texture = Bundle.LoadAsset<Texture2D>(assetName);
		if (texture != null)
		{
			return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
		}
		return null;
	}

	/// <summary>
	/// Reads the Piece and CraftingStation components from the nest prefab and gives both the same
	/// display-name token.
	/// </summary>
	private static void RegisterDragonNest()
	{
		BuildPiece buildPiece = new BuildPiece(Bundle, DragonNestPrefab);
		Piece piece = buildPiece.Prefab.GetComponent<Piece>();
		piece.m_name = "$companions_piece_dragon_nest_name";
		piece.m_description = "$companions_piece_dragon_nest_description";
		buildPiece.Prefab.GetComponent<CraftingStation>().m_name = "$companions_piece_dragon_nest_name";
		buildPiece.Category.Set(BuildPieceCategory.Crafting);
		buildPiece.RequiredItems.Add("Copper", 20, true);
		buildPiece.RequiredItems.Add("Wood", 20, true);
		buildPiece.RequiredItems.Add("GreydwarfEye", 25, true);
		PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(buildPiece.Prefab, PieceManager.MaterialReplacer.ShaderType.UseUnityShader);
	}

	/// <summary>
	/// Lazily yields birth effects, then companion sounds, then nest effects, skipping repeats.
	/// RequireEffects and RegisterEffects share it, so the set checked at load is exactly the set
	/// registered.
	/// </summary>
	private static IEnumerable<string> RequiredEffects()
	{
		HashSet<string> seen = new HashSet<string>();
		foreach (CompanionDefinition companionDefinition in CompanionsRegistry.All)
		{
			if (seen.Add(companionDefinition.BirthEffectPrefab))
			{
				yield return companionDefinition.BirthEffectPrefab;
			}
		}
		foreach (string prefab in CompanionSoundEffects)
		{
			if (seen.Add(prefab))
			{
				yield return prefab;
			}
		}
		foreach (string prefab in DragonNestEffects)
		{
			if (seen.Add(prefab))
			{
				yield return prefab;
			}
		}
	}

	private static void RequireEffects(AssetBundle bundle, List<string> missing)
	{
		foreach (string effect in RequiredEffects())
		{
			RequireAsset(bundle, effect, missing);
		}
	}

	private static void RegisterEffects()
	{
		foreach (string effect in RequiredEffects())
		{
			ItemManager.PrefabManager.RegisterPrefab(Bundle, effect, false);
		}
		foreach (string assetName in OptionalEffects)
		{
			GameObject prefab = Bundle.LoadAsset<GameObject>(assetName);
			if (prefab != null)
			{
				ItemManager.PrefabManager.RegisterPrefab(prefab, false);
			}
		}
	}

	/// <summary>
	/// Spawns a local, non-networked visual only on non-dedicated instances, and only when the
	/// position is inside the active area around the reference position. The prefab is looked up
	/// through ZNetScene.
	/// </summary>
	internal static void SpawnBirthEffect(Vector3 position, CompanionDefinition definition)
	{
		if (!(ZNetScene.instance == null) && !(ZNet.instance == null) && !ZNet.instance.IsDedicated() && ZNetScene.InActiveArea(position, ZNet.instance.GetReferencePosition()))
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(definition.BirthEffectPrefab);
			if (prefab != null)
			{
				UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
			}
		}
	}
}

/// <summary>
/// Readonly fields describe one companion type's prefabs, text tokens, crafting station and recipe.
/// ContainerWidth, ContainerHeight and MaxCarryWeight are writable current values; the constructor
/// starts the size at the defaults and does not set MaxCarryWeight.
/// </summary>
internal sealed class CompanionDefinition
{
	internal readonly string Id;

	internal readonly string CompanionPrefab;

	internal readonly string InvokerPrefab;

	internal readonly string BirthEffectPrefab;

	internal readonly string InvokerNameToken;

	internal readonly string InvokerDescriptionToken;

	internal readonly string CompanionNameToken;

	internal readonly int DefaultContainerWidth;

	internal readonly int DefaultContainerHeight;

	internal readonly string CraftingStation;

	internal readonly int CraftingStationLevel;

	internal readonly (string, int)[] Recipe;

	internal int ContainerWidth;

	internal int ContainerHeight;

	internal float MaxCarryWeight;

	/// <summary>
	/// Parameters map by position: label to CompanionPrefab, labelInvoked to InvokerPrefab,
	/// invokerMaxQuality and invokerMaxVariant to both the default and the current container width
	/// and height, and amount to CraftingStationLevel.
	/// </summary>
	internal CompanionDefinition(string id, string label, string labelInvoked, string fxName, string invokerName, string invokerDesc, string petName, int invokerMaxQuality, int invokerMaxVariant, string craftingStation, int amount, params (string, int)[] resources)
	{
		Id = id;
		CompanionPrefab = label;
		InvokerPrefab = labelInvoked;
		BirthEffectPrefab = fxName;
		InvokerNameToken = invokerName;
		InvokerDescriptionToken = invokerDesc;
		CompanionNameToken = petName;
		DefaultContainerWidth = invokerMaxQuality;
		DefaultContainerHeight = invokerMaxVariant;
		ContainerWidth = invokerMaxQuality;
		ContainerHeight = invokerMaxVariant;
		CraftingStation = craftingStation;
		CraftingStationLevel = amount;
		Recipe = resources;
	}
}
