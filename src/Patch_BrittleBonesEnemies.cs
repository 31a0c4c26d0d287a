/*
 * When an enemy's health component wakes during a level with the event on, its maximum health
 * drops to a quarter, at least 1, and current health is set to match so the enemy starts full at
 * the new maximum.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Brittle Bones Enemies — enemies spawn with 1/4 HP.
    /// Streamlined side effects: processed set cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_BrittleBonesEnemies
    {
        /// <summary>
        /// Instance IDs already cut, so a repeat postfix on the same object cannot divide again
        /// until Reset clears the set.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() => processed.Clear();

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BrittleBonesEnemies || !SemiFunc.RunIsLevel()) return;
            try
            {
                int id = __instance.GetInstanceID();
                if (processed.Contains(id)) return;
                processed.Add(id);
                // Example: 200 becomes 50; 3 becomes 0 by integer division and is raised to 1.
                __instance.health = Mathf.Max(1, __instance.health / 4);
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[BrittleBones] " + e.Message);
            }
        }
    }
}
