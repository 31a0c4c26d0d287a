// Stand-in for Photon PUN / Realtime / ExitGames (the game's network; no network here): a room that
// holds the local player, master client unless the host joins another process's room as a client,
// and the players the host lets join. Raised events are kept in SentEvents and, one typed line
// each, in SentEventsFile, where another process reads them back; RPCs run on the local player
// only, and those that go to other players are kept in SentRpcs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    public sealed record SentEvent(byte Code, object Content, ReceiverGroup Receivers, int[] TargetActors);

    public sealed record SentRpc(string Method, RpcTarget Target);

    public static partial class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; } = new Player(1, "Player");
        public static Room CurrentRoom { get; set; } = new Room(LocalPlayer);
        public static bool InRoom => true;
        public static bool IsMasterClient => CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static readonly List<SentEvent> SentEvents = new();
        public static readonly List<SentRpc> SentRpcs = new();
        public static string SentEventsFile;

        /// <summary>Keeps the event, and hands it to the local handlers when the receivers include the local player.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var options = raiseEventOptions ?? new RaiseEventOptions();
            SentEvents.Add(new SentEvent(eventCode, eventContent, options.Receivers, options.TargetActors));
            if (SentEventsFile != null)
                File.AppendAllText(SentEventsFile, new JArray(eventCode, options.Receivers.ToString(), Encode(eventContent)).ToString(Newtonsoft.Json.Formatting.None) + "\n");
            bool toLocal = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers != ReceiverGroup.Others;
            if (toLocal) Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        /// <summary>Delivers an event to the EventReceived handlers, as if it came from the network.</summary>
        public static void Deliver(EventData eventData) => NetworkingClient.OnEvent(eventData);

        /// <summary>The event numbered n (from 0) in a SentEventsFile, its content with the types it was sent with.</summary>
        public static SentEvent ReadSentEvent(string file, int n)
        {
            JArray line = JArray.Parse(File.ReadLines(file).ElementAt(n));
            return new SentEvent((byte)line[0], Decode(line[2]), Enum.Parse<ReceiverGroup>((string)line[1]), null);
        }

        // Photon carries each value with its type: numbers, bool, string, Vector3 and arrays of them.
        static JToken Encode(object value) => value switch
        {
            null => JValue.CreateNull(),
            Vector3 v => new JArray("Vector3", v.x, v.y, v.z),
            Array a => new JArray(a.GetType().FullName, new JArray(a.Cast<object>().Select(Encode))),
            _ => new JArray(value.GetType().FullName, value),
        };

        static object Decode(JToken token)
        {
            if (token.Type == JTokenType.Null) return null;
            string type = (string)token[0];
            if (type == "Vector3") return new Vector3((float)token[1], (float)token[2], (float)token[3]);
            if (!type.EndsWith("[]")) return token[1].ToObject(Type.GetType(type));
            object[] items = token[1].Select(Decode).ToArray();
            Array array = Array.CreateInstance(Type.GetType(type[..^2]), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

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

        /// <summary>Runs the [PunRPC] method of this GameObject's components when the target includes
        /// the local player; keeps it in SentRpcs when it goes to other players of the room.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool toLocal = target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (PhotonNetwork.CurrentRoom.PlayerCount > 1 && (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient))
                PhotonNetwork.SentRpcs.Add(new SentRpc(methodName, target));
            if (!toLocal) return;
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
        public Room(Player masterClient)
        {
            Players[masterClient.ActorNumber] = masterClient;
            MasterClientId = masterClient.ActorNumber;
        }
        public Dictionary<int, Player> Players { get; } = new();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; }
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
