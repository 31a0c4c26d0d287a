// Stand-in for Photon PUN / Realtime / ExitGames: the local player alone in an offline room, master client.
// What would go over the network is kept in SentEvents / SentRpcs for the host to print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public sealed record SentEvent(byte Code, object Content, ReceiverGroup Receivers, int[] TargetActors);
    public sealed record SentRpc(int ViewID, string MethodName, RpcTarget Target, object[] Parameters);

    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player(1, "Player", true);
        public static Room CurrentRoom { get; } = new Room("OfflineRoom", LocalPlayer);
        public static bool OfflineMode => true;
        public static bool IsConnected => true;
        public static bool InRoom => true;
        public static bool IsMasterClient => true;
        public static Player[] PlayerList => CurrentRoom.Players.Values.ToArray();
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static readonly List<SentEvent> SentEvents = new();
        public static readonly List<SentRpc> SentRpcs = new();

        /// <summary>Keeps the event, and hands it to the local handlers when the receivers include the local player.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var options = raiseEventOptions ?? new RaiseEventOptions();
            SentEvents.Add(new SentEvent(eventCode, eventContent, options.Receivers, options.TargetActors));
            bool toLocal = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers != ReceiverGroup.Others;
            if (toLocal) Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        /// <summary>Delivers an event to the EventReceived handlers, as if it came from the network.</summary>
        public static void Deliver(EventData eventData) => NetworkingClient.OnEvent(eventData);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Verify the Prefab is in a Resources folder.");
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public partial class PhotonView
    {
        private static int nextViewId = 1;
        public int ViewID { get; set; } = nextViewId++;

        /// <summary>Keeps the call and runs the [PunRPC] method of this GameObject's components when the target includes the local player.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            PhotonNetwork.SentRpcs.Add(new SentRpc(ViewID, methodName, target, parameters));
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this);
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    ParameterInfo[] ps = method.GetParameters();
                    object[] args = ps.Length == parameters.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray()
                        : parameters;
                    if (ps.Length != args.Length) continue;
                    method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
                }
            }
        }
    }

    public partial class MonoBehaviourPun
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            photonView = view;
        }
        public Player Sender { get; }
        public PhotonView photonView { get; }
    }
}

namespace Photon.Realtime
{
    public partial class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => ActorNumber == Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
    }

    public partial class Room
    {
        public Room(string name, Player localPlayer)
        {
            Name = name;
            Players[localPlayer.ActorNumber] = localPlayer;
        }
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;
    }

    public partial class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void OnEvent(EventData eventData) => EventReceived?.Invoke(eventData);
    }
}

namespace ExitGames.Client.Photon
{
    public partial class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public partial struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}
