/*
 * During the RegeneratingEnemies event, the host or single player starts a coroutine for each
 * spawned enemy that heals it by up to 10 health every 2 seconds. The coroutine runs on
 * GameDirector if it exists, otherwise on PlayerController. It stops when the enemy is destroyed,
 * dead or dying, or when the event flag turns off. Death state and current health are private
 * fields read through reflection.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    public static class Patch_RegeneratingEnemies_Start
    {
        private static FieldInfo FI_dead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static FieldInfo FI_deadImpulse = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
        private static FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.RegeneratingEnemies || !SemiFunc.RunIsLevel()) return;
            // Clients skip this; healing is driven from the host only.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                if (GameDirector.instance != null)
                {
                    // The coroutine runs on another object, so destroying the enemy does not stop
                    // it; the loop's own null checks end it instead.
                    GameDirector.instance.StartCoroutine(RegenerationCoroutine(__instance));
                }
                else if (PlayerController.instance != null)
                {
                    PlayerController.instance.StartCoroutine(RegenerationCoroutine(__instance));
                }
                else
                {
                    REPOConomyPlugin.Logger.LogWarning("[RegeneratingEnemies] No active object to start coroutine");
                }
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[RegeneratingEnemies] Start error: {e.Message}");
            }
        }

        private static IEnumerator RegenerationCoroutine(EnemyHealth health)
        {
            REPOConomyPlugin.Logger.LogInfo("[RegeneratingEnemies] 💚 Started regen");

            while (health != null && REPOEventManager.RegeneratingEnemies)
            {
                yield return new WaitForSeconds(2f);

                // Rechecked because the enemy may have been destroyed during the two-second wait.
                if (health == null)
                    break;

                bool isDead = (bool)FI_dead.GetValue(health);
                bool isDying = (bool)FI_deadImpulse.GetValue(health);

                // A dead or dying enemy ends the loop; a later OnSpawn starts a new coroutine.
                if (isDead || isDying)
                    break;

                int currentHealth = (int)FI_healthCurrent.GetValue(health);
                // The public health field is treated as the maximum.
                int maxHealth = health.health;

                if (currentHealth < maxHealth)
                {
                    int healAmount = 10;
                    int missing = maxHealth - currentHealth;
                    // Healing is capped at the missing amount: 95 of 100 heals 5, and 50 of 100
                    // heals 10. At full health the loop keeps polling without healing.
                    int actualHeal = Mathf.Min(healAmount, missing);
                    
                    health.Heal(actualHeal);
                    REPOConomyPlugin.Logger.LogInfo($"[RegeneratingEnemies] +{actualHeal} HP ({currentHealth + actualHeal}/{maxHealth})");
                }
            }

            REPOConomyPlugin.Logger.LogInfo("[RegeneratingEnemies] Stopped");
        }
    }
}
