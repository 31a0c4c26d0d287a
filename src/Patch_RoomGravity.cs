/*
 * Gives each ordinary room of a level a random gravity multiplier and applies it to the local
 * player. A Harmony postfix on GameDirector.Update watches for the change into the Main state. If
 * the event is on at that point, InitializeRooms assigns 0.3 to 2x to every RoomVolume that is not
 * the truck, an extraction point or part of the start module. On later frames CheckPlayerRoom
 * finds the first registered room the player is in and sets PlayerController's CustomGravity to
 * the stored original gravity times that multiplier, or back to the original outside such rooms.
 * The multiplier table, the last room and the state flags are static and persist until Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(GameDirector), "Update")]
    public static class Patch_RoomGravity
    {
        /// <summary>
        /// Keyed by RoomVolume. Rooms without an entry keep normal gravity.
        /// </summary>
        private static Dictionary<RoomVolume, float> roomGravityMultipliers = new Dictionary<RoomVolume, float>();
        private static RoomVolume lastRoom = null;
        private static bool initialized = false;
        /// <summary>
        /// Stores the previous frame's state so that initialization happens only on the frame the
        /// state becomes Main. Starting at Load makes the first Main frame count as a change.
        /// </summary>
        private static GameDirector.gameState lastGameState = GameDirector.gameState.Load;

        private static readonly FieldInfo FI_StartRoom = AccessTools.Field(typeof(Module), "StartRoom");
        private static readonly FieldInfo FI_CustomGravity = AccessTools.Field(typeof(PlayerController), "CustomGravity");
        private static readonly FieldInfo FI_playerOriginalCustomGravity = AccessTools.Field(typeof(PlayerController), "playerOriginalCustomGravity");

        [HarmonyPostfix]
        private static void Postfix(GameDirector __instance)
        {
            try
            {
                // Initialize rooms when the level enters the main state
                if (lastGameState != GameDirector.gameState.Main && __instance.currentState == GameDirector.gameState.Main)
                {
                    if (REPOEventManager.RoomGravity && SemiFunc.RunIsLevel())
                        InitializeRooms();
                }
                // Updated after the comparison above, so the transition is seen exactly once.
                lastGameState = __instance.currentState;

                // Gravity is rewritten every frame while these hold, not only when the room
                // changes.
                if (initialized && __instance.currentState == GameDirector.gameState.Main && SemiFunc.RunIsLevel())
                    CheckPlayerRoom();
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[RoomGravity] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// A null module, a missing field or an unreadable value all count as not the start room,
        /// so such rooms receive a multiplier.
        /// </summary>
        private static bool IsStartRoom(Module module)
        {
            if (module == null || FI_StartRoom == null) return false;
            try { return (bool)FI_StartRoom.GetValue(module); }
            catch { return false; }
        }

        private static void InitializeRooms()
        {
            roomGravityMultipliers.Clear();
            lastRoom = null;
            initialized = false;

            var allRooms = UnityEngine.Object.FindObjectsOfType<RoomVolume>();
            foreach (var room in allRooms)
            {
                if (!room.Truck && !room.Extraction && !IsStartRoom(room.Module))
                {
                    // A multiplier below 1 is logged as low gravity, and anything else, 1.0
                    // included, as high.
                    float multiplier = UnityEngine.Random.Range(0.3f, 2f);
                    roomGravityMultipliers[room] = multiplier;
                    string type = multiplier < 1f ? "LOW GRAVITY" : "HIGH GRAVITY";
                    REPOConomyPlugin.Logger.LogInfo($"[RoomGravity] Room '{room.name}': {multiplier:F2}x ({type})");
                }
            }

            initialized = true;
            REPOConomyPlugin.Logger.LogInfo($"[RoomGravity] ✅ Initialized {roomGravityMultipliers.Count} rooms");
        }

        private static void CheckPlayerRoom()
        {
            // Always apply gravity when in a level, even outside rooms
            if (PlayerController.instance == null) return;

            PlayerAvatar playerAvatar = PlayerAvatar.instance;
            if (playerAvatar == null) return;

            var roomVolumeCheck = playerAvatar.RoomVolumeCheck;
            if (roomVolumeCheck == null) return;

            RoomVolume currentRoom = null;
            float currentMultiplier = 1f;

            // When rooms overlap, the first room in CurrentRooms that has a multiplier wins.
            if (roomVolumeCheck.CurrentRooms != null && roomVolumeCheck.CurrentRooms.Count > 0)
            {
                foreach (var room in roomVolumeCheck.CurrentRooms)
                {
                    float mult;
                    if (roomGravityMultipliers.TryGetValue(room, out mult))
                    {
                        currentRoom = room;
                        currentMultiplier = mult;
                        break;
                    }
                }
            }

            // Log room transitions
            if (currentRoom != lastRoom)
            {
                if (currentRoom != null)
                {
                    string type = currentMultiplier < 1f ? "🪶 LOW GRAVITY" : "🪨 HIGH GRAVITY";
                    REPOConomyPlugin.Logger.LogInfo($"[RoomGravity] {type} {currentMultiplier:F2}x");
                }
                else if (lastRoom != null)
                {
                    REPOConomyPlugin.Logger.LogInfo("[RoomGravity] Normal gravity");
                }
                lastRoom = currentRoom;
            }

            // Always apply: multiplier if in a registered room, 1x (normal) if not
            if (currentRoom != null)
                ApplyGravityMultiplier(currentMultiplier);
            else
                ResetGravity();
        }

        /// <summary>
        /// Example: an original gravity of 20 and a multiplier of 0.5 set CustomGravity to 10. The
        /// original comes from playerOriginalCustomGravity, with 20 used when that field is
        /// missing. A non-positive original leaves gravity untouched.
        /// </summary>
        private static void ApplyGravityMultiplier(float multiplier)
        {
            if (PlayerController.instance == null) return;

            try
            {
                float nativeGravity = (float)(FI_playerOriginalCustomGravity?.GetValue(PlayerController.instance) ?? 20f);
                if (nativeGravity <= 0f) return;
                FI_CustomGravity?.SetValue(PlayerController.instance, nativeGravity * multiplier);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same source and guard as ApplyGravityMultiplier, but writes the original value
        /// unchanged.
        /// </summary>
        private static void ResetGravity()
        {
            if (PlayerController.instance == null) return;

            try
            {
                float nativeGravity = (float)(FI_playerOriginalCustomGravity?.GetValue(PlayerController.instance) ?? 20f);
                if (nativeGravity <= 0f) return;
                FI_CustomGravity?.SetValue(PlayerController.instance, nativeGravity);
            }
            catch { }
        }

        /// <summary>
        /// Restores the player's gravity as well as clearing state. lastGameState goes back to
        /// Load, so the next Main state initializes again.
        /// </summary>
        public static void Reset()
        {
            roomGravityMultipliers.Clear();
            lastRoom = null;
            initialized = false;
            lastGameState = GameDirector.gameState.Load;
            ResetGravity();
            REPOConomyPlugin.Logger.LogInfo("[RoomGravity] Reset complete");
        }
    }
}
