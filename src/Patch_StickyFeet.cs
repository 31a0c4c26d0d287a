/*
 * While the StickyFeet event is on inside a level, rolls a 20% chance every 5 seconds of physics
 * time. On success it calls MoveForce on the player controller with a zero vector.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class Patch_StickyFeet
    {
        /// <summary>
        /// The timer is static, so its count carries across scenes and only advances while the
        /// event is active in a level.
        /// </summary>
        private static float stickyTimer = 0f;

        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.StickyFeet || !SemiFunc.RunIsLevel()) return;

            try
            {
                stickyTimer += Time.fixedDeltaTime;
                if (stickyTimer >= 5f) // Every 5 seconds
                {
                    stickyTimer = 0f;
                    // On average this triggers once every 25 seconds.
                    if (Random.value < 0.2f) // 20% chance to trigger sticky
                    {
                        // Apply a brief "sticking" effect
                        __instance.MoveForce(Vector3.zero, 0f, 2f);
                        REPOConomyPlugin.Logger.LogInfo("[StickyFeet] Player stuck for 2 seconds");
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[StickyFeet] Error: {ex.Message}");
            }
        }
    }
}
