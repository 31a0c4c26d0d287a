/*
 * When the BouncyHavoc event is active during a level, this runs after a valuable's dollar value
 * is set. It gives every collider under the valuable's grab object a fully bouncy material and
 * cuts the Rigidbody's drag. Any exception is logged and not rethrown.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    // Card: BouncyHavoc
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_BouncyHavoc
    {
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.BouncyHavoc || !SemiFunc.RunIsLevel())
                return;

            try
            {
                var physGrabObj = FI_physGrabObject.GetValue(__instance) as PhysGrabObject;
                if (physGrabObj == null)
                    return;

                // One material is created per valuable and shared by all of its colliders. Maximum
                // combine makes the bouncier of two touching surfaces win, so contacts bounce at 1
                // whatever the other surface uses.
                PhysicsMaterial bouncyMat = new PhysicsMaterial("SuperBouncyMaterial");
                bouncyMat.bounciness = 1f;
                bouncyMat.bounceCombine = PhysicsMaterialCombine.Maximum;

                foreach (var collider in physGrabObj.GetComponentsInChildren<Collider>())
                {
                    if (collider != null)
                    {
                        collider.material = bouncyMat;
                    }
                }

                // Drag of 0.1 on both linear and angular motion lets the body keep speed between
                // bounces.
                physGrabObj.rb.drag = 0.1f;
                physGrabObj.rb.angularDrag = 0.1f;

                REPOConomyPlugin.Logger.LogInfo($"[BouncyHavoc] Made valuable {__instance.gameObject.name} super bouncy");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[BouncyHavoc] Error: {ex.Message}");
            }
        }
    }
}
