// Stand-in for BepInEx (plug-in loader): type skeleton. Members live in the other files of this folder.
namespace BepInEx { public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { } public static partial class Paths { } }
namespace BepInEx.Configuration { public partial class ConfigFile { } public abstract partial class ConfigEntryBase { } public sealed partial class ConfigEntry<T> : ConfigEntryBase { } }
namespace BepInEx.Logging { public partial class ManualLogSource { } }
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
