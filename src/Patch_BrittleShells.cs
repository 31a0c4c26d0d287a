/*
 * Raises the damage of an enemy's first positive hit in a level by half while Brittle Shells is
 * active, rounding and never going below 1; for example, 10 becomes 15.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Brittle Shells (+50% Damage)
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BrittleShells
    {
        public static void Reset() { hit.Clear(); }
        private static HashSet<int> hit = new HashSet<int>();

        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.BrittleShells) return;
            if (!SemiFunc.RunIsLevel()) return;
            
            if (_damage <= 0) return;
            int id = __instance.GetInstanceID();
            // Each enemy instance is boosted only once, and later hits pass through unchanged
            // until Reset clears the set.
            if (hit.Contains(id)) return;
            hit.Add(id);

            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
        }
    }
}
