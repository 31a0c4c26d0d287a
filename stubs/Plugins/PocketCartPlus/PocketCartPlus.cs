// Stand-in for the PocketCartPlus plug-in (GUID and assembly com.github.exampledev.PocketCartPlus),
// as PocketCartPlusCompat in src/OtherPatches.cs reaches it by reflection: the static Random
// PocketCartPlus.Plugin.Rand, which the mod replaces; the host prints its draws (`pocketcart`).
namespace PocketCartPlus
{
    public class Plugin
    {
        public static System.Random Rand = new System.Random();
    }
}
