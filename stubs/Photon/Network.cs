// Stand-in for Photon PUN / Realtime / ExitGames: the local player alone in an offline room, master client.
// Raised events are kept in SentEvents for the host to print; RPCs run on the local player only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public sealed record SentEvent(byte Code, object Content, ReceiverGroup Receivers, int[] TargetActors);

    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player(1, "Player");
        public static Room CurrentRoom { get; } = new Room(LocalPlayer);
        public static bool InRoom => true;
        public static bool IsMasterClient => true;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static readonly List<SentEvent> SentEvents = new();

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

        /// <summary>Runs the [PunRPC] method of this GameObject's components when the target includes the local player.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            if (target == RpcTarget.Others) return;
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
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

    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player) => Sender = player;
        public Player Sender { get; }
    }
}

namespace Photon.Realtime
{
    public partial class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }
        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public partial class Room
    {
        public Room(Player localPlayer) => Players[localPlayer.ActorNumber] = localPlayer;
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
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
