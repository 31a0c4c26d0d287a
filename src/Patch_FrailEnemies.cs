using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Frail Enemies
    //
    //  Every enemy spawned this level has its max HP reduced by
    //  30% (0.7x), applied once per enemy in EnemyHealth.Awake.
    // ------------------------------------------------------------

    // ----------------------------------------------------------
    //  Frail Enemies: every enemy spawned loses 30% HP.
    // ----------------------------------------------------------
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_FrailEnemies
    {
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() => processed.Clear();

        /// <summary>
        /// Only enemies created while the event is active are affected, since the cut happens in
        /// Awake.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.FrailEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                int iid = __instance.GetInstanceID();
                // The guard keeps a repeated Awake from stacking the cut.
                if (processed.Contains(iid)) return;
                processed.Add(iid);
                // Example: 100 becomes 70, and 1 becomes 0.7, which rounds to 1. The floor keeps
                // max health at least 1.
                __instance.health = Mathf.Max(1, Mathf.RoundToInt(__instance.health * 0.7f));
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[FrailEnemies] " + e.Message); }
        }
    }
}
