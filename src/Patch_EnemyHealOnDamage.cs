/*
 * Heals an enemy whenever a player takes damage during a level with the heal-on-damage event on.
 * The PlayerHealth.Hurt postfix picks the enemy closest to the hurt player within 20 units and
 * reads its health component, current health and maximum health through reflection. It then calls
 * EnemyHealth.Heal with the player's damage, capped at what the enemy is missing.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Реализует эффект "Enemy Heal on Damage": урон, полученный игроком,
    /// исцеляет ближайшего к нему enemy на ту же величину.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_EnemyHealOnDamage
    {
        private static readonly FieldInfo FI_Enemy_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        private static readonly FieldInfo FI_Enemy_Health = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo FI_EnemyHealth_HealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo FI_EnemyHealth_Health = AccessTools.Field(typeof(EnemyHealth), "health");

        public static void Reset()
        {
        }

        private static void Postfix(int damage, bool savingGrace, int enemyIndex, PlayerHealth __instance)
        {
            if (!REPOEventManager.EnemyHealOnDamage || !SemiFunc.RunIsLevel()) return;
            if (damage <= 0) return;

            // Находим ближайший к игроку enemy
            Enemy[] allEnemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
            // Starting at float.MaxValue lets the first enemy in range win. The strict 20-unit
            // test means an enemy exactly 20 units away is never chosen.
            float minDistance = float.MaxValue;
            Enemy closestEnemy = null;

            foreach (Enemy enemy in allEnemies)
            {
                if (enemy == null) continue;

                float distance = Vector3.Distance(__instance.transform.position, enemy.transform.position);
                if (distance < minDistance && distance < 20f) // Максимум 20 единиц
                {
                    minDistance = distance;
                    closestEnemy = enemy;
                }
            }

            if (closestEnemy == null) return;

            // Проверяем, имеет ли enemy health
            if (!(bool)FI_Enemy_HasHealth.GetValue(closestEnemy))
            {
                return;
            }

            EnemyHealth enemyHealth = (EnemyHealth)FI_Enemy_Health.GetValue(closestEnemy);
            if (enemyHealth == null) return;

            // Получаем текущее здоровье enemy
            int currentHealth = (int)FI_EnemyHealth_HealthCurrent.GetValue(enemyHealth);
            int maxHealth = (int)FI_EnemyHealth_Health.GetValue(enemyHealth);

            // Не исцеляем, если enemy уже не потерял здоровье
            if (currentHealth >= maxHealth)
            {
                // An enemy already at or above its maximum is left alone, which also keeps the
                // capped amount below from turning negative.
                return;
            }

            // Исцеляем на величину урона, полученного игроком
            int healAmount = damage;
            
            // Ограничиваем исцеление максимальным здоровьем
            if (currentHealth + healAmount > maxHealth)
            {
                // Caps the heal at the missing health. At 80 of 100, a 30-damage hit heals 20,
                // while a 10-damage hit heals the full 10.
                healAmount = maxHealth - currentHealth;
            }

            if (healAmount <= 0) return;

            REPOConomyPlugin.Logger.LogInfo($"[EnemyHealOnDamage] Healing enemy for {healAmount} HP (current health: {currentHealth}/{maxHealth})");
            
            // Исцеляем enemy
            enemyHealth.Heal(healAmount);

            REPOConomyPlugin.Logger.LogInfo($"[EnemyHealOnDamage] Enemy healed successfully");
        }
    }
}
