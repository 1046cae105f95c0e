/*
 * Lets the owner of a companion container mark at most one item stack per drop prefab as a
 * collection target, using a custom-data key on the item. The selection session starts when the
 * container GUI opens and ends when it hides or closes. While the session is open, a modifier-held
 * left click toggles the mark, and a handler on the inventory's m_onChanged normalizes duplicate
 * marks and redraws green overlays on the grid cells. Item tooltips gain a hint naming the click
 * and the action. The same file routes audio sources from an asset bundle to the master mixer's
 * SFX group.
 */
using System;

using System.Collections.Generic;

using HarmonyLib;

using UnityEngine;

using UnityEngine.Audio;

using UnityEngine.UI;

namespace Companions;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), new Type[] { typeof(Container), typeof(int) })]
internal static class InventoryGui_Show_CompanionSelection_Patch
{
	private static void Postfix(InventoryGui __instance, Container container)
	{
		CompanionsCollectionSelection.Open(__instance, container);
	}
}

/// <summary>
/// Both Hide and CloseContainer run Close before the original, so the change handler is unhooked
/// and overlays are cleared before the GUI tears the container down.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryGui_Hide_CompanionSelection_Patch
{
	private static void Prefix()
	{
		CompanionsCollectionSelection.Close();
	}
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
internal static class InventoryGui_CloseContainer_CompanionSelection_Patch
{
	private static void Prefix()
	{
		CompanionsCollectionSelection.Close();
	}
}

/// <summary>
/// A false return from this prefix skips the game's own left-click handling, and a true return lets
/// it run.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.OnLeftDown), new Type[] { typeof(UIInputHandler) })]
internal static class InventoryGrid_OnLeftDown_CompanionSelection_Patch
{
	private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler)
	{
		return CompanionsCollectionSelection.OnLeftDown(__instance, clickHandler);
	}
}

/// <summary>
/// Cells built or rebuilt after Open receive their overlay state here, because Refresh only touches
/// cells that already exist.
/// </summary>
[HarmonyPatch(typeof(InventoryElement), nameof(InventoryElement.Initialize), new Type[] { typeof(int), typeof(int) })]
internal static class InventoryElement_Initialize_CompanionSelection_Patch
{
	private static void Postfix(InventoryElement __instance)
	{
		CompanionsCollectionSelection.OnElementInitialized(__instance);
	}
}

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(UITooltip) })]
internal static class InventoryGrid_CreateItemTooltip_CompanionSelection_Patch
{
	private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
	{
		CompanionsCollectionSelection.AppendItemTooltip(__instance, item, tooltip);
	}
}

internal static class CompanionsCollectionSelection
{
	private const string OverlayName = "CompanionCollectionSelection";

	private const string TooltipKeyColor = "#ADFF2F";

	private const string TooltipTextColor = "#FFD700";

	private static readonly Color SelectedColor = new Color(0.15f, 0.85f, 0.25f, 0.38f);

	/// <summary>
	/// Scratch set reused by NormalizeSelection to record the prefab names already seen with a
	/// mark.
	/// </summary>
	private static readonly HashSet<string> SelectedPrefabs = new HashSet<string>();

	private static Container _container;

	private static Inventory _inventory;

	private static InventoryGrid _grid;

	/// <summary>
	/// Reentry guard: NormalizeSelection raises m_onChanged, which calls Refresh, which would call
	/// NormalizeSelection again.
	/// </summary>
	private static bool _normalizing;

	/// <summary>
	/// Calls Close first so a previous container's handler and overlays are dropped. It proceeds
	/// only for a companion container whose view the local player owns.
	/// </summary>
	internal static void Open(InventoryGui gui, Container container)
	{
		Close();
		if (!(gui == null) && !(container == null) && CompanionsContainer.IsCompanionContainer(container) && CompanionsState.IsOwner(Player.m_localPlayer, CompanionsContainer.GetView(container)))
		{
			_container = container;
			_inventory = container.GetInventory();
			_grid = gui.ContainerGrid;
			if (_inventory == null || _grid == null)
			{
				Close();
				return;
			}
			if (_grid.m_elements.Count == 0)
			{
				_grid.m_width = 0;
				_grid.m_height = 0;
			}
			// Normalizing before subscribing means its own m_onChanged raise cannot reach Refresh,
			// so Refresh is then called once explicitly.
			NormalizeSelection();
			// Close can unsubscribe later because Delegate.Remove matches an equal delegate built
			// from the same static method.
			_inventory.m_onChanged = (Action)Delegate.Combine(_inventory.m_onChanged, new Action(Refresh));
			Refresh();
		}
	}

	internal static void Close()
	{
		if (_inventory != null)
		{
			_inventory.m_onChanged = (Action)Delegate.Remove(_inventory.m_onChanged, new Action(Refresh));
		}
		if (_grid != null)
		{
			foreach (InventoryElement element in _grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(includeInactive: true))
			{
				SetMark(element, selected: false);
			}
		}
		_container = null;
		_inventory = null;
		_grid = null;
	}

	/// <summary>
	/// Clicks on other grids, or without the modifier, return true and behave normally. Once the
	/// modifier is held over this grid, every path returns false, so items are never moved, even on
	/// empty cells or when the click is refused.
	/// </summary>
	internal static bool OnLeftDown(InventoryGrid grid, UIInputHandler handler)
	{
		if (grid != _grid || _container == null || _inventory == null || !CompanionsControls.IsSelectModifierHeld())
		{
			return true;
		}
		InventoryElement element = handler.GetComponentInParent<InventoryElement>();
		if (element == null)
		{
			return false;
		}
		ItemDrop.ItemData item = _inventory.GetItemAt(element.Position.x, element.Position.y);
		if (item == null)
		{
			return false;
		}
		if (!_container.IsOwner())
		{
			return false;
		}
		if (CompanionsContainer.IsBlocked(_inventory, item))
		{
			CompanionsContainer.Show("$companions_msg_blocked_item");
			return false;
		}
		if (item.m_dropPrefab == null)
		{
			return false;
		}
		// Selecting a stack first clears the mark from every stack with the same prefab name. With
		// two wood stacks where the first is marked, clicking the second leaves only the second
		// marked.
		if (CompanionCollector.IsSelected(item))
		{
			item.m_customData.Remove(CompanionCollector.SelectionKey);
		}
		else
		{
			string prefabName = Utils.GetPrefabName(item.m_dropPrefab);
			foreach (ItemDrop.ItemData other in _inventory.GetAllItems())
			{
				if (other.m_dropPrefab != null && Utils.GetPrefabName(other.m_dropPrefab) == prefabName)
				{
					other.m_customData.Remove(CompanionCollector.SelectionKey);
				}
			}
			item.m_customData[CompanionCollector.SelectionKey] = "1";
		}
		// Raising m_onChanged runs Refresh, which redraws the overlays, along with any other
		// listeners.
		_inventory.m_onChanged?.Invoke();
		return false;
	}

	internal static void OnElementInitialized(InventoryElement element)
	{
		if (_grid != null && element.GetComponentInParent<InventoryGrid>() == _grid)
		{
			UpdateMark(element);
		}
	}

	internal static void AppendItemTooltip(InventoryGrid grid, ItemDrop.ItemData item, UITooltip tooltip)
	{
		if (!(grid != _grid) && _inventory != null && item != null && !(tooltip == null))
		{
			// The localized click label has {0} replaced by the modifier label. That colored label
			// then fills {0} in the select or deselect text, and the whole hint is appended in
			// bold after a blank line.
			string keyLabel = CompanionsLocalization.Localize("$companions_tooltip_click").Replace("{0}", CompanionsControls.SelectModifierLabel);
			string actionText = CompanionsLocalization.Localize(CompanionCollector.IsSelected(item) ? "$companions_tooltip_deselect_collection" : "$companions_tooltip_select_collection").Replace("{0}", "<color=" + TooltipKeyColor + ">" + keyLabel + "</color>");
			string hint = "<color=" + TooltipTextColor + "><b>" + actionText + "</b></color>";
			tooltip.Set(tooltip.m_topic, tooltip.m_text + "\n\n" + hint, grid.m_tooltipAnchor);
		}
	}

	/// <summary>
	/// Strips the mark from stacks without a drop prefab and from each later stack whose prefab
	/// name was already seen, so the first stack in GetAllItems order wins. Three marked stone
	/// stacks leave only the first marked. Returns true only when it removed marks and raised
	/// m_onChanged.
	/// </summary>
	private static bool NormalizeSelection()
	{
		if (_inventory == null || _normalizing)
		{
			return false;
		}
		SelectedPrefabs.Clear();
		bool changed = false;
		foreach (ItemDrop.ItemData item in _inventory.GetAllItems())
		{
			if (CompanionCollector.IsSelected(item))
			{
				if (item.m_dropPrefab == null || !SelectedPrefabs.Add(Utils.GetPrefabName(item.m_dropPrefab)))
				{
					item.m_customData.Remove(CompanionCollector.SelectionKey);
					changed = true;
				}
			}
		}
		if (!changed)
		{
			return false;
		}
		_normalizing = true;
		try
		{
			_inventory.m_onChanged?.Invoke();
		}
		finally
		{
			_normalizing = false;
		}
		return true;
	}

	/// <summary>
	/// When normalization changed something, the nested Refresh triggered by its m_onChanged raise
	/// already redrew, because the guard made the inner normalize return false. The outer call
	/// therefore skips the redraw.
	/// </summary>
	private static void Refresh()
	{
		if (!(_grid == null) && _inventory != null && !NormalizeSelection())
		{
			foreach (InventoryElement element in _grid.m_gridRoot.GetComponentsInChildren<InventoryElement>(includeInactive: true))
			{
				UpdateMark(element);
			}
		}
	}

	private static void UpdateMark(InventoryElement element)
	{
		ItemDrop.ItemData item = _inventory?.GetItemAt(element.Position.x, element.Position.y);
		SetMark(element, CompanionCollector.IsSelected(item));
	}

	private static void SetMark(InventoryElement element, bool selected)
	{
		// The overlay is created lazily, only when a cell first needs it shown. Deselecting a cell
		// that has no overlay does nothing.
		Transform overlay = element.transform.Find(OverlayName);
		if (overlay == null && selected)
		{
			GameObject overlayObject = new GameObject(OverlayName, typeof(RectTransform), typeof(Image));
			overlayObject.transform.SetParent(element.transform, worldPositionStays: false);
			RectTransform rect = (RectTransform)overlayObject.transform;
			// Full-stretch anchors with zero offsets make the overlay fill the cell.
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;
			Image image = overlayObject.GetComponent<Image>();
			image.color = SelectedColor;
			// Disabling the raycast target lets clicks reach the element underneath, and moving
			// the overlay to the first sibling draws it behind the icon and the other children.
			image.raycastTarget = false;
			overlayObject.transform.SetAsFirstSibling();
			overlay = overlayObject.transform;
		}
		if (overlay != null)
		{
			overlay.gameObject.SetActive(selected);
		}
	}
}

internal static class CompanionsAudio
{
	private static readonly HashSet<AudioSource> Sources = new HashSet<AudioSource>();

	/// <summary>
	/// Recorded only after an SFX group is found, so repeated Apply calls on the same mixer do
	/// nothing, while a failed lookup is retried next time.
	/// </summary>
	private static AudioMixer _appliedMixer;

	internal static void Initialize(AssetBundle bundle)
	{
		if (Application.isBatchMode || bundle == null)
		{
			return;
		}
		// Clearing the set drops sources collected from an earlier bundle.
		Sources.Clear();
		foreach (GameObject asset in bundle.LoadAllAssets<GameObject>())
		{
			if (!(asset == null))
			{
				foreach (AudioSource source in asset.GetComponentsInChildren<AudioSource>(includeInactive: true))
				{
					if (source != null)
					{
						Sources.Add(source);
					}
				}
			}
		}
		Apply(AudioMan.instance);
	}

	internal static void Apply(AudioMan audioManager)
	{
		AudioMixer audioMixer = ((audioManager != null) ? audioManager.m_masterMixer : null);
		if (audioMixer == null || audioMixer == _appliedMixer)
		{
			return;
		}
		AudioMixerGroup audioMixerGroup = FindSfx(audioMixer);
		if (!(audioMixerGroup == null))
		{
			foreach (AudioSource source in Sources)
			{
				// The bool conversion is Unity's destroyed-object check, which skips sources
				// destroyed since they were collected.
				if ((bool)source)
				{
					source.outputAudioMixerGroup = audioMixerGroup;
				}
			}
			_appliedMixer = audioMixer;
		}
	}

	private static AudioMixerGroup FindSfx(AudioMixer mixer)
	{
		// An empty path makes FindMatchingGroups list the mixer's groups, and the name match
		// ignores case.
		foreach (AudioMixerGroup group in mixer.FindMatchingGroups(string.Empty))
		{
			if (group != null && string.Equals(group.name, "SFX", StringComparison.OrdinalIgnoreCase))
			{
				return group;
			}
		}
		return null;
	}
}

/// <summary>
/// Covers the case where Initialize ran before the audio manager existed: routing happens once
/// AudioMan wakes.
/// </summary>
[HarmonyPatch(typeof(AudioMan), nameof(AudioMan.Awake))]
internal static class AudioMan_Awake_CompanionAudio_Patch
{
	private static void Postfix(AudioMan __instance)
	{
		CompanionsAudio.Apply(__instance);
	}
}
