/*
 * When SlipperyChaos is active in a level, this runs after a valuable's dollar value is set. It
 * gives all colliders under the valuable's grab object a frictionless, non-bouncy material and
 * sets drag to zero. It hooks the same method as BouncyHavoc at the same low priority, so if both
 * events are on, whichever postfix runs later decides the material and drag.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_SlipperyChaos
    {
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.SlipperyChaos || !SemiFunc.RunIsLevel())
                return;
                
            try
            {
                var physGrabObj = FI_physGrabObject.GetValue(__instance) as PhysGrabObject;
                if (physGrabObj == null)
                    return;
                
                // Create a new physics material with very low friction
                PhysicsMaterial slipperyMat = new PhysicsMaterial("SlipperyMaterial");
                slipperyMat.dynamicFriction = 0f;
                slipperyMat.staticFriction = 0f;
                // Minimum combine applies the lower friction of two touching surfaces. With 0
                // here, every contact is frictionless regardless of the other surface.
                slipperyMat.frictionCombine = PhysicsMaterialCombine.Minimum;
                slipperyMat.bounciness = 0f;
                // Bounce is forced to 0 the same way, so objects slide rather than rebound.
                slipperyMat.bounceCombine = PhysicsMaterialCombine.Minimum;
                
                // Apply to all colliders
                Collider[] colliders = physGrabObj.GetComponentsInChildren<Collider>();
                foreach (var collider in colliders)
                {
                    if (collider != null)
                    {
                        collider.material = slipperyMat;
                    }
                }
                
                // Also reduce drag to make it slide more
                physGrabObj.rb.drag = 0f;
                // With zero drag on both axes, nothing but contacts slows the body or its spin.
                physGrabObj.rb.angularDrag = 0f;
                
                REPOConomyPlugin.Logger.LogInfo($"[SlipperyChaos] Made valuable {__instance.gameObject.name} very slippery");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SlipperyChaos] Error: {ex.Message}");
            }
        }
    }
}
