/*
 * Shows the companions and crates reported in received packages as minimap pins. Receive stores
 * target positions and drops entries missing from the newest package. The Harmony postfix on
 * Minimap.Update calls Update every frame, which creates missing pins, moves existing ones toward
 * their targets, and removes companion pins while the ShowMapIcon setting is off. Both paths share
 * Entries, which is discarded whenever a different minimap instance appears.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions
{
    internal static class CompanionsMapIcons
    {
        /// <summary>
        /// Pin speed in map units per second; for example, at dt 0.02 a pin moves at most 4 units
        /// in a frame.
        /// </summary>
        private const float PinMoveSpeed = 200f;
        /// <summary>
        /// A pin farther than this from its target jumps straight there instead of gliding.
        /// </summary>
        private const float SnapDistance = 300f;

        private static readonly Dictionary<ZDOID, Entry> Entries = new Dictionary<ZDOID, Entry>();
        private static readonly List<ZDOID> Removed = new List<ZDOID>();

        private static Minimap _minimap;

        /// <summary>
        /// Falls back to Minimap.instance when no minimap has been cached, so pins can still be
        /// removed before the first Update.
        /// </summary>
        internal static void Clear()
        {
            var minimap = _minimap != null ? _minimap : Minimap.instance;
            foreach (Entry entry in Entries.Values)
            {
                RemovePin(minimap, entry);
            }

            Entries.Clear();
            _minimap = null;
        }

        /// <summary>
        /// The package holds an int count, then for each entry a ZDOID, an int prefab hash and a
        /// Vector3 target. Entries are marked and swept with Seen: anything absent from this
        /// package loses its pin and is dropped. A prefab hash with no registered companion
        /// definition is treated as a crate.
        /// </summary>
        internal static void Receive(ZPackage package)
        {
            foreach (Entry entry in Entries.Values)
            {
                entry.Seen = false;
            }

            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = package.ReadZDOID();
                int prefab = package.ReadInt();
                Vector3 target = package.ReadVector3();

                if (!Entries.TryGetValue(id, out Entry entry))
                {
                    entry = new Entry();
                    Entries[id] = entry;
                }

                entry.Target = target;
                entry.PrefabHash = prefab;
                entry.IsCrate = CompanionsRegistry.ForCompanion(prefab) == null;
                entry.Seen = true;
            }

            // Clearing the reference lets Update create a fresh pin on the next frame.
            Minimap minimap = Minimap.instance;
            if (minimap != null)
            {
                foreach (Entry entry in Entries.Values)
                {
                    if (entry.Pin != null && !minimap.m_pins.Contains(entry.Pin))
                    {
                        // The pin was removed externally.
                        entry.Pin = null;
                    }
                }
            }

            // Keys are collected first because the dictionary cannot be modified while it is
            // enumerated.
            Removed.Clear();
            foreach (KeyValuePair<ZDOID, Entry> entry in Entries)
            {
                if (entry.Value.Seen)
                {
                    continue;
                }

                RemovePin(minimap, entry.Value);
                Removed.Add(entry.Key);
            }

            for (int i = 0; i < Removed.Count; i++)
            {
                Entries.Remove(Removed[i]);
            }
        }

        /// <summary>
        /// When the minimap instance changes, entries are cleared without removing pins, so nothing
        /// is shown again until the next Receive.
        /// </summary>
        internal static void Update(Minimap minimap, float dt)
        {
            if (_minimap != minimap)
            {
                _minimap = minimap;
                Entries.Clear();
            }

            // Without a config entry, companions are shown. Crate pins are always shown, whatever
            // the setting.
            bool showCompanions = CompanionsPlugin.ShowMapIcon?.Value ?? true;
            foreach (Entry entry in Entries.Values)
            {
                if (!entry.IsCrate && !showCompanions)
                {
                    RemovePin(minimap, entry);
                    continue;
                }

                // A new pin is placed directly at the target and skips movement for this frame.
                if (entry.Pin == null)
                {
                    CompanionDefinition definition = CompanionsRegistry.ForCompanion(entry.PrefabHash);
                    entry.Pin = minimap.AddPin(
                        entry.Target,
                        Minimap.PinType.None,
                        entry.IsCrate ? GetCrateName() : GetName(definition),
                        false,
                        false);
                    Sprite icon = entry.IsCrate ? CompanionsAssets.DeathMapIcon : CompanionsAssets.GetMapIcon(definition);
                    // If no custom sprite is available, the built-in death icon is used for crates
                    // and Icon3 for companions.
                    entry.Pin.m_icon = icon != null ? icon : minimap.GetSprite(entry.IsCrate ? Minimap.PinType.Death : Minimap.PinType.Icon3);
                    minimap.m_pinUpdateRequired = true;
                    continue;
                }

                Vector3 from = entry.Pin.m_pos;
                Vector3 to = Vector3.Distance(from, entry.Target) > SnapDistance
                    ? entry.Target
                    : Vector3.MoveTowards(from, entry.Target, PinMoveSpeed * dt);
                // When nothing moved, no pin refresh is requested for this entry.
                if (to == from)
                {
                    continue;
                }

                entry.Pin.m_pos = to;
                minimap.m_pinUpdateRequired = true;
            }
        }

        private static void RemovePin(Minimap minimap, Entry entry)
        {
            if (entry.Pin != null && minimap != null)
            {
                minimap.RemovePin(entry.Pin);
            }

            entry.Pin = null;
        }

        private static string GetCrateName()
        {
            return Localization.instance != null ? Localization.instance.Localize("$companions_cargo_name") : string.Empty;
        }

        private static string GetName(CompanionDefinition definition)
        {
            return definition != null && Localization.instance != null
                ? Localization.instance.Localize(definition.CompanionNameToken)
                : string.Empty;
        }

        private sealed class Entry
        {
            internal Minimap.PinData Pin;
            internal Vector3 Target;
            internal int PrefabHash;
            internal bool Seen;
            internal bool IsCrate;
        }
    }

    /// <summary>
    /// Runs after every Minimap.Update, with the frame's delta time driving pin movement.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    internal static class Minimap_Update_CompanionIcons_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            CompanionsMapIcons.Update(__instance, Time.deltaTime);
        }
    }
}
