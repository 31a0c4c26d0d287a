/*
 * Raises the damage enemies take while the event is on in a level, using an EnemyHealth.Hurt
 * prefix.
 */
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Soft Targets: enemies take 1.5x damage from any source
    // ------------------------------------------------------------

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_SoftTargets
    {
        /// <summary>
        /// A 20-damage hit becomes 30, and the result is never below 1.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.SoftTargets) return;
            if (!SemiFunc.RunIsLevel()) return;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
        }
    }
}
