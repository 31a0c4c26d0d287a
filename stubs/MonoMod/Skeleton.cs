// Stand-in for MonoMod (IL hooks): type skeleton. Members live in the other files of this folder.
namespace MonoMod.RuntimeDetour { public partial class ILHook { } }
namespace MonoMod.Cil { public partial class ILContext { } public partial class ILCursor { } }
// src only names this namespace in a using; a type must exist for the namespace to exist.
namespace MonoMod.Utils { internal static class Placeholder { } }
