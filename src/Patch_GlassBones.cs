/*
 * While the GlassBones event is on inside a level, tumble impact damage is tripled; for example,
 * 10 becomes 30.
 */
using HarmonyLib;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerTumble), "ImpactHurtSetRPC")]
    public static class Patch_GlassBones
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.GlassBones || !SemiFunc.RunIsLevel()) return;
            _damage = _damage * 3;
        }
    }
}
