/*
 * Switches all scene lights and the ambient intensity between off and restored on random timers,
 * driven from the local player's controller update. Going dark records each light's current
 * intensity and zeroes it; coming back writes the recorded values through RestoreLights and
 * empties the record. Ambient intensity is captured once, on the first active frame. Reset
 * restores whatever is recorded and returns to the lit phase.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Flickering Power — the light network stutters: every light and the ambient light go
    // dark for 1–3 s, then come back to full for 1–5 s, over and over.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_FlickeringPower
    {
        private static Dictionary<Light, float> origIntensity = new Dictionary<Light, float>();
        /// <summary>
        /// -1 is the not-yet-captured marker, tested with &lt; 0 when capturing and &gt;= 0 before
        /// restoring.
        /// </summary>
        private static float origAmbient = -1f;
        private static float timer = 0f;
        private static bool dark = false;

        public static void Reset()
        {
            RestoreLights();
            if (origAmbient >= 0f) RenderSettings.ambientIntensity = origAmbient;
            origAmbient = -1f;
            timer = 0f;
            dark = false;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.FlickeringPower) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            if (origAmbient < 0f) origAmbient = RenderSettings.ambientIntensity;

            timer -= Time.deltaTime;
            // Because the timer starts at 0 and dark starts false, the first active frame flips
            // straight to dark.
            if (timer > 0f) return;

            dark = !dark;
            if (dark)
            {
                // The record is rebuilt on each dark phase, so lights spawned since the last cycle
                // are included.
                origIntensity.Clear();
                foreach (Light lt in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (lt == null) continue;
                    origIntensity[lt] = lt.intensity;
                    lt.intensity = 0f;
                }
                RenderSettings.ambientIntensity = 0f;
                timer = UnityEngine.Random.Range(1f, 3f);
            }
            else
            {
                RestoreLights();
                RenderSettings.ambientIntensity = origAmbient;
                timer = UnityEngine.Random.Range(1f, 5f);
            }
        }

        private static void RestoreLights()
        {
            foreach (var kv in origIntensity)
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            origIntensity.Clear();
        }
    }
}
