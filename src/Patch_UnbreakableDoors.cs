/*
 * While UnbreakableDoors is on in a level, every physics step picks out hinges that carry a
 * DirtFinderMapDoor. It makes their HingeJoint unbreakable with infinite break force and torque
 * and clears their private broken and dead flags. All private fields are reached by reflection,
 * and any that are absent are skipped rather than causing a failure.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // --------------------------------------------------------
    // UNBREAKABLE DOORS EVENT
    // --------------------------------------------------------
    [HarmonyPatch(typeof(PhysGrabHinge), "FixedUpdate")]
    public static class Patch_UnbreakableDoors
    {
        private static void Postfix(PhysGrabHinge __instance)
        {
            // Only run when event is active and in a level
            if (!REPOEventManager.UnbreakableDoors || !SemiFunc.RunIsLevel()) return;
            
            try
            {
                // Only apply to doors
                if (__instance.GetComponent<DirtFinderMapDoor>() == null) return;
                
                // Get the HingeJoint using reflection
                var jointField = typeof(PhysGrabHinge).GetField("joint", BindingFlags.NonPublic | BindingFlags.Instance);
                
                // When the joint field is absent, the joint is left alone, but the flags below are
                // still cleared.
                if (jointField != null)
                {
                    HingeJoint joint = (HingeJoint)jointField.GetValue(__instance);
                    
                    // Skipped once breakForce is already infinite, so the limits are written only
                    // on a step that finds them finite.
                    if (joint != null && joint.breakForce != Mathf.Infinity)
                    {
                        joint.breakForce = Mathf.Infinity;
                        joint.breakTorque = Mathf.Infinity;
                    }
                }
                
                // Also reset health fields just in case
                SetField(__instance, "broken", false);
                SetField(__instance, "dead", false);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[UnbreakableDoors] Error: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Looks the field up on the object's runtime type; if no field is found, the ?. skips the
        /// write.
        /// </summary>
        private static void SetField(object obj, string name, object value)
        {
            var field = obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            field?.SetValue(obj, value);
        }
    }
}
