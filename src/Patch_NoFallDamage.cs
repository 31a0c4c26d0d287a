/*
 * Cancels PlayerTumble.ImpactHurtSetRPC while NoFallDamage is active in a level.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerTumble), "ImpactHurtSetRPC")]
    public static class Patch_NoFallDamage
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!REPOEventManager.NoFallDamage)
            {
                return true;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return true;
            }

            REPOConomyPlugin.Logger.LogInfo("[NoFallDamage] 🛡️ Fall damage blocked!");
            // Returning false makes Harmony skip the original method, so the impact hurt is never
            // set. Returning true above lets it run as usual.
            return false;
        }

        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[NoFallDamage] Reset");
        }
    }
}
