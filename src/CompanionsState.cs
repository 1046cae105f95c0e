/*
 * Keeps companion ownership in ZDO fields: a companion marker, the owning player's id, the owner's
 * platform user id and a kept flag. Ownership checks combine the player id with the platform
 * string. Two platform strings conflict only when both share the same kind prefix before '_' and
 * still differ; an empty or differently prefixed value is accepted. Other helpers find instances
 * and ZDOs, collect an owner's loaded companions, and read or clear inventories. Inventory helpers
 * use the live container when one exists and otherwise the serialized items in the ZDO.
 */
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace Companions
{
    internal static class CompanionsState
    {
        /// <summary>
        /// Each key is the stable hash of its name and is read and written in every companion's
        /// ZDO.
        /// </summary>
        internal static readonly int OwnerKey = "comp.owner".GetStableHashCode();
        internal static readonly int CompanionKey = "comp.isCompanion".GetStableHashCode();
        internal static readonly int OwnerPlatformKey = "comp.ownerPlatform".GetStableHashCode();
        internal static readonly int KeptKey = "comp.kept".GetStableHashCode();

        // Separates the platform kind from the user ID in the combined comp.ownerPlatform value.
        private const char PlatformSeparator = '_';

        // Cache the local user's id for the current frame.
        private static int _localPlatformFrame = -1;
        private static string _localPlatform = string.Empty;

        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool IsCompanion(GameObject gameObject)
        {
            return gameObject != null && gameObject.TryGetComponent<CompanionIdentity>(out _);
        }

        /// <summary>
        /// A ZDO counts as a companion when it has a registered definition plus either the marker
        /// set to 1 or a nonzero owner id.
        /// </summary>
        internal static bool IsCompanion(ZDO zdo)
        {
            return zdo != null && CompanionsRegistry.ForCompanion(zdo) != null &&
                   (zdo.GetInt(CompanionKey) == 1 || zdo.GetLong(OwnerKey) != 0);
        }

        internal static bool IsKept(ZDO zdo)
        {
            return zdo.GetBool(KeptKey);
        }

        /// <summary>
        /// Looks up the player-list entry with this character id. It returns an empty string when
        /// ZNet is missing, the id is none, no entry matches, or the user id is invalid.
        /// </summary>
        internal static string GetPlatformId(ZDOID characterId)
        {
            if (ZNet.instance == null || characterId.IsNone())
            {
                return string.Empty;
            }

            List<ZNet.PlayerInfo> playerList = ZNet.instance.GetPlayerList();
            for (int i = 0; i < playerList.Count; i++)
            {
                if (playerList[i].m_characterID != characterId)
                {
                    continue;
                }

                PlatformUserID id = playerList[i].m_userInfo.m_id;
                return id.IsValid ? id.ToString() : string.Empty;
            }

            return string.Empty;
        }

        internal static string GetPlatformId(Player player)
        {
            if (player == null)
            {
                return string.Empty;
            }

            if (player != Player.m_localPlayer)
            {
                return GetPlatformId(player.GetZDOID());
            }

            // For the local player the lookup runs at most once per frame; other players are
            // looked up on every call.
            if (_localPlatformFrame != Time.frameCount)
            {
                _localPlatformFrame = Time.frameCount;
                _localPlatform = GetPlatformId(player.GetZDOID());
            }

            return _localPlatform;
        }

        /// <summary>
        /// Rejects only when both values have the same kind prefix but differ. Example: saved "A_1"
        /// with given "A_2" fails; given "B_2" passes; an empty saved value always passes.
        /// </summary>
        internal static bool PlatformMatches(ZDO zdo, int key, string platform)
        {
            string saved = zdo.GetString(key);
            return !SamePlatform(saved, platform) || saved == platform;
        }

        internal static bool MatchesOwner(ZDO zdo, int ownerKey, int platformKey, long playerId, string platform)
        {
            // A null ZDO or a player id of 0 never matches.
            return zdo != null && playerId != 0 && zdo.GetLong(ownerKey) == playerId &&
                   PlatformMatches(zdo, platformKey, platform);
        }

        internal static bool MatchesOwner(ZDO zdo, long playerId, string platform)
        {
            return MatchesOwner(zdo, OwnerKey, OwnerPlatformKey, playerId, platform);
        }

        internal static bool IsOwner(Humanoid humanoid, ZNetView view)
        {
            // Only a Player with a valid view can be an owner.
            if (!(humanoid is Player player) || view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            return MatchesOwner(zdo, player.GetPlayerID(), GetPlatformId(player));
        }

        internal static void RefreshPlatform(ZDO zdo, int ownerKey, int platformKey, long playerId, string platform)
        {
            // Only the ZDO owner writes, and only for the recorded player with a non-empty
            // platform.
            if (!zdo.IsOwner() || playerId == 0 || platform.Length == 0 || zdo.GetLong(ownerKey) != playerId)
            {
                return;
            }

            string current = zdo.GetString(platformKey);
            // Fills an empty value or replaces one of the same kind. Example: current "A_1" with
            // new "A_2" is replaced; current "B_1" is left as it is.
            if (current != platform && (current.Length == 0 || SamePlatform(current, platform)))
            {
                zdo.Set(platformKey, platform);
            }
        }

        /// <summary>
        /// Returns the first loaded player whose id matches the saved owner and whose platform
        /// passes PlatformMatches. It returns null when no owner is recorded.
        /// </summary>
        internal static Player FindOwner(ZDO zdo)
        {
            if (zdo == null)
            {
                return null;
            }

            long ownerId = zdo.GetLong(OwnerKey);
            if (ownerId == 0)
            {
                return null;
            }

            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && player.GetPlayerID() == ownerId &&
                    PlatformMatches(zdo, OwnerPlatformKey, GetPlatformId(player)))
                {
                    return player;
                }
            }

            return null;
        }

        internal static void CollectLoaded(Player owner, CompanionDefinition definition, List<ZNetView> result)
        {
            // result is cleared first. A null definition collects companions of every kind.
            result.Clear();
            if (owner == null)
            {
                return;
            }

            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null || !character.TryGetComponent<CompanionIdentity>(out _))
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                CompanionDefinition current = CompanionsRegistry.ForCompanion(view.GetZDO());
                // Characters without a registered definition, or owned by someone else, are
                // skipped.
                if (current != null && (definition == null || current == definition) && IsOwner(owner, view))
                {
                    result.Add(view);
                }
            }
        }

        internal static ZNetView FindInstance(ZDO zdo)
        {
            return zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        }

        internal static ZDO FindZdo(ZDOID id)
        {
            return ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        }

        /// <summary>
        /// Writes only when this peer owns the view. It sets the marker and the owner id, and the
        /// platform only when one is known. It also sets the follow target to the owner's name and
        /// clears sleeping.
        /// </summary>
        internal static void MarkOwned(GameObject instance, Player owner, string platform)
        {
            if (instance == null || owner == null)
            {
                return;
            }

            ZNetView view = instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set(CompanionKey, 1);
            zdo.Set(OwnerKey, owner.GetPlayerID());
            if (platform.Length > 0)
            {
                zdo.Set(OwnerPlatformKey, platform);
            }

            zdo.Set(ZDOVars.s_follow, owner.GetPlayerName());
            zdo.Set(ZDOVars.s_sleeping, false);
        }

        internal static bool HasStoredItems(List<ZDO> companions)
        {
            for (int i = 0; i < companions.Count; i++)
            {
                if (HasStoredItems(companions[i]))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool HasStoredItems(ZDO zdo)
        {
            // The live container's inventory is preferred when the companion is loaded.
            ZNetView view = FindInstance(zdo);
            if (view != null)
            {
                Container container = view.GetComponent<Container>();
                Inventory live = container != null ? container.GetInventory() : null;
                if (live != null)
                {
                    return live.NrOfItems() > 0;
                }
            }

            byte[] items = zdo.GetByteArray(ZDOVars.s_items);
            if (items == null || items.Length == 0)
            {
                return false;
            }

            // Unreadable serialized data counts as holding items, so a destroy that requires an
            // empty inventory is refused instead of discarding it.
            try
            {
                Inventory inventory = new Inventory(true);
                inventory.Load(new ZPackage(items));
                return inventory.NrOfItems() > 0;
            }
            catch
            {
                return true;
            }
        }

        internal static void ClearStoredItems(ZDO zdo)
        {
            // A loaded companion's inventory is emptied directly. Otherwise an empty serialized
            // inventory and a total weight of 0 are written into the ZDO.
            ZNetView view = FindInstance(zdo);
            if (view != null)
            {
                Container container = view.GetComponent<Container>();
                Inventory live = container != null ? container.GetInventory() : null;
                if (live != null)
                {
                    live.RemoveAll();
                    return;
                }
            }

            Inventory inventory = new Inventory(true);
            ZPackage package = new ZPackage();
            inventory.Save(package);
            zdo.Set(ZDOVars.s_items, package.GetArray());
            zdo.Set(CompanionWeight.TotalWeightKey, 0f);
        }

        /// <summary>
        /// True only when first has the separator at an index above 0, second has it at the same
        /// index, and the prefixes are equal by ordinal comparison. Example: "A_1" against "A_22"
        /// gives split 1, second[1] is '_' and "A" equals "A", so the result is true.
        /// </summary>
        private static bool SamePlatform(string first, string second)
        {
            int split = first.IndexOf(PlatformSeparator);
            return split > 0 && split < second.Length && second[split] == PlatformSeparator &&
                   string.CompareOrdinal(first, 0, second, 0, split) == 0;
        }
    }
}
