/*
 * Brightens a level after EnvironmentDirector sets it up while the NightVision event is on, and
 * undoes this on Reset. The postfix saves the original ambient intensity once, and each light's
 * intensity and range, into static fields before raising them. Reset writes every saved value
 * back, restores the ambient and clears the fields, so the next level starts with nothing tracked.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnvironmentDirector), "Setup")]
    public static class Patch_NightVision
    {
        private static Dictionary<Light, float> originalIntensities = new Dictionary<Light, float>();
        private static Dictionary<Light, float> originalRanges = new Dictionary<Light, float>();
        /// <summary>
        /// A value of -1 means no ambient value has been saved yet, so repeated Setup calls keep
        /// the first saved value rather than the boosted 2.0.
        /// </summary>
        private static float originalAmbient = -1f;
        /// <summary>
        /// Set once the ambient has been raised; Reset restores the ambient only when this is true.
        /// </summary>
        private static bool isApplied = false;

        static void Postfix()
        {
            if (!REPOEventManager.NightVision || !SemiFunc.RunIsLevel()) return;

            try
            {
                // 1. Ambient Brightness
                if (originalAmbient == -1f) originalAmbient = RenderSettings.ambientIntensity;
                RenderSettings.ambientIntensity = 2.0f;
                isApplied = true;

                // 2. Boost Existing Lights
                var allLights = Object.FindObjectsOfType<Light>();
                foreach (var light in allLights)
                {
                    // Lights that are already tracked are skipped, so a second Setup does not
                    // boost them again or overwrite their saved values with boosted ones.
                    if (light == null || originalIntensities.ContainsKey(light)) continue;

                    originalIntensities[light] = light.intensity;
                    originalRanges[light] = light.range;

                    // Lights at 100 or brighter are recorded but left unchanged, so Reset writes
                    // back the same values; a light at intensity 3 and range 10 becomes 6 and 15.
                    if (light.intensity < 100f) // Skip very bright special lights
                    {
                        light.intensity *= 2.0f; 
                        light.range *= 1.5f;     
                    }
                }
                
                REPOConomyPlugin.Logger.LogInfo($"[NightVision] Applied: Enhanced visibility. Tracked lights: {originalIntensities.Count}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[NightVision] Error: {ex.Message}");
            }
        }

        // Global Reset for Level Change
        public static void Reset() 
        {
            try
            {
                // Restore Lights
                foreach (var kvp in originalIntensities)
                {
                    // Unity's overloaded null check also skips lights that were destroyed after
                    // they were recorded.
                    if (kvp.Key != null)
                    {
                        kvp.Key.intensity = kvp.Value;
                        if (originalRanges.ContainsKey(kvp.Key)) 
                            kvp.Key.range = originalRanges[kvp.Key];
                    }
                }
                
                // Restore Ambient
                if (isApplied && originalAmbient != -1f)
                {
                    RenderSettings.ambientIntensity = originalAmbient;
                    REPOConomyPlugin.Logger.LogInfo($"[NightVision] Reset ambient to {originalAmbient}");
                }

                originalIntensities.Clear();
                originalRanges.Clear();
                originalAmbient = -1f;
                isApplied = false;
                
                REPOConomyPlugin.Logger.LogInfo("[NightVision] Full Reset Complete");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[NightVision] Reset Error: {ex.Message}");
            }
        }
    }
}
