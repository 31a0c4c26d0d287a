/*
 * After each PhysGrabber's LateStart during a level, throw strength is adjusted for whichever arm
 * event is active, and WeakArms is checked before StrongArms. The first throwStrength seen for
 * each grabber instance is cached, and every adjustment is computed from that cached value rather
 * than from the grabber's current one. Reset empties the cache.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabber), "LateStart")]
    public static class Patch_ArmStrengthModifiers
    {
        /// <summary>
        /// Keyed by Unity instance ID. It holds the throwStrength first observed for that grabber,
        /// so repeated LateStart calls do not compound (without it, StrongArms would go 1 → 3 → 9).
        /// </summary>
        private static Dictionary<int, float> originalThrowStrengths = new Dictionary<int, float>();

        static void Postfix(PhysGrabber __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;

            try
            {
                int id = __instance.GetInstanceID();

                // Only the first sighting is stored; later calls reuse it even though
                // throwStrength has since been modified.
                if (!originalThrowStrengths.ContainsKey(id))
                {
                    originalThrowStrengths[id] = __instance.throwStrength;
                }

                float original = originalThrowStrengths[id];

                if (REPOEventManager.WeakArms)
                {
                    // Zero cannot be reduced by division, so a fixed negative value is written
                    // instead; the log says this lowers the base strength.
                    if (original == 0f)
                    {
                        __instance.throwStrength = -0.67f;
                        REPOConomyPlugin.Logger.LogInfo("[WeakArms] No upgrades, set to -0.67 (will reduce base strength)");
                    }
                    else
                    {
                        // For example, an original of 1.5 becomes 0.5.
                        __instance.throwStrength = original / 3f;
                        REPOConomyPlugin.Logger.LogInfo($"[WeakArms] Reduced to {__instance.throwStrength:F2} (was {original:F2})");
                    }
                }
                else if (REPOEventManager.StrongArms)
                {
                    if (original == 0f)
                    {
                        // With nothing to multiply, a base of 1.0 is assumed, giving 3.
                        __instance.throwStrength = 1.0f * 3f;
                        REPOConomyPlugin.Logger.LogInfo($"[StrongArms] No upgrades, set base 1.0 * 3 = {__instance.throwStrength:F2}");
                    }
                    else
                    {
                        __instance.throwStrength = original * 3f;
                        REPOConomyPlugin.Logger.LogInfo($"[StrongArms] Increased to {__instance.throwStrength:F2} (was {original:F2})");
                    }
                }
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[ArmStrengthModifiers] Error: {e.Message}");
            }
        }

        /// <summary>
        /// After clearing, the next LateStart treats whatever throwStrength the grabber holds at
        /// that moment as its original.
        /// </summary>
        public static void Reset()
        {
            originalThrowStrengths.Clear();
            REPOConomyPlugin.Logger.LogInfo($"[ArmStrengthModifiers] Reset");
        }
    }
}
