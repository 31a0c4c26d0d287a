/*
 * While SlipperyHands is active in a level, each 5 seconds of accumulated frame time on a local
 * grabber triggers a 67.5% roll that releases whatever it is holding.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    public static class Patch_SlipperyHands
    {
        /// <summary>
        /// This timer is one static shared by all grabbers, but only local ones advance it.
        /// </summary>
        private static float dropTimer = 0f;
        private static float dropInterval = 5f;

        static void Postfix(PhysGrabber __instance)
        {
            if (!REPOEventManager.SlipperyHands || !SemiFunc.RunIsLevel()) return;
            if (!__instance.isLocal) return;

            try
            {
                dropTimer += Time.deltaTime;
                if (dropTimer >= dropInterval)
                {
                    // The timer resets to zero instead of subtracting the interval, so any
                    // overshoot is dropped. The roll also happens when nothing is held, which uses
                    // up that interval.
                    dropTimer = 0f;

                    if (UnityEngine.Random.value < 0.675f)
                    {
                        if (__instance.grabbed)
                        {
                            __instance.ReleaseObject();
                            REPOConomyPlugin.Logger.LogInfo($"[SlipperyHands] Player dropped item due to slippery hands!");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SlipperyHands] Error: {ex.Message}");
            }
        }
    }
}
