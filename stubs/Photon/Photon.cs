/* Stand-in for Photon networking (PUN, Realtime and the client library) as one local client:
 * offline, or in a room as master or not. RaiseEvent records what was sent and hands the event to
 * this client's EventReceived when its receivers include this client; Deliver hands in an event
 * from another player. PhotonView.RPC calls the named method on the view's object here. */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's hashtable of room properties.</summary>
    public class Hashtable : Dictionary<object, object> { }

    /// <summary>A received event.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    /// <summary>How an event is sent.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    /// <summary>Who receives an event: a group, or the listed actors.</summary>
    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    /// <summary>A player in the room.</summary>
    public class Player
    {
        public int ActorNumber { get; internal set; }
    }

    /// <summary>The current room and its shared properties.</summary>
    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool SetCustomProperties(Hashtable changes)
        {
            foreach (var kv in changes) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    /// <summary>The networking client: events for this client arrive through EventReceived.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        /// <summary>Hands an event to this client, as the server does.</summary>
        public void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    /// <summary>The local client's state and calls.</summary>
    public static class PhotonNetwork
    {
        static int _lastView = 1000;
        public static bool OfflineMode = true;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Realtime.Player LocalPlayer { get; } = new Realtime.Player { ActorNumber = 1 };
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; private set; }
        /// <summary>Every event raised, in order.</summary>
        public static readonly List<(byte code, object data, RaiseEventOptions options)> Sent = new List<(byte, object, RaiseEventOptions)>();

        /// <summary>Joins a new room as the given actor, master or not.</summary>
        public static void JoinRoom(int actor, bool master)
        {
            OfflineMode = false;
            LocalPlayer.ActorNumber = actor;
            IsMasterClient = master;
            CurrentRoom = new Room();
        }

        /// <summary>Leaves the room and plays offline again.</summary>
        public static void LeaveRoom()
        {
            CurrentRoom = null;
            IsMasterClient = false;
            OfflineMode = true;
            LocalPlayer.ActorNumber = 1;
        }

        public static bool RaiseEvent(byte code, object data, RaiseEventOptions options, SendOptions send)
        {
            if (!InRoom) return false;
            Sent.Add((code, data, options));
            bool mine = options.TargetActors != null ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (mine) NetworkingClient.Deliver(new EventData { Code = code, CustomData = data, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        /// <summary>A new view id for an owner, unique in this process.</summary>
        public static int AllocateViewID(int ownerActor) => ownerActor * 100000 + ++_lastView;
    }

    /// <summary>Identifies an object on the network and calls RPCs on it.</summary>
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr = 1;
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>Calls the named method on this object's components, here on this client.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var c in GetComponents<MonoBehaviour>())
                c.GetType().GetMethod(methodName)?.Invoke(c, parameters);
        }
    }
}
