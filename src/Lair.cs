/*
 * Keeps a static list of every lair whose network view is valid at Start and drops it on destroy,
 * so Nearest can scan the live lairs by squared distance. The hover text always offers the
 * companion menu, and also the chest prompt when a Container sits on the same object. Interact
 * answers only the local player's plain press: alternate use opens that chest, anything else opens
 * CompanionUI for this lair.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Companions;

/// <summary>The companion lair: opens the companion menu, or its chest on alternate use.</summary>
public class Lair : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<Lair> All = new();
    private ZNetView _nv;
    private Container _chest;

    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
        _chest = GetComponent<Container>();
    }

    private void Start()
    {
        // Lairs without a valid network view are never registered, so Nearest cannot return them.
        if (_nv == null || !_nv.IsValid()) { return; }
        All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Starts from range squared, so only a lair strictly inside range wins: with range 10 the
    /// bound is 100, a lair 9 away (81) qualifies and one exactly 10 away does not; null when none
    /// do, and destroyed entries are skipped.
    /// </summary>
    public static Lair Nearest(Vector3 p, float range)
    {
        Lair best = null;
        float bestSq = range * range;
        foreach (Lair l in All)
        {
            if (l == null) { continue; }
            float sq = (l.transform.position - p).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = l; }
        }
        return best;
    }

    public Container Chest => _chest;

    public string GetHoverName() => Loc.T("nc_lair");
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        string t = "<color=#F4C870>" + Loc.T("nc_lair") + "</color>";
        t += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("hover_lair_open");
        if (_chest != null) { t += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T("hover_lair_chest"); }
        return Localization.instance.Localize(t);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding use and presses from any other player are refused with false.
        if (hold || user != Player.m_localPlayer) { return false; }
        if (alt && _chest != null) { return _chest.Interact(user, false, false); }
        CompanionUI.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
