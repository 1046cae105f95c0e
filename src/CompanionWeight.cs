/*
 * Tracks how much each companion's pack weighs and freezes the companion while that weight is over
 * its definition's limit. Register attaches one instance to each companion character when its
 * container wakes, hooks the inventory's change event to Refresh, and adds the instance to a
 * static set that RefreshAll walks. Refresh has the ZDO owner publish the total under
 * TotalWeightKey. IsOverweight on any peer reads that value and only parses the stored pack when
 * no value has been published. AttachHud adds a blinking icon above the companion's name, and
 * Refresh shows or hides it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Companions;

public sealed class CompanionWeight : MonoBehaviour
{
    internal static readonly int TotalWeightKey = "comp.totalWeight".GetStableHashCode();

    /// <summary>
    /// Every registered instance. OnDestroy removes entries, and RefreshAll skips destroyed ones,
    /// which compare equal to null.
    /// </summary>
    private static readonly HashSet<CompanionWeight> Active = new();

    /// <summary>
    /// When the setting is not bound yet, the weight limit counts as on.
    /// </summary>
    internal static bool Enabled => CompanionsPlugin.WeightEnabled?.Value ?? true;

    private Inventory? _inventory;
    private ZNetView? _view;
    private Character? _character;
    private CompanionDefinition? _definition;
    private Rigidbody? _body;
    /// <summary>
    /// The constraints the body had before freezing, put back once the limit is no longer exceeded.
    /// </summary>
    private RigidbodyConstraints _constraints;
    /// <summary>
    /// Whether Refresh last applied the frozen state; the freeze and unfreeze steps only run when
    /// this flips.
    /// </summary>
    private bool _frozen;
    private Image? _hudIcon;

    internal static void Register(Container container)
    {
        Character? character = container.GetComponentInParent<Character>();
        ZNetView? view = CompanionsContainer.GetView(container);
        if (character == null || view == null || !view.IsValid()) return;

        CompanionDefinition? definition = CompanionsRegistry.ForCompanion(view.GetZDO());
        if (definition == null || container.GetInventory() == null) return;

        // The pack is loaded before the first Refresh, so the published total reflects the stored
        // items. A character that already has the component stops right after this load, so
        // registration happens once.
        container.Load();
        CompanionWeight weight = character.GetComponent<CompanionWeight>();
        if (weight != null) return;

        weight = character.gameObject.AddComponent<CompanionWeight>();
        weight._inventory = container.GetInventory();
        weight._view = view;
        weight._character = character;
        weight._definition = definition;
        weight._body = character.GetComponent<Rigidbody>();
        // Every later inventory change runs Refresh again, until OnDestroy unhooks it.
        weight._inventory!.m_onChanged += weight.Refresh;
        Active.Add(weight);
        weight.Refresh();
    }

    internal static bool IsOverweight(ZDO zdo)
    {
        if (!Enabled) return false;
        CompanionDefinition? definition = CompanionsRegistry.ForCompanion(zdo);
        // The comparison is strict: a pack weighing exactly its limit, say 100 of 100, is not
        // overweight.
        return definition != null && GetStoredWeight(zdo) > definition.MaxCarryWeight;
    }

    internal static bool IsOverweight(Character character)
    {
        ZNetView? view = character.m_nview;
        return view != null && view.IsValid() && IsOverweight(view.GetZDO());
    }

    private static float GetStoredWeight(ZDO zdo)
    {
        // -1 means no owner has published a weight yet; any stored value of 0 or more is used as
        // it is.
        float weight = zdo.GetFloat(TotalWeightKey, -1f);
        if (weight >= 0f) return weight;

        // With no published weight, the stored pack is parsed into a throwaway inventory just to
        // total it. An absent or empty pack weighs 0.
        byte[]? data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null || data.Length == 0) return 0f;

        Inventory inventory = new(true);
        try { inventory.Load(new ZPackage(data)); }
        // Fail safe: an unreadable pack locks the pet down rather than freeing it.
        catch { return float.PositiveInfinity; }
        inventory.UpdateTotalWeight();
        return inventory.GetTotalWeight();
    }

    internal static void RefreshAll()
    {
        foreach (CompanionWeight weight in Active)
            if (weight != null) weight.Refresh();
    }

    private void Refresh()
    {
        if (_inventory == null || _definition == null || _view == null || !_view.IsValid()) return;

        // The owner publishes the weight so peers read authoritative state.
        float total = _inventory.GetTotalWeight();
        if (_view.IsOwner()) _view.GetZDO().Set(TotalWeightKey, total);

        // Turning the setting off makes every companion count as not overweight, which unfreezes a
        // frozen one on its next Refresh.
        bool overweight = Enabled && total > _definition.MaxCarryWeight;
        if (_hudIcon != null) _hudIcon.gameObject.SetActive(overweight);
        // The icon follows every call, but the physics and AI steps only run when the state
        // changes. This keeps repeated inventory events from saving the constraints again or
        // stopping the AI again.
        if (overweight == _frozen) return;
        _frozen = overweight;

        if (_body != null)
        {
            if (overweight)
            {
                // The current constraints are saved before FreezePosition is added, so unfreezing
                // puts back exactly what was there before.
                _constraints = _body.constraints;
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
                _body.constraints |= RigidbodyConstraints.FreezePosition;
            }
            else
            {
                _body.constraints = _constraints;
            }
        }

        // Only the ZDO owner issues movement and AI changes; other peers only freeze their local
        // body.
        if (_character == null || !_view.IsOwner()) return;

        MonsterAI? ai = _character.GetComponent<MonsterAI>();
        if (overweight)
        {
            if (ai != null) ai.StopMoving();
            _character.m_moveDir = Vector3.zero;
            _character.GetComponentInChildren<CompanionCollector>()?.CancelTarget();
        }
        else
        {
            // Leaving the frozen state resumes following and lets the collector scan for targets
            // again after the overweight branch cancelled its target.
            CompanionsFlight.RestoreFollow(_character.gameObject, false);
            _character.GetComponentInChildren<CompanionCollector>()?.ScheduleScan();
        }
    }

    internal void AttachHud(RectTransform name)
    {
        if (CompanionsAssets.WeightIcon == null) return;

        GameObject holder = new("CompanionWeightIcon", typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)holder.transform;
        rect.SetParent(name, false);
        // Anchored to the top centre of the name label with a bottom pivot, so the icon sits 4
        // units above the name.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 4f);
        rect.sizeDelta = new Vector2(48f, 48f);

        _hudIcon = holder.GetComponent<Image>();
        _hudIcon.sprite = CompanionsAssets.WeightIcon;
        _hudIcon.preserveAspect = true;
        _hudIcon.raycastTarget = false;
        // Initial visibility uses the live inventory total, so a hud created while the pack is
        // already over the limit shows the icon at once.
        holder.SetActive(Enabled && _inventory != null && _definition != null &&
            _inventory.GetTotalWeight() > _definition.MaxCarryWeight);
        holder.AddComponent<CompanionWeightIcon>();
    }

    private void OnDestroy()
    {
        if (_inventory != null) _inventory.m_onChanged -= Refresh;
        Active.Remove(this);
    }
}

public sealed class CompanionWeightIcon : MonoBehaviour
{
    private void OnEnable()
    {
        StartCoroutine(Blink());
    }

    private void OnDisable()
    {
        StopAllCoroutines();
    }

    /// <summary>
    /// Each time the icon is enabled, it starts at full opacity and then alternates between 1 and
    /// 0.15 every half second. OnDisable stops the loop when Refresh hides the icon.
    /// </summary>
    private System.Collections.IEnumerator Blink()
    {
        Image image = GetComponent<Image>();
        WaitForSeconds delay = new(0.5f);
        Color color = image.color;
        color.a = 1f;
        image.color = color;
        while (true)
        {
            yield return delay;
            color.a = color.a == 1f ? 0.15f : 1f;
            image.color = color;
        }
    }
}
