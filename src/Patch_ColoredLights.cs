/*
 * Tints scene lights with one hue per level from the local player's controller update. The hue is
 * rolled once, then a scan once a second records each newly found Light's colour and paints it.
 * Reset writes the recorded colours back and clears the state, so the next level rolls a fresh
 * hue.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Colored Lights — every facility lamp gets one random hue for the level
    // (saturation 0.7, value 1.0: colored, not garish). Same scan-and-write
    // approach as Dim Facility; originals restored on level change by Reset.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_ColoredLights
    {
        /// <summary>
        /// Holds each light's original colour, and doubles as the set of lights already painted, so
        /// a light is tinted only once and its true original is kept.
        /// </summary>
        private static Dictionary<Light, Color> orig = new Dictionary<Light, Color>();
        private static Color tint = Color.white;
        private static float scanTimer = 0f;
        private static bool tintChosen = false;

        public static void Reset()
        {
            foreach (var kv in orig)
                if (kv.Key != null) kv.Key.color = kv.Value;
            orig.Clear();
            scanTimer = 0f;
            tintChosen = false;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.ColoredLights) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            if (!tintChosen)
            {
                // Hue is random in [0,1]; fixed saturation and value mean only the hue changes
                // between levels.
                tint = Color.HSVToRGB(UnityEngine.Random.value, 0.7f, 1f);
                tintChosen = true;
            }

            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            // The timer starts at 0, so the first active frame scans at once; later scans every
            // second catch lights spawned after the first pass.
            scanTimer = 1f;

            foreach (Light lt in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (lt == null || orig.ContainsKey(lt)) continue;
                orig[lt] = lt.color;
                lt.color = tint;
            }
        }
    }
}
