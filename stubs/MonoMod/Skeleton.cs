// Stand-in for MonoMod (IL hooks): type skeleton. Members live in the other files of this folder.
namespace MonoMod.RuntimeDetour { public partial class ILHook : System.IDisposable { public void Dispose() { } } }
namespace MonoMod.Cil { public partial class ILContext { } public partial class ILCursor { } public delegate void Manipulator(ILContext il); }
namespace MonoMod.Utils { }
