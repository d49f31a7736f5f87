// Stand-in for the Photon networking library (Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon). There is no server here: the host sets the room and whether this peer
// is the master client, and hands incoming events to the client.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new() { Reliability = true };
        public static readonly SendOptions SendUnreliable = new() { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> property in propertiesToSet)
            {
                CustomProperties[property.Key] = property.Value;
            }
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // The host calls this with an event that arrived from another peer.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // Set by the host.
        public static bool IsMasterClient { get; set; }
        public static Room CurrentRoom { get; set; }

        public static bool InRoom => CurrentRoom != null;
        public static LoadBalancingClient NetworkingClient { get; } = new();

        // There is no one to hand the event to here.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) => InRoom;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public static PhotonView Find(int viewID)
        {
            foreach (PhotonView view in EngineLoop.Live<PhotonView>())
            {
                if (view.ViewID == viewID)
                {
                    return view;
                }
            }
            return null;
        }
    }
}
