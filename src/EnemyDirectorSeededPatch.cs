/*
 * Replaces the enemy director's pick with one whose Unity Random draws come from the enemy seed
 * stream in REPOSeedManager, so the same seed gives the same enemies. Awake restarts that stream,
 * and Start and each PickEnemies call reseed Random with its next value, so the order of these
 * calls fixes which value each step gets. PickEnemies shuffles the candidates and drops any that
 * fail the level or runs-played limits. It scores the rest randomly, lowering the odds of enemies
 * that have already spawned, and appends the top scorer to both director lists through reflection.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// REPOConomyPlus vanilla-style enemy logic with deterministic seed random.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector))]
    public static class EnemyDirectorSeededPatch
    {
        [HarmonyPatch("Awake")]
        [HarmonyPrefix]
        public static void AwakePrefix()
        {
            // Runs before the director's own Awake, so every new director starts drawing from the
            // first value of the enemy stream.
            REPOSeedManager.ResetEnemyRandom();
        }

        [HarmonyPatch("Start")]
        [HarmonyPrefix]
        public static void StartPrefix()
        {
            Random.InitState(REPOSeedManager.EnemyNext());
        }

        /// <summary>
        /// Vanilla-style pick. RNG from enemy seed stream.
        /// </summary>
        [HarmonyPatch("PickEnemies")]
        [HarmonyPrefix]
        public static bool PickEnemiesPrefix(EnemyDirector __instance, List<EnemySetup> _enemiesList)
        {
            // Reseeding here makes the shuffle and every score below depend only on the stream
            // position, not on Random calls made elsewhere earlier.
            Random.InitState(REPOSeedManager.EnemyNext());

            var enemyListField = AccessTools.Field(typeof(EnemyDirector), "enemyList");
            var enemyListCurrentField = AccessTools.Field(typeof(EnemyDirector), "enemyListCurrent");

            List<EnemySetup> mutableList = enemyListField.GetValue(__instance) as List<EnemySetup>;
            List<EnemySetup> currentList = enemyListCurrentField.GetValue(__instance) as List<EnemySetup>;

            int valueMin = DataDirector.instance.SettingValueFetch(DataDirector.Setting.RunsPlayed);
            _enemiesList.Shuffle();

            EnemySetup selected = null;
            float bestScore = -1f;

            foreach (EnemySetup candidate in _enemiesList)
            {
                // The level gate applies only when levelsCompletedCondition is set, and a max of 0
                // means no upper bound; for example, min 3 and max 0 with 5 levels completed
                // passes.
                if (candidate.levelsCompletedCondition &&
                    (RunManager.instance.levelsCompleted < candidate.levelsCompletedMin ||
                    (candidate.levelsCompletedMax != 0 && RunManager.instance.levelsCompleted > candidate.levelsCompletedMax)))
                {
                    continue;
                }

                // valueMin is the runs-played setting, so a candidate needing more runs than that
                // is skipped.
                if (valueMin < candidate.runsPlayed)
                {
                    continue;
                }

                int timesSpawnedCurrent = 0;
                for (int j = 0; j < RunManager.instance.enemiesSpawned.Count; j++)
                {
                    if (RunManager.instance.enemiesSpawned[j] == candidate) timesSpawnedCurrent++;
                }

                int timesSpawnedVanilla = 0;
                for (int k = 0; k < mutableList.Count; k++)
                {
                    if (mutableList[k] == candidate) timesSpawnedVanilla++;
                }

                float vanillaChance = 100f;
                if (candidate.rarityPreset)
                {
                    vanillaChance = candidate.rarityPreset.chance;
                }

                // Each spawn earlier this run costs 30 and each copy already in enemyList costs
                // 10, floored at 1 so no eligible candidate drops to zero; for example, chance 100
                // with 2 run spawns and 1 list copy gives 100-60-10=30.
                float adjustedChance = Mathf.Max(1f, vanillaChance - (30f * timesSpawnedCurrent) - (10f * timesSpawnedVanilla));
                float score = Random.Range(0f, adjustedChance);

                // bestScore starts at -1, so the first eligible candidate is always taken, and a
                // later one replaces it only with a strictly higher score.
                if (score > bestScore)
                {
                    bestScore = score;
                    selected = candidate;
                }
            }

            // selected stays null only when every candidate was filtered out, and then neither
            // list changes.
            if (selected != null)
            {
                currentList.Add(selected);
                mutableList.Add(selected);
            }

            // Returning false skips the original PickEnemies, so this body is the whole pick.
            return false;
        }
    }
}
