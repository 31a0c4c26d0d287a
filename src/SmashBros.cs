/*
 * Implements the Settle It In Smash event. Player and enemy hurt calls no longer subtract health;
 * instead they add the damage to a running total per instance ID in SmashBrosManager and launch
 * the victim with a force scaled by that total. Pit-check patches on HurtCollider.PlayerHurt and
 * EnemyHurt raise IsDeathPitFrame while a death-pit hurt is in progress, so both hurt prefixes let
 * pit damage through unchanged. A HealOther tracker flags healing transfers in the same way. Each
 * hurt prefix returns false to skip the game's damage, or true to fall back to it when the event
 * is off, damage is not positive, the victim is already airborne, or an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // Manager for "Settle it in smash" (Super Smash Bros Smash physics/damage %)
    public static class SmashBrosManager
    {
        // Map: InstanceID -> TotalDamage
        private static Dictionary<int, float> damagePercentages = new Dictionary<int, float>();

        /// <summary>
        /// Raised in the pit-check prefixes and lowered in their postfixes. A hurt prefix sees it
        /// as true only while it is reached from inside a death-pit collider's call.
        /// </summary>
        public static bool IsDeathPitFrame = false;

        /// <summary>
        /// Clears every total, so all victims start the next level at a 1.0 multiplier.
        /// </summary>
        public static void Reset()
        {
            damagePercentages.Clear();
            IsDeathPitFrame = false;
            REPOConomyPlugin.Logger.LogInfo("[SmashBros] Reset percentages");
        }

        /// <summary>
        /// Creates the entry at zero on first use, then adds the damage and returns the new total.
        /// For example, hits of 25 and then 30 on the same ID return 25 and then 55. Callers pass
        /// the avatar's instance ID for players and the Enemy GameObject's instance ID for enemies.
        /// </summary>
        public static float AddDamage(int id, float damage)
        {
            if (!damagePercentages.ContainsKey(id))
            {
                damagePercentages[id] = 0f;
            }
            
            // Accumulate damage (Smash style)
            damagePercentages[id] += damage;

            return damagePercentages[id];
        }

        // Calculate Launch power based on accumulated %
        public static float GetMultiplier(int id)
        {
             // An ID with no recorded damage gets the base multiplier.
             if (!damagePercentages.ContainsKey(id)) return 1.0f;
             
             float current = damagePercentages[id];
             // 0% = 1x, 100% = 3x, 200% = 5x ...
             // Formula: 1 + (%/50)
             
             return 1.0f + (current / 50.0f);
        }
    }

    // 0. Pre-check Environment for Pit/Death Zone
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    public static class Patch_Smash_PitCheck_Player
    {
        /// <summary>
        /// Harmony injects the collider through the __instance parameter name; only colliders
        /// marked deathPit raise the flag.
        /// </summary>
        static void Prefix(HurtCollider __instance)
        {
            if (__instance.deathPit) SmashBrosManager.IsDeathPitFrame = true;
        }
        
        /// <summary>
        /// Always lowers the flag after PlayerHurt, including for non-pit colliders, where it was
        /// never raised.
        /// </summary>
        static void Postfix()
        {
            SmashBrosManager.IsDeathPitFrame = false;
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    public static class Patch_Smash_PitCheck_Enemy
    {
        static void Prefix(HurtCollider __instance)
        {
            if (__instance.deathPit) SmashBrosManager.IsDeathPitFrame = true;
        }
        
        static void Postfix()
        {
             SmashBrosManager.IsDeathPitFrame = false;
        }
    }

    // Track if healing transfer is active to prevent recursive damage loop
    [HarmonyPatch(typeof(PlayerHealth), "HealOther")]
    public static class Patch_PlayerHealth_HealOther_Tracker
    {
        /// <summary>
        /// Holds the shared flag true for the duration of HealOther, so Hurt calls made during a
        /// heal transfer go through unchanged.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix() => HealTransferState.IsHealingTransferActive = true;
        
        [HarmonyPostfix]
        static void Postfix() => HealTransferState.IsHealingTransferActive = false;
    }

    // 1. Player Launch (PlayerHealth.Hurt hook)
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Smash_PlayerHurt
    {
        /// <summary>
        /// Harmony matches damage, savingGrace and hurtByHeal by name to the parameters of
        /// PlayerHealth.Hurt.
        /// </summary>
        static bool Prefix(PlayerHealth __instance, int damage, bool savingGrace, bool hurtByHeal = false)
        {
            if (!REPOEventManager.SettleItInSmash || !SemiFunc.RunIsLevel() || damage <= 0)
                return true;

            // 1. Save Ability: Ignore damage from Healing Transfer (check both flags)
            if (hurtByHeal)
                return true;

            // Check transfer state to prevent recursive damage loop during healing transfer
            if (HealTransferState.IsHealingTransferActive)
                return true;

            try
            {
                // 2. Check Death Pit
                if (SmashBrosManager.IsDeathPitFrame) return true;

                // Tries a PlayerAvatar on the same object first, then falls back to the private
                // playerAvatar field.
                PlayerAvatar avatar = __instance.GetComponent<PlayerAvatar>();
                if (avatar == null)
                    avatar = (PlayerAvatar)AccessTools.Field(typeof(PlayerHealth), "playerAvatar").GetValue(__instance);
                
                if (avatar == null) return true;

                // 3. Save Ability: Check if already tumbling (no chain smash)
                // Check impactHurtTimer which is > 0 when already flying
                bool alreadyTumbling = false;
                PlayerTumble tumble = ReflectionHelper.GetPlayerTumble(avatar);
                if (tumble != null)
                {
                    // Looked up on each call. If the field does not exist, the lookup returns null
                    // and the airborne check is skipped.
                    var ihtTimer = AccessTools.Field(typeof(PlayerTumble), "impactHurtTimer");
                    if (ihtTimer != null)
                    {
                        float timer = (float)ihtTimer.GetValue(tumble);
                        if (timer > 0f) alreadyTumbling = true;
                    }
                }

                // A player already in flight takes normal health damage, and that hit is not added
                // to their total.
                if (alreadyTumbling) return true; // Let original damage happen

                int playerID = avatar.GetInstanceID();
                // The hit is added before the multiplier is read, so it already counts toward its
                // own launch. For example, a first hit of 50 gives a total of 50 and a multiplier
                // of 2.
                float currentDamage = SmashBrosManager.AddDamage(playerID, damage);
                float mult = SmashBrosManager.GetMultiplier(playerID);

                // Without a tumble component there is no launch, but the total still grows and the
                // method still returns false, so health is not reduced.
                if (tumble != null)
                {
                    tumble.TumbleRequest(true, false);
                    
                    // An upward bias of 0.5 plus a random unit direction, normalized again so only
                    // the force sets the magnitude.
                    Vector3 dir = Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere.normalized;
                    dir.Normalize();
                    
                    // Cap the force to prevent flying into other worlds (max 200f)
                    float force = (10.0f + (damage * 0.2f)) * mult * 2.0f;
                    force = Mathf.Min(force, 200f);
                    
                    tumble.TumbleForce(dir * force);
                    // Torque uses twice the already capped force along a random direction.
                    tumble.TumbleTorque(UnityEngine.Random.insideUnitSphere * force * 2.0f);
                    
                    REPOConomyPlugin.Logger.LogInfo($"[Smash] Player {avatar.name} SMASHED! Dmg: {damage}, Total%: {currentDamage}, Force: {force:F1}");
                }
                
                // Skip the actual health damage subtraction
                return false; 
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Smash] Player Error: {ex.Message}");
                return true;
            }
        }
    }

    // 2. Enemy Launch (EnemyHealth.Hurt hook)
    // Target = Rigidbody instead of Health
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Smash_EnemyHurt
    {
        /// <summary>
        /// Cached because the enemy rigidbody, its grab object and that object's timer are private.
        /// </summary>
        private static FieldInfo FI_Enemy_Rigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_ERB_PhysGrabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        private static FieldInfo FI_PGO_ImpactHappenedTimer = AccessTools.Field(typeof(PhysGrabObject), "impactHappenedTimer");

        static bool Prefix(EnemyHealth __instance, int _damage, Vector3 _hurtDirection)
        {
            // Non-positive damage and disabled events keep the game's normal enemy damage.
            if (!REPOEventManager.SettleItInSmash || !SemiFunc.RunIsLevel() || _damage <= 0)
            return true; 
            
            try
            {
                if (SmashBrosManager.IsDeathPitFrame) return true;

                // Searches up from the health component, because the Enemy component may sit on a
                // parent object.
                Enemy enemy = __instance.GetComponentInParent<Enemy>();
                if (enemy == null) return true;
                
                // Check if already flying/hurt via PhysGrabObject
                EnemyRigidbody enemyRb = (EnemyRigidbody)FI_Enemy_Rigidbody.GetValue(enemy);
                bool alreadyHurt = false;
                if (enemyRb != null)
                {
                     PhysGrabObject pgo = (PhysGrabObject)FI_ERB_PhysGrabObject.GetValue(enemyRb);
                     if (pgo != null)
                     {
                         // A positive impactHappenedTimer counts as still reeling from a recent
                         // impact. The hit then goes through as normal damage and is not added to
                         // the total.
                         float timer = (float)FI_PGO_ImpactHappenedTimer.GetValue(pgo);
                         if (timer > 0f) alreadyHurt = true;
                     }
                }
                if (alreadyHurt) return true; // Normal damage

                // Keyed by the Enemy's GameObject instance ID, which is a different object from
                // the player avatar components, so the two do not share totals.
                int enemyID = enemy.gameObject.GetInstanceID();
                float currentDamage = SmashBrosManager.AddDamage(enemyID, _damage);
                float mult = SmashBrosManager.GetMultiplier(enemyID);

                // Stun via reflection: StateStunned.Set(time)
                var stateStunnedObj = AccessTools.Field(typeof(Enemy), "StateStunned").GetValue(enemy);
                if (stateStunnedObj != null)
                {
                    var method = stateStunnedObj.GetType().GetMethod("Set");
                    // Higher stun for higher %
                    float stunTime = 1.0f + (mult * 0.5f); 
                    method.Invoke(stateStunnedObj, new object[] { stunTime });
                }

                // Apply forces through EnemyRigidbody instead of EnemyHealth
                if (enemyRb != null)
                {
                    Vector3 forceDir;
                    // Uses the hit's own direction when one is given, otherwise a random
                    // direction.
                    if (_hurtDirection != Vector3.zero)
                        forceDir = _hurtDirection.normalized;
                    else
                        forceDir = UnityEngine.Random.onUnitSphere;
                        
                    // Adds an upward pull of 0.8 so launches arc upward, then normalizes again.
                    forceDir += Vector3.up * 0.8f;
                    forceDir.Normalize();

                    // For example, a first hit of 50 gives multiplier 2 and (20 + 10) × 2 = 60.
                    // Enemies start from 20 rather than the player's 10, and there is no extra ×2.
                    float launchPower = (20.0f + (_damage * 0.2f)) * mult;
                    launchPower = Mathf.Min(launchPower, 200f); // Обмеження сили

                    // Apply force via EnemyRigidbody
                    enemyRb.FreezeForces(forceDir * launchPower, UnityEngine.Random.insideUnitSphere * launchPower * 2.0f);
                    
                    // Additional: Freeze physics short to simulate hitstop
                    enemy.Freeze(0.1f);

                    REPOConomyPlugin.Logger.LogInfo($"[Smash] Enemy {enemy.name} SMASHED! Total%: {currentDamage}, Force: {launchPower:F1}");
                }

                // Returns false even when there is no rigidbody. The total and the stun still
                // apply, but health and position are left untouched.
                return false; // Skip normal damage
            }
            catch(Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Smash] Enemy Error: {ex.Message}");
                // On error the game's own Hurt runs, so the enemy takes normal damage.
                return true;
            }
        }
    }
}
