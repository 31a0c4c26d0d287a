/*
 * Applies event-driven changes to the local player's movement, energy and grab stats, and runs
 * timed loops for clumsy tumbles, random boosts, health regeneration and toxic air. A Harmony
 * postfix on PlayerController.Start waits one second on the local controller, multiplies the stats
 * once, then starts coroutines on that same controller. The regeneration and toxic-air loops are
 * tracked in static handle and owner fields, so a start is skipped while a live handle is held. A
 * second postfix on PlayerAvatar.ReviveRPC, for the local avatar only, stops those stored handles
 * and starts both loops again. The modifiers are gated by REPOEventManager flags and by
 * SemiFunc.RunIsLevel.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace REPOConomyMod
{
    /// <summary>
    /// Postfix holder for PlayerController.Start. All fields below are static, so they are shared
    /// across every controller instance and persist from one level to the next.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "Start")]
    public static class Patch_PlayerController_Start
    {
        /// <summary>
        /// Handle of the running regeneration loop. It is set when the loop starts, cleared by the
        /// loop itself when it exits, and cleared on a forced restart after StopCoroutine.
        /// </summary>
        private static Coroutine healthRegenerationCoroutine;
        private static Coroutine toxicAirCoroutine;
        /// <summary>
        /// Controller that started the regeneration loop. Unity's overloaded == makes a destroyed
        /// owner compare equal to null, so a new loop can start even if the old handle was never
        /// cleared.
        /// </summary>
        private static PlayerController healthRegenerationOwner;
        private static PlayerController toxicAirOwner;
        /// <summary>
        /// Looked up once, when the type is loaded. ClumsyCoroutine reads it so that a tumble is
        /// requested only when the player is not already tumbling.
        /// </summary>
        private static readonly FieldInfo FI_isTumbling = AccessTools.Field(typeof(PlayerTumble), "isTumbling");


        /// <summary>
        /// Runs after every PlayerController.Start but acts only for the local instance. The work
        /// goes into a coroutine hosted on that controller, which Unity stops when the controller's
        /// object is destroyed.
        /// </summary>
        static void Postfix(PlayerController __instance)
        {
            if (__instance != PlayerController.instance) return;
            __instance.StartCoroutine(ApplyModifiersDelayed(__instance));
        }

        private static IEnumerator ApplyModifiersDelayed(PlayerController controller)
        {
            yield return new WaitForSeconds(1f);
            // PlayerController.instance may point to a different controller after the one-second
            // wait, so the local check is repeated before anything is changed.
            if (controller != PlayerController.instance) yield break;

            REPOConomyPlugin.Logger.LogInfo("[EventModifiers] Applying modifiers...");

            // Order matters here. Speed is scaled before ApplyEnvStats, so both multiply the same
            // MoveSpeed: a speed multiplier of 1.2 with Tailwind turns 5 into 5 × 1.2 × 1.25 =
            // 7.5. Gravity sets JumpForce outright, so SpringyLegs then scales that fixed value,
            // for example 30 × 1.4 = 42 under low gravity.
            ApplySpeedModifier(controller);
            ApplyGravityModifier(controller);
            ApplyEnvStats(controller);

            // The clumsy and random-boost loops are not tracked in fields, so each call here
            // starts a new one. Each loop ends on its own once its flag clears or the run is no
            // longer a level.
            if (REPOEventManager.HasEvent("clumsy"))
                controller.StartCoroutine(ClumsyCoroutine(controller));

            if (REPOEventManager.RandomBoosts)
                controller.StartCoroutine(RandomBoostsCoroutine(controller));

            // With forceRestart false, any regeneration or toxic-air loop whose handle and owner
            // are still held is kept as it is.
            StartOrRestartStatusCoroutines(controller, forceRestart: false);
        }

        /// <summary>
        /// Started by the revive postfix. It restarts both status loops on the local controller
        /// with a forced restart.
        /// </summary>
        public static IEnumerator RestartStatusCoroutinesAfterRevive(PlayerController controller)
        {
            // Wait a tick and then a small delay before restarting.
            yield return null;
            yield return new WaitForSeconds(0.1f);

            // During the wait the controller may have been destroyed or replaced as the local
            // instance. Unity's null check covers the destroyed case.
            if (controller == null || controller != PlayerController.instance) yield break;

            StartOrRestartStatusCoroutines(controller, forceRestart: true);
        }

        /// <summary>
        /// With forceRestart, the stored handles are stopped and cleared first, so the checks below
        /// always start fresh loops for the active events. Without it, a loop is started only when
        /// none is held.
        /// </summary>
        private static void StartOrRestartStatusCoroutines(PlayerController controller, bool forceRestart)
        {
            if (controller == null) return;
            
            if (forceRestart)
            {
                if (healthRegenerationCoroutine != null)
                {
                    // Any exception from StopCoroutine is swallowed, so the handle is still
                    // cleared and a new loop can be started below.
                    try { controller.StopCoroutine(healthRegenerationCoroutine); } catch { }
                    healthRegenerationCoroutine = null;
                }
                if (toxicAirCoroutine != null)
                {
                    try { controller.StopCoroutine(toxicAirCoroutine); } catch { }
                    toxicAirCoroutine = null;
                }
            }

            // Starts a loop only if its event is active and no handle on a live controller is held.
            if (REPOEventManager.HealthRegeneration)
            {
                // The owner is assigned only here and is never reset. It reads as null once that
                // controller has been destroyed.
                if (healthRegenerationCoroutine == null || healthRegenerationOwner == null)
                {
                    healthRegenerationCoroutine = controller.StartCoroutine(HealthRegenerationCoroutine());
                    healthRegenerationOwner = controller;
                }
            }

            if (REPOEventManager.ToxicAir)
            {
                if (toxicAirCoroutine == null || toxicAirOwner == null)
                {
                    toxicAirCoroutine = controller.StartCoroutine(ToxicAirCoroutine());
                    toxicAirOwner = controller;
                }
            }
        }

        /// <summary>
        /// Multiplies stats in place, and the changes compound with ApplySpeedModifier and with
        /// each other. For example, Tailwind and NinjaCrouch together scale CrouchSpeed by 1.25 ×
        /// 2.2 = 2.75. An exception aborts the remaining modifiers and is only logged.
        /// </summary>
        private static void ApplyEnvStats(PlayerController controller)
        {
            if (!SemiFunc.RunIsLevel()) return;

            try
            {
                if (REPOEventManager.LongReach && PhysGrabber.instance != null)
                {
                    // These two values live on the shared PhysGrabber.instance rather than on the
                    // controller, so each call multiplies that object's current values again.
                    PhysGrabber.instance.grabRange *= 2.0f;
                    PhysGrabber.instance.grabStrength *= 1.5f;
                }

                if (REPOEventManager.BigLungs)
                {
                    // Current energy is refilled to the doubled maximum: an EnergyStart of 40
                    // becomes 80, and EnergyCurrent is set to 80.
                    controller.EnergyStart *= 2.0f;
                    controller.EnergyCurrent = controller.EnergyStart;
                }

                if (REPOEventManager.Tailwind)
                {
                    controller.MoveSpeed *= 1.25f;
                    controller.SprintSpeed *= 1.25f;
                    controller.CrouchSpeed *= 1.25f;
                }

                if (REPOEventManager.SpringyLegs)
                    controller.JumpForce *= 1.4f;

                if (REPOEventManager.NinjaCrouch)
                    controller.CrouchSpeed *= 2.2f;

                if (REPOEventManager.EnergizedAtmosphere)
                {
                    // Both fields are private and reached by reflection. The casts unbox them as
                    // float, so the fields must hold float values.
                    FieldInfo FI_amount = AccessTools.Field(typeof(PlayerController), "sprintRechargeAmount");
                    FieldInfo FI_time = AccessTools.Field(typeof(PlayerController), "sprintRechargeTime");
                    FI_amount.SetValue(controller, (float)FI_amount.GetValue(controller) * 3f);
                    FI_time.SetValue(controller, (float)FI_time.GetValue(controller) * 0.2f);
                }

                // The four air events are independent ifs, so several active at once multiply
                // together. ExhaustingAir plus FreshAir leave the recharge amount at 0.4 × 1.5 =
                // 0.6 and the recharge time at 2.0 × 0.7 = 1.4.
                if (REPOEventManager.ExhaustingAir)
                {
                    FieldInfo FI_amount = AccessTools.Field(typeof(PlayerController), "sprintRechargeAmount");
                    FieldInfo FI_time = AccessTools.Field(typeof(PlayerController), "sprintRechargeTime");
                    controller.EnergySprintDrain *= 1.6f;
                    FI_amount.SetValue(controller, (float)FI_amount.GetValue(controller) * 0.4f);
                    FI_time.SetValue(controller, (float)FI_time.GetValue(controller) * 2.0f);
                }

                if (REPOEventManager.StuffyAir)
                {
                    FieldInfo FI_amount = AccessTools.Field(typeof(PlayerController), "sprintRechargeAmount");
                    FieldInfo FI_time = AccessTools.Field(typeof(PlayerController), "sprintRechargeTime");
                    FI_amount.SetValue(controller, (float)FI_amount.GetValue(controller) * 0.6f);
                    FI_time.SetValue(controller, (float)FI_time.GetValue(controller) * 1.5f);
                }

                if (REPOEventManager.FreshAir)
                {
                    FieldInfo FI_amount = AccessTools.Field(typeof(PlayerController), "sprintRechargeAmount");
                    FieldInfo FI_time = AccessTools.Field(typeof(PlayerController), "sprintRechargeTime");
                    FI_amount.SetValue(controller, (float)FI_amount.GetValue(controller) * 1.5f);
                    FI_time.SetValue(controller, (float)FI_time.GetValue(controller) * 0.7f);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[EnvStats] " + ex.Message);
            }
        }

        /// <summary>
        /// Returns early when the multiplier is exactly 1.0 or the run is not a level. Otherwise
        /// move, sprint and crouch speed are scaled by the same factor: 0.8 turns a sprint speed of
        /// 10 into 8.
        /// </summary>
        private static void ApplySpeedModifier(PlayerController controller)
        {
            if (REPOEventManager.PlayerSpeedMultiplier == 1.0f || !SemiFunc.RunIsLevel()) return;
            try
            {
                float m = REPOEventManager.PlayerSpeedMultiplier;
                controller.MoveSpeed *= m;
                controller.SprintSpeed *= m;
                controller.CrouchSpeed *= m;
                REPOConomyPlugin.Logger.LogInfo($"[PlayerSpeed] Applied x{m}: Move={controller.MoveSpeed:F2}, Sprint={controller.SprintSpeed:F2}, Crouch={controller.CrouchSpeed:F2}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[PlayerSpeed] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets absolute gravity and jump values instead of multiples. low_gravity is checked
        /// first, so it wins if both events are active.
        /// </summary>
        private static void ApplyGravityModifier(PlayerController controller)
        {
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                if (REPOEventManager.HasEvent("low_gravity"))
                {
                    controller.CustomGravity = 10f;
                    controller.JumpForce = 30f;
                    REPOConomyPlugin.Logger.LogInfo("[Gravity] Low gravity applied");
                }
                else if (REPOEventManager.HasEvent("heavy_gravity"))
                {
                    controller.CustomGravity = 40f;
                    controller.JumpForce = 10f;
                    REPOConomyPlugin.Logger.LogInfo("[Gravity] Heavy gravity applied");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[Gravity] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 30 seconds, while clumsy is active and the run is a level, requests a tumble from
        /// the avatar's PlayerTumble. The loop exits at the first failed check, so leaving a level
        /// ends it rather than pausing it.
        /// </summary>
        private static IEnumerator ClumsyCoroutine(PlayerController controller)
        {
            REPOConomyPlugin.Logger.LogInfo("[Clumsy] Started coroutine");
            while (REPOEventManager.HasEvent("clumsy"))
            {
                yield return new WaitForSeconds(30f);
                if (!REPOEventManager.HasEvent("clumsy") || !SemiFunc.RunIsLevel()) break;

                try
                {
                    var avatar = controller.playerAvatarScript;
                    var tumble = ReflectionHelper.GetPlayerTumble(avatar);

                    // Unity's bool conversion skips destroyed avatar or tumble objects. The
                    // reflected isTumbling value is unboxed as bool.
                    if (avatar && tumble && !(bool)FI_isTumbling.GetValue(tumble))
                    {
                        REPOConomyPlugin.Logger.LogInfo("[Clumsy] Triggering tumble!");
                        tumble.TumbleRequest(true, false);
                    }
                }
                catch (System.Exception ex)
                {
                    REPOConomyPlugin.Logger.LogError("[Clumsy] Error: " + ex.Message);
                }
            }
            REPOConomyPlugin.Logger.LogInfo("[Clumsy] Ended coroutine");
        }

        /// <summary>
        /// Every 120 seconds picks one boost. Random.Range(0, 3) with int bounds excludes the upper
        /// bound, so 0, 1 and 2 are the only outcomes.
        /// </summary>
        private static IEnumerator RandomBoostsCoroutine(PlayerController controller)
        {
            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Started coroutine");
            while (REPOEventManager.RandomBoosts)
            {
                yield return new WaitForSeconds(120f);
                if (!REPOEventManager.RandomBoosts || !SemiFunc.RunIsLevel()) break;

                try
                {
                    int boostType = Random.Range(0, 3);
                    float duration = 30f;

                    switch (boostType)
                    {
                        case 0:
                            // Speed and jump boosts multiply the current values and schedule a
                            // matching division after duration seconds on the same controller. For
                            // example, a sprint speed of 10 goes to 15 and back to 10 thirty
                            // seconds later.
                            controller.MoveSpeed *= 1.5f;
                            controller.SprintSpeed *= 1.5f;
                            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Speed boost applied");
                            controller.StartCoroutine(RemoveSpeedBoost(controller, duration));
                            break;
                        case 1:
                            controller.JumpForce *= 1.5f;
                            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Jump boost applied");
                            controller.StartCoroutine(RemoveJumpBoost(controller, duration));
                            break;
                        case 2:
                            // Stamina is refilled to EnergyStart at once, so no removal timer is
                            // scheduled.
                            controller.EnergyCurrent = controller.EnergyStart;
                            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Stamina restored");
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    REPOConomyPlugin.Logger.LogError("[RandomBoosts] Error: " + ex.Message);
                }
            }
            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Ended coroutine");
        }

        /// <summary>
        /// Reverses the 1.5× speed boost after delay seconds. Nothing here checks the event or the
        /// level before dividing.
        /// </summary>
        private static IEnumerator RemoveSpeedBoost(PlayerController controller, float delay)
        {
            yield return new WaitForSeconds(delay);
            controller.MoveSpeed /= 1.5f;
            controller.SprintSpeed /= 1.5f;
            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Speed boost removed");
        }

        private static IEnumerator RemoveJumpBoost(PlayerController controller, float delay)
        {
            yield return new WaitForSeconds(delay);
            controller.JumpForce /= 1.5f;
            REPOConomyPlugin.Logger.LogInfo("[RandomBoosts] Jump boost removed");
        }

        /// <summary>
        /// Every 5 seconds in a level, raises each enabled player's private health by 1, up to
        /// maxHealth, across GameDirector.PlayerList. When the loop exits it clears the static
        /// handle, so StartOrRestartStatusCoroutines can start a new one.
        /// </summary>
        private static IEnumerator HealthRegenerationCoroutine()
        {
            REPOConomyPlugin.Logger.LogInfo("[HealthRegeneration] Started coroutine");
            FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
            FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
            FieldInfo FI_maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");

            while (REPOEventManager.HealthRegeneration)
            {
                yield return new WaitForSeconds(5f);
                if (!REPOEventManager.HealthRegeneration) break;

                if (SemiFunc.RunIsLevel())
                {
                    try
                    {
                        // This continue skips to the next iteration of the while loop, and so to
                        // the next 5-second wait, because the try block does not form a loop of
                        // its own.
                        if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) continue;
                        foreach (var player in GameDirector.instance.PlayerList)
                        {
                            // Disabled avatars, read through reflection, are skipped. Health and
                            // maxHealth are unboxed as int.
                            if (player == null || player.playerHealth == null || (bool)FI_isDisabled.GetValue(player)) continue;
                            int currentHealth = (int)FI_health.GetValue(player.playerHealth);
                            int maxHealth = (int)FI_maxHealth.GetValue(player.playerHealth);
                            // Health is capped at maxHealth: a player at 99 of 100 reaches 100 and
                            // is then left alone.
                            if (currentHealth < maxHealth)
                            {
                                FI_health.SetValue(player.playerHealth, currentHealth + 1);
                                REPOConomyPlugin.Logger.LogInfo($"[HealthRegeneration] Regenerated {player.name}: {currentHealth} -> {currentHealth + 1}");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        REPOConomyPlugin.Logger.LogError("[HealthRegeneration] Error: " + ex.Message);
                    }
                }
            }
            healthRegenerationCoroutine = null;
            REPOConomyPlugin.Logger.LogInfo("[HealthRegeneration] Ended coroutine");
        }

        /// <summary>
        /// Every 10 seconds in a level, takes 1 health from each enabled player but never below 1.
        /// Health 2 drops to 1, and health 1 is left alone, so this loop alone never brings health
        /// to 0.
        /// </summary>
        private static IEnumerator ToxicAirCoroutine()
        {
            REPOConomyPlugin.Logger.LogInfo("[ToxicAir] Started coroutine");
            FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
            FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");

            while (REPOEventManager.ToxicAir)
            {
                yield return new WaitForSeconds(10f);
                if (!REPOEventManager.ToxicAir) break;

                if (SemiFunc.RunIsLevel())
                {
                    try
                    {
                        if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) continue;
                        
                        foreach (var player in GameDirector.instance.PlayerList)
                        {
                            // Unity's bool conversion treats destroyed players or health
                            // components as missing, so they are skipped.
                            if (!player || !player.playerHealth || (bool)FI_isDisabled.GetValue(player)) continue;
                            
                            int currentHealth = (int)FI_health.GetValue(player.playerHealth);
                            if (currentHealth > 1)
                            {
                                FI_health.SetValue(player.playerHealth, currentHealth - 1);
                                REPOConomyPlugin.Logger.LogInfo($"[ToxicAir] Damaged {player.name}: {currentHealth} -> {currentHealth - 1}");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        REPOConomyPlugin.Logger.LogError("[ToxicAir] Error: " + ex.Message);
                    }
                }
            }
            // Clearing the handle on exit lets a later start or revive launch a fresh loop.
            toxicAirCoroutine = null;
            REPOConomyPlugin.Logger.LogInfo("[ToxicAir] Ended coroutine");
        }
    }

    // Restart environmental status coroutines after a player revive.
    // This prevents ToxicAir/HealthRegeneration coroutines from getting stuck after revive.
    [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
    public static class Patch_PlayerAvatar_Revive_RestartStatusCoroutines
    {
        /// <summary>
        /// A field that is not found stays null here. The postfix then reads the avatar as not
        /// local and does nothing.
        /// </summary>
        private static readonly FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null || PlayerController.instance == null) return;
                if (!(bool)(FI_isLocal?.GetValue(__instance) ?? false)) return;

                // The restart coroutine is hosted on the local controller, not on the avatar, so
                // it runs only as long as that controller exists.
                PlayerController.instance.StartCoroutine(Patch_PlayerController_Start.RestartStatusCoroutinesAfterRevive(PlayerController.instance));
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[EventModifiers] Revive restart error: " + ex.Message);
            }
        }
    }
}
