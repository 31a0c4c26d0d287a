/*
 * Hurts the local player while they keep holding a valuable worth at least 5000 during the
 * CursedValuables event. Each PhysGrabber has a timer that advances by Time.deltaTime on every
 * Update, fires every 3 seconds and then restarts. The timer is zeroed when the grabber lets go or
 * holds nothing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    public static class Patch_CursedValuables
    {
        private static readonly FieldInfo FI_grabbedPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
        private static readonly FieldInfo FI_dollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Seconds accumulated per grabber. Entries are never removed except by Reset, which
        /// empties the whole dictionary.
        /// </summary>
        private static Dictionary<PhysGrabber, float> damageTimers = new Dictionary<PhysGrabber, float>();
        private const float VALUE_THRESHOLD = 5000f;
        private const float DAMAGE_PER_SECOND = 2.5f;
        
        [HarmonyPostfix]
        private static void Postfix(PhysGrabber __instance)
        {
            if (!REPOEventManager.CursedValuables)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (!__instance.isLocal)
            {
                return;
            }

            if (!__instance.grabbed)
            {
                if (damageTimers.ContainsKey(__instance))
                {
                    damageTimers[__instance] = 0f;
                }
                return;
            }

            var grabbedObjectObj = FI_grabbedPhysGrabObject?.GetValue(__instance);
            PhysGrabObject grabbedObject = grabbedObjectObj as PhysGrabObject;

            if (grabbedObject == null)
            {
                if (damageTimers.ContainsKey(__instance))
                {
                    damageTimers[__instance] = 0f;
                }
                return;
            }

            ValuableObject valuable = grabbedObject.GetComponent<ValuableObject>();
            if (valuable == null)
            {
                return;
            }

            float value = 0f;
            var valueCurrent = FI_dollarValueCurrent?.GetValue(valuable);
            if (valueCurrent != null)
            {
                value = (float)valueCurrent;
            }

            // Holding a cheaper object, or one with no ValuableObject, returns without zeroing the
            // timer. Time already accumulated therefore carries over to the next qualifying
            // valuable.
            if (value < VALUE_THRESHOLD)
            {
                return;
            }

            if (!damageTimers.ContainsKey(__instance))
            {
                damageTimers[__instance] = 0f;
            }

            damageTimers[__instance] += Time.deltaTime;

            if (damageTimers[__instance] >= 3f)
            {
                damageTimers[__instance] = 0f;

                PlayerHealth playerHealth = __instance.playerAvatar?.GetComponent<PlayerHealth>();
                if (playerHealth != null)
                {
                    // Damage is 2.5 × value / 5000, rounded: 5000 gives RoundToInt(2.5) = 2
                    // because halves round to even, and 10000 gives 5. A value of 50000 would give
                    // 25 and is clamped to 20.
                    int damage = Mathf.RoundToInt(DAMAGE_PER_SECOND * (value / VALUE_THRESHOLD));
                    damage = Mathf.Clamp(damage, 1, 20);
                    playerHealth.Hurt(damage, false, -1, false);
                    REPOConomyPlugin.Logger.LogInfo($"[CursedValuables] 💀 Holding valuable worth ${value} - took {damage} damage!");
                }
            }
        }

        public static void Reset()
        {
            damageTimers.Clear();
            REPOConomyPlugin.Logger.LogInfo("[CursedValuables] Reset");
        }
    }
}
