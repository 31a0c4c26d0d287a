/*
 * Changes valuable masses and gravity for a set of weight events. Apply runs once with logging
 * after a valuable's dollar value is set, at high priority, and again without logging on every
 * grab-object update, so the mass is reasserted each frame. The first Apply records a base mass
 * for the valuable. Every later target is computed from that recorded mass, so repeated calls
 * never compound. Only one mass event applies, chosen in a fixed order, and ZeroGravityLoot is
 * applied on top of it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_ValuableWeightModifiers
    {
        /// <summary>
        /// Base mass per valuable instance ID, recorded once and kept until Reset. Each target is
        /// computed from this, never from an already modified mass.
        /// </summary>
        private static Dictionary<int, float> originalMasses = new Dictionary<int, float>();
        /// <summary>
        /// The last target logged per valuable, used only to suppress repeated log lines.
        /// </summary>
        private static Dictionary<int, float> appliedMasses = new Dictionary<int, float>();
        private static FieldInfo FI_rb = AccessTools.Field(typeof(ValuableObject), "rb");
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");
        private static FieldInfo FI_physAttributePreset = AccessTools.Field(typeof(ValuableObject), "physAttributePreset");
        private static FieldInfo FI_physAttributeMass = AccessTools.Field(typeof(PhysAttribute), "mass");

        public static void Reset()
        {
            originalMasses.Clear();
            appliedMasses.Clear();
        }

        /// <summary>
        /// High priority puts this ahead of lower-priority postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(ValuableObject __instance)
        {
            Apply(__instance, true);
        }

        internal static void Apply(ValuableObject valuable, bool log)
        {
            if (!SemiFunc.RunIsLevel())
                return;

            // Returns early when none of the five events is on; masses already changed are left as
            // they are.
            if (!REPOEventManager.FeatherWeight &&
                !REPOEventManager.HeavyBurden &&
                !REPOEventManager.ZeroGravityLoot &&
                !REPOEventManager.HeavyPockets &&
                !REPOEventManager.WeightSwap)
                return;

            try
            {
                Rigidbody rb = (Rigidbody)FI_rb.GetValue(valuable);
                if (rb == null) return;

                PhysGrabObject physGrab = FI_physGrabObject.GetValue(valuable) as PhysGrabObject;

                // Store original mass if not stored
                int id = valuable.GetInstanceID();
                // The base mass is captured on the first call only. A 6 kg valuable under
                // HeavyBurden therefore gets 18 kg on every call, not 18, then 54, then 162.
                if (!originalMasses.ContainsKey(id))
                {
                    originalMasses[id] = GetBaseMass(valuable, physGrab, rb);
                }

                float originalMass = originalMasses[id];

                // Only the first active mass event in this order applies: FeatherWeight, then
                // HeavyBurden, then HeavyPockets, then WeightSwap.
                if (REPOEventManager.FeatherWeight)
                {
                    // Weight Watchers: Valuables weigh 5x less.
                    float targetMass = originalMass / 5f;
                    ApplyValuableMass(physGrab, rb, targetMass);
                    LogMassChange(id, log, "FeatherWeight", valuable.gameObject.name, originalMass, targetMass);
                }
                else if (REPOEventManager.HeavyBurden)
                {
                    // Anvil Weight: Valuables weigh 3x more.
                    float targetMass = originalMass * 3f;
                    ApplyValuableMass(physGrab, rb, targetMass);
                    LogMassChange(id, log, "HeavyBurden", valuable.gameObject.name, originalMass, targetMass);
                }
                else if (REPOEventManager.HeavyPockets)
                {
                    // Heavy Pockets: +80% mass to all valuables.
                    float targetMass = originalMass * (1f + 0.80f);
                    // For example, 2.5 kg becomes 4.5 kg.
                    ApplyValuableMass(physGrab, rb, targetMass);
                    LogMassChange(id, log, "HeavyPockets", valuable.gameObject.name, originalMass, targetMass);
                }
                else if (REPOEventManager.WeightSwap)
                {
                    // Weight Swap: Valuables weighing under 2kg become 3x heavier. Valuables weighing 4kg or more become 3x lighter.
                    float targetMass = originalMass;
                    // Masses from 2 up to, but not including, 4 are unchanged. So 1.5 kg becomes
                    // 4.5, 3 kg stays 3, and 6 kg becomes 2.
                    if (originalMass >= 4f)
                    {
                        targetMass = originalMass / 3f;
                    }
                    else if (originalMass < 2f)
                    {
                        targetMass = originalMass * 3f;
                    }

                    // Skipping unchanged masses avoids rewriting the Rigidbody and grab object
                    // every frame for mid-range items.
                    if (!Mathf.Approximately(targetMass, originalMass))
                    {
                        ApplyValuableMass(physGrab, rb, targetMass);
                        LogMassChange(id, log, "WeightSwap", valuable.gameObject.name, originalMass, targetMass);
                    }
                }

                // Gravity is checked separately from the mass events and again on every update. A
                // valuable regains gravity when it enters the cart and loses it when it leaves.
                if (REPOEventManager.ZeroGravityLoot)
                {
                    // Zero g-ems: Removes gravity from valuable objects... unless they're in the truck cart
                    if (physGrab != null && Patch_ScaleInCart_TrackCart.IsInCart(physGrab))
                    {
                        // In cart, enable gravity so they don't float away
                        rb.useGravity = true;
                    }
                    else
                    {
                        // Not in cart, disable gravity
                        rb.useGravity = false;
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ValuableWeightModifiers] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers the preset mass, then the grab object's massOriginal, then the Rigidbody mass;
        /// the first two are used only if positive. ApplyValuableMass later overwrites
        /// massOriginal, so this must run before any change. The originalMasses cache ensures it
        /// runs once per valuable.
        /// </summary>
        private static float GetBaseMass(ValuableObject valuable, PhysGrabObject physGrab, Rigidbody rb)
        {
            object physAttributeObj = FI_physAttributePreset?.GetValue(valuable);

            if (physAttributeObj != null && FI_physAttributeMass != null)
            {
                float attributeMass = (float)FI_physAttributeMass.GetValue(physAttributeObj);
                if (attributeMass > 0f)
                {
                    return attributeMass;
                }
            }

            if (physGrab != null && physGrab.massOriginal > 0f)
            {
                return physGrab.massOriginal;
            }

            return rb.mass;
        }

        private static void LogMassChange(int id, bool log, string modifierName, string objectName, float originalMass, float targetMass)
        {
            if (!log)
                return;

            float previousTargetMass;
            // Logs only when the target differs from the last one logged for that ID. The
            // per-frame calls pass log as false and never log. A repeat call with the same target
            // stays silent.
            if (appliedMasses.TryGetValue(id, out previousTargetMass) &&
                Mathf.Approximately(previousTargetMass, targetMass))
            {
                return;
            }

            appliedMasses[id] = targetMass;
            REPOConomyPlugin.Logger.LogInfo($"[{modifierName}] {objectName}: {originalMass:F2} -> {targetMass:F2}");
        }

        private static void ApplyValuableMass(PhysGrabObject physGrab, Rigidbody rb, float targetMass)
        {
            rb.mass = targetMass;

            if (physGrab == null)
                return;

            // The grab object's massOriginal and its override are both set to the target, so they
            // match the Rigidbody.
            physGrab.massOriginal = targetMass;
            physGrab.OverrideMass(targetMass, 0.1f);
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    public static class Patch_ValuableWeightModifiers_PhysGrabObjectUpdate
    {
        private static void Postfix(PhysGrabObject __instance)
        {
            if (__instance == null)
                return;

            // Each grab-object update looks for a ValuableObject on the same GameObject and
            // reapplies the modifiers without logging; anything that is not a valuable exits here.
            ValuableObject valuable = __instance.GetComponent<ValuableObject>();
            if (valuable == null)
                return;

            Patch_ValuableWeightModifiers.Apply(valuable, false);
        }
    }
}
