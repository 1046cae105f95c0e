/*
 * The Game.Start patch calls Register, so each new ZRoutedRpc instance gets the handler.
 * Registered reports whether the latest attempt succeeded.
 */
using Jotunn.Managers;

namespace Companions;

/// <summary>
/// The raven's parcel message: a post id and its text, handed to the manager on arrival.
/// </summary>
internal static class Rpc
{
    public const string Parcel = "NC_Parcel";
    private static bool _registered;

    public static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        // The flag is reset first, so a failed registration for a new session is not reported as
        // success from an earlier one.
        _registered = false;
        try
        {
            ZRoutedRpc.instance.Register<ZPackage>(Parcel, OnParcel);
            _registered = true;
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Companion RPC: " + e.Message); }
    }

    private static void OnParcel(long sender, ZPackage pkg)
    {
        // Parcels that arrive while there is no local player are dropped.
        if (Player.m_localPlayer == null || pkg == null) return;
        try
        {
            // The package must carry the post id first and the text second.
            string postId = pkg.ReadString();
            string text = pkg.ReadString();
            Manager.ReceiveParcel(postId, text);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Raven parcel could not be read: " + e.Message); }
    }

    public static bool Registered { get { return _registered; } }
}
