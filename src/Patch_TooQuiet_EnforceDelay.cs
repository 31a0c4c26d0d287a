using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    // --------------------------------------------------------
    // TOO QUIET EVENT
    // Adds massive respawn delay to enemies after they despawn
    // --------------------------------------------------------

    // Force a random DespawnedTimer on any enemy that is not spawned.
    // The game's SpawnUpdate handles the rest.
    [HarmonyPatch(typeof(EnemyParent), "Update")]
    public static class Patch_TooQuiet_EnforceDelay
    {
        private static HashSet<int> processedEnemies = new HashSet<int>();
        private static FieldInfo FI_Spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");

        public static void Reset()
        {
            processedEnemies.Clear();
        }

        /// <summary>
        /// Host only. Within the first 15 seconds of a level, any despawned enemy whose timer is
        /// under 30 seconds gets a random 60 to 150 second wait.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.TooQuiet || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                return;
            }
            
            // Only apply during first 15s of level
            if (Time.timeSinceLevelLoad > 15f) return;

            try
            {
                // When enemy is not spawned and DespawnedTimer is low, force a massive delay
                if (!(bool)FI_Spawned.GetValue(__instance) && __instance.DespawnedTimer < 30f)
                {
                    // The id set only limits logging to once per enemy; the delay itself is
                    // reapplied whenever the timer drops under 30 in the window.
                    int instanceId = __instance.GetInstanceID();
                    float forcedDelay = UnityEngine.Random.Range(60f, 150f);
                    
                    // Set ONLY the despawned timer, don't touch SpawnedTimer
                    __instance.DespawnedTimer = forcedDelay;

                    if (!processedEnemies.Contains(instanceId))
                    {
                        processedEnemies.Add(instanceId);
                        REPOConomyPlugin.Logger.LogInfo($"[TooQuiet] рџ¤« Shhh... Forced delay on {__instance.enemyName}: {forcedDelay:F1}s");
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
