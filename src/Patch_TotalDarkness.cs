/*
 * When the environment is set up in a level with TotalDarkness active, ambient intensity and every
 * found light's intensity and range are set to zero. The originals are recorded first, once per
 * light and once for ambient, so a repeated Setup cannot overwrite them with zeros. Reset writes
 * them back and clears all records.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnvironmentDirector), "Setup")]
    public static class Patch_TotalDarkness
    {
        private static Dictionary<Light, float> originalIntensities = new Dictionary<Light, float>();
        private static Dictionary<Light, float> originalRanges = new Dictionary<Light, float>();
        /// <summary>
        /// The value -1 marks the ambient intensity as not yet captured.
        /// </summary>
        private static float originalAmbientIntensity = -1f;
        private static bool isApplied = false;

        static void Postfix()
        {
            if (!REPOEventManager.TotalDarkness || !SemiFunc.RunIsLevel()) return;

            try
            {
                if (originalAmbientIntensity == -1f)
                {
                    originalAmbientIntensity = RenderSettings.ambientIntensity;
                }

                RenderSettings.ambientIntensity = 0f;
                isApplied = true;

                // Only lights that FindObjectsOfType returns at Setup time are darkened; lights
                // created later keep their own values.
                var allLights = UnityEngine.Object.FindObjectsOfType<Light>();
                foreach (var light in allLights)
                {
                    if (light == null) continue;
                    
                    // Range is recorded alongside intensity under the same first-only rule, so
                    // both dictionaries hold the same keys.
                    if (!originalIntensities.ContainsKey(light))
                    {
                        originalIntensities[light] = light.intensity;
                        originalRanges[light] = light.range;
                    }
                    
                    light.intensity = 0f;
                    light.range = 0f;
                }
                
                REPOConomyPlugin.Logger.LogInfo($"[TotalDarkness] Applied: All lights disabled. Tracked lights: {originalIntensities.Count}");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[TotalDarkness] Error: {e.Message}");
            }
        }

        public static void Reset()
        {
            try
            {
                foreach (var kvp in originalIntensities)
                {
                    var light = kvp.Key;
                    // Lights destroyed since Setup compare equal to null in Unity and are skipped.
                    if (light != null)
                    {
                        light.intensity = kvp.Value;
                        if (originalRanges.ContainsKey(light))
                        {
                            light.range = originalRanges[light];
                        }
                    }
                }

                // Both checks are needed: ambient is restored only if darkness was applied and a
                // real original was captured.
                if (isApplied && originalAmbientIntensity != -1f)
                {
                    RenderSettings.ambientIntensity = originalAmbientIntensity;
                    REPOConomyPlugin.Logger.LogInfo($"[TotalDarkness] Reset ambient to {originalAmbientIntensity}");
                }

                // Clearing and resetting the sentinel lets the next Setup capture fresh originals.
                originalIntensities.Clear();
                originalRanges.Clear();
                originalAmbientIntensity = -1f;
                isApplied = false;

                REPOConomyPlugin.Logger.LogInfo($"[TotalDarkness] Full Reset Complete");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[TotalDarkness] Reset Error: {e.Message}");
            }
        }
    }
}
