/*
 * Drains every living spawned enemy by calling Hurt(1) once per accumulated second of
 * EnemyDirector updates. Only the master client or a single-player game runs it. Each damage point
 * goes through the game's normal Hurt path, so death at 0 follows the usual route. Every other
 * EnemyHealth.Hurt patch applies to these ticks too.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Self-Destruct Enemies — each enemy loses 1 HP every second; reaches 0 = kill.
    /// Streamlined side effects: master-only tick; timer cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_SelfDestructEnemies
    {
        /// <summary>
        /// Reset zeroes the accumulator; a remainder over 1 carries so ticks average one per
        /// second.
        /// </summary>
        private static float timer = 0f;

        public static void Reset() => timer = 0f;

        private static void Postfix()
        {
            if (!REPOEventManager.SelfDestructEnemies || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += Time.deltaTime;
            if (timer < 1f) return;
            timer -= 1f;
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return;
            // Loops over a copy, so changes to enemiesSpawned during the loop cannot break
            // enumeration.
            var snapshot = director.enemiesSpawned.ToArray();
            foreach (var ep in snapshot)
            {
                if (ep == null) continue;
                Enemy enemy = EnemyUtil.FI_Enemy.GetValue(ep) as Enemy;
                if (enemy == null || !(bool)EnemyUtil.FI_Enemy_HasHealth.GetValue(enemy)) continue;
                EnemyHealth health = EnemyUtil.FI_Enemy_Health.GetValue(enemy) as EnemyHealth;
                if (health == null) continue;
                int left = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(health);
                if (left <= 0) continue;
                try
                {
                    // With other events on, this 1 can change, for example to 8 under Equalizer or
                    // 0 under Fumble.
                    health.Hurt(1, Vector3.zero);
                }
                catch
                {
                }
            }
        }
    }
}
