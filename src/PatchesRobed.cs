/*
 * Changes enemy and valuable behaviour through Harmony patches on the game's own classes. Each
 * patch first checks a flag or named event on REPOEventManager, and most also check
 * SemiFunc.RunIsLevel(), so outside a level the game runs unchanged. The pacifist patches either
 * skip the original method by returning false from a prefix, or clear the private target fields
 * that Harmony passes in by ref before each Update runs. The freeze patch keeps a timer in static
 * fields that every enemy shares. The explosive-valuable patch stores damage and radius per
 * instance ID in a static dictionary; other code reads it with GetExplosionParams and empties it
 * with Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // ============================================
    // [НОВОЕ] INVISIBLE ENEMIES
    // ============================================

    [HarmonyPatch(typeof(Enemy), "Start")]
    public static class Patch_InvisibleEnemies_Start
    {
        /// <summary>
        /// AccessTools looks this field up once, when the class is initialized, and finds it
        /// whatever its access level. If the lookup fails the value is null, and GetValue then
        /// throws inside the try below.
        /// </summary>
        private static FieldInfo FI_EnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");

        /// <summary>
        /// This postfix runs after Enemy.Start, so the visuals are hidden once the enemy has set
        /// itself up. The Update patch below hides them again every frame.
        /// </summary>
        static void Postfix(Enemy __instance)
        {
            // Both conditions must hold. When the event is off or no level is running, the enemy
            // keeps its normal appearance.
            if (!REPOEventManager.EnemiesInvisible || !SemiFunc.RunIsLevel())
                return;

            try
            {
                // The 'as' cast gives null when the field holds something that is not a
                // MonoBehaviour, and the enemy is then skipped without an error.
                MonoBehaviour enemyParent = FI_EnemyParent.GetValue(__instance) as MonoBehaviour;
                if (enemyParent != null)
                {
                    InvisibleEnemiesHelper.HideAllVisualComponents(enemyParent.transform);
                    REPOConomyPlugin.Logger.LogInfo($"[InvisibleEnemies] Made {__instance.name} invisible on Start");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so a failure here
                // leaves Enemy.Start's result intact.
                REPOConomyPlugin.Logger.LogError($"[InvisibleEnemies] Start Error: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Enemy), "Update")]
    public static class Patch_InvisibleEnemies_Update
    {
        /// <summary>
        /// Each static patch class keeps its own copy of the FieldInfo, because Harmony treats
        /// every class as a separate patch.
        /// </summary>
        private static FieldInfo FI_EnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");

        /// <summary>
        /// Runs after every Update of every enemy. Any renderer the enemy turns back on after Start
        /// is hidden again on the next frame. Unlike the Start patch it logs nothing on success,
        /// since it runs every frame.
        /// </summary>
        static void Postfix(Enemy __instance)
        {
            if (!REPOEventManager.EnemiesInvisible || !SemiFunc.RunIsLevel())
                return;

            try
            {
                MonoBehaviour enemyParent = FI_EnemyParent.GetValue(__instance) as MonoBehaviour;
                if (enemyParent != null)
                {
                    InvisibleEnemiesHelper.HideAllVisualComponents(enemyParent.transform);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[InvisibleEnemies] Update Error: {ex.Message}");
            }
        }
    }

    // ============================================
    // [НОВОЕ] PACIFIST ENEMIES
    // ============================================

    [HarmonyPatch]
    public static class PacifistPatches
    {
        // Утилита для сброса таргета врага
        private static void ResetEnemyAggro(Enemy enemy, ref PlayerAvatar target)
        {
            // Acts only while a target is set, so an enemy with no target is left alone. Writing
            // null through the ref clears the enemy's own field, because the patches below pass
            // that field in directly. Setting Idle and calling DisableChase(1f) stops the chase
            // that is under way.
            if (target != null && REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                target = null;
                enemy.CurrentState = EnemyState.Idle;
                enemy.DisableChase(1f);
            }
        }

        // --- SemiFunc & Base Enemy ---
        [HarmonyPatch(typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange")]
        [HarmonyPostfix]
        private static void SemiFunc_PlayerGetAllPlayerAvatarWithinRange_Postfix(ref List<PlayerAvatar> __result)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // The list is cleared in place, so every caller of
                // PlayerGetAllPlayerAvatarWithinRange receives an empty list and finds no player
                // in range.
                __result.Clear();
            }
        }

        /// <summary>
        /// Returning false skips the original method, so no chase target is set while the event is
        /// active.
        /// </summary>
        [HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
        [HarmonyPrefix]
        private static bool Enemy_SetChaseTarget_Prefix(PlayerAvatar playerAvatar)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The original is skipped. If it returns a value, Harmony leaves that value at its default
        /// because __result is not set here.
        /// </summary>
        [HarmonyPatch(typeof(EnemyOnScreen), "GetOnScreen")]
        [HarmonyPrefix]
        private static bool EnemyOnScreen_GetOnScreen_Prefix(PlayerAvatar _playerAvatar)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyVision), "VisionTrigger")]
        [HarmonyPrefix]
        private static bool EnemyVision_VisionTrigger_Prefix(int playerID, PlayerAvatar player, EnemyVision __instance)
        {
            // The entries for this playerID are reset before the original is skipped. Without
            // this, a sighting made before the event started would stay set in the arrays.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                if (__instance.VisionTriggered != null) __instance.VisionTriggered[playerID] = false;
                if (__instance.VisionsTriggered != null) __instance.VisionsTriggered[playerID] = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The three leading underscores make Harmony pass the enemy's private TargetPlayerAvatar
        /// field by ref, so ResetEnemyAggro writes to the real field.
        /// </summary>
        [HarmonyPatch(typeof(Enemy), "Update")]
        [HarmonyPrefix]
        private static void Enemy_Update_Prefix(Enemy __instance, ref PlayerAvatar ___TargetPlayerAvatar)
        {
            ResetEnemyAggro(__instance, ref ___TargetPlayerAvatar);
        }

        /// <summary>
        /// The per-class prefixes below all follow this pattern. Only the name of the injected
        /// field changes (playerTarget, targetPlayer or currentTarget), and each name must match
        /// that class's field exactly or Harmony cannot apply the patch.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAnimal), "Update")]
        [HarmonyPrefix]
        private static void EnemyAnimal_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyBangDirector), "Update")]
        [HarmonyPrefix]
        private static void EnemyBangDirector_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyBeamer), "Update")]
        [HarmonyPrefix]
        private static void EnemyBeamer_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyBirthdayBoy), "Update")]
        [HarmonyPrefix]
        private static void EnemyBirthdayBoy_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyBombThrower), "Update")]
        [HarmonyPrefix]
        private static void EnemyBombThrower_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyBowtie), "Update")]
        [HarmonyPrefix]
        private static void EnemyBowtie_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyCeilingEye), "Update")]
        [HarmonyPrefix]
        private static void EnemyCeilingEye_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemyElsa), "Update")]
        [HarmonyPrefix]
        private static void EnemyElsa_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        /// <summary>
        /// The whole OnHurt method is skipped, not only its targeting step. While the event is on,
        /// none of its other reactions to being hurt run.
        /// </summary>
        [HarmonyPatch(typeof(EnemyElsa), "OnHurt")]
        [HarmonyPrefix]
        private static bool EnemyElsa_OnHurt_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                ___playerTarget = null;
                return false; // Skip original method to prevent targeting
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyFloater), "Update")]
        [HarmonyPrefix]
        private static void EnemyFloater_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemyGnomeDirector), "Update")]
        [HarmonyPrefix]
        private static void EnemyGnomeDirector_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyHeadGrabber), "Update")]
        [HarmonyPrefix]
        private static void EnemyHeadGrabber_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyHeartHugger), "Update")]
        [HarmonyPrefix]
        private static void EnemyHeartHugger_Update_Prefix(Enemy __instance, ref PlayerAvatar ___currentTarget)
        {
            ResetEnemyAggro(__instance, ref ___currentTarget);
        }

        [HarmonyPatch(typeof(EnemyHidden), "Update")]
        [HarmonyPrefix]
        private static void EnemyHidden_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyOogly), "Update")]
        [HarmonyPrefix]
        private static void EnemyOogly_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemyRobe), "Update")]
        [HarmonyPrefix]
        private static void EnemyRobe_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        /// <summary>
        /// Skipping ChaseTimer also stops any other work the method does for as long as the event
        /// is active.
        /// </summary>
        [HarmonyPatch(typeof(EnemyRobe), "ChaseTimer")]
        [HarmonyPrefix]
        private static bool EnemyRobe_ChaseTimer_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // Prevent targeting without calling DisableChase to avoid delays
                ___targetPlayer = null;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyRunner), "Update")]
        [HarmonyPrefix]
        private static void EnemyRunner_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        /// <summary>
        /// Unlike the other Update prefixes, this one moves the enemy to Idle through the reflected
        /// UpdateState instead of calling ResetEnemyAggro. It does so only while a target is set,
        /// so UpdateState is not called every frame.
        /// </summary>
        [HarmonyPatch(typeof(EnemyShadow), "Update")]
        [HarmonyPrefix]
        private static void EnemyShadow_Update_Prefix(EnemyShadow __instance, ref PlayerAvatar ___playerTarget)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel() && ___playerTarget != null)
            {
                ___playerTarget = null;
                MI_Shadow_UpdateState.Invoke(__instance, new object[] { EnemyShadow.State.Idle });
            }
        }

        /// <summary>
        /// BendLogic is skipped entirely and the target is cleared, so the shadow enemy runs no
        /// bend behaviour while the event is active.
        /// </summary>
        [HarmonyPatch(typeof(EnemyShadow), "BendLogic")]
        [HarmonyPrefix]
        private static bool EnemyShadow_BendLogic_Prefix(EnemyShadow __instance, ref PlayerAvatar ___playerTarget)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                ___playerTarget = null;
                return false; // Skip original method
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemySlowMouth), "Update")]
        [HarmonyPrefix]
        private static void EnemySlowMouth_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemySlowWalker), "Update")]
        [HarmonyPrefix]
        private static void EnemySlowWalker_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemySpinny), "Update")]
        [HarmonyPrefix]
        private static void EnemySpinny_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyThinMan), "Update")]
        [HarmonyPrefix]
        private static void EnemyThinMan_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyTick), "Update")]
        [HarmonyPrefix]
        private static void EnemyTick_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyTricycle), "Update")]
        [HarmonyPrefix]
        private static void EnemyTricycle_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        /// <summary>
        /// The new state is rewritten by ref, so every SetState call becomes a change to Idle while
        /// the event is on. This includes calls made by these patches themselves. The player
        /// blocking the tricycle is cleared as well.
        /// </summary>
        [HarmonyPatch(typeof(EnemyTricycle), "SetState")]
        [HarmonyPrefix]
        private static void EnemyTricycle_SetState_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget, ref PlayerAvatar ___isBlockedByPlayerAvatar, ref EnemyTricycle.State newState)
        {
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                ___playerTarget = null;
                ___isBlockedByPlayerAvatar = null;
                newState = EnemyTricycle.State.Idle;
            }
        }

        [HarmonyPatch(typeof(EnemyTricycle), "StateAttack")]
        [HarmonyPrefix]
        private static bool EnemyTricycle_StateAttack_Prefix(EnemyTricycle __instance, ref PlayerAvatar ___playerTarget)
        {
            // SetState is patched itself, so the Invoke below goes through the SetState prefix
            // above. That prefix turns the requested Leave into Idle while the event is active.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // Prevent StateAttack from targeting players
                ___playerTarget = null;
                // Force a state change away from Attack
                MI_Tricycle_SetState.Invoke(__instance, new object[] { EnemyTricycle.State.Leave });
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyTricycle), "OnGrabbed")]
        [HarmonyPrefix]
        private static bool EnemyTricycle_OnGrabbed_Prefix(EnemyTricycle __instance)
        {
            // Grabbing the tricycle runs none of OnGrabbed, so the grab cannot give it a target.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                return false; // Skip original method to prevent direct targeting
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyRobe), "MoveTowardPlayer")]
        [HarmonyPrefix]
        private static bool EnemyRobe_MoveTowardPlayer_Prefix(EnemyRobe __instance)
        {
            // With the original skipped, overrideAgentLerp still counts down here. Example: at a
            // deltaTime of 0.016 the value falls by 0.016 / 0.01 = 1.6 per frame, and Mathf.Max
            // stops it at 0. The field is looked up on every call, and nothing is changed if the
            // lookup fails.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // Manual overrideAgentLerp decrement since we skip the original method
                var fieldInfo = AccessTools.Field(typeof(EnemyRobe), "overrideAgentLerp");
                if (fieldInfo != null)
                {
                    // The unboxing cast throws if the field is not a float. Nothing here catches
                    // that exception.
                    float value = (float)fieldInfo.GetValue(__instance);
                    fieldInfo.SetValue(__instance, Mathf.Max(0f, value - Time.deltaTime / 0.01f));
                }
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyRobe), "StateTargetPlayer")]
        [HarmonyPrefix]
        private static bool EnemyRobe_StateTargetPlayer_Prefix(EnemyRobe __instance)
        {
            // Skipping StateTargetPlayer leaves the robe enemy in that state without acting on it.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // Don't call MoveTowardPlayer or FacePlayer in StateTargetPlayer
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(EnemyTumbler), "Update")]
        [HarmonyPrefix]
        private static void EnemyTumbler_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemyUpscream), "Update")]
        [HarmonyPrefix]
        private static void EnemyUpscream_Update_Prefix(Enemy __instance, ref PlayerAvatar ___targetPlayer)
        {
            ResetEnemyAggro(__instance, ref ___targetPlayer);
        }

        [HarmonyPatch(typeof(EnemyValuableThrower), "Update")]
        [HarmonyPrefix]
        private static void EnemyValuableThrower_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        [HarmonyPatch(typeof(EnemyHunter), "Update")]
        [HarmonyPrefix]
        private static void EnemyHunter_Update_Prefix(EnemyHunter __instance)
        {
            // The player references held by the enemy's rigidbody are cleared, and the hunter is
            // sent back to Idle. Each non-null reference causes its own UpdateState call, so when
            // both are set UpdateState runs twice in one frame. Idle passes unchanged through the
            // UpdateState prefix below. When there is no rigidbody, nothing happens.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                EnemyRigidbody rb = FI_Enemy_Rigidbody.GetValue(__instance.enemy) as EnemyRigidbody;
                if (rb != null)
                {
                    object onTouchVal = FI_ERB_OnTouch.GetValue(rb);
                    object onGrabbedVal = FI_ERB_OnGrabbed.GetValue(rb);
                    
                    if (onTouchVal != null)
                    {
                        FI_ERB_OnTouch.SetValue(rb, null);
                        MI_Hunter_UpdateState.Invoke(__instance, new object[] { EnemyHunter.State.Idle });
                    }
                    if (onGrabbedVal != null)
                    {
                        FI_ERB_OnGrabbed.SetValue(rb, null);
                        MI_Hunter_UpdateState.Invoke(__instance, new object[] { EnemyHunter.State.Idle });
                    }
                }
            }
        }

        // Prevent initial state change to Attacking
        [HarmonyPatch(typeof(EnemyHunter), "UpdateState")]
        [HarmonyPrefix]
        private static bool EnemyHunter_UpdateState_Prefix(EnemyHunter __instance, EnemyHunter.State _state)
        {
            // Only the change to Attacking is intercepted. The field is set directly and the
            // original is skipped, so nothing beyond the field assignment happens for that change.
            // All other states go through normally.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel() && _state == EnemyHunter.State.Attacking)
            {
                // Force state to Idle instead of Attacking
                __instance.currentState = EnemyHunter.State.Idle;
                return false; // Skip state change
            }
            return true;
        }

        // EnemyDuck - SpawnBack alternative
        [HarmonyPatch(typeof(EnemyDuck), "Update")]
        [HarmonyPrefix]
        private static void EnemyDuck_Update_Prefix(Enemy __instance, ref PlayerAvatar ___playerTarget)
        {
            ResetEnemyAggro(__instance, ref ___playerTarget);
        }

        // EnemyDuck - prevent SpawnBack when grabbed
        [HarmonyPatch(typeof(EnemyDuck), "OnGrabbed")]
        [HarmonyPrefix]
        private static bool EnemyDuck_OnGrabbed_Prefix(EnemyDuck __instance)
        {
            // Grabbing the duck only sets currentState to Idle. The original OnGrabbed does not
            // run at all.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                __instance.currentState = EnemyDuck.State.Idle;
                return false; // Skip state change
            }
            return true;
        }

        // EnemyDuck - prevent SpawnBack state
        [HarmonyPatch(typeof(EnemyDuck), "UpdateState")]
        [HarmonyPrefix]
        private static void EnemyDuck_UpdateState_Prefix(ref EnemyDuck.State _state)
        {
            // Only SpawnBack is replaced, by rewriting the argument by ref. Every other requested
            // state reaches the original unchanged.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel() && _state == EnemyDuck.State.SpawnBack)
            {
                _state = EnemyDuck.State.Idle;
            }
        }

        // EnemyTick - prevent suck behavior
        [HarmonyPatch(typeof(EnemyTick), "Update")]
        [HarmonyPrefix]
        private static bool EnemyTick_Update_Prefix(EnemyTick __instance)
        {
            // This is a second prefix on EnemyTick.Update, besides the one above. It always
            // returns true, so the original Update still runs after both prefixes. It acts only
            // when the tick is in Suck: it clears the target and puts the tick back to Scan.
            // instantSuck is forced to false on every frame.
            if (REPOEventManager.EnemiesPacifist && SemiFunc.RunIsLevel())
            {
                // Prevent targeting by directly manipulating state
                if (__instance.currentState == EnemyTick.State.Suck)
                {
                    // Reset playerTarget without calling DisableChase
                    AccessTools.Field(typeof(EnemyTick), "playerTarget").SetValue(__instance, null);
                    // Reset state to Scan directly
                    __instance.currentState = EnemyTick.State.Scan;
                }
                
                // Ensure instant suck is disabled
                var fieldInfo = AccessTools.Field(typeof(EnemyTick), "instantSuck");
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(__instance, false);
                }
                
                // Allow original method to continue with other functionality
                return true;
            }
            return true;
        }

        /// <summary>
        /// These cached members are static initializers. They are set when the class is
        /// initialized, before any patch method reads them, even though they are declared after the
        /// methods.
        /// </summary>
        private static MethodInfo MI_Shadow_UpdateState = AccessTools.Method(typeof(EnemyShadow), "UpdateState");
        private static MethodInfo MI_Tricycle_SetState = AccessTools.Method(typeof(EnemyTricycle), "SetState");
        private static MethodInfo MI_Hunter_UpdateState = AccessTools.Method(typeof(EnemyHunter), "UpdateState");
        private static FieldInfo FI_Enemy_Rigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_ERB_OnTouch = AccessTools.Field(typeof(EnemyRigidbody), "onTouchPlayerAvatar");
        private static FieldInfo FI_ERB_OnGrabbed = AccessTools.Field(typeof(EnemyRigidbody), "onGrabbedPlayerAvatar");
    }

    // ============================================
    // [НОВОЕ] FROZEN ENEMIES
    // ============================================
    [HarmonyPatch(typeof(Enemy), "Update")]
    public static class Patch_FrozenEnemies
    {
        /// <summary>
        /// The MasterClient value is unboxed as a bool. If the lookup or the cast fails, the
        /// exception is caught and logged below.
        /// </summary>
        private static FieldInfo FI_MasterClient = AccessTools.Field(typeof(Enemy), "MasterClient");
        /// <summary>
        /// The timer and the flag are static and shared by every enemy. The timer advances only
        /// once per frame, however many enemies update.
        /// </summary>
        private static float freezeTimer = 0f;
        private static int lastTimerFrame = -1;
        /// <summary>
        /// Flips each time the timer passes 15 s, and enemies are frozen only when it flips to
        /// true. Traced: at 15 s it becomes true and enemies freeze; at 30 s it becomes false and
        /// nothing happens; at 45 s enemies freeze again. These statics are never reset here, so
        /// they carry over between levels.
        /// </summary>
        private static bool isFreezePeriod = false;

        static void Postfix(Enemy __instance)
        {
            if (!REPOEventManager.FrozenEnemies || !SemiFunc.RunIsLevel())
                return;

            try
            {
                // Only an instance with MasterClient set advances the timer. On other instances
                // the postfix returns here.
                bool isMaster = (bool)FI_MasterClient.GetValue(__instance);
                if (!isMaster)
                    return;

                // The first qualifying enemy to update in a frame advances the timer, and every
                // other enemy returns here. With 10 enemies and a deltaTime of 0.02, the timer
                // grows by 0.02 per frame, not 0.2.
                if (lastTimerFrame == Time.frameCount)
                    return;
                lastTimerFrame = Time.frameCount;

                freezeTimer += Time.deltaTime;

                // Each 15 seconds, freeze for 3 seconds
                if (freezeTimer >= 15f)
                {
                    freezeTimer = 0f;
                    isFreezePeriod = !isFreezePeriod;

                    if (isFreezePeriod)
                    {
                        // Every enemy in the scene is frozen, not only the one whose update
                        // crossed the threshold.
                        foreach (Enemy enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
                        {
                            // FindObjectsOfType collects every active Enemy in the scene once per
                            // freeze. Freeze is called on each with 3f, the period the log line
                            // reports.
                            enemy.Freeze(3f);
                        }
                        REPOConomyPlugin.Logger.LogInfo($"[FrozenEnemies] Froze all enemies for 3 seconds");
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[FrozenEnemies] Error: {ex.Message}");
            }
        }
    }

    // ============================================
    // [НОВОЕ] ENEMY MULTIPLICATION
    // ============================================
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class Patch_EnemyMultiplication
    {
        /// <summary>
        /// Runs after AmountSetup has filled totalAmount and enemyList. It applies only on the
        /// master client or in single player.
        /// </summary>
        static void Postfix(EnemyDirector __instance)
        {
            if (!REPOEventManager.EnemyMultiplication || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            try
            {
                FieldInfo FI_totalAmount = AccessTools.Field(typeof(EnemyDirector), "totalAmount");
                FieldInfo FI_enemyList = AccessTools.Field(typeof(EnemyDirector), "enemyList");

                int currentTotal = (int)FI_totalAmount.GetValue(__instance);
                // Mathf.RoundToInt sends .5 to the nearest even integer. So 3 becomes 4.5 and
                // rounds to 4, 5 becomes 7.5 and rounds to 8, and 1 becomes 1.5 and rounds to 2.
                int newTotal = Mathf.RoundToInt(currentTotal * 1.5f);
                
                // Increase total amount
                FI_totalAmount.SetValue(__instance, newTotal);

                // Add more enemies to the list by duplicating existing ones
                var enemyList = (List<EnemySetup>)FI_enemyList.GetValue(__instance);
                int originalCount = enemyList.Count;
                // The list grows by the same number that the total grew by. When the total is 0
                // the loop does not run.
                int additionalEnemies = newTotal - currentTotal;
                
                for (int i = 0; i < additionalEnemies; i++)
                {
                    // Entries are reused in order, cycling through the original ones. With 3
                    // original entries and 2 extra, entries 0 and 1 are appended. An empty list
                    // with a positive difference throws DivideByZeroException from the modulo,
                    // which the catch logs.
                    enemyList.Add(enemyList[i % originalCount]);
                }

                REPOConomyPlugin.Logger.LogInfo($"[EnemyMultiplication] Increased spawns x1.5: {currentTotal} -> {newTotal}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[EnemyMultiplication] Error: {ex.Message}");
            }
        }
    }

    // ============================================
    // [НОВОЕ] TINY/GIANT ENEMIES
    // ============================================
    [HarmonyPatch(typeof(Enemy), "Start")]
    public static class Patch_EnemySize
    {
        private static FieldInfo FI_EnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");

        /// <summary>
        /// The size events are checked by name and not through a dedicated flag. If both are
        /// active, only tiny_enemies applies because it is tested first.
        /// </summary>
        static void Postfix(Enemy __instance)
        {
            if (!SemiFunc.RunIsLevel())
                return;

            try
            {
                MonoBehaviour enemyParent = FI_EnemyParent.GetValue(__instance) as MonoBehaviour;
                if (enemyParent == null)
                    return;

                if (REPOEventManager.HasEvent("tiny_enemies"))
                {
                    // localScale is set outright, not multiplied, so it replaces any scale the
                    // parent had before.
                    enemyParent.transform.localScale = Vector3.one * 0.5f;
                    REPOConomyPlugin.Logger.LogInfo($"[TinyEnemies] {__instance.name} shrunk to 0.5x");
                }
                else if (REPOEventManager.HasEvent("giant_enemies"))
                {
                    enemyParent.transform.localScale = Vector3.one * 1.3f;
                    REPOConomyPlugin.Logger.LogInfo($"[GiantEnemies] {__instance.name} enlarged to 1.3x");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[EnemySize] Error: {ex.Message}");
            }
        }
    }

    // ============================================
    // [НОВОЕ] INSTANT RESPAWN
    // ============================================
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_InstantRespawn
    {
        /// <summary>
        /// Runs after Despawn and halves whatever DespawnedTimer holds at that point. Example: 20
        /// becomes 10.
        /// </summary>
        static void Postfix(EnemyParent __instance)
        {
            if (!SemiFunc.RunIsLevel())
                return;

            if (REPOEventManager.InstantRespawn)
            {
                float originalTimer = __instance.DespawnedTimer;
                __instance.DespawnedTimer = originalTimer * 0.5f; // -50%
                
                REPOConomyPlugin.Logger.LogInfo($"[InstantRespawn] {__instance.enemyName}: DespawnedTimer {originalTimer:F2} -> {__instance.DespawnedTimer:F2} (-50%)");
            }
        }
    }

    // ============================================
    // [НОВОЕ] PERSISTENT ENEMIES
    // ============================================
    [HarmonyPatch(typeof(EnemyParent), "Spawn")]
    public static class Patch_PersistentEnemies
    {
        static void Postfix(EnemyParent __instance)
        {
            if (!SemiFunc.RunIsLevel())
                return;

            if (REPOEventManager.PersistentEnemies)
            {
                // float.MaxValue is the largest value the timer can hold, so the spawned timer
                // cannot count down to zero in a level.
                __instance.SpawnedTimer = float.MaxValue;
                REPOConomyPlugin.Logger.LogInfo($"[PersistentEnemies] {__instance.enemyName}: SpawnedTimer set to infinity to prevent despawn");
            }
        }
    }

    // ============================================
    // [НОВОЕ] EXPLOSIVE VALUABLES
    // ============================================
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_ExplosiveValuables_Setup
    {
        private static FieldInfo FI_DollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Keyed by Unity instance ID. Entries stay until Reset clears them, so one from an earlier
        /// valuable remains until then.
        /// </summary>
        private static Dictionary<int, (int damage, float radius)> explosionParams = new Dictionary<int, (int, float)>();
        
        /// <summary>
        /// Priority.Last makes this postfix run after any other postfix on DollarValueSetLogic. It
        /// therefore reads the dollar value after those postfixes have changed it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.ExplosiveValuables || !SemiFunc.RunIsLevel())
                return;

            int instanceId = __instance.GetInstanceID();
            
            // Check if this valuable was processed by our economy system
            if (REPOConomyPlugin.ProcessedByEconomy.Contains(instanceId))
            {
                float value = (float)FI_DollarValueCurrent.GetValue(__instance);
                
                // Store explosion parameters based on the actual value set by our economy system
                int baseDamage = 25 + Mathf.FloorToInt(value / 500f * 2.5f);
                float baseRadius = 0.5f + Mathf.FloorToInt(value / 500f) * 0.025f;
                
                // A repeated call for the same valuable overwrites its entry, so the last value
                // set wins.
                explosionParams[instanceId] = (baseDamage, baseRadius);
                
                REPOConomyPlugin.Logger.LogInfo($"[ExplosiveValuables] Setup: valuable {instanceId}, value={value:F0}, damage={baseDamage}, radius={baseRadius:F2}");
            }
        }

        public static (int damage, float radius)? GetExplosionParams(int instanceId)
        {
            // The cast to the nullable tuple lets both branches of the conditional share one type.
            // A missing ID returns null rather than a zero tuple.
            return explosionParams.TryGetValue(instanceId, out var parameters) ? parameters : ((int, float)?)null;
        }

        public static void Reset()
        {
            // Empties the whole table in one step. This class never calls it itself.
            explosionParams.Clear();
        }
    }

}
