/*
 * After each hit that leaves an enemy alive while Stumbling Enemies is active, a 15% roll calls
 * Enemy.Freeze for 3 seconds. Killing hits and enemies without an Enemy component are skipped, and
 * errors are logged rather than thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Stumbling Enemies
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_StumblingEnemies
    {
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.StumblingEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;

            try
            {
                int hp = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (hp <= 0) return;

                if (UnityEngine.Random.value >= 0.15f) return;
                Enemy enemy = __instance.GetComponent<Enemy>();
                if (enemy != null)
                {
                    enemy.Freeze(3f); // Freeze for 3s approximate severe stumble
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[StumblingEnemies] " + ex.Message);
            }
        }
    }
}
