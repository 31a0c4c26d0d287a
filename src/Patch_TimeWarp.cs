/*
 * While the TimeWarp event is on inside a level, halves Unity's time scale for 5 real seconds, on
 * a repeating timer driven from GameDirector.Update.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(GameDirector), "Update")]
    public static class Patch_TimeWarp
    {
        private static float warpTimer = 0f;
        private static bool isWarped = false;

        static void Postfix(GameDirector __instance)
        {
            if (!REPOEventManager.TimeWarp || !SemiFunc.RunIsLevel()) return;

            try
            {
                // Time.deltaTime is scaled, so the timer advances at half speed while time is
                // slowed.
                warpTimer += Time.deltaTime;
                if (warpTimer >= 30f) // Every 30 seconds
                {
                    warpTimer = 0f;
                    // The flag flips every 30-second tick and only the ticks that set it true slow
                    // time, so slow motion starts every other tick, roughly once a minute.
                    isWarped = !isWarped;
                    
                    if (isWarped)
                    {
                        Time.timeScale = 0.5f; // Slow motion
                        __instance.StartCoroutine(RestoreTimeScale(5f)); // For 5 seconds
                        REPOConomyPlugin.Logger.LogInfo("[TimeWarp] Time slowed down for 5 seconds");
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[TimeWarp] Error: {ex.Message}");
            }
        }

        private static IEnumerator RestoreTimeScale(float delay)
        {
            // The wait uses real time because a scaled wait would itself stretch to 10 seconds at
            // a time scale of 0.5.
            yield return new WaitForSecondsRealtime(delay);
            Time.timeScale = 1f; // Restore normal speed
            REPOConomyPlugin.Logger.LogInfo("[TimeWarp] Time scale restored");
        }
    }
}
