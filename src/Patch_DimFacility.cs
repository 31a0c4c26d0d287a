using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Dim Facility — the lights run at half: a scan every second halves the intensity of
    // every Light not seen before. Originals are restored on level change by Reset.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_DimFacility
    {
        /// <summary>
        /// Recording a light makes it count as done, so each light is halved only once even though
        /// the scan repeats.
        /// </summary>
        private static Dictionary<Light, float> orig = new Dictionary<Light, float>();
        private static float scanTimer = 0f;

        public static void Reset()
        {
            foreach (var kv in orig)
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            orig.Clear();
            scanTimer = 0f;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.DimFacility) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            // A rescan every second catches lights that spawn later without searching the scene
            // each frame.
            scanTimer = 1f;

            foreach (Light lt in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (lt == null || orig.ContainsKey(lt)) continue;
                orig[lt] = lt.intensity;
                lt.intensity *= 0.5f;
            }
        }
    }
}
