/*
 * Gives each ordinary room of a level a random movement multiplier and applies it to the local
 * player while they stand in that room. A postfix on GameDirector.Update watches the game state.
 * On the update where the state turns to Main with the speed-zone event on and a level running,
 * InitializeRooms fills roomSpeedMultipliers. After that, every update in Main calls
 * CheckPlayerRoom, which finds the player's rated room, logs room changes through lastRoom, and
 * then either scales or restores the controller speeds from their playerOriginal* values. Reset
 * clears the shared static state and restores the original speeds.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(GameDirector), "Update")]
    public static class Patch_SpeedRooms
    {
        private static readonly FieldInfo FI_MoveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        private static readonly FieldInfo FI_SprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        private static readonly FieldInfo FI_CrouchSpeed = AccessTools.Field(typeof(PlayerController), "CrouchSpeed");
        private static readonly FieldInfo FI_playerOriginalMoveSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        private static readonly FieldInfo FI_playerOriginalSprintSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        private static readonly FieldInfo FI_playerOriginalCrouchSpeed = AccessTools.Field(typeof(PlayerController), "playerOriginalCrouchSpeed");
        private static readonly FieldInfo FI_StartRoom = AccessTools.Field(typeof(Module), "StartRoom");

        /// <summary>
        /// Rated rooms and their multipliers for the current level; a room absent from it counts as
        /// normal speed.
        /// </summary>
        private static Dictionary<RoomVolume, float> roomSpeedMultipliers = new Dictionary<RoomVolume, float>();
        /// <summary>
        /// The room whose multiplier was last in effect, used only to log entries and exits once
        /// each.
        /// </summary>
        private static RoomVolume lastRoom = null;
        private static bool initialized = false;
        /// <summary>
        /// Previous game state, so initialisation fires on the transition into Main rather than on
        /// every update spent in it. Starting at Load lets the first Main state trigger it.
        /// </summary>
        private static GameDirector.gameState lastGameState = GameDirector.gameState.Load;

        private static void Postfix(GameDirector __instance)
        {
            try
            {
                // Re-initialize when entering Main (run) state, but not on every update
                if (lastGameState != GameDirector.gameState.Main && 
                    __instance.currentState == GameDirector.gameState.Main &&
                    REPOEventManager.SpeedZones && SemiFunc.RunIsLevel())
                {
                    InitializeRooms();
                }
                // Updated on every call, even while the event is off, so an event switched on
                // mid-level does not initialise until the next entry into Main.
                lastGameState = __instance.currentState;

                if (!initialized || __instance.currentState != GameDirector.gameState.Main)
                    return;

                if (!SemiFunc.RunIsLevel())
                    return;

                CheckPlayerRoom();
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SpeedRooms] Error: {ex.Message}");
            }
        }

        private static bool IsStartRoom(Module module)
        {
            // A missing StartRoom field or a failed read counts as not a start room, and that room
            // then gets a multiplier.
            if (module == null || FI_StartRoom == null)
                return false;

            try
            {
                return (bool)FI_StartRoom.GetValue(module);
            }
            catch
            {
                return false;
            }
        }

        private static void InitializeRooms()
        {
            roomSpeedMultipliers.Clear();
            lastRoom = null;
            initialized = false;

            // By default FindObjectsOfType returns only active objects, so rooms are taken as they
            // exist on the update when Main begins.
            RoomVolume[] allRooms = UnityEngine.Object.FindObjectsOfType<RoomVolume>();

            foreach (RoomVolume room in allRooms)
            {
                // Truck, extraction and start rooms keep normal speed because they never enter the
                // table.
                if (room.Truck || room.Extraction || IsStartRoom(room.Module))
                    continue;

                // A uniform float in [0.5, 2]: 0.5 halves all three speeds and 2 doubles them.
                float multiplier = UnityEngine.Random.Range(0.5f, 2f);
                roomSpeedMultipliers[room] = multiplier;

                // Exactly 1.0 is labelled SLOW, since only values above 1 count as SPEED.
                string type = multiplier > 1f ? "SPEED" : "SLOW";
                REPOConomyPlugin.Logger.LogInfo($"[SpeedRooms] Room '{room.name}': {multiplier:F2}x ({type})");
            }

            initialized = true;
            REPOConomyPlugin.Logger.LogInfo($"[SpeedRooms] ✅ Initialized {roomSpeedMultipliers.Count} rooms");
        }

        private static void CheckPlayerRoom()
        {
            if (PlayerController.instance == null)
                return;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            if (playerAvatar == null)
                return;

            // Room membership comes from the RoomVolumeCheck on the local avatar or its children.
            RoomVolumeCheck roomVolumeCheck = playerAvatar.GetComponentInChildren<RoomVolumeCheck>();
            if (roomVolumeCheck == null)
                return;

            RoomVolume currentRoom = null;
            float speedMultiplier = 1f;

            if (roomVolumeCheck.CurrentRooms != null && roomVolumeCheck.CurrentRooms.Count > 0)
            {
                // When the player overlaps several rooms, the first one in CurrentRooms order that
                // has a multiplier wins; unrated rooms are passed over.
                foreach (RoomVolume room in roomVolumeCheck.CurrentRooms)
                {
                    if (roomSpeedMultipliers.TryGetValue(room, out float multiplier))
                    {
                        currentRoom = room;
                        speedMultiplier = multiplier;
                        break;
                    }
                }
            }

            // Log when entering a new room
            if (currentRoom != lastRoom)
            {
                // Logs once per change. Entering a rated room prints its factor, and leaving to
                // unrated ground prints Normal speed only if the previous room was rated.
                if (currentRoom != null)
                {
                    string status = speedMultiplier > 1f ? "⚡ SPEED" : "🐌 SLOW";
                    REPOConomyPlugin.Logger.LogInfo($"[SpeedRooms] {status} {speedMultiplier:F2}x");
                }
                else if (lastRoom != null)
                {
                    REPOConomyPlugin.Logger.LogInfo($"[SpeedRooms] Normal speed");
                }
                lastRoom = currentRoom;
            }

            // Apply speed multiplier each Update call
            if (currentRoom != null)
            {
                // Written on every update, not just on a room change, so the speed is held at the
                // room's value for as long as the player is inside.
                ApplySpeedMultiplier(speedMultiplier);
            }
            else
            {
                // Outside rated rooms the originals are written back on every update, replacing
                // any other value set in between.
                ResetSpeed();
            }
        }

        private static void ApplySpeedMultiplier(float multiplier)
        {
            if (PlayerController.instance == null)
                return;

            try
            {
                float originalMoveSpeed = (float)FI_playerOriginalMoveSpeed.GetValue(PlayerController.instance);
                float originalSprintSpeed = (float)FI_playerOriginalSprintSpeed.GetValue(PlayerController.instance);
                float originalCrouchSpeed = (float)FI_playerOriginalCrouchSpeed.GetValue(PlayerController.instance);

                // The write is skipped while any original speed is zero or negative.
                if (originalMoveSpeed <= 0 || originalSprintSpeed <= 0 || originalCrouchSpeed <= 0)
                    return;

                // For example, an original move speed of 4 with multiplier 1.5 becomes 6.
                FI_MoveSpeed.SetValue(PlayerController.instance, originalMoveSpeed * multiplier);
                FI_SprintSpeed.SetValue(PlayerController.instance, originalSprintSpeed * multiplier);
                FI_CrouchSpeed.SetValue(PlayerController.instance, originalCrouchSpeed * multiplier);
            }
            catch { }
        }

        private static void ResetSpeed()
        {
            if (PlayerController.instance == null)
                return;

            try
            {
                float originalMoveSpeed = (float)FI_playerOriginalMoveSpeed.GetValue(PlayerController.instance);
                float originalSprintSpeed = (float)FI_playerOriginalSprintSpeed.GetValue(PlayerController.instance);
                float originalCrouchSpeed = (float)FI_playerOriginalCrouchSpeed.GetValue(PlayerController.instance);

                if (originalMoveSpeed <= 0 || originalSprintSpeed <= 0 || originalCrouchSpeed <= 0)
                    return;

                FI_MoveSpeed.SetValue(PlayerController.instance, originalMoveSpeed);
                FI_SprintSpeed.SetValue(PlayerController.instance, originalSprintSpeed);
                FI_CrouchSpeed.SetValue(PlayerController.instance, originalCrouchSpeed);
            }
            catch { }
        }

        /// <summary>
        /// Clears all per-level state and sets lastGameState back to Load, so the next entry into
        /// Main initialises again. It then restores the player's base speeds if a controller
        /// exists.
        /// </summary>
        public static void Reset()
        {
            roomSpeedMultipliers.Clear();
            lastRoom = null;
            initialized = false;
            lastGameState = GameDirector.gameState.Load;
            ResetSpeed();
            REPOConomyPlugin.Logger.LogInfo("[SpeedRooms] Reset complete");
        }
    }
}
