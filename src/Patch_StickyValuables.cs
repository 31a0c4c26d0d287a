/*
 * Randomly delays letting go of a grabbed valuable. A Harmony prefix on PhysGrabber.ReleaseObject
 * returns false to skip the game's release. When the local grabber releases a valuable, it rolls a
 * 45% chance, and on success opens a sticky window of 0.4 to 1.8 seconds during which every
 * further release call is also blocked. The end time and a notify flag for each grabber are shared
 * between calls and cleared when the window ends or by Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabber), "ReleaseObject")]
    public static class Patch_StickyValuables
    {
        /// <summary>
        /// Holds the window end time in Time.time for each grabber. An entry exists only while a
        /// window is open or until a later release call clears it.
        /// </summary>
        private static readonly Dictionary<PhysGrabber, float> stickyEndTime = new Dictionary<PhysGrabber, float>();
        /// <summary>
        /// Records whether the blocked message was logged for the current window, so repeated
        /// release calls log it once.
        /// </summary>
        private static readonly Dictionary<PhysGrabber, bool> stickyNotified = new Dictionary<PhysGrabber, bool>();
        private static readonly float STICKY_CHANCE = 0.45f;
        private static readonly float MIN_STICKY_TIME = 0.4f;
        private static readonly float MAX_STICKY_TIME = 1.8f;

        private static readonly FieldInfo FI_grabbed = AccessTools.Field(typeof(PhysGrabber), "grabbed");
        private static readonly FieldInfo FI_grabbedPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo FI_isLocal = AccessTools.Field(typeof(PhysGrabber), "isLocal");
        private static readonly FieldInfo FI_toggleGrab = AccessTools.Field(typeof(PhysGrabber), "toggleGrab");
        private static readonly FieldInfo FI_isValuable = AccessTools.Field(typeof(PhysGrabObject), "isValuable");

        [HarmonyPrefix]
        private static bool Prefix(PhysGrabber __instance, int _releaseObjectViewID, float _disableTimer)
        {
            try
            {
                if (!REPOEventManager.StickyValuables) return true;
                if (!SemiFunc.RunIsLevel()) return true;
                if (!(bool)(FI_isLocal?.GetValue(__instance) ?? false)) return true;
                if (!(bool)(FI_grabbed?.GetValue(__instance) ?? false)) return true;

                PhysGrabObject grabbedObj = FI_grabbedPhysGrabObject?.GetValue(__instance) as PhysGrabObject;
                if (grabbedObj == null) return true;
                if (!(bool)(FI_isValuable?.GetValue(grabbedObj) ?? false)) return true;

                float endTime;
                // An open window is checked before the roll, so a grabber never rolls again while
                // stuck.
                if (stickyEndTime.TryGetValue(__instance, out endTime))
                {
                    if (Time.time < endTime)
                    {
                        if (!stickyNotified.ContainsKey(__instance) || !stickyNotified[__instance])
                        {
                            stickyNotified[__instance] = true;
                            REPOConomyPlugin.Logger.LogInfo($"[StickyValuables] 🫠 Blocked release! {endTime - Time.time:F2}s remaining");
                        }
                        // toggleGrab is set on each blocked call, the same as on the first stick
                        // below.
                        FI_toggleGrab?.SetValue(__instance, true);
                        return false;
                    }
                    else
                    {
                        // Once the window has passed, the next release call clears the entry and
                        // goes through without a new roll. The roll happens again only on a later
                        // release.
                        stickyEndTime.Remove(__instance);
                        stickyNotified.Remove(__instance);
                        REPOConomyPlugin.Logger.LogInfo($"[StickyValuables] ✅ Sticky time ended, releasing...");
                        return true;
                    }
                }

                // Roll the dice
                if (UnityEngine.Random.Range(0f, 1f) < STICKY_CHANCE)
                {
                    float stickyDuration = UnityEngine.Random.Range(MIN_STICKY_TIME, MAX_STICKY_TIME);
                    stickyEndTime[__instance] = Time.time + stickyDuration;
                    stickyNotified[__instance] = false;
                    REPOConomyPlugin.Logger.LogInfo($"[StickyValuables] 🫠 Valuable stuck for {stickyDuration:F2}s!");
                    // The grabber's purple override is given the same duration as the window.
                    __instance.OverrideColorToPurple(stickyDuration);
                    FI_toggleGrab?.SetValue(__instance, true);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[StickyValuables] Error in Prefix: {ex.Message}");
                // On any error the original release proceeds.
                return true;
            }
        }

        public static void Reset()
        {
            stickyEndTime.Clear();
            stickyNotified.Clear();
            REPOConomyPlugin.Logger.LogInfo("[StickyValuables] Reset");
        }
    }
}
