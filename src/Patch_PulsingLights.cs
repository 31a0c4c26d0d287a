/*
 * Modulates the intensity of every discovered scene light with one shared sine wave, from the
 * local player's controller update. A scan once a second adds unseen lights to baseInt with their
 * intensity at discovery. Every frame sets each light to its baseline times the wave, so the pulse
 * never compounds. Reset writes the baselines back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Pulsing Lights — the whole lighting network heartbeats: every known Light multiplies a
    // smooth 0.3→1.0 wave off its recorded baseline each frame; baselines are restored
    // on level change by Reset.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_PulsingLights
    {
        private static Dictionary<Light, float> baseInt = new Dictionary<Light, float>();
        private static float scanTimer = 0f;

        public static void Reset()
        {
            foreach (var kv in baseInt)
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            baseInt.Clear();
            scanTimer = 0f;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.PulsingLights) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = 1f;
                foreach (Light lt in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    if (lt == null) continue;
                    // The baseline is recorded only on first sight, before this code has changed
                    // the light.
                    if (!baseInt.ContainsKey(lt)) baseInt[lt] = lt.intensity;
                }
            }

            // Sin in [-1,1] maps to 0.3–1.0; at 1.5 rad/s one full pulse lasts about 4.19 s
            // (2π/1.5).
            float t = 0.65f + 0.35f * Mathf.Sin(Time.time * 1.5f);
            foreach (var kv in baseInt)
            {
                if (kv.Key == null) continue;
                kv.Key.intensity = kv.Value * t;
            }
        }
    }
}
