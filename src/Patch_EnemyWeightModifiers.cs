/*
 * Scales enemy weight while the heavy-weight or light-weight event is active, doubling or halving
 * both the grab force needed to lift an enemy and its physics mass. The Enemy.Start postfix
 * reaches the enemy's rigidbody behaviour through reflection and reads its grabForceNeeded. It
 * records the first amount seen per GrabForce and the first mass seen per PhysGrabObject, so each
 * multiplier applies to the recorded base rather than the current value. Reset writes those bases
 * back and empties both tables. When both flags are set, heavy weight wins.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Реализует эффекты "Enemy Heavy Weight" и "Enemy Light Weight":
    /// изменяет вес enemies и силу, нужную, чтобы их поднять.
    /// </summary>
    [HarmonyPatch(typeof(Enemy), "Start")]
    public static class Patch_EnemyWeightModifiers
    {
        /// <summary>
        /// Keyed by the GrabForce object itself, so enemies sharing one GrabForce share one
        /// recorded base. With a base of 3 under heavy weight, every later Start still sets 6, not
        /// 12.
        /// </summary>
        private static Dictionary<GrabForce, float> originalGrabForces = new Dictionary<GrabForce, float>();
        private static Dictionary<PhysGrabObject, float> originalMasses = new Dictionary<PhysGrabObject, float>();
        private static FieldInfo FI_Rigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_HasRigidbody = AccessTools.Field(typeof(Enemy), "HasRigidbody");

        public static void Reset()
        {
            foreach (var kv in originalGrabForces)
            {
                kv.Key.amount = kv.Value;
            }
            originalGrabForces.Clear();

            foreach (var kv in originalMasses)
            {
                // Entries whose object or rigidbody no longer exists are not restored but are
                // still cleared below.
                if (kv.Key != null && kv.Key.rb != null)
                {
                    kv.Key.massOriginal = kv.Value;
                    kv.Key.rb.mass = kv.Value;
                }
            }
            originalMasses.Clear();

            REPOConomyPlugin.Logger.LogInfo("[Enemy] Reset");
        }

        private static void Postfix(Enemy __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;

            try
            {
                if (!(bool)FI_HasRigidbody.GetValue(__instance))
                {
                    return;
                }

                // The Rigidbody field is read as a MonoBehaviour and grabForceNeeded is looked up
                // on its runtime type. The patch returns quietly if either is missing.
                var enemyRigidbody = FI_Rigidbody.GetValue(__instance) as MonoBehaviour;
                if (enemyRigidbody == null) return;

                var typeOfMb = enemyRigidbody.GetType();
                var grabForceNeededField = AccessTools.Field(typeOfMb, "grabForceNeeded");
                if (grabForceNeededField == null) return;

                GrabForce grabForce = grabForceNeededField.GetValue(enemyRigidbody) as GrabForce;
                if (grabForce == null) return;

                if (!originalGrabForces.ContainsKey(grabForce))
                {
                    originalGrabForces[grabForce] = grabForce.amount;
                }

                float baseGrabForce = originalGrabForces[grabForce];

                if (REPOEventManager.EnemyHeavyWeight)
                {
                    float multiplier = 2.0f;
                    float newGrabForce = baseGrabForce * multiplier;
                    grabForce.amount = newGrabForce;
                    ApplyPhysGrabMass(enemyRigidbody, multiplier);
                    REPOConomyPlugin.Logger.LogInfo($"[EnemyHeavyWeight] {__instance.name}: mass {baseGrabForce:F2} -> {newGrabForce:F2}");
                }
                else if (REPOEventManager.EnemyLightWeight)
                {
                    float multiplier = 0.5f;
                    float newGrabForce = baseGrabForce * multiplier;
                    grabForce.amount = newGrabForce;
                    ApplyPhysGrabMass(enemyRigidbody, multiplier);
                    REPOConomyPlugin.Logger.LogInfo($"[EnemyLightWeight] {__instance.name}: mass {baseGrabForce:F2} -> {newGrabForce:F2}");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[EnemyWeightModifiers] Error: {ex.Message}");
            }
        }

        private static void ApplyPhysGrabMass(MonoBehaviour enemyRigidbody, float multiplier)
        {
            PhysGrabObject phys = enemyRigidbody.GetComponent<PhysGrabObject>();
            if (phys == null || phys.rb == null) return;

            if (!originalMasses.ContainsKey(phys))
            {
                // A massOriginal of zero or less falls back to the rigidbody's current mass as the
                // recorded base.
                originalMasses[phys] = phys.massOriginal > 0f ? phys.massOriginal : phys.rb.mass;
            }

            // massOriginal, rb.mass and OverrideMass all receive the scaled base, so a base of 4
            // becomes 8 under heavy weight and 2 under light weight however often this runs.
            float newMass = originalMasses[phys] * multiplier;
            phys.massOriginal = newMass;
            phys.rb.mass = newMass;
            phys.OverrideMass(newMass, 0.1f);
        }
    }
}
