/*
 * Runs after each Hurt on an enemy, on the master client or in single player only. The first time
 * an enemy's current health is seen at 0 or below, every other spawned enemy that still has health
 * regains a quarter of its maximum, capped at that maximum. The healing writes the current-health
 * field directly through the EnemyUtil handles, so no Hurt or heal patch runs for it.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Vengeful Horde — enemy kills heal other enemies 25% max HP.
    /// Streamlined side effects: counted dead instance IDs cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_VengefulHorde
    {
        /// <summary>
        /// IDs of enemies whose death already triggered healing, so further Hurt calls on a corpse
        /// add nothing; Reset clears it.
        /// </summary>
        private static HashSet<int> counted = new HashSet<int>();

        public static void Reset() => counted.Clear();

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.VengefulHorde || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                // Health is read after the hit, so only a hit that leaves the enemy at 0 or less
                // triggers healing.
                if (cur > 0) return;
                int id = __instance.GetInstanceID();
                if (counted.Contains(id)) return;
                counted.Add(id);

                var director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null) return;
                // Iterates the live list rather than a copy; the loop only writes health fields
                // and does not add or remove entries.
                foreach (var ep in director.enemiesSpawned)
                {
                    if (ep == null) continue;
                    Enemy enemy = EnemyUtil.FI_Enemy.GetValue(ep) as Enemy;
                    if (enemy == null || !(bool)EnemyUtil.FI_Enemy_HasHealth.GetValue(enemy)) continue;
                    EnemyHealth health = EnemyUtil.FI_Enemy_Health.GetValue(enemy) as EnemyHealth;
                    if (health == null) continue;
                    int l = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(health);
                    // The enemy that just died lands here and is skipped, as is any other dead
                    // enemy.
                    if (l <= 0) continue;
                    // Example: max 200 at 120 heals 50 to 170; at 180 it is capped at 200; max 3
                    // gives 0, raised to 1.
                    int healAmt = Mathf.Max(1, health.health / 4);
                    int newLeft = Mathf.Min(health.health, l + healAmt);
                    EnemyUtil.FI_enemyHealthCurrent.SetValue(health, newLeft);
                }
            }
            catch (System.Exception e)
            {
                // A failure partway through leaves enemies already healed in the loop as they are.
                REPOConomyPlugin.Logger.LogError("[VengefulHorde] " + e.Message);
            }
        }
    }
}
