/*
 * When an enemy's health component wakes during a level with the event on, its maximum health is
 * tripled, and current health is set to the new maximum so the enemy starts full.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Juggernaut Enemies — enemies spawn with 3x HP.
    /// Streamlined side effects: processed set cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_JuggernautEnemies
    {
        /// <summary>
        /// Instance IDs already tripled, so a repeat postfix on one object cannot multiply again
        /// until Reset clears the set.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() => processed.Clear();

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.JuggernautEnemies || !SemiFunc.RunIsLevel()) return;
            try
            {
                int id = __instance.GetInstanceID();
                if (processed.Contains(id)) return;
                processed.Add(id);
                // Example: 100 becomes 300, and current health is set to 300 as well.
                __instance.health = Mathf.Max(1, __instance.health * 3);
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[JuggernautEnemies] " + e.Message);
            }
        }
    }
}
