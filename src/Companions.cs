/*
 * Connects game events to the companion collector and holds shared settings defaults and a
 * localization helper. Two Harmony postfixes pass each newly dropped item and each pickable that
 * wakes up to CompanionCollector, so it sees both kinds of object as they appear. The defaults
 * class pairs several defaults with Min and Max constants.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Companions;

/// <summary>
/// The patch targets the DropItem overload that takes item data, amount, position and rotation, and
/// the postfix receives the ItemDrop that the original call returned.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Vector3), typeof(Quaternion) })]
internal static class ItemDrop_DropItem_CompanionCollection_Patch
{
	private static void Postfix(ItemDrop __result)
	{
		CompanionCollector.NotifyNearby(__result);
	}
}

/// <summary>
/// Runs after each Pickable's Awake, so pickables already in the scene are registered as they load.
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake))]
internal static class Pickable_Awake_CompanionCollection_Patch
{
	private static void Postfix(Pickable __instance)
	{
		CompanionCollector.RegisterPickable(__instance);
	}
}

internal static class CompanionsDefaults
{
	internal const CompanionCollectionMode CollectionMode = CompanionCollectionMode.MarkedItems;

	internal const float PickupRadius = 6f;

	internal const float MinPickupRadius = 1f;

	internal const float MaxPickupRadius = 30f;

	internal const float DropDetectionRadius = 50f;

	internal const float PickableDetectionRadius = 20f;

	internal const float MinDetectionRadius = 1f;

	internal const float MaxDetectionRadius = 100f;

	internal const float MaxOwnerDistance = 70f;

	internal const float MinOwnerDistance = 10f;

	internal const float MaxMaxOwnerDistance = 150f;

	internal const bool TeleportCompanion = true;

	internal const bool WaitAtDungeonEntrance = false;

	internal const bool CatchUpTeleport = true;

	internal const float CatchUpDistance = 80f;

	internal const bool ShowMapIcon = true;

	internal const CompanionSelectModifier SelectModifier = CompanionSelectModifier.Alt;

	internal static readonly KeyboardShortcut CallKey = new KeyboardShortcut(KeyCode.H);

	internal static readonly KeyboardShortcut FollowStayKey = new KeyboardShortcut(KeyCode.E);

	internal static readonly KeyboardShortcut OpenChestKey = new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift);
}

internal static class CompanionsLocalization
{
	/// <summary>
	/// Falls back to the raw token when no localization instance exists yet or the lookup yields
	/// null or empty text, so callers never get an empty string for a non-empty token.
	/// </summary>
	internal static string Localize(string token)
	{
		if (Localization.instance == null)
		{
			return token;
		}
		string text = Localization.instance.Localize(token);
		if (!string.IsNullOrEmpty(text))
		{
			return text;
		}
		return token;
	}
}
