/*
 * After a hit on an enemy that survives, damages the player nearest that enemy by a fifth of the
 * hit's damage, rounded and never less than 1.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace REPOConomyMod
{
    /// <summary>
    /// Reckless Swings — dealing damage hurts nearest player by 20% of damage dealt.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_RecklessSwings
    {
        private static readonly FieldInfo FI_healthCurrent =
            AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        private static void Postfix(EnemyHealth __instance, int _damage)
        {
            if (!REPOEventManager.RecklessSwings || !SemiFunc.RunIsLevel()) return;
            try
            {
                // Health is read after the hit, so a killing blow causes no recoil.
                int left = (int)FI_healthCurrent.GetValue(__instance);
                if (left <= 0) return;
                // Example: 12 gives 2.4, rounded to 2; 3 gives 0.6, rounded to 1; 0 still gives
                // the floor of 1.
                int recoil = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.2f));
                var target = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                LegendaryHealthUtil.HurtOtherCapped(target, recoil);
            }
            catch (System.Exception e)
            {
                // Logging here keeps a failure from escaping the patched Hurt call.
                REPOConomyPlugin.Logger.LogError("[RecklessSwings] " + e.Message);
            }
        }
    }
}
