using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;

namespace Companions
{
    /// <summary>Registration of the "Odin's Shrine" build piece, and the roster menu it opens.</summary>
    internal static class RENVOLOR_Shrine
    {
        internal const string PrefabName = "HC_CompanionShrine";
        internal const string DisplayName = "Odin's Shrine";

        private static GameObject s_holder;   // inactive holding parent for the model we borrow
        private static GameObject s_prefab;
        private static string s_model;

        // ------------------------------------------------------------------ setup

        internal static void Init(ZNetScene zs)
        {
            try
            {
                string wanted = ModelPrefabName();
                // A prefab built from a different model than the config now names is destroyed, so
                // the next line builds a fresh one.
                if (s_prefab != null && s_model != wanted) { Object.Destroy(s_prefab); s_prefab = null; }   // the model config changed -> rebuild

                // When Create fails there is no prefab, so nothing is registered or added to the
                // hammer.
                if (s_prefab == null && !Create(zs, wanted)) return;

                // Registering happens only once per scene; on later calls the recipe, station and
                // hammer entry are still refreshed below.
                if (zs.GetPrefab(PrefabName) == null) CompanionPrefabs.RegisterPrefab(s_prefab, zs);

                Piece piece = s_prefab.GetComponent<Piece>();
                // Recipe and station are reapplied on every Init so that config edits reach an
                // existing prefab.
                piece.m_resources = ParseRecipe(zs, ModConfig.ShrineRecipe.Value);
                piece.m_craftingStation = zs.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();   // needs the workbench

                PieceTable hammerTable = zs.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (hammerTable == null)
                {
                    CompanionsPlugin.Log.LogWarning("[Shrine] Hammer build table not found - Odin's Shrine can't be built");
                    return;
                }
                // Any null entries left in the hammer table are cleared out along with earlier
                // shrine entries.
                hammerTable.m_pieces.RemoveAll(p => p == null || p.name == PrefabName);   // re-setup after a config reload: never two copies
                // When ShrineBuildable is off the piece is still registered but is left out of the
                // hammer table, so it can't be placed.
                if (ModConfig.ShrineBuildable.Value)
                {
                    hammerTable.m_pieces.Add(s_prefab);
                    CompanionsPlugin.Log.LogInfo($"[Shrine] {DisplayName} added to the hammer (Misc), recipe {ModConfig.ShrineRecipe.Value} at a workbench");
                }
            }
            catch (System.Exception e) { CompanionsPlugin.Log.LogWarning("[Shrine] Setup failed: " + e); }
        }

        /// <summary>Which vanilla prefab supplies the shrine's look: the stone coffin, or the ward stone. Anything else falls back to the coffin.</summary>
        private static string ModelPrefabName()
            => (ModConfig.ShrineModel.Value ?? "").Trim().Equals("Ward", System.StringComparison.OrdinalIgnoreCase) ? "guard_stone" : "Player_tombstone";

        /// <summary>Builds a dormant clone of the chosen vanilla <paramref name="model"/> and turns it into Odin's Shrine: the ward's area marker and radius projectors are destroyed
        /// where the model has them, the TombStone and PrivateArea components are stripped, a piece category and icon are set, and a
        /// <see cref="CompanionShrine"/> provides the hover prompt.</summary>
        private static bool Create(ZNetScene zs, string model)
        {
            // The model has to exist in the scene; without it there's nothing to clone, and Init
            // stops.
            GameObject source = zs.GetPrefab(model);
            if (source == null) { CompanionsPlugin.Log.LogWarning($"[Shrine] Model {model} not found - no Odin's Shrine"); return false; }

            // A single inactive holder lives across scene loads, and every clone is parented under
            // it so the clone stays inactive.
            if (s_holder == null)
            {
                s_holder = new GameObject("HC_ShrinePrefab");
                Object.DontDestroyOnLoad(s_holder);
                s_holder.SetActive(false);
            }
            // Instantiated under an inactive parent: no Awake/Start run.
            GameObject go = Object.Instantiate(source, s_holder.transform, false);
            go.name = PrefabName;

            // Used when the model has neither TombStone nor PrivateArea to copy a hover offset
            // from.
            float hoverOffset = 1f;
            Piece piece = go.GetComponent<Piece>();

            TombStone tomb = go.GetComponent<TombStone>();
            if (tomb != null)
            {
                hoverOffset = tomb.m_hoverOffset;
                if (tomb.m_worldText != null) tomb.m_worldText.text = DisplayName;
                // The floater is hidden only when it's a separate object; hiding the root would
                // hide the whole shrine.
                if (tomb.m_floater != null && tomb.m_floater != go) tomb.m_floater.SetActive(false);
                // The tombstone's container, physics and network sync belong to a grave, and a
                // static shrine doesn't need them.
                Remove<TombStone>(go);
                Remove<Floating>(go);
                Remove<Container>(go);
                Remove<ZSyncTransform>(go);
                Remove<Rigidbody>(go);
            }

            PrivateArea area = go.GetComponent<PrivateArea>();   // the ward stone's territory: it'd show a territory bubble and its own hover text
            if (area != null)
            {
                hoverOffset = area.m_hoverOffset;
                if (area.m_areaMarker != null) Object.DestroyImmediate(area.m_areaMarker.gameObject);
                // Effects that live outside the clone's own hierarchy are left untouched, since
                // they belong to the source prefab.
                if (area.m_inRangeEffect != null && area.m_inRangeEffect.transform.IsChildOf(go.transform)) area.m_inRangeEffect.SetActive(false);
                if (area.m_enabledEffect != null && area.m_enabledEffect.transform.IsChildOf(go.transform)) area.m_enabledEffect.SetActive(true);
                Object.DestroyImmediate(area);
            }

            // Radius projectors would sit around a shrine that has nothing to do with wards.
            foreach (CircleProjector projector in go.GetComponentsInChildren<CircleProjector>(true)) Object.DestroyImmediate(projector);

            // The coffin model has no Piece, so one is added with the ward's place effect and a
            // trophy icon, falling back to the ward's icon.
            if (piece == null)
            {
                piece = go.AddComponent<Piece>();
                Piece wardPiece = zs.GetPrefab("guard_stone")?.GetComponent<Piece>();
                if (wardPiece != null) piece.m_placeEffect = wardPiece.m_placeEffect;
                piece.m_icon = zs.GetPrefab("TrophySkeleton")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() ?? wardPiece?.m_icon;
            }

            // Solid colliders go on layer "piece"; a clone's layer from its source part could be anything.
            int pieceLayer = LayerMask.NameToLayer("piece");
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                // When the "piece" layer doesn't exist, NameToLayer gives -1 and layers are left
                // alone; trigger colliders are never moved.
                if (pieceLayer >= 0 && !col.isTrigger) col.gameObject.layer = pieceLayer;
            }

            piece.m_name = DisplayName;
            piece.m_description = "Shows your companions and whether they're alive, and brings back one that's been lost.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            CompanionShrine shrine = go.AddComponent<CompanionShrine>();
            shrine.m_hoverOffset = hoverOffset;

            s_prefab = go;
            s_model = model;
            CompanionsPlugin.Log.LogInfo($"[Shrine] {DisplayName} piece created (model: {model})");
            return true;
        }

        private static void Remove<T>(GameObject go) where T : Component
        {
            // Every matching component is removed, and one failure doesn't stop the others.
            foreach (T c in go.GetComponents<T>())
            {
                try { Object.DestroyImmediate(c); }
                catch (System.Exception e) { CompanionsPlugin.Log.LogWarning($"[Shrine] Couldn't remove {typeof(T).Name}: {e.Message}"); }
            }
        }

        /// <summary>Turns "Item:amount,Item2:amount" into requirements (recoverable on removal). Unknown items are skipped with a log line; an empty result means free.</summary>
        private static Piece.Requirement[] ParseRecipe(ZNetScene zs, string recipe)
        {
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            foreach (string part in (recipe ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // "Wood:10" gives Wood x10, a bare "Wood" gives 1, and "Wood:abc" falls back to 1.
                string[] kv = part.Split(':');
                string itemName = kv[0].Trim();
                int amount = 1;
                if (kv.Length > 1 && !int.TryParse(kv[1].Trim(), out amount)) amount = 1;
                ItemDrop item = zs.GetPrefab(itemName)?.GetComponent<ItemDrop>();
                if (item == null) { CompanionsPlugin.Log.LogWarning($"[Shrine] ShrineRecipe: unknown item \"{itemName}\" - skipped"); continue; }
                // Zero or negative amounts drop the item, so "Wood:0" leaves it off the recipe.
                if (amount <= 0) continue;
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            }
            return reqs.ToArray();
        }

        // ------------------------------------------------------------------ interaction

        private static string StatusText(RENVOLOR_Roster.Status s) => s switch
        {
            RENVOLOR_Roster.Status.Alive => "<color=#80E080>Alive</color>",
            RENVOLOR_Roster.Status.Dead => "<color=#C0C0C0>Dead</color> (its tombstone will bring it back)",
            RENVOLOR_Roster.Status.Lost => "<color=#FF7060>Lost</color>",
            _ => "<color=#FFCC50>Unknown</color> (not nearby - it may still be alive)",
        };

        /// <summary>Opens the shrine's menu: the roster's current state, then (for Lost and Unknown companions, one at a time) an offer to bring each back.</summary>
        internal static void Use(CompanionShrine shrine)
        {
            // Nothing happens while a popup is already shown, so a second use can't stack dialogs.
            if (!UnifiedPopup.IsAvailable() || UnifiedPopup.IsVisible()) return;

            var roster = RENVOLOR_Roster.GetRoster();
            CompanionsPlugin.Log.LogInfo($"[Shrine] Used - {roster.Count} companion(s) on the roster");

            StringBuilder sb = new StringBuilder();
            List<KeyValuePair<RENVOLOR_Roster.Entry, RENVOLOR_Roster.Status>> lost = new List<KeyValuePair<RENVOLOR_Roster.Entry, RENVOLOR_Roster.Status>>();
            foreach (var kv in roster)
            {
                sb.Append(kv.Key.Name).Append(": ").Append(StatusText(kv.Value)).Append('\n');
                if (kv.Value == RENVOLOR_Roster.Status.Lost) lost.Add(kv);
            }
            // Lost companions are offered first, then Unknown ones, each group in roster order.
            foreach (var kv in roster) if (kv.Value == RENVOLOR_Roster.Status.Unknown) lost.Add(kv);   // not nearby: offered too, with a duplicate warning in the dialog
            string rosterText = sb.ToString().TrimEnd('\n');
            if (roster.Count == 0)
                rosterText = "No companions on your roster in this world yet. A companion joins the roster once it has been near you for a few seconds.";

            if (lost.Count == 0)
            {
                UnifiedPopup.Push(new WarningPopup(
                    DisplayName, rosterText + (roster.Count > 0 ? "\n\nNone of your companions needs bringing back." : ""),
                    () => UnifiedPopup.Pop(), false));
                return;
            }
            Ask(shrine, rosterText, lost, 0);
        }

        private static void Ask(CompanionShrine shrine, string rosterText, List<KeyValuePair<RENVOLOR_Roster.Entry, RENVOLOR_Roster.Status>> lost, int index)
        {
            // After the last "No", or when the shrine has been destroyed, the chain ends without a
            // popup.
            if (index >= lost.Count || shrine == null) return;
            RENVOLOR_Roster.Entry entry = lost[index].Key;
            string text = rosterText + $"\n\nBring {entry.Name} back here? It returns with its gear and settings from the last roster save. If the old {entry.Name} turns up later, it will be removed.";
            if (lost[index].Value == RENVOLOR_Roster.Status.Unknown)
                text += $"\n\n<color=#FFCC50>Warning:</color> {entry.Name} may still be alive somewhere that isn't loaded" + (entry.Dead ? " (last known: it died, and its tombstone keeps its items too)." : ".");
            UnifiedPopup.Push(new YesNoPopup(
                DisplayName, text,
                () => { UnifiedPopup.Pop(); if (shrine != null) RENVOLOR_Roster.RecoverAt(entry, shrine.transform.position + shrine.transform.forward * 2f); },
                () => { UnifiedPopup.Pop(); Ask(shrine, rosterText, lost, index + 1); }, false, false));
        }
    }

    /// <summary>The shrine's hover target: prompt text + Interact dispatching to the roster popup.</summary>
    public class CompanionShrine : MonoBehaviour, Hoverable, Interactable
    {
        internal float m_hoverOffset = 1f;
        public string GetHoverText() => Localization.instance.Localize($"{RENVOLOR_Shrine.DisplayName}\n[<color=yellow><b>$KEY_Use</b></color>] Your companions");
        public string GetHoverName() => RENVOLOR_Shrine.DisplayName;
        public float GetHoverOffset() => m_hoverOffset;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player opens the menu; holding the key or a use by someone
            // else does nothing.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            RENVOLOR_Shrine.Use(this);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
