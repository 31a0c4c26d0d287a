/*
 * Raises each hit on an enemy by half, then, after the game's Hurt has run, deals 1 damage to the
 * player nearest that enemy unless the hit killed it. Prefix and Postfix both check the same flag,
 * so the boost and the recoil switch on and off together.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace REPOConomyMod
{
    /// <summary>
    /// Blood Price — weapon damage +50%, dealing damage hurts nearest player by 1.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BloodPrice
    {
        private static readonly FieldInfo FI_healthCurrent =
            AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.BloodPrice || !SemiFunc.RunIsLevel()) return;
            // Example: 3 becomes RoundToInt(4.5) = 4, since Unity rounds halves to even; the floor
            // of 1 also turns a 0-damage hit into 1.
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
        }

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BloodPrice || !SemiFunc.RunIsLevel()) return;
            try
            {
                // Health is read after the hit has landed, so a killing blow causes no recoil.
                int left = (int)FI_healthCurrent.GetValue(__instance);
                if (left <= 0) return;
                var target = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                LegendaryHealthUtil.HurtOtherCapped(target, 1);
            }
            catch (System.Exception e)
            {
                // Logging here keeps a failure from escaping the patched Hurt call.
                REPOConomyPlugin.Logger.LogError("[BloodPrice] " + e.Message);
            }
        }
    }
}
