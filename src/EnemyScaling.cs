/*
 * Scales enemy health, enemy count, respawn delay and damage by level, using config values.
 * GetLevelScalingMultiplier turns levels completed into a linear or exponential multiplier,
 * clamped at a level cap. The HP and cap multipliers then feed the damage and respawn multipliers,
 * blended by a strength setting. Harmony patches apply the results: health on spawn from a saved
 * original, the enemy total and extra list entries in AmountSetup, the respawn timer on despawn,
 * and damage in both Hurt methods. The original-health dictionary and the despawned-enemy set are
 * shared state, and Reset clears both.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod
{
    // ============================================================
    //  SCALING HELPER — thay vì nhân .Value, dùng hàm này
    // ============================================================
    public static class EnemyScaling
    {
        /// <summary>
        /// With start 3, cap 10, multiplier 1.1 and 4 levels completed, the level is 5; linear
        /// gives 1+2*0.1=1.2 and exponential gives 1.1^3=1.331. At the start level itself, linear
        /// gives exactly 1 but exponential already gives the per-level multiplier.
        /// </summary>
        private static float GetLevelScalingMultiplier(
            bool enabled,
            int startLevel,
            int levelCap,
            float perLevelMultiplier,
            bool exponential)
        {
            if (!enabled || RunManager.instance == null)
                return 1f;

            // The current level is levels completed plus one, and clamping to levelCap stops the
            // multiplier growing beyond the cap level.
            int level = Mathf.Min(RunManager.instance.levelsCompleted + 1, levelCap);

            // Chưa đến mốc bắt đầu → không scaling
            if (level < startLevel)
                return 1f;

            // Tính số level đã vượt qua mốc bắt đầu (tối thiểu 1 tại mốc đầu tiên)
            if (exponential)
                return Mathf.Pow(perLevelMultiplier, level - startLevel + 1);
            else
                return 1f + (level - startLevel) * (perLevelMultiplier - 1f);
        }

        /// <summary>
        /// Feeds the HP patch directly, and also both damage multipliers below.
        /// </summary>
        public static float GetEnemyHPMultiplier()
        {
            return GetLevelScalingMultiplier(
                REPOConfig.EnableEnemyHPScaling.Value,
                REPOConfig.EnemyHPStartLevel.Value,
                REPOConfig.EnemyHPScalingLevelCap.Value,
                REPOConfig.EnemyHPMultiplier.Value,
                REPOConfig.EnemyHPUseExponentialScaling.Value
            );
        }

        public static float GetEnemyCapMultiplier()
        {
            return GetLevelScalingMultiplier(
                REPOConfig.EnableEnemyCapScaling.Value,
                REPOConfig.EnemyCapStartLevel.Value,
                REPOConfig.EnemyCapScalingLevelCap.Value,
                REPOConfig.EnemyCapMultiplier.Value,
                REPOConfig.EnemyCapUseExponentialScaling.Value
            );
        }

        /// <summary>
        /// Blends the HP multiplier by strength; for example, hpMul 1.4 with strength 0.5 gives
        /// 1+0.4*0.5=1.2. The floor of 1 means this never lowers damage.
        /// </summary>
        public static float GetPlayerDamageFromEnemyHPMultiplier()
        {
            if (!REPOConfig.ScalePlayerDamageWithEnemyHP.Value)
                return 1f;

            float hpMul = GetEnemyHPMultiplier();
            float strength = REPOConfig.PlayerDamageEnemyHPScaleStrength.Value;

            return Mathf.Max(1f, 1f + (hpMul - 1f) * strength);
        }

        /// <summary>
        /// Uses the same blend as the player version, but it is applied to damage passed into
        /// EnemyHealth.Hurt.
        /// </summary>
        public static float GetWeaponDamageFromEnemyHPMultiplier()
        {
            if (!REPOConfig.ScaleEnemyDamageWithEnemyHP.Value)
                return 1f;

            float hpMul = GetEnemyHPMultiplier();
            float strength = REPOConfig.EnemyDamageEnemyHPScaleStrength.Value;

            return Mathf.Max(1f, 1f + (hpMul - 1f) * strength);
        }

        /// <summary>
        /// Same blend over the cap multiplier; it lengthens DespawnedTimer in the Despawn patch.
        /// </summary>
        public static float GetEnemyRespawnFromCapMultiplier()
        {
            if (!REPOConfig.ScaleEnemyRespawnWithEnemyCap.Value)
                return 1f;

            float capMul = GetEnemyCapMultiplier();
            float strength = REPOConfig.EnemyRespawnCapScaleStrength.Value;

            return Mathf.Max(1f, 1f + (capMul - 1f) * strength);
        }

        /// <summary>
        /// Holds enemies whose DespawnedTimer has already been multiplied; the Spawn patch and
        /// Reset remove entries.
        /// </summary>
        private static readonly HashSet<EnemyParent> scaledDespawnTimers = new HashSet<EnemyParent>();

        private static readonly FieldInfo FI_totalAmount = AccessTools.Field(typeof(EnemyDirector), "totalAmount");

        // ============================================================
        //  1. HP SCALING
        // ============================================================
        [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
        public static class Patch_EnemyHealth_OnSpawn
        {
            private static readonly FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

            /// <summary>
            /// Keeps the first health seen for each enemy so later spawns scale from that base
            /// instead of compounding; with base 100 and x1.2, every spawn gets 120, never 144.
            /// </summary>
            private static Dictionary<EnemyHealth, int> originalHealthValues = new Dictionary<EnemyHealth, int>();

            /// <summary>
            /// After this clears both collections, the next OnSpawn of each enemy records its
            /// current health as the new original.
            /// </summary>
            public static void Reset()
            {
                originalHealthValues.Clear();
                scaledDespawnTimers.Clear();
                REPOConomyPlugin.Logger.LogInfo("[EnemyScaling] Dictionary cleared");
            }

            private static void Postfix(EnemyHealth __instance)
            {
                // Only the master client or singleplayer changes enemy stats.
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                if (!REPOConfig.EnableEnemyHPScaling.Value)
                    return;

                if (RunManager.instance == null)
                    return;

                int currentLevel = RunManager.instance.levelsCompleted + 1;
                int startLevel = REPOConfig.EnemyHPStartLevel.Value;
                int levelCap = REPOConfig.EnemyHPScalingLevelCap.Value;
                int effectiveLevel = Mathf.Min(currentLevel, levelCap);

                // This repeats the helper's gate so the method returns before storing an original
                // for levels that are not scaled.
                if (effectiveLevel < startLevel)
                    return;

                if (!originalHealthValues.ContainsKey(__instance))
                {
                    originalHealthValues[__instance] = __instance.health;
                    REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Saved original HP: {__instance.health} for enemy");
                }

                int originalHealth = originalHealthValues[__instance];
                float hpMultiplier = EnemyScaling.GetEnemyHPMultiplier();
                int newHealth = Mathf.RoundToInt(originalHealth * hpMultiplier);

                __instance.health = newHealth;
                // Setting both health and healthCurrent makes the enemy start at full scaled
                // health.
                FI_healthCurrent.SetValue(__instance, newHealth);

                REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Enemy HP scaled: {newHealth} (original: {originalHealth}, multiplier: {hpMultiplier:F3}, level: {currentLevel}, effective: {effectiveLevel})");
            }
        }

        // ============================================================
        //  2. ENEMY CAP SCALING
        // ============================================================
        [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
        public static class Patch_EnemyDirector_AmountSetup
        {
            private static void Postfix(EnemyDirector __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                if (!REPOConfig.EnableEnemyCapScaling.Value)
                    return;

                if (RunManager.instance == null)
                    return;

                int currentLevel = RunManager.instance.levelsCompleted + 1;
                int startLevel = REPOConfig.EnemyCapStartLevel.Value;
                int levelCap = REPOConfig.EnemyCapScalingLevelCap.Value;
                int effectiveLevel = Mathf.Min(currentLevel, levelCap);

                if (effectiveLevel < startLevel)
                    return;

                // totalAmount already holds the value the original AmountSetup computed.
                int originalTotal = (int)FI_totalAmount.GetValue(__instance);
                float capMultiplier = EnemyScaling.GetEnemyCapMultiplier();
                int newTotal = Mathf.RoundToInt(originalTotal * capMultiplier);

                FI_totalAmount.SetValue(__instance, newTotal);

                List<EnemySetup> enemyList = (List<EnemySetup>)AccessTools.Field(typeof(EnemyDirector), "enemyList")
                    .GetValue(__instance);
                int enemyListCountBefore = enemyList.Count;

                // For example, a total of 6 at x1.5 rounds to 9, so 3 entries are added. If the
                // multiplier is below 1 this is negative, the loop does not run, and the list
                // keeps its length.
                int extraNeeded = newTotal - originalTotal;
                // With an empty list there is nothing to copy, so only totalAmount changes.
                if (enemyListCountBefore > 0)
                {
                    for (int i = 0; i < extraNeeded; i++)
                    {
                        // Indexes are drawn only from entries that existed before the loop, using
                        // REPOSeedManager's stream so the copies follow the seed.
                        int idx = REPOSeedManager.Range(0, enemyListCountBefore);
                        enemyList.Add(enemyList[idx]);
                    }
                }

                REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Enemy cap scaled: {newTotal} (original: {originalTotal}, multiplier: {capMultiplier:F3}, level: {currentLevel}, effective: {effectiveLevel}), enemyList: {enemyListCountBefore} -> {enemyList.Count}");
            }
        }

        // ============================================================
        //  3. ENEMY RESPAWN SCALING (DespawnedTimer)
        // ============================================================
        [HarmonyPatch(typeof(EnemyParent), "Despawn")]
        public static class Patch_EnemyParent_Despawn
        {
            private static void Postfix(EnemyParent __instance)
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                float capMultiplier = EnemyScaling.GetEnemyRespawnFromCapMultiplier();

                // A multiplier of 1 or less leaves the timer unchanged and does not mark the
                // enemy.
                if (capMultiplier <= 1f)
                    return;

                // Avoid double-scaling nếu hàm Despawn bị gọi nhiều lần trước khi Spawn
                if (scaledDespawnTimers.Contains(__instance))
                    return;

                // For example, a 10 s timer at x1.5 becomes 15 s; the set then blocks rescaling
                // until the next Spawn.
                __instance.DespawnedTimer = __instance.DespawnedTimer * capMultiplier;
                scaledDespawnTimers.Add(__instance);

                REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Enemy respawn timer scaled by cap multiplier x{capMultiplier:F3}: {__instance.DespawnedTimer:F1}s");
            }
        }

        [HarmonyPatch(typeof(EnemyParent), "Spawn")]
        public static class Patch_EnemyParent_Spawn
        {
            private static void Postfix(EnemyParent __instance)
            {
                // Clearing the mark lets the next despawn scale the timer again.
                scaledDespawnTimers.Remove(__instance);
            }
        }

        // ============================================================
        //  4. ENEMY DAMAGE SCALING WHEN HP SCALING IS ACTIVE
        // ============================================================
        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        public static class Patch_EnemyHealth_Hurt_DamageScaling
        {
            /// <summary>
            /// The ref parameter changes the damage before the original Hurt uses it; the change
            /// applies only while a level is running.
            /// </summary>
            private static void Prefix(ref int _damage)
            {
                if (!SemiFunc.RunIsLevel())
                    return;

                float damageMultiplier = EnemyScaling.GetWeaponDamageFromEnemyHPMultiplier();

                if (damageMultiplier <= 1f || _damage <= 0)
                    return;

                int originalDamage = _damage;
                // The result is rounded and kept at least 1; for example, 3 at x1.2 gives 3.6,
                // which rounds to 4.
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * damageMultiplier));

                REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Enemy damage scaled with HP: {originalDamage} -> {_damage} (x{damageMultiplier:F3})");
            }
        }

        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        public static class Patch_PlayerHealth_Hurt_EnemyHPDamageScaling
        {
            private static void Prefix(ref int damage)
            {
                if (!SemiFunc.RunIsLevel())
                    return;

                if (damage <= 0)
                    return;

                // Damage of zero or less returns first, so no multiplier is computed for it.
                float playerDamageMultiplier = EnemyScaling.GetPlayerDamageFromEnemyHPMultiplier();

                if (playerDamageMultiplier <= 1f)
                    return;

                int originalDamage = damage;
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * playerDamageMultiplier));

                REPOConomyPlugin.Logger.LogInfo($"[EnemyScaling] Player damage scaled with enemy HP: {originalDamage} -> {damage} (x{playerDamageMultiplier:F3})");
            }
        }
    }
}
