/*
 * While the event is on inside a level, each enemy death raises a kill count kept in
 * REPOEventManager. The code then recomputes a speed multiplier from that count and sends both
 * values to clients through REPOEventManager.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    public static class Patch_EnemiesFasterOnKill
    {
        /// <summary>
        /// Only logs; the count and the multiplier live in REPOEventManager and are not cleared
        /// here.
        /// </summary>
        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[Bloodlust] Reset");
        }

        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.EnemiesFasterOnKill || !SemiFunc.RunIsLevel()) return;

            try
            {
                // Increment the counter (increase difficulty)
                REPOEventManager.EnemiesFasterOnKillCount++;
                // The multiplier grows linearly with the count and does not compound: after 4
                // kills it is 1.0 + 4 × 0.05 = 1.20.
                REPOEventManager.EnemiesFasterOnKillMultiplier = 1.0f + (REPOEventManager.EnemiesFasterOnKillCount * 0.05f); // 5% faster per kill
                
                UpdateAllEnemySpeeds();
                
                // Sync to all clients
                REPOEventManager.SyncBloodlustToClients();

                REPOConomyPlugin.Logger.LogInfo($"[Bloodlust] Enemy killed! Count: {REPOEventManager.EnemiesFasterOnKillCount}, " +
                    $"Speed multiplier: {REPOEventManager.EnemiesFasterOnKillMultiplier:F2}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Bloodlust] Error: {ex.Message}");
            }
        }

        private static void UpdateAllEnemySpeeds()
        {
        }
    }
}
