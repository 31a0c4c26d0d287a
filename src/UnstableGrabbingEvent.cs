/*
 * Three Harmony patches steer the grab beam's overcharge. With UnstableGrabbing on, a
 * PhysGrabOverCharge prefix replaces the game's method with a version whose charge can climb past
 * 1 and whose gains scale with moon level. A FixedUpdate postfix feeds overcharge into that method
 * while the local player holds something too heavy. With NoOvercharge on, a high-priority prefix
 * blocks PhysGrabOverCharge altogether.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    // --------------------------------------------------------
    // UNSTABLE GRABBING EVENT
    // --------------------------------------------------------
    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabOverCharge")]
    public static class Patch_UnstableGrabbing_Unlock
    {
        /// <summary>
        /// Private PhysGrabber fields, resolved once and then read or written on each overcharge
        /// call.
        /// </summary>
        private static FieldInfo FI_overrideOverchargeDisableTimer = AccessTools.Field(typeof(PhysGrabber), "overrideOverchargeDisableTimer");
        private static FieldInfo FI_physGrabBeamOverChargeAmount = AccessTools.Field(typeof(PhysGrabber), "physGrabBeamOverChargeAmount");
        private static FieldInfo FI_physGrabBeamOverchargeInitialBoostCooldown = AccessTools.Field(typeof(PhysGrabber), "physGrabBeamOverchargeInitialBoostCooldown");
        private static FieldInfo FI_physGrabBeamOverChargeFloat = AccessTools.Field(typeof(PhysGrabber), "physGrabBeamOverChargeFloat");
        private static FieldInfo FI_physGrabBeamOverChargeTimer = AccessTools.Field(typeof(PhysGrabber), "physGrabBeamOverChargeTimer");
        private static FieldInfo FI_physGrabBeamOverchargeDecreaseCooldown = AccessTools.Field(typeof(PhysGrabber), "physGrabBeamOverchargeDecreaseCooldown");

        /// <summary>
        /// Returns false to skip the game's method, and true on error so the game's version runs
        /// instead. The disable timer and the debug switch end the call with no change. Moon level
        /// 3 scales by 1.25 and level 4 or above by 1.5; other levels keep 1.
        /// </summary>
        private static bool Prefix(PhysGrabber __instance, float _amount, float _multiplier)
        {
            if (!REPOEventManager.UnstableGrabbing) return true;

            try
            {
                // Mimic original logic: if overcharge disabled, do nothing
                if ((float)FI_overrideOverchargeDisableTimer.GetValue(__instance) > 0f)
                {
                    return false;
                }

                if (PlayerController.instance.DebugDisableOvercharge)
                {
                    return false;
                }

                // Moon scaling
                float moonMultiplier = 1f;
                if (SemiFunc.MoonLevel() == 3) moonMultiplier = 1.25f;
                else if (SemiFunc.MoonLevel() >= 4) moonMultiplier = 1.5f;

                // Original logic replication WITHOUT the >= 1 cap check
                float currentAmount = (float)FI_physGrabBeamOverChargeAmount.GetValue(__instance);
                float cooldown = (float)FI_physGrabBeamOverchargeInitialBoostCooldown.GetValue(__instance);
                float currentCharge = (float)FI_physGrabBeamOverChargeFloat.GetValue(__instance);

                // The charge jumps only when no overcharge amount is active and the initial-boost
                // cooldown has run out; that cooldown is then set to 1. Example: _multiplier 1 at
                // moon level 4 adds 0.15, so 0.95 becomes 1.10.
                if (currentAmount == 0f && cooldown <= 0f)
                {
                    FI_physGrabBeamOverchargeInitialBoostCooldown.SetValue(__instance, 1f);
                    
                    // Vanilla line: if (physGrabBeamOverChargeFloat >= 1f) { cap events }
                    // We REMOVE this check so it can exceed 1f
                    
                    float boost = 0.1f * _multiplier * moonMultiplier;
                    float newCharge = currentCharge + boost;
                    FI_physGrabBeamOverChargeFloat.SetValue(__instance, newCharge);
                }

                // Written on every call that gets this far, e.g. _amount 0.1 at moon level 3 is
                // stored as 0.125, the timer goes to 0.2 and the decrease cooldown to 1.5.
                FI_physGrabBeamOverChargeAmount.SetValue(__instance, _amount * moonMultiplier);
                FI_physGrabBeamOverChargeTimer.SetValue(__instance, 0.2f);
                FI_physGrabBeamOverchargeDecreaseCooldown.SetValue(__instance, 1.5f);

                return false;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[UnstableGrabbing] Unlock Error: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "FixedUpdate")]
    public static class Patch_UnstableGrabbing_HeavyLifting
    {
        private static FieldInfo FI_grabbedPhysGrabObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");

        /// <summary>
        /// Local grabber only. Carts and objects without a rigidbody are ignored.
        /// </summary>
        private static void Postfix(PhysGrabber __instance)
        {
            if (!REPOEventManager.UnstableGrabbing || !__instance.isLocal) return;

            try
            {
                PhysGrabObject grabbedObj = (PhysGrabObject)FI_grabbedPhysGrabObject.GetValue(__instance);
                if (__instance.grabbed && grabbedObj != null)
                {
                    if (grabbedObj.GetComponent<PhysGrabCart>() != null) return;
                    if (grabbedObj.rb == null) return;

                    float mass = grabbedObj.rb.mass;
                    // Example: grabStrength 4 allows a mass of up to 10 before overcharge builds.
                    float effectiveLimit = __instance.grabStrength * 2.5f;

                    if (mass > effectiveLimit)
                    {
                        // Build overcharge while lifting too heavy
                        float drainRate = Mathf.Clamp((mass - effectiveLimit) * 0.05f, 0.02f, 0.2f);
                        // The excess times 0.05 is clamped to 0.02..0.2: with a limit of 10, mass
                        // 14 gives 0.2, 10.5 gives 0.025 and 10.2 gives 0.02. The call goes
                        // through the patched method, so the PhysGrabOverCharge prefixes in this
                        // file apply to it.
                        __instance.PhysGrabOverCharge(drainRate, 1f);
                    }
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabOverCharge")]
    public static class Patch_NoOvercharge
    {
        /// <summary>
        /// High priority orders this prefix ahead of normal-priority prefixes on the same method.
        /// Returning false skips the game's overcharge.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix()
        {
            if (REPOEventManager.NoOvercharge)
            {
                return false; // Block Overcharge entirely
            }
            return true;
        }
    }
}
