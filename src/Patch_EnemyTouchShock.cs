/*
 * Shocks the local player who starts grabbing an enemy during the EnemyTouchShock event. The
 * GrabStarted postfix only records the grabber and the grabbed object, subject to a 1.5-second
 * cooldown per grabber. The PhysGrabber Update postfix of any local grabber then calls
 * ProcessPendingShocks, which forces the release, tumbles and knocks back the player, damages both
 * enemy and player, and shakes the camera. The two dictionaries and the set are shared between
 * these steps, and Reset clears them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
    public static class Patch_EnemyTouchShock
    {
        private static readonly FieldInfo FI_isEnemy = AccessTools.Field(typeof(PhysGrabObject), "isEnemy");
        private static readonly FieldInfo FI_enemyRigidbody = AccessTools.Field(typeof(PhysGrabObject), "enemyRigidbody");
        private static readonly FieldInfo FI_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        private static readonly FieldInfo FI_Health = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo FI_dead = AccessTools.Field(typeof(EnemyHealth), "dead");
        private static readonly FieldInfo FI_toggleGrab = AccessTools.Field(typeof(PhysGrabber), "toggleGrab");
        private static readonly FieldInfo FI_grabDisableTimer = AccessTools.Field(typeof(PhysGrabber), "grabDisableTimer");
        /// <summary>
        /// Time.time of each grabber's last queued shock. The cooldown is measured from the grab,
        /// not from when the shock lands.
        /// </summary>
        private static Dictionary<PhysGrabber, float> shockCooldowns = new Dictionary<PhysGrabber, float>();
        /// <summary>
        /// Grabbers waiting for ProcessPendingShocks, with the matching enemy object kept in
        /// pendingEnemies. Entries are added and removed as a pair.
        /// </summary>
        private static HashSet<PhysGrabber> pendingShocks = new HashSet<PhysGrabber>();
        private static Dictionary<PhysGrabber, PhysGrabObject> pendingEnemies = new Dictionary<PhysGrabber, PhysGrabObject>();
        private const float SHOCK_COOLDOWN = 1.5f;
        private const int ENEMY_DAMAGE = 15;
        private const int PLAYER_DAMAGE = 5;
        private const float TUMBLE_TIME = 1.5f;

        [HarmonyPostfix]
        private static void Postfix(PhysGrabObject __instance, PhysGrabber player)
        {
            if (!REPOEventManager.EnemyTouchShock)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (!player.isLocal)
            {
                return;
            }

            var isEnemy = (bool)(FI_isEnemy?.GetValue(__instance) ?? false);
            if (!isEnemy)
            {
                return;
            }

            // A grab within 1.5 s of the same grabber's previous queued shock is ignored and does
            // not restart the cooldown.
            if (shockCooldowns.ContainsKey(player))
            {
                if (Time.time - shockCooldowns[player] < SHOCK_COOLDOWN)
                {
                    return;
                }
            }

            shockCooldowns[player] = Time.time;
            pendingShocks.Add(player);
            pendingEnemies[player] = __instance;

            REPOConomyPlugin.Logger.LogInfo("[EnemyTouchShock] ⚡ Shock pending...");
        }

        /// <summary>
        /// Handles each queued grabber once and then removes it. A grabber that is no longer
        /// grabbing by this point is dropped without any shock.
        /// </summary>
        public static void ProcessPendingShocks()
        {
            if (pendingShocks.Count == 0)
            {
                return;
            }

            // Iterates over a copy because entries are removed from pendingShocks inside the loop.
            foreach (var player in pendingShocks.ToList())
            {
                if (player == null || !player.grabbed)
                {
                    pendingShocks.Remove(player);
                    pendingEnemies.Remove(player);
                    continue;
                }

                var physGrabObj = pendingEnemies.ContainsKey(player) ? pendingEnemies[player] : null;

                // After the forced release, toggleGrab is cleared and grabDisableTimer is set to 1
                // through reflection; if either field could not be found, the null-conditional
                // skips that write.
                player.ReleaseObject(-1, 0.5f);
                FI_toggleGrab?.SetValue(player, false);
                FI_grabDisableTimer?.SetValue(player, 1f);

                var playerAvatar = player.playerAvatar;
                var playerTumble = ReflectionHelper.GetPlayerTumble(playerAvatar);

                if (playerAvatar != null && playerTumble != null)
                {
                    // The tumble lasts TUMBLE_TIME (1.5 s). The knockback pushes the player away
                    // from the enemy with force 8, and a random spin of magnitude up to 5 is
                    // added.
                    playerTumble.TumbleRequest(true, false);
                    playerTumble.TumbleOverrideTime(TUMBLE_TIME);

                    if (physGrabObj != null)
                    {
                        var knockbackDir = (playerAvatar.transform.position - physGrabObj.transform.position).normalized;
                        playerTumble.TumbleForce(knockbackDir * 8f);
                    }

                    playerTumble.TumbleTorque(UnityEngine.Random.insideUnitSphere * 5f);
                }

                if (physGrabObj != null)
                {
                    var enemyRigidbody = FI_enemyRigidbody?.GetValue(physGrabObj) as EnemyRigidbody;
                    if (enemyRigidbody != null)
                    {
                        var enemy = enemyRigidbody.enemy;
                        if (enemy != null)
                        {
                            var hasHealth = (bool)(FI_HasHealth?.GetValue(enemy) ?? false);
                            if (hasHealth)
                            {
                                var enemyHealth = FI_Health?.GetValue(enemy) as EnemyHealth;
                                if (enemyHealth != null)
                                {
                                    // Dead enemies and enemies without health take no damage, but
                                    // the player is still hurt.
                                    var isDead = (bool)(FI_dead?.GetValue(enemyHealth) ?? false);
                                    if (!isDead)
                                    {
                                        var enemyPos = physGrabObj.transform.position;
                                        // The direction runs from the player to the enemy, or
                                        // straight up when the avatar is missing.
                                        var directionToPlayer = playerAvatar != null ? (enemyPos - playerAvatar.transform.position).normalized : Vector3.up;
                                        
                                        enemyHealth.Hurt(ENEMY_DAMAGE, directionToPlayer);
                                        REPOConomyPlugin.Logger.LogInfo($"[EnemyTouchShock] ⚡ Enemy took {ENEMY_DAMAGE} damage!");
                                    }
                                }
                            }
                        }
                    }
                }

                if (playerAvatar != null)
                {
                    var playerHealth = playerAvatar.GetComponent<PlayerHealth>();
                    if (playerHealth != null)
                    {
                        // The player's damage goes through PlayerHealth.Hurt, so player-side
                        // patches such as DamageTradeoff's 1.5× and Thorns also act on it.
                        playerHealth.Hurt(PLAYER_DAMAGE, false, -1, false);
                    }
                }

                if (GameDirector.instance != null)
                {
                    GameDirector.instance.CameraImpact.Shake(3f, 0.2f);
                    GameDirector.instance.CameraShake.Shake(2f, 0.3f);
                }

                REPOConomyPlugin.Logger.LogInfo($"[EnemyTouchShock] ⚡ SHOCKED! Player stunned for {TUMBLE_TIME}s");

                pendingShocks.Remove(player);
                pendingEnemies.Remove(player);
            }
        }

        public static void Reset()
        {
            shockCooldowns.Clear();
            pendingShocks.Clear();
            pendingEnemies.Clear();
            REPOConomyPlugin.Logger.LogInfo("[EnemyTouchShock] Reset");
        }
    }

    /// <summary>
    /// Drives ProcessPendingShocks from every local grabber's Update and has no event check of its
    /// own. The empty-set test inside returns at once when nothing is queued.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    public static class Patch_EnemyTouchShock_Processor
    {
        [HarmonyPostfix]
        private static void Postfix(PhysGrabber __instance)
        {
            if (!__instance.isLocal)
            {
                return;
            }

            Patch_EnemyTouchShock.ProcessPendingShocks();
        }
    }
}
