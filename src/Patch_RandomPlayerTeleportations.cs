/*
 * Periodically teleports the local player to a random nearby spot that passes safety checks. A
 * Harmony postfix on PlayerAvatar.Update runs every frame and skips avatars that are not local,
 * are disabled or dead, or stand in the truck or an extraction point. For the rest it advances a
 * timer per avatar against a random interval of 30 to 60 seconds. When the interval elapses,
 * FindSafeTeleportPosition tries level points, then random navmesh samples, then the avatar's last
 * navmesh position, then the nearest navmesh point, and TeleportPlayer moves every body and
 * transform that holds the player's position. Reset clears the shared timer tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerAvatar), "Update")]
    public static class Patch_RandomPlayerTeleportations
    {
        /// <summary>
        /// These bound GetRandomTeleportInterval, in seconds of accumulated frame time.
        /// </summary>
        private const float MIN_TELEPORT_INTERVAL = 30f;
        private const float MAX_TELEPORT_INTERVAL = 60f;
        /// <summary>
        /// This is the number of random-sample tries in the second stage of
        /// FindSafeTeleportPosition.
        /// </summary>
        private const int MAX_TELEPORT_ATTEMPTS = 20;

        /// <summary>
        /// Elapsed time and target interval for each avatar. Both are created on the first eligible
        /// frame and cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, float> teleportTimers = new Dictionary<PlayerAvatar, float>();
        private static readonly Dictionary<PlayerAvatar, float> nextTeleportIntervals = new Dictionary<PlayerAvatar, float>();

        /// <summary>
        /// Private fields read or written by reflection. A field that is not found falls back to
        /// the ?? default at each use, such as not local, not dead, or a last-navmesh timer of 999.
        /// </summary>
        private static readonly FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        private static readonly FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo FI_deadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo FI_playerName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        private static readonly FieldInfo FI_LastNavmeshPosition = AccessTools.Field(typeof(PlayerAvatar), "LastNavmeshPosition");
        private static readonly FieldInfo FI_LastNavMeshPositionTimer = AccessTools.Field(typeof(PlayerAvatar), "LastNavMeshPositionTimer");
        private static readonly FieldInfo FI_playerRb = AccessTools.Field(typeof(PlayerAvatar), "rb");
        private static readonly FieldInfo FI_clientPosition = AccessTools.Field(typeof(PlayerAvatar), "clientPosition");
        private static readonly FieldInfo FI_clientPositionCurrent = AccessTools.Field(typeof(PlayerAvatar), "clientPositionCurrent");
        private static readonly FieldInfo FI_clientRotation = AccessTools.Field(typeof(PlayerAvatar), "clientRotation");
        private static readonly FieldInfo FI_clientRotationCurrent = AccessTools.Field(typeof(PlayerAvatar), "clientRotationCurrent");
        private static readonly FieldInfo FI_inTruck = AccessTools.Field(typeof(RoomVolumeCheck), "inTruck");
        private static readonly FieldInfo FI_inExtractionPoint = AccessTools.Field(typeof(RoomVolumeCheck), "inExtractionPoint");
        private static readonly FieldInfo FI_tumble_physGrabObject = AccessTools.Field(typeof(PlayerTumble), "physGrabObject");
        private static readonly FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");

        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            if (!REPOEventManager.RandomPlayerTeleportations) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance == null) return;
            // Only the avatar flagged as local is ever moved.
            if (!(bool)(FI_isLocal?.GetValue(__instance) ?? false)) return;
            if ((bool)(FI_isDisabled?.GetValue(__instance) ?? false)) return;
            if ((bool)(FI_deadSet?.GetValue(__instance) ?? false)) return;

            // Every early return happens before the timer advances, so time spent dead, disabled,
            // in the truck or in an extraction point pauses the countdown rather than resetting
            // it.
            if (__instance.RoomVolumeCheck != null)
            {
                bool inTruck = (bool)(FI_inTruck?.GetValue(__instance.RoomVolumeCheck) ?? false);
                bool inExtraction = (bool)(FI_inExtractionPoint?.GetValue(__instance.RoomVolumeCheck) ?? false);
                if (inTruck || inExtraction) return;
            }

            if (!teleportTimers.ContainsKey(__instance))
            {
                teleportTimers[__instance] = 0f;
                nextTeleportIntervals[__instance] = GetRandomTeleportInterval();
            }

            // Example: with an interval of 42.3, the teleport fires on the first frame the summed
            // deltaTime reaches 42.3. The timer then restarts at 0 with a new interval.
            teleportTimers[__instance] += Time.deltaTime;

            float nextInterval;
            // If the interval entry is missing, a value is drawn here but not stored, so the entry
            // stays missing until the timer fires.
            if (!nextTeleportIntervals.TryGetValue(__instance, out nextInterval))
                nextInterval = GetRandomTeleportInterval();

            if (teleportTimers[__instance] >= nextInterval)
            {
                // Timer and interval are renewed before the attempt, so a failed search still
                // waits a full new interval before the next try.
                teleportTimers[__instance] = 0f;
                nextTeleportIntervals[__instance] = GetRandomTeleportInterval();
                TryTeleportPlayer(__instance);
            }
        }

        private static void TryTeleportPlayer(PlayerAvatar playerAvatar)
        {
            Vector3 safePosition = FindSafeTeleportPosition(playerAvatar);

            // Vector3.zero means nothing was found. Every found position is lifted 0.2 upward, so
            // a real result never equals it.
            if (safePosition == Vector3.zero)
            {
                string name = (string)(FI_playerName?.GetValue(playerAvatar) ?? "Unknown");
                REPOConomyPlugin.Logger.LogWarning("[RandomTeleport] No safe position for " + name);
                return;
            }

            TeleportPlayer(playerAvatar, safePosition);
            string playerName = (string)(FI_playerName?.GetValue(playerAvatar) ?? "Unknown");
            REPOConomyPlugin.Logger.LogInfo("[RandomTeleport] " + playerName + " teleported!");
        }

        /// <summary>
        /// Writes the same target into every place that holds the player's position: the tumble
        /// physics object, the avatar's rigidbody and transform, the client position and rotation
        /// fields, and the PlayerController transform and rigidbody. Rotation is kept as it was,
        /// and velocities are zeroed so no motion carries across the jump.
        /// </summary>
        private static void TeleportPlayer(PlayerAvatar playerAvatar, Vector3 position)
        {
            try
            {
                Quaternion keepRotation = playerAvatar.transform.rotation;
                Vector3 targetPos = position;
                // The tumble object is placed 0.3 above the target.
                Vector3 tumbleTarget = targetPos + Vector3.up * 0.3f;

                PlayerTumble tumble = ReflectionHelper.GetPlayerTumble(playerAvatar);
                if (tumble != null)
                {
                    PhysGrabObject physObj = FI_tumble_physGrabObject?.GetValue(tumble) as PhysGrabObject;
                    if (physObj != null) physObj.Teleport(tumbleTarget, keepRotation);
                }

                Rigidbody rb = FI_playerRb?.GetValue(playerAvatar) as Rigidbody;
                if (rb != null)
                {
                    rb.position = targetPos;
                    rb.rotation = keepRotation;
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }

                playerAvatar.transform.position = targetPos;
                playerAvatar.transform.rotation = keepRotation;
                FI_clientPosition?.SetValue(playerAvatar, targetPos);
                FI_clientPositionCurrent?.SetValue(playerAvatar, targetPos);
                FI_clientRotation?.SetValue(playerAvatar, keepRotation);
                FI_clientRotationCurrent?.SetValue(playerAvatar, keepRotation);

                if (PlayerController.instance != null)
                {
                    PlayerController.instance.transform.position = targetPos;
                    PlayerController.instance.transform.rotation = keepRotation;
                    if (PlayerController.instance.rb != null)
                    {
                        PlayerController.instance.rb.position = targetPos;
                        PlayerController.instance.rb.rotation = keepRotation;
                        PlayerController.instance.rb.velocity = Vector3.zero;
                        PlayerController.instance.rb.angularVelocity = Vector3.zero;
                    }
                }

                playerAvatar.FallDamageResetSet(2f);

                if (tumble != null)
                    tumble.TumbleRequest(false, false);

                // The teleport effect is spawned at the target only when the asset manager and its
                // prefab both exist.
                if (AssetManager.instance != null && AssetManager.instance.prefabTeleportEffect != null)
                    UnityEngine.Object.Instantiate(AssetManager.instance.prefabTeleportEffect, targetPos, Quaternion.identity);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the Update postfix keeps running.
                REPOConomyPlugin.Logger.LogError("[RandomTeleport] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries four stages in order and returns from the first one that yields a point. Only the
        /// first three stages pass candidates through IsPositionSafe. The last stage, the nearest
        /// navmesh point within 12 units, is returned unchecked.
        /// </summary>
        private static Vector3 FindSafeTeleportPosition(PlayerAvatar playerAvatar)
        {
            Vector3 currentPos = playerAvatar.transform.position;
            List<Vector3> safeDirectPositions = new List<Vector3>();

            // Takes level points 10 to 120 units from the player and snaps each to the navmesh
            // within 4 units. The safe ones are collected, and one is then chosen uniformly.
            List<LevelPoint> nearbyPoints = SemiFunc.LevelPointsGetPlayerDistance(currentPos, 10f, 120f, false);
            if (nearbyPoints != null && nearbyPoints.Count > 0)
            {
                foreach (LevelPoint point in nearbyPoints)
                {
                    if (point == null || point.Room == null) continue;
                    NavMeshHit hit;
                    if (NavMesh.SamplePosition(point.transform.position, out hit, 4f, -1))
                    {
                        Vector3 candidate = hit.position + Vector3.up * 0.2f;
                        // Safety is checked on the snapped navmesh point, while the stored
                        // candidate sits 0.2 above it.
                        if (IsPositionSafe(hit.position))
                            safeDirectPositions.Add(candidate);
                    }
                }
            }

            if (safeDirectPositions.Count > 0)
                return safeDirectPositions[UnityEngine.Random.Range(0, safeDirectPositions.Count)];

            for (int i = 0; i < MAX_TELEPORT_ATTEMPTS; i++)
            {
                // The height is reset to the player's, so the sample lies up to 65 units away
                // horizontally. The navmesh search then looks within 8 units of it.
                Vector3 candidate = currentPos + UnityEngine.Random.insideUnitSphere * 65f;
                candidate.y = currentPos.y;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(candidate, out hit, 8f, -1) && IsPositionSafe(hit.position))
                    return hit.position + Vector3.up * 0.2f;
            }

            // If either field is missing, the defaults of 999 and Vector3.zero make this stage
            // fail. The last navmesh position is used only when its timer is under 45.
            float lastNavTimer = (float)(FI_LastNavMeshPositionTimer?.GetValue(playerAvatar) ?? 999f);
            Vector3 lastNavPos = (Vector3)(FI_LastNavmeshPosition?.GetValue(playerAvatar) ?? Vector3.zero);

            if (lastNavTimer < 45f && lastNavPos != Vector3.zero && IsPositionSafe(lastNavPos))
                return lastNavPos + Vector3.up * 0.2f;

            NavMeshHit fallback;
            // The last resort is the nearest navmesh point within 12 units of the player's current
            // spot.
            if (NavMesh.SamplePosition(currentPos, out fallback, 12f, -1))
                return fallback.position + Vector3.up * 0.2f;

            return Vector3.zero;
        }

        /// <summary>
        /// Rejects a position at the first failing check, in order: a NaN or infinite coordinate, a
        /// height outside -50 to 200, no navmesh within 2 units, no Default-layer ground below, a
        /// death-pit HurtCollider or any Trap within 2.5, an enemy within 6, or a truck or
        /// extraction RoomVolume within 1.5. Every check after the navmesh one measures from the
        /// snapped navmesh point, not from the input.
        /// </summary>
        private static bool IsPositionSafe(Vector3 position)
        {
            if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
                float.IsNaN(position.y) || float.IsInfinity(position.y) ||
                float.IsNaN(position.z) || float.IsInfinity(position.z))
                return false;
            if (position.y < -50f || position.y > 200f)
                return false;

            NavMeshHit navHit;
            if (!NavMesh.SamplePosition(position, out navHit, 2f, -1))
                return false;

            Vector3 groundPos = navHit.position;

            int mask = LayerMask.GetMask("Default");
            // The ray starts 1.5 above the navmesh point and reaches 2.5 below it, so ground must
            // exist within that band.
            if (!Physics.Raycast(groundPos + Vector3.up * 1.5f, Vector3.down, 4f, mask))
                return false;

            Collider[] overlaps = Physics.OverlapSphere(groundPos, 2.5f);
            foreach (Collider col in overlaps)
            {
                HurtCollider hurtCol = col.GetComponentInParent<HurtCollider>();
                if (hurtCol != null && hurtCol.deathPit)
                    return false;
                Trap trap = col.GetComponentInParent<Trap>();
                if (trap != null)
                    return false;
            }

            if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
            {
                foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
                {
                    if (enemy != null)
                    {
                        // An EnemyParent whose Enemy field is null or unreadable is ignored rather
                        // than rejecting the spot.
                        Enemy enemyComp = FI_Enemy?.GetValue(enemy) as Enemy;
                        if (enemyComp != null && Vector3.Distance(groundPos, enemyComp.transform.position) < 6f)
                            return false;
                    }
                }
            }

            Collider[] nearbyColliders = Physics.OverlapSphere(groundPos, 1.5f);
            foreach (var col in nearbyColliders)
            {
                // Looks on the collider first and then up its parents, so volumes with child
                // colliders are found too.
                RoomVolume rv = col.GetComponent<RoomVolume>();
                if (rv == null) rv = col.GetComponentInParent<RoomVolume>();
                if (rv != null)
                {
                    if (rv.Truck || rv.Extraction)
                        return false;
                }
            }

            return true;
        }

        private static float GetRandomTeleportInterval()
        {
            // The float overload of Random.Range is used, so any value from 30 to 60 can come
            // back.
            return UnityEngine.Random.Range(MIN_TELEPORT_INTERVAL, MAX_TELEPORT_INTERVAL);
        }

        public static void Reset()
        {
            teleportTimers.Clear();
            nextTeleportIntervals.Clear();
            REPOConomyPlugin.Logger.LogInfo("[RandomTeleport] Reset");
        }
    }
}
