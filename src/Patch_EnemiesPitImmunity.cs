/*
 * Harmony prefix on HurtCollider.EnemyHurt that changes what a death pit does to an enemy while
 * the EnemiesPitImmunity event is on in a level. It reads private enemy fields through cached
 * reflection. If the health's pit cooldown is not above zero, it calls DeathPitCooldown, stuns the
 * enemy for five seconds, calls the private PhysObjectHurt on the enemy's grab object, and throws
 * the enemy with ten times the collider's force and torque. In either case it returns false, so
 * the original pit handling is skipped. Any exception logs and returns true, so the original
 * method runs instead.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // ==================== RUBBER PITS: ENEMIES IMMUNITY ====================
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    public static class Patch_EnemiesPitImmunity
    {
        // Кешируємо рефлексію для ефективності
        private static FieldInfo FI_applyForce  = AccessTools.Field(typeof(HurtCollider), "applyForce");
        /// <summary>
        /// Read later only when a throw is applied; multiplied by ten before use.
        /// </summary>
        private static FieldInfo FI_applyTorque = AccessTools.Field(typeof(HurtCollider), "applyTorque");
        /// <summary>
        /// The exact parameter type array selects one overload of the private PhysObjectHurt. If no
        /// method matches, this stays null, Invoke below throws, and the catch returns true.
        /// </summary>
        private static MethodInfo MI_PhysObjectHurt = AccessTools.Method(typeof(HurtCollider), "PhysObjectHurt",
            new Type[] { typeof(PhysGrabObject), typeof(HurtCollider.BreakImpact), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Enemy) });
            
        private static FieldInfo FI_Enemy_Health         = AccessTools.Field(typeof(Enemy), "Health");
        private static FieldInfo FI_Enemy_StateStunned   = AccessTools.Field(typeof(Enemy), "StateStunned");
        private static FieldInfo FI_Enemy_HasRigidbody   = AccessTools.Field(typeof(Enemy), "HasRigidbody");
        private static FieldInfo FI_Enemy_Rigidbody      = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_Health_DeathPitCooldown = AccessTools.Field(typeof(EnemyHealth), "deathPitCooldown");
        private static FieldInfo FI_ERB_PhysGrabObject   = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");

        /// <summary>
        /// Harmony fills __instance and _enemy by matching these parameter names to the patched
        /// method.
        /// </summary>
        static bool Prefix(HurtCollider __instance, Enemy _enemy)
        {
            // Returning true hands control to the unchanged EnemyHurt, so non-pit colliders and
            // disabled events behave as normal.
            if (!REPOEventManager.EnemiesPitImmunity || !__instance.deathPit || _enemy == null)
                return true; // виконуємо оригінальний код

            // Only in levels
            if (!SemiFunc.RunIsLevel())
                return true;

            try
            {
                EnemyHealth enemyHealth = (EnemyHealth)FI_Enemy_Health.GetValue(_enemy);
                // Without health data the patch cannot tell the cooldown, so it falls back to the
                // original pit behaviour.
                if (enemyHealth == null) return true;

                float pitCooldown = (float)FI_Health_DeathPitCooldown.GetValue(enemyHealth);
                // While the cooldown is above zero, this whole branch is skipped, but the method
                // still returns false below. Repeated pit contacts during the cooldown therefore
                // do nothing at all.
                if (pitCooldown <= 0f)
                {
                    // Ставимо кулдаун
                    enemyHealth.DeathPitCooldown();

                    // Оглушаємо замість смерті
                    EnemyStateStunned stateStunned = (EnemyStateStunned)FI_Enemy_StateStunned.GetValue(_enemy);
                    if (stateStunned != null)
                        stateStunned.Set(5f);

                    // Fake force на PhysGrab
                    bool hasRb = (bool)FI_Enemy_HasRigidbody.GetValue(_enemy);
                    // Cooldown and stun are already applied at this point. The throw and the log
                    // need the rigidbody chain to be present; if any link is null, they are
                    // quietly skipped.
                    if (hasRb)
                    {
                        EnemyRigidbody rb = (EnemyRigidbody)FI_Enemy_Rigidbody.GetValue(_enemy);
                        if (rb != null)
                        {
                            PhysGrabObject physGrabObject = (PhysGrabObject)FI_ERB_PhysGrabObject.GetValue(rb);
                            if (physGrabObject != null)
                            {
                                // Викликаємо PhysObjectHurt з сильним ударом
                                MI_PhysObjectHurt.Invoke(__instance, new object[] {
                                    physGrabObject,
                                    HurtCollider.BreakImpact.Heavy,
                                    0.1f, // _shakeStrength
                                    0.1f, // _shakeRadius
                                    false, // _applyToPhysGrab
                                    true,  // _shake
                                    _enemy // _enemy
                                });

                                // Відкидаємо ворога (fake force)
                                Vector3 force = (Vector3)FI_applyForce.GetValue(__instance);
                                Vector3 torque = (Vector3)FI_applyTorque.GetValue(__instance);
                                // For example, an applyForce of (0, 5, 0) becomes (0, 50, 0) and
                                // is handed to FreezeForces together with the scaled torque.
                                rb.FreezeForces(force * 10f, torque * 10f);
                                // A short 0.2-second freeze right after the forces are set.
                                _enemy.Freeze(0.2f);
                                
                                REPOConomyPlugin.Logger.LogInfo($"[RubberPits] Saved enemy {_enemy.name} from pit!");
                            }
                        }
                    }
                }
                
                // Pit не убивает врагов
                return false;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[RubberPits] Error: {ex.Message}");
                // On error the original pit code runs, so the enemy receives the game's normal pit
                // result.
                return true;
            }
        }
    }
}
