/*
 * While the hot_potato event is active in a level, this tracks how long each valuable grab object
 * has been held, keyed by instance ID. Every 3.5 seconds of continuous holding, it deals 5 damage
 * to each player grabbing the object. Letting go resets that object's timer to zero, and Reset
 * empties the whole table.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    public static class Patch_HotPotato
    {
        /// <summary>
        /// Entries are zeroed on release but removed only by Reset, so the table holds one entry
        /// for every valuable grabbed since the last Reset.
        /// </summary>
        private static Dictionary<int, float> hotPotatoTimers = new Dictionary<int, float>();
        private static FieldInfo FI_isValuable = AccessTools.Field(typeof(PhysGrabObject), "isValuable");
        private static FieldInfo FI_grabbed = AccessTools.Field(typeof(PhysGrabObject), "grabbed");
        private static FieldInfo FI_lastPlayerGrabbing = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");

        private static void Postfix(PhysGrabObject __instance)
        {
            if (!REPOEventManager.HasEvent("hot_potato") || !SemiFunc.RunIsLevel())
                return;

            try
            {
                bool isValuable = (bool)FI_isValuable.GetValue(__instance);
                if (!isValuable) return;

                int id = __instance.GetInstanceID();
                
                // The object counts as held only when the grabbed flag is set and the grabber list
                // is non-empty; otherwise it counts as released.
                if ((bool)FI_grabbed.GetValue(__instance) && __instance.playerGrabbing != null && __instance.playerGrabbing.Count > 0)
                {
                    // Check how long it's been being held
                    if (!hotPotatoTimers.ContainsKey(id))
                        hotPotatoTimers[id] = 0f;

                    // Time is added once per update of the object itself, so two players holding
                    // it together do not make the timer run faster.
                    hotPotatoTimers[id] += Time.deltaTime;
                    
                    // "You have 3.5 seconds to put it down or throw it"
                    if (hotPotatoTimers[id] >= 3.5f)
                    {
                        // The timer is reset rather than removed, so damage repeats: holding for 7
                        // seconds hurts at 3.5 s and again at 7 s.
                        hotPotatoTimers[id] = 0f; // reset timer
                        
                        // Every current grabber is hurt, so two players sharing the load each take
                        // 5.
                        foreach (var grabber in __instance.playerGrabbing)
                        {
                            if (grabber != null && grabber.playerAvatar != null && grabber.playerAvatar.playerHealth != null)
                            {
                                // Deal damage to the player holding it
                                grabber.playerAvatar.playerHealth.Hurt(5, false, -1);
                                REPOConomyPlugin.Logger.LogInfo($"[HotPotato] Player {grabber.playerAvatar.name} took 5 damage from holding valuable");
                            }
                        }
                    }
                }
                else
                {
                    // Thrown or dropped
                    if (hotPotatoTimers.ContainsKey(id))
                    {
                        hotPotatoTimers[id] = 0f;
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[HotPotato] Error: {ex.Message}");
            }
        }
        
        public static void Reset()
        {
            hotPotatoTimers.Clear();
        }
    }
}
