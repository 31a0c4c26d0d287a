/*
 * While PhantomObjects is active in a level, each valuable outside the truck cart builds up its
 * own timer. Every 15 seconds, the valuable is made kinematic and deactivated, and a coroutine
 * reactivates it 5 seconds later. The coroutine runs on EconomyController when one exists, or on
 * the plug-in instance otherwise. It needs a host other than the valuable, because coroutines stop
 * on a deactivated object. Timers are keyed by instance ID and cleared by Reset.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    public static class Patch_PhantomObjects
    {
        /// <summary>
        /// Entries are keyed by instance ID and removed only by Reset.
        /// </summary>
        private static Dictionary<int, float> phantomTimers = new Dictionary<int, float>();
        private static FieldInfo FI_isKinematic = AccessTools.Field(typeof(PhysGrabObject), "isKinematic");
        private static FieldInfo FI_isValuable = AccessTools.Field(typeof(PhysGrabObject), "isValuable");

        public static void Reset()
        {
            phantomTimers.Clear();
            REPOConomyPlugin.Logger.LogInfo("[PhantomObjects] Reset phantom timers");
        }

        private static void Postfix(PhysGrabObject __instance)
        {
            if (!REPOEventManager.PhantomObjects || !SemiFunc.RunIsLevel())
                return;

            try
            {
                // Check if valuable
                bool isValuable = (bool)FI_isValuable.GetValue(__instance);
                if (!isValuable) return;

                // Don't make truck cart valuables phantom
                if (Patch_ScaleInCart_TrackCart.IsInCart(__instance)) return;

                int id = __instance.GetInstanceID();

                if (!phantomTimers.ContainsKey(id))
                    phantomTimers[id] = 0f;

                // A deactivated object gets no updates, so its timer is frozen at zero during the
                // phantom phase. That gives a cycle of about 20 seconds: 15 visible, then 5
                // hidden.
                phantomTimers[id] += Time.deltaTime;

                // Every 15 seconds, turn the phantom on for 5 seconds
                if (phantomTimers[id] >= 15f)
                {
                    phantomTimers[id] = 0f;

                    // Turn phantom ON (disable physics/visibility)
                    __instance.rb.isKinematic = true;
                    // Deactivating the object stops its own updates, which is why the restore is
                    // scheduled on another object.
                    __instance.gameObject.SetActive(false);

                    // Coroutine to bring it back after 5 seconds
                    if (EconomyController.Instance != null)
                    {
                        EconomyController.Instance.StartCoroutine(RestorePhantom(__instance));
                    }
                    else
                    {
                        // Fallback: the plug-in's own object, which stays active.
                        REPOConomyPlugin.Instance.StartCoroutine(RestorePhantom(__instance));
                    }
                    
                    REPOConomyPlugin.Logger.LogInfo($"[PhantomObjects] Made {__instance.gameObject.name} phantom");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[PhantomObjects] Error: {ex.Message}");
            }
        }
        
        private static IEnumerator RestorePhantom(PhysGrabObject obj)
        {
            // If the host object is disabled or destroyed during the wait, the coroutine ends
            // there and the valuable stays hidden.
            yield return new WaitForSeconds(5f);
            try
            {
                // If the object was destroyed during the wait, touching it throws; the catch logs
                // that, and the coroutine ends quietly.
                obj.rb.isKinematic = false;
                obj.gameObject.SetActive(true);
                REPOConomyPlugin.Logger.LogInfo($"[PhantomObjects] Restored {obj.gameObject.name}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[PhantomObjects] Restore error: {ex.Message}");
            }
        }
    }
}
