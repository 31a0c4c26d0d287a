/*
 * While the disco_lights event is active in a level, every Light in the scene gets a new random
 * colour about twice a second, driven from EnvironmentDirector's per-frame update.
 */
using HarmonyLib;
using System;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // --------------------------------------------------------
    // DISCO LIGHTS EVENT
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnvironmentDirector), "Update")]
    public static class Patch_DiscoLights
    {
        /// <summary>
        /// Static frame-time accumulator. It only advances while the event runs and goes back to
        /// zero after each recolour, e.g. with 0.2 s frames the third frame (0.6) triggers it.
        /// </summary>
        private static float timer = 0f;
        
        private static void Postfix()
        {
            if (!REPOEventManager.HasEvent("disco_lights") || !SemiFunc.RunIsLevel()) return;

            timer += Time.deltaTime;
            // Flicker every 0.5s
            if (timer > 0.5f)
            {
                timer = 0f;
                Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
                foreach (var l in lights)
                {
                    l.color = new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
                }
            }
        }
    }
}
