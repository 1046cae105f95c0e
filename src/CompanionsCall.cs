/*
 * Lets the local player summon their companions with the call key. Each eligible companion has
 * network ownership claimed and is sent an RPC carrying the caller's character id, player id and
 * position. The peer that owns the companion checks the caller and the companion's state. It then
 * puts the companion into a stay position two units from the caller.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Companions;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class Player_Update_CompanionControls_Patch
{
    private static void Postfix(Player __instance)
    {
        // Runs only for the local player, so companion input is read once per frame.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        CompanionsControls.Update(__instance);
        CompanionsCall.Update(__instance);
    }
}

internal static class CompanionsCall
{
    private const string CallRpc = "PELLAVAN_Companion_Call_v2";
    private const float StayDistance = 2f;
    /// <summary>
    /// Scratch list reused across presses; it is filled and emptied within a single Update.
    /// </summary>
    private static readonly List<ZNetView> Callable = new List<ZNetView>();

    internal static void Register(ZNetView view)
    {
        if (view == null) return;
        // Must be called for each companion's view so that the call RPC reaches Receive.
        view.Register<ZDOID, long, Vector3>(CallRpc,
            (sender, characterId, playerId, reference) => Receive(view, sender, characterId, playerId, reference));
    }

    internal static void Update(Player player)
    {
        if (!CompanionsControls.IsPressed(CompanionsControls.CallKey) || !player.TakeInput() || Hud.InRadial()) return;
        Callable.Clear();
        List<Character> characters = Character.GetAllCharacters();
        for (int i = 0; i < characters.Count; ++i)
        {
            Character character = characters[i];
            if (character == null || !character.TryGetComponent<CompanionIdentity>(out _)) continue;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && CompanionsState.IsOwner(player, view) && CanCall(view.GetZDO())) Callable.Add(view);
        }
        for (int i = 0; i < Callable.Count; ++i)
        {
            ZNetView view = Callable[i];
            if (!view.IsOwner()) view.ClaimOwnership();
            view.InvokeRPC(CallRpc, player.GetZDOID(), player.GetPlayerID(), player.transform.position);
            player.Message(MessageHud.MessageType.Center, GetName(view) + " $companions_msg_called");
        }
        Callable.Clear();
    }

    private static string GetName(ZNetView view)
    {
        Tameable tameable = view.GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverName() : view.GetComponent<Character>().GetHoverName();
    }

    private static bool CanCall(ZDO zdo) => zdo != null && !CompanionWeight.IsOverweight(zdo) && !zdo.GetBool(CompanionsFlight.DungeonWaitKey);

    private static bool IsCaller(ZDO zdo, long sender, ZDOID characterId, long playerId)
    {
        // The sender must match the user id inside the calling character's ZDOID, and the
        // companion must be stored as owned by that player id. A zero id or an empty ZDOID fails
        // at once.
        if (playerId == 0 || characterId.IsNone() || characterId.UserID != sender || zdo.GetLong(CompanionsState.OwnerKey) != playerId) return false;
        ZDO character = CompanionsState.FindZdo(characterId);
        // A character ZDO that cannot be found is accepted; one that is found must carry the same
        // player id.
        return character == null || character.GetLong(ZDOVars.s_playerID) == playerId;
    }

    private static void Receive(ZNetView view, long sender, ZDOID characterId, long playerId, Vector3 caller)
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        ZDO zdo = view.GetZDO();
        if (!IsCaller(zdo, sender, characterId, playerId) || !CanCall(zdo)) return;
        Character character = view.GetComponent<Character>();
        if (character == null) return;
        Vector3 away = character.transform.position - caller;
        away.y = 0f;
        // Keeps the companion on the side where it already stands, StayDistance from the caller
        // and flattened to the ground. For example, a companion at (5,9,0) and a caller at (0,0,0)
        // give away (5,0,0) and destination (2,0,0). When the two are closer than 0.1 horizontally
        // the direction is unreliable, so Vector3.back is used instead.
        Vector3 destination = caller + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back) * StayDistance;
        destination.y = caller.y;
        CompanionsFlight.Stay(character, destination);
    }
}
