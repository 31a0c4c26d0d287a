/*
 * Raises damage to a player by 15% for each spawned enemy whose center is within 6 metres of the
 * local player, counting at most four. The spawned list is scanned on every qualifying hurt. Hits
 * with a negative enemyIndex, and those flagged hurtByHeal, are left unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Pack Tactics — local takes +15% enemy damage per enemy within 6m, max 4 stacks (60%).
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_PackTactics
    {
        /// <summary>
        /// 6 m squared, compared against sqrMagnitude.
        /// </summary>
        private const float RANGE_SQR = 36f;

        private static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.PackTactics || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            if (enemyIndex < 0) return;

            // Distance is measured from the local player's controller, not from the PlayerHealth
            // being hurt.
            var local = PlayerController.instance;
            if (local == null) return;
            var spawns = EnemyDirector.instance;
            if (spawns == null || spawns.enemiesSpawned == null) return;
            Vector3 plz = local.transform.position;

            int close = 0;
            foreach (var ep in spawns.enemiesSpawned)
            {
                if (ep == null) continue;
                Enemy enemy = EnemyUtil.FI_Enemy.GetValue(ep) as Enemy;
                if (enemy == null || enemy.CenterTransform == null) continue;
                if ((enemy.CenterTransform.position - plz).sqrMagnitude <= RANGE_SQR)
                    close++;
            }
            // Example: two nearby enemies give 1.3, so 10 damage becomes 13; six nearby enemies
            // still cap the multiplier at 1.6.
            int stacks = Mathf.Clamp(close, 0, 4);
            if (stacks > 0)
            {
                float mult = 1f + 0.15f * stacks;
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * mult));
            }
        }
    }
}
