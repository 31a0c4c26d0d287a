/*
 * Attaches a glow to valuables as they start during a level with the Appraiser's Glow event on: a
 * child object holding a shadowless point light and an AppraiserGlow component, which is handed
 * the valuable and its PhysGrabObject. The light's range, intensity and colour are not set here.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // -------------------------------------------------------------
    // UTILITY & VISUALS (Appraiser's Glow)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    public static class Patch_AppraisersGlow
    {
        /// <summary>
        /// Holds instance IDs of valuables that already have a glow, so a second call for the same
        /// valuable adds no extra light until Reset empties the set.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() { processed.Clear(); }

        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.AppraisersGlow || !SemiFunc.RunIsLevel()) return;
            try
            {
                int id = __instance.GetInstanceID();
                if (processed.Contains(id)) return;
                processed.Add(id);
                
                GameObject gm = new GameObject("AppraiserGlow");
                gm.transform.SetParent(__instance.transform, false);
                gm.transform.localPosition = Vector3.zero;
                Light l = gm.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                AppraiserGlow ag = gm.AddComponent<AppraiserGlow>();
                ag.target = __instance.GetComponent<PhysGrabObject>();
                ag.valuable = __instance;
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[AppraisersGlow] " + e.Message); }
        }
    }
}
