// Stand-in for Photon PUN (the game's network): type skeleton. Members live in the other files of this folder.
namespace Photon.Pun { public partial class MonoBehaviourPun : UnityEngine.MonoBehaviour { } public partial class MonoBehaviourPunCallbacks : MonoBehaviourPun { } public partial class PhotonView : UnityEngine.MonoBehaviour { } public static partial class PhotonNetwork { } public sealed class PunRPC : System.Attribute { } public partial struct PhotonMessageInfo { } }
namespace Photon.Realtime { public partial class Player { } public partial class Room { } public partial class RaiseEventOptions { } public enum ReceiverGroup { Others, All } }
namespace ExitGames.Client.Photon { public partial class EventData { } public partial struct SendOptions { } }
// src only names this namespace in a using; a type must exist for the namespace to exist.
namespace ExitGames.Client.Photon.StructWrapping { internal static class Placeholder { } }
