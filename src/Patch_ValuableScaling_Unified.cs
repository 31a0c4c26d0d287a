/*
 * Smoothly resizes valuables, and scales their mass to match, while they sit in a cart or an
 * extraction point. The postfix runs on every PhysGrabObject Update at low priority. It records
 * each valuable's original scale once, then chooses a target: cart scaling when a cart event or
 * the forced-cart option is on, otherwise extraction scaling when the extraction option is on,
 * otherwise 1. The local scale moves toward the target at a rate tied to the object's size.
 * ApplyCartMass then scales the mass by the size actually reached, and puts massOriginal back to
 * the stored mass once the object is at full size again. Reset clears the caches for a new level.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    public static class Patch_ValuableScaling_Unified
    {
        // Store original scales to restore when no longer in cart
        private static Dictionary<int, Vector3> originalScales = new Dictionary<int, Vector3>();
        /// <summary>
        /// Rigidbody mass recorded at the first shrink, per instance ID, so mass is always scaled
        /// from it and never from an already reduced value.
        /// </summary>
        private static Dictionary<int, float> originalMasses = new Dictionary<int, float>();
        /// <summary>
        /// IDs already logged while in a cart or extraction point; an ID is removed on leaving, so
        /// entering again logs again.
        /// </summary>
        private static HashSet<int> loggedObjects = new HashSet<int>();
        private static FieldInfo FI_isValuable = AccessTools.Field(typeof(PhysGrabObject), "isValuable");
        private static FieldInfo FI_roomVolumeCheck = AccessTools.Field(typeof(ValuableObject), "roomVolumeCheck");
        private static FieldInfo FI_inExtractionPoint = AccessTools.Field(typeof(RoomVolumeCheck), "inExtractionPoint");
        /// <summary>
        /// Extra factor on cart scales, so Medium's 0.55 becomes 0.4675.
        /// </summary>
        private const float CartCompressionBoost = 0.85f;

        // Reset caches on Level Change
        public static void Reset()
        {
            originalScales.Clear();
            originalMasses.Clear();
            loggedObjects.Clear();
        }

        // Run on EVERY PhysGrabObject Update, after the weight modifiers' Update postfix, so the
        // cart's mass scales the weighted mass instead of being overwritten by it.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(PhysGrabObject __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;

            bool isValuable = (bool)FI_isValuable.GetValue(__instance);
            if (!isValuable) return;

            // Get or store original scale
            int instanceId = __instance.GetInstanceID();
            // Captured once per instance ID until Reset, so later resizing never moves the
            // baseline.
            if (!originalScales.ContainsKey(instanceId))
            {
                originalScales[instanceId] = __instance.transform.localScale;
            }

            Vector3 originalScale = originalScales[instanceId];

            float targetScale = 1.0f;
            bool inCart = false;
            bool inExtraction = false;
            bool scaleInCartActive = REPOEventManager.ScaleInCart || REPOConfig.ForceScaleInCart.Value || REPOEventManager.BulkyCargo;
            bool extractionShrinkActive = REPOEventManager.ShrinkExtractionValuables || REPOConfig.ForceExtractionShrink.Value;

            // Check cart status
            if (scaleInCartActive && Patch_ScaleInCart_TrackCart.IsInCart(__instance))
            {
                inCart = true;
            }

            // Extraction Shrink Check
            ValuableObject valuableObject = __instance.GetComponent<ValuableObject>();
            // Objects without a ValuableObject stop here, with no change to scale or mass.
            if (valuableObject == null) return;

            if (extractionShrinkActive)
            {
                RoomVolumeCheck roomVolumeCheck = (RoomVolumeCheck)FI_roomVolumeCheck.GetValue(valuableObject);
                if (roomVolumeCheck != null && (bool)FI_inExtractionPoint.GetValue(roomVolumeCheck))
                {
                    inExtraction = true;
                }
            }

            // Calculate scale if in Cart
            ValuableVolume.Type type = valuableObject.volumeType;
            // Cart takes precedence over extraction, so an item in a cart at an extraction point
            // uses the cart scale.
            if (inCart)
            {
                if (REPOEventManager.BulkyCargo)
                {
                    // BulkyCargo grows Tiny and Small items to 1.6x and keeps every other type at
                    // 1.0.
                    targetScale = (type == ValuableVolume.Type.Tiny || type == ValuableVolume.Type.Small) ? 1.60f : 1.0f;
                }
                else if (REPOConfig.ForceScaleInCart.Value)
                {
                    // The forced option uses the cartScaleTable value times 0.85.
                    targetScale = REPOEventManager.GetScaleForType(type, REPOEventManager.cartScaleTable) * CartCompressionBoost;
                }
                else
                {
                    targetScale = GetDefaultCartScale(type);
                }
            }
            // If NOT in cart, check Extraction
            else if (inExtraction)
            {
                if (REPOConfig.ForceExtractionShrink.Value)
                {
                    targetScale = REPOEventManager.GetScaleForType(type, REPOEventManager.extractionScaleTable);
                }
                else
                {
                    targetScale = GetDefaultExtractionScale(type);
                }
            }

            if (inCart || inExtraction)
            {
                // Log once
                if (!loggedObjects.Contains(instanceId))
                {
                    string location = inCart ? "Cart" : "Extraction";
                    REPOConomyPlugin.Logger.LogInfo($"[ScaleDebug] 📏 Shrinking '{__instance.gameObject.name}' in {location}. Type: {type} -> Scale: {targetScale:F2}x");
                    loggedObjects.Add(instanceId);
                }
            }
            else if (loggedObjects.Contains(instanceId))
            {
                loggedObjects.Remove(instanceId);
            }

            // Apply scale only when needed.
            Vector3 desiredScale = originalScale * targetScale;
            // Objects already within a squared distance of 0.0001 of the target are not written.
            if ((__instance.transform.localScale - desiredScale).sqrMagnitude > 0.0001f)
            {
                // The step grows with the cube root of the original volume: for scale (1,1,1) at
                // 60 fps it is 0.45/60 = 0.0075 per frame.
                var maxMoveSpeed = 0.45f * Mathf.Pow(originalScale.x * originalScale.y * originalScale.z, 0.33333334f) * Time.deltaTime;
                var distanceToTarget = (__instance.transform.localScale - desiredScale).magnitude;
                // t is the fraction of the remaining gap covered this frame; with a gap of 0.3 and
                // a step of 0.0075, t = 0.025, and once the step exceeds the gap t clamps to 1 and
                // the scale snaps to the target.
                var t = distanceToTarget > 0f ? Mathf.Clamp01(maxMoveSpeed / distanceToTarget) : 1f;
                __instance.transform.localScale = Vector3.Lerp(__instance.transform.localScale, desiredScale, t);
            }

            // The factor is read from the current x scale, so mass follows the resize as it
            // happens; an original x near zero falls back to the target.
            float appliedScaleFactor = originalScale.x > 0.0001f ? __instance.transform.localScale.x / originalScale.x : targetScale;
            ApplyCartMass(__instance, appliedScaleFactor);
        }

        private static void ApplyCartMass(PhysGrabObject physGrabObject, float scaleFactor)
        {
            if (physGrabObject == null || physGrabObject.rb == null) return;

            int instanceId = physGrabObject.GetInstanceID();

            // At 0.999 or above, which covers full size and the BulkyCargo growth, mass is not
            // scaled; massOriginal is only reset to the stored mass if one was recorded.
            if (scaleFactor >= 0.999f)
            {
                if (originalMasses.TryGetValue(instanceId, out float masterOriginalMass)
                    && !Mathf.Approximately(physGrabObject.massOriginal, masterOriginalMass))
                {
                    physGrabObject.massOriginal = masterOriginalMass;
                }
                return;
            }

            if (!originalMasses.ContainsKey(instanceId))
            {
                originalMasses[instanceId] = physGrabObject.rb.mass;
            }

            // A stored mass of 4 with factor 0.5 gives 2.
            float targetMass = originalMasses[instanceId] * scaleFactor;
            // Writes only when the body mass or massOriginal differs, so OverrideMass is not
            // called every frame.
            if (!Mathf.Approximately(physGrabObject.rb.mass, targetMass)
                || !Mathf.Approximately(physGrabObject.massOriginal, targetMass))
            {
                physGrabObject.massOriginal = targetMass;
                physGrabObject.rb.mass = targetMass;
                physGrabObject.OverrideMass(targetMass, 0.1f);
            }
        }

        /// <summary>
        /// Any type not listed falls back to 0.6 before the boost.
        /// </summary>
        private static float GetDefaultCartScale(ValuableVolume.Type type)
        {
            // Larger items shrink further.
            switch (type)
            {
                case ValuableVolume.Type.Tiny:   return 0.75f * CartCompressionBoost;
                case ValuableVolume.Type.Small:  return 0.65f * CartCompressionBoost;
                case ValuableVolume.Type.Medium: return 0.55f * CartCompressionBoost;
                case ValuableVolume.Type.Big:    return 0.45f * CartCompressionBoost;
                case ValuableVolume.Type.Wide:   return 0.35f * CartCompressionBoost;
                case ValuableVolume.Type.Tall:   return 0.3f * CartCompressionBoost;
                case ValuableVolume.Type.Very_Tall: return 0.25f * CartCompressionBoost;
                default: return 0.6f * CartCompressionBoost;
            }
        }

        /// <summary>
        /// Extraction scales are 0.1 above the cart scales for each type and have no extra boost;
        /// unlisted types get 0.65.
        /// </summary>
        private static float GetDefaultExtractionScale(ValuableVolume.Type type)
        {
            switch (type)
            {
                case ValuableVolume.Type.Tiny:   return 0.85f;
                case ValuableVolume.Type.Small:  return 0.75f;
                case ValuableVolume.Type.Medium: return 0.65f;
                case ValuableVolume.Type.Big:    return 0.55f;
                case ValuableVolume.Type.Wide:   return 0.45f;
                case ValuableVolume.Type.Tall:   return 0.35f;
                case ValuableVolume.Type.Very_Tall: return 0.3f;
                default: return 0.65f;
            }
        }
    }
}
