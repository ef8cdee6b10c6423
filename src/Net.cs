/*
 * Sends the mod's events over Photon and passes each received event to subscribers of Received,
 * along with its code, its payload array and the sender's actor number. Hook has to succeed before
 * any incoming event is seen. Outside a room, ToAll and ToActor call Received directly, while
 * ToOthers does nothing.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace SevenAmulets;

/// <summary>
/// Everything the mod sends to other players, as short Photon events that every
/// player's copy of the mod applies locally.
/// </summary>
internal static class Net
{
    /// <summary>
    /// The codes must stay contiguous from FellowshipRequest to AnchorEnd, because OnEvent drops
    /// anything outside that range.
    /// </summary>
    internal const byte FellowshipRequest = 171;
    internal const byte FellowshipGive = 172;
    internal const byte AnchorStart = 173;
    internal const byte AnchorEnd = 174;

    internal static event Action<byte, object[], int> Received;
    private static bool _hooked;

    internal static void Hook()
    {
        // Runner calls this every frame; it subscribes only once and waits until the networking
        // client exists.
        if (_hooked || PhotonNetwork.NetworkingClient == null) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        _hooked = true;
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code < FellowshipRequest || e.Code > AnchorEnd) return;
        object[] d = e.CustomData as object[];
        // Payloads that aren't an object array are ignored. A throwing handler is logged rather
        // than passed to Photon.
        if (d == null) return;
        try { Received?.Invoke(e.Code, d, e.Sender); }
        catch (Exception ex) { Plugin.Log.LogError($"Event {e.Code} failed: {ex}"); }
    }

    /// <summary>To every player in the room, including ourselves.</summary>
    internal static void ToAll(byte code, params object[] data)
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        else
            Received?.Invoke(code, data, PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
    }

    internal static void ToOthers(byte code, params object[] data)
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal static void ToActor(int actor, byte code, params object[] data)
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(code, data,
                new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
        else
            Received?.Invoke(code, data, actor);
    }

    /// <summary>
    /// Turns boxed numbers of any numeric type into float or int; a null gives 0.
    /// </summary>
    internal static float F(object o) => Convert.ToSingle(o);
    internal static int I(object o) => Convert.ToInt32(o);
}
