/*
 * After an enemy despawns, confirms through the EnemyUtil reflection chain that its current health
 * is 0 or below, then deals 10 damage to every player whose position lies within 5 metres of the
 * enemy's center. Enemies without a health component never trigger it. Only the master client or a
 * single-player game runs it, so other clients that see the same despawn add nothing.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Death Throes — on enemy despawn at 0, 10 damage to players within 5m.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_DeathThroes
    {
        /// <summary>
        /// Squared radius (5 m × 5 m) compared against sqrMagnitude, which avoids a square root.
        /// </summary>
        private const float RANGE_SQR = 25f;

        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.DeathThroes || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                Enemy enemy = EnemyUtil.FI_Enemy.GetValue(__instance) as Enemy;
                if (enemy == null || !(bool)EnemyUtil.FI_Enemy_HasHealth.GetValue(enemy)) return;
                EnemyHealth health = EnemyUtil.FI_Enemy_Health.GetValue(enemy) as EnemyHealth;
                if (health == null) return;
                int left = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(health);
                if (left > 0) return; // only run when truly dead

                Transform center = enemy.CenterTransform;
                if (center == null) return;
                Vector3 pos = center.position;

                var dir = GameDirector.instance;
                if (dir == null || dir.PlayerList == null) return;
                foreach (var player in dir.PlayerList)
                {
                    if (player == null) continue;
                    if (player.playerHealth == null) continue;
                    var offset = player.transform.position - pos;
                    // Example: a player 4 m away (16) is hit, one 6 m away (36) is skipped, and
                    // exactly 5 m (25) still counts.
                    if (offset.sqrMagnitude > RANGE_SQR) continue;
                    LegendaryHealthUtil.HurtOtherCapped(player.playerHealth, 10);
                }
            }
            catch (System.Exception e)
            {
                // A failure partway through leaves players already hit in the loop damaged.
                REPOConomyPlugin.Logger.LogError("[DeathThroes] " + e.Message);
            }
        }
    }
}
