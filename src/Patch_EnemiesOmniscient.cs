/*
 * Harmony postfix on EnemyDirector.Update. It runs only while the EnemiesOmniscient event flag is
 * set, the run is in a level, and this machine is the master client or in singleplayer. Every two
 * seconds of accumulated frame time, it finds the closest player whose private isDisabled field is
 * false and calls SemiFunc.EnemyInvestigate on that player's position. The timer is static, so it
 * carries across frames until Reset zeroes it between rounds.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_EnemiesOmniscient
    {
        // Кеш на рефлексию
        private static FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");

        /// <summary>
        /// Seconds gathered from Time.deltaTime since the last notification; shared by all calls
        /// and cleared only here or by Reset.
        /// </summary>
        private static float updateTimer = 0f;
        private static float updateInterval = 2f; // Update enemy awareness every 2 seconds

        // Reset static timer on new rounds
        public static void Reset()
        {
            updateTimer = 0f;
            REPOConomyPlugin.Logger.LogInfo("[EnemiesOmniscient] Reset timer");
        }

        static void Postfix(EnemyDirector __instance)
        {
            if (!REPOEventManager.EnemiesOmniscient || !SemiFunc.RunIsLevel())
                return;

            // If Master Client - periodically update all enemy awareness
            if (!SemiFunc.IsMasterClientOrSingleplayer()) // Only master updates enemies
                return;

            // At 60 fps deltaTime is about 0.0167, so roughly 120 frames pass before the check
            // succeeds. The timer is set back to zero rather than reduced by the interval, so any
            // overshoot past two seconds is dropped.
            updateTimer += Time.deltaTime;
            if (updateTimer >= updateInterval)
            {
                updateTimer = 0f;
                try
                {
                    // Find the nearest active player
                    PlayerAvatar nearestPlayer = null;
                    // Starting at float.MaxValue lets the first enabled player always become the
                    // nearest one.
                    float minDist = float.MaxValue;

                    foreach (var p in GameDirector.instance.PlayerList)
                    {
                        if (p && !(bool)FI_isDisabled.GetValue(p))
                        {
                            // Distance is measured from the director's own transform, not from any
                            // enemy, so "nearest" is relative to that object.
                            float dist = Vector3.Distance(p.transform.position, __instance.transform.position);
                            if (dist < minDist)
                            {
                                minDist = dist;
                                nearestPlayer = p;
                            }
                        }
                    }
                    
                    // If no player passed the checks, nothing is sent and the timer still
                    // restarts.
                    if (nearestPlayer != null)
                    {
                        // Players cannot hide - enemies investigate the player's position
                        SemiFunc.EnemyInvestigate(nearestPlayer.transform.position, float.MaxValue, false);
                        REPOConomyPlugin.Logger.LogInfo("[EnemiesOmniscient] All enemies notified of player position");
                    }
                }
                catch (System.Exception ex)
                {
                    REPOConomyPlugin.Logger.LogError($"[EnemiesOmniscient] Error: {ex.Message}");
                }
            }
        }
    }
}
