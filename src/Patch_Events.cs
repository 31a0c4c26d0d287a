/*
 * Four optional gameplay events are added here as Harmony patches, each gated by its
 * REPOEventManager flag and by SemiFunc.RunIsLevel. Two patches hook PlayerHealth: after a hit or
 * a heal, a share of the amount is passed on to the other non-disabled players in
 * GameDirector.instance.PlayerList, and in multiplayer only the master client does this. The other
 * two are postfixes on PlayerController.FixedUpdate for the local player. Each rebuilds MoveSpeed,
 * SprintSpeed and CrouchSpeed from the playerOriginal* speeds times its own multiplier, so their
 * effects do not stack and whichever write comes last stands. Private game fields are reached
 * through cached AccessTools FieldInfo handles, and each postfix logs its exceptions instead of
 * letting them escape.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // ============================================================
    // Shared Pain - После получения урона применяется 25% к других игрокам
    // ============================================================
    
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_SharedPain
    {
        /// <summary>
        /// Reflection handles to private game fields, resolved once when the class is first used;
        /// health is read both before the hit (in Prefix) and after it (in Postfix).
        /// </summary>
        private static readonly FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo FI_playerAvatar = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        private static readonly FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo FI_playerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");

        /// <summary>
        /// The victim's health before the hit, so the postfix sees whether the game took it.
        /// </summary>
        private static void Prefix(PlayerHealth __instance, out int __state)
        {
            // Harmony hands this out value to the postfix's __state parameter for the same Hurt
            // call.
            __state = (int)FI_health.GetValue(__instance);
        }

        /// <summary>
        /// Runs after Hurt has applied or ignored the hit. damage and enemyIndex are Hurt's own
        /// arguments, bound by name, and __state is the pre-hit health from Prefix.
        /// </summary>
        private static void Postfix(PlayerHealth __instance, int damage, bool savingGrace, int __state, int enemyIndex = -1)
        {
            try
            {
                if (!REPOEventManager.SharedPain || !SemiFunc.RunIsLevel())
                    return;

                // In multiplayer only the master client goes on to spread the damage; in
                // single-player this check never stops it.
                if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient)
                    return;

                if (damage <= 0)
                    return;

                PlayerAvatar playerAvatar = (PlayerAvatar)FI_playerAvatar.GetValue(__instance);
                if (playerAvatar == null)
                    return;

                int currentHealth = (int)FI_health.GetValue(__instance);
                bool isDisabled = (bool)FI_isDisabled.GetValue(playerAvatar);

                // A hit that downed or disabled the victim is not shared, so a killing blow does
                // not also cut into every teammate; nor is one the game ignored (no health lost).
                if (currentHealth <= 0 || isDisabled || currentHealth >= __state)
                    return;

                // A quarter of the requested damage, rounded up: damage 10 gives 2.5, so 3; damage
                // 1 gives 0.25, so 1. The share comes from the damage argument, not from the
                // health the victim actually lost.
                int sharedDamage = Mathf.CeilToInt(damage * 0.25f);

                if (sharedDamage <= 0)
                    return;

                // Each other player who is not disabled and still has health above zero takes the
                // same share; the victim is skipped by reference comparison.
                foreach (PlayerAvatar otherAvatar in GameDirector.instance.PlayerList)
                {
                    if (otherAvatar == playerAvatar)
                        continue;

                    bool otherDisabled = (bool)FI_isDisabled.GetValue(otherAvatar);
                    int otherHealth = (int)FI_health.GetValue(otherAvatar.playerHealth);

                    if (otherDisabled || otherHealth <= 0)
                        continue;

                    // HurtOther gets the rounded share, a zero position, false, and the same
                    // enemyIndex that was passed into Hurt.
                    otherAvatar.playerHealth.HurtOther(sharedDamage, Vector3.zero, false, enemyIndex);

                    string sourceName = (string)FI_playerName.GetValue(playerAvatar);
                    string targetName = (string)FI_playerName.GetValue(otherAvatar);

                    REPOConomyPlugin.Logger.LogInfo(
                        $"[SharedPain] 💔 {sourceName} shared {sharedDamage} damage with {targetName}"
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a reflected field that was not found and left a null
                // FieldInfo, is logged with its message only. Teammates already hurt earlier in
                // the loop stay hurt, and the victim's own hit stands as the game applied it.
                REPOConomyPlugin.Logger.LogError($"[SharedPain] Error in Hurt patch: {ex.Message}");
            }
        }

        /// <summary>
        /// Nothing to clear: the class keeps only its readonly field handles.
        /// </summary>
        public static void Reset() { }
    }

    // ============================================================
    // Shared Healing - После лечения 50% к других игрокам
    // ============================================================
    
    [HarmonyPatch(typeof(PlayerHealth), "Heal")]
    public static class Patch_SharedHealing
    {
        /// <summary>
        /// No health handle is needed here because the heal is shared without checking anyone's
        /// health.
        /// </summary>
        private static readonly FieldInfo FI_playerAvatar = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        private static readonly FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo FI_playerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");

        /// <summary>
        /// Runs after Heal, with healAmount and effect bound by name. There is no prefix, so the
        /// share is passed on whether or not the heal actually raised the player's health.
        /// </summary>
        private static void Postfix(PlayerHealth __instance, int healAmount, bool effect)
        {
            try
            {
                if (!REPOEventManager.SharedHealing || !SemiFunc.RunIsLevel())
                    return;

                if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient)
                    return;

                if (healAmount <= 0)
                    return;

                PlayerAvatar playerAvatar = (PlayerAvatar)FI_playerAvatar.GetValue(__instance);
                if (playerAvatar == null)
                    return;

                // A disabled healer shares nothing.
                bool playerDisabled = (bool)FI_isDisabled.GetValue(playerAvatar);
                if (playerDisabled)
                    return;

                // Half the heal, rounded down: healAmount 5 gives 2.5, so 2; healAmount 1 gives
                // 0.5, so 0, and the next check then stops the share entirely.
                int sharedHealAmount = Mathf.FloorToInt(healAmount * 0.5f);

                if (sharedHealAmount <= 0)
                    return;

                foreach (PlayerAvatar otherAvatar in GameDirector.instance.PlayerList)
                {
                    if (otherAvatar == playerAvatar)
                        continue;

                    // Only disabled players are skipped; unlike the damage loop, players whose
                    // health is zero are not filtered here.
                    bool otherDisabled = (bool)FI_isDisabled.GetValue(otherAvatar);

                    if (otherDisabled)
                        continue;

                    // The caller's effect flag is forwarded unchanged.
                    otherAvatar.playerHealth.HealOther(sharedHealAmount, effect);

                    string sourceName = (string)FI_playerName.GetValue(playerAvatar);
                    string targetName = (string)FI_playerName.GetValue(otherAvatar);

                    REPOConomyPlugin.Logger.LogInfo(
                        $"[SharedHealing] 💚 {sourceName} shared {sharedHealAmount} healing with {targetName}"
                    );
                }
            }
            catch (Exception ex)
            {
                // A failure ends the loop; players already healed keep their heal.
                REPOConomyPlugin.Logger.LogError($"[SharedHealing] Error in Heal patch: {ex.Message}");
            }
        }

        public static void Reset() { }
    }

    // ============================================================
    // Low Health = Speed Boost - Чем меньше HP, тем быстрее
    // ============================================================
    
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class Patch_LowHealthSpeedBoost
    {
        /// <summary>
        /// The playerOriginal* fields are the base that the multiplier is applied to, so repeated
        /// frames never compound the boost.
        /// </summary>
        private static readonly FieldInfo FI_playerAvatarScript = AccessTools.Field(typeof(PlayerController), "playerAvatarScript");
        private static readonly FieldInfo FI_MoveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        private static readonly FieldInfo FI_SprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        private static readonly FieldInfo FI_CrouchSpeed = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
        private static readonly FieldInfo FI_playerOriginalMoveSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        private static readonly FieldInfo FI_playerOriginalSprintSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        private static readonly FieldInfo FI_playerOriginalCrouchSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalCrouchSpeed");
        private static readonly FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo FI_maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo FI_playerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        private static readonly FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        /// <summary>
        /// Health fraction at the last applied update. The start value of -1 differs from any real
        /// fraction by at least 1, so the first frame always applies; Reset restores it so a new
        /// run reapplies.
        /// </summary>
        private static float lastHealthPercent = -1f;

        /// <summary>
        /// Runs after every physics step of each PlayerController, but acts only for the local
        /// player's controller.
        /// </summary>
        private static void Postfix(PlayerController __instance)
        {
            try
            {
                if (!REPOEventManager.LowHealthSpeedBoost || !SemiFunc.RunIsLevel())
                    return;

                PlayerAvatar playerAvatar = (PlayerAvatar)FI_playerAvatarScript.GetValue(__instance);
                if (playerAvatar == null)
                {
                    // Throttled to one message per 300 frames so that a per-step null does not
                    // flood the log.
                    if (Time.frameCount % 300 == 0)
                        REPOConomyPlugin.Logger.LogInfo("[ValuableEncumbrance] Player avatar is null");
                    return;
                }

                if (playerAvatar.playerHealth == null)
                {
                    if (Time.frameCount % 300 == 0)
                        REPOConomyPlugin.Logger.LogInfo("[ValuableEncumbrance] Player health is null");
                    return;
                }

                // Check if this is the local player
                if (!(bool)FI_isLocal.GetValue(playerAvatar))
                {
                    if (Time.frameCount % 300 == 0)
                        REPOConomyPlugin.Logger.LogInfo("[ValuableEncumbrance] Not local player");
                    return;
                }

                // Get health
                int health = (int)FI_health.GetValue(playerAvatar.playerHealth);
                int maxHealth = (int)FI_maxHealth.GetValue(playerAvatar.playerHealth);
                // Health is cast to float before dividing, so 30/100 gives 0.3 rather than 0. Lerp
                // below then uses t = 0.7, giving 1 + 1.5 × 0.7 = 2.05x. A maxHealth of 0 yields
                // infinity or, at 0/0, NaN.
                float healthPercent = (float)health / maxHealth;

                // Only update if health changed significantly
                if (Mathf.Abs(healthPercent - lastHealthPercent) < 0.01f)
                    return;

                // Stored before validation and before the speed write, so a frame that returns
                // early below is not retried until health moves by another 0.01.
                lastHealthPercent = healthPercent;

                // Speed multiplier: 1.0x at 100% health, 2.5x at 0% health
                // At 50% health: 1.75x, at 25% health: 2.125x
                float speedMultiplier = Mathf.Lerp(1.0f, 2.5f, 1.0f - healthPercent);

                // Validate speed multiplier
                if (float.IsNaN(speedMultiplier) || float.IsInfinity(speedMultiplier) || speedMultiplier <= 0)
                {
                    // Mathf.Lerp clamps its third argument to 0..1, so an infinite fraction ends
                    // up at 1.0x and passes; a NaN fraction from 0/0 is what stops here.
                    REPOConomyPlugin.Logger.LogWarning($"[LowHealthSpeedBoost] Invalid speedMultiplier: {speedMultiplier}, healthPercent: {healthPercent}");
                    return;
                }

                // Get original speeds
                float originalMoveSpeed = (float)FI_playerOriginalMoveSpeed.GetValue(__instance);
                float originalSprintSpeed = (float)FI_playerOriginalSprintSpeed.GetValue(__instance);
                float originalCrouchSpeed = (float)FI_playerOriginalCrouchSpeed.GetValue(__instance);

                // Validate original speeds
                if (originalMoveSpeed <= 0 || originalSprintSpeed <= 0 || originalCrouchSpeed <= 0)
                    return;

                // Apply speed boost
                float moveSpeed = originalMoveSpeed * speedMultiplier;
                float sprintSpeed = originalSprintSpeed * speedMultiplier;
                float crouchSpeed = originalCrouchSpeed * speedMultiplier;

                // The speeds are written only on frames where the fraction moved. On frames in
                // between they are left as they are, so another writer's value stays until health
                // changes again.
                FI_MoveSpeed.SetValue(__instance, moveSpeed);
                FI_SprintSpeed.SetValue(__instance, sprintSpeed);
                FI_CrouchSpeed.SetValue(__instance, crouchSpeed);

                // Log significant changes
                if (Mathf.Abs(speedMultiplier - 1.0f) > 0.01f)
                {
                    // The name is read only when logging, which happens when the multiplier
                    // differs from 1 by more than 0.01; at full health it never does.
                    string playerName = (string)FI_playerName.GetValue(playerAvatar);
                    REPOConomyPlugin.Logger.LogInfo(
                        $"[LowHealthSpeedBoost] {playerName}: {health}/{maxHealth} ({healthPercent:P0}) → {speedMultiplier:F2}x speed"
                    );
                }
            }
            catch (Exception ex)
            {
                // Logged on every step that fails; the speeds stay as they were.
                REPOConomyPlugin.Logger.LogError($"[LowHealthSpeedBoost] Error in FixedUpdate patch: {ex.Message}");
            }
        }

        public static void Reset()
        {
            // Forces the next FixedUpdate to recompute and reapply, since no real fraction lies
            // within 0.01 of -1.
            lastHealthPercent = -1f;
        }
    }

    // ============================================================
    // Valuable Encumbrance - Носить ценные предметы = иметь вес
    // ============================================================
    
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class Patch_ValuableEncumbrance
    {
        private static readonly FieldInfo FI_playerAvatarScript = AccessTools.Field(typeof(PlayerController), "playerAvatarScript");
        private static readonly FieldInfo FI_MoveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        private static readonly FieldInfo FI_SprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        private static readonly FieldInfo FI_CrouchSpeed = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
        private static readonly FieldInfo FI_playerOriginalMoveSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        private static readonly FieldInfo FI_playerOriginalSprintSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        private static readonly FieldInfo FI_playerOriginalCrouchSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalCrouchSpeed");
        private static readonly FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo FI_physGrabber = AccessTools.Field(typeof(PlayerAvatar), "physGrabber");
        /// <summary>
        /// Not readonly: it is assigned in the static constructor and stays null if PhysGrabber has
        /// no such field, which the postfix checks on each step.
        /// </summary>
        private static FieldInfo FI_grabbedObject;

        /// <summary>
        /// Runs once before the class is first used, resolving the grabbed-object field and logging
        /// whether it was found.
        /// </summary>
        static Patch_ValuableEncumbrance()
        {
            FI_grabbedObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
            REPOConomyPlugin.Logger.LogInfo($"[ValuableEncumbrance] grabbedObject field found: {FI_grabbedObject != null}");
        }

        /// <summary>
        /// On each step that reaches the end, rewrites all three speeds for the local player,
        /// including the plain originals when nothing valuable is held.
        /// </summary>
        private static void Postfix(PlayerController __instance)
        {
            try
            {
                if (!REPOEventManager.ValuableEncumbrance || !SemiFunc.RunIsLevel())
                    return;

                PlayerAvatar playerAvatar = (PlayerAvatar)FI_playerAvatarScript.GetValue(__instance);
                if (playerAvatar == null)
                    return;

                if (!(bool)FI_isLocal.GetValue(playerAvatar))
                    return;

                // Accumulators for the carried load. They stay 0 when nothing, or a non-valuable
                // object, is held, which yields a 1.0x multiplier.
                float totalMass = 0f;
                float totalValuableValue = 0f;

                // Get grabbed object from PhysGrabber
                try
                {
                    var physGrabber = (PhysGrabber)FI_physGrabber?.GetValue(playerAvatar);
                    if (physGrabber == null)
                    {
                        if (Time.frameCount % 300 == 0)
                            REPOConomyPlugin.Logger.LogInfo("[ValuableEncumbrance] PhysGrabber is null");
                        // This return leaves the whole postfix, so no speed is written on that
                        // step.
                        return;
                    }

                    if (FI_grabbedObject == null)
                    {
                        if (Time.frameCount % 300 == 0)
                            REPOConomyPlugin.Logger.LogWarning("[ValuableEncumbrance] grabbedObject field not found");
                        return;
                    }

                    var grabbedObjectValue = FI_grabbedObject.GetValue(physGrabber);
                    // A null value means nothing is held, and the load stays 0.
                    if (grabbedObjectValue != null)
                    {
                        // Try to get PhysGrabObject - could be direct object or wrapped in Rigidbody
                        PhysGrabObject grabbedObject = null;
                        
                        // Try direct cast first
                        grabbedObject = grabbedObjectValue as PhysGrabObject;
                        
                        // If that fails, try to get PhysGrabObject from Rigidbody
                        if (grabbedObject == null)
                        {
                            var rb = grabbedObjectValue as Rigidbody;
                            if (rb != null)
                            {
                                // GetComponent searches only the Rigidbody's own GameObject, not
                                // its parents or children.
                                grabbedObject = rb.GetComponent<PhysGrabObject>();
                                if (grabbedObject != null)
                                {
                                    REPOConomyPlugin.Logger.LogInfo("[ValuableEncumbrance] Found PhysGrabObject from Rigidbody");
                                }
                            }
                        }

                        if (grabbedObject == null)
                        {
                            REPOConomyPlugin.Logger.LogWarning($"[ValuableEncumbrance] Could not get PhysGrabObject from grabbed object: {grabbedObjectValue.GetType()}");
                        }
                        else
                        {
                            // Only objects carrying a ValuableObject component add weight; other
                            // grabbed props leave the load at 0.
                            ValuableObject valuable = grabbedObject.GetComponent<ValuableObject>();

                            // If the grabbed object is valuable
                            if (valuable != null)
                            {
                                float mass = grabbedObject.rb.mass;
                                totalMass += mass;

                                // The value is read only for the log and has no effect on speed.
                                float value = (float)AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent").GetValue(valuable);
                                totalValuableValue += value;

                                REPOConomyPlugin.Logger.LogInfo(
                                    $"[ValuableEncumbrance] Found valuable: {grabbedObject.name}, mass {mass:F1}kg, value ${value:F0}"
                                );
                            }
                            else if (Time.frameCount % 300 == 0)
                            {
                                REPOConomyPlugin.Logger.LogInfo($"[ValuableEncumbrance] Object {grabbedObject.name} is not valuable");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors here are logged as warnings and do not stop the speed step; any mass
                    // added before the failure still counts.
                    REPOConomyPlugin.Logger.LogWarning($"[ValuableEncumbrance] Error accessing grabbed object: {ex.Message}");
                }

                // Calculate speed penalty based on the mass of the carried valuable
                // 0kg = 0% reduction, 8kg = 75% reduction

                float massForSpeed = Mathf.Min(totalMass, 8f);  // Cap at 8kg for speed calculation
                // Mass is capped at 8, so the multiplier stays within 0.25..1.0. For example, 4 kg
                // gives t = 0.5 and 1 − 0.75 × 0.5 = 0.625x, while 12 kg is capped to 8 and gives
                // 0.25x.
                float speedMultiplier = Mathf.Lerp(1.0f, 0.25f, massForSpeed / 8f);  // 1.0x to 0.25x speed

                // Get original speeds
                float originalMoveSpeed = (float)FI_playerOriginalMoveSpeed.GetValue(__instance);
                float originalSprintSpeed = (float)FI_playerOriginalSprintSpeed.GetValue(__instance);
                float originalCrouchSpeed = (float)FI_playerOriginalCrouchSpeed.GetValue(__instance);

                // The write is skipped while any original speed is zero or negative.
                if (originalMoveSpeed <= 0 || originalSprintSpeed <= 0 || originalCrouchSpeed <= 0)
                    return;

                // Apply encumbrance
                float moveSpeed = originalMoveSpeed * speedMultiplier;
                float sprintSpeed = originalSprintSpeed * speedMultiplier;
                float crouchSpeed = originalCrouchSpeed * speedMultiplier;

                // These writes replace whatever the low-health postfix or any other writer left
                // here, since both start from the same originals.
                FI_MoveSpeed.SetValue(__instance, moveSpeed);
                FI_SprintSpeed.SetValue(__instance, sprintSpeed);
                FI_CrouchSpeed.SetValue(__instance, crouchSpeed);

                // Logged on every step while a valuable is held.
                if (totalMass > 0)
                {
                    REPOConomyPlugin.Logger.LogInfo(
                        $"[ValuableEncumbrance] Total mass: {totalMass:F1}kg, Total value: ${totalValuableValue:F0} → {speedMultiplier:F2}x speed"
                    );
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ValuableEncumbrance] Error in FixedUpdate patch: {ex.Message}");
            }
        }

        public static void Reset()
        {
            // Nothing to reset
        }
    }
}
