/*
 * Reveals every room and valuable for the Found Map event. A postfix on PlayerAvatar.Start reacts
 * only to the local player's avatar and starts a ten-second coroutine on
 * PlayerController.instance. TriggerRevealFromNetwork starts a five-second variant instead. Both
 * paths set the static mapAlreadyRevealed flag first, so whichever runs first blocks the other
 * until Reset clears it for the next level. After the wait, each coroutine marks each found
 * RoomVolume explored and discovers each ValuableObject whose private discovered field is false.
 * Each pass has its own try, so a failure in the room pass does not skip the valuable pass.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod
{
    // Патч PlayerAvatar.Start для "Found Map" події
    // Відкриває всю карту через 10 секунд
    // Спрацьовує один раз, коли стартує локальний гравець
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    public static class Patch_FoundMap_RevealAll
    {
        /// <summary>
        /// Shared guard for the Start postfix and the network trigger; only Reset sets it back to
        /// false.
        /// </summary>
        private static bool mapAlreadyRevealed = false;
        private static FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
        /// <summary>
        /// Private field read before discovering, so that valuables already known are left alone.
        /// </summary>
        private static FieldInfo FI_discovered = AccessTools.Field(typeof(ValuableObject), "discovered");

        static void Postfix(PlayerAvatar __instance)
        {
            if (!REPOEventManager.FoundMap || !SemiFunc.RunIsLevel())
                return;

            // Тільки для локального гравця
            bool isLocal = (bool)FI_isLocal.GetValue(__instance);
            
            // Start also runs for remote avatars; checking isLocal keeps the reveal to a single
            // start on each client.
            if (isLocal && !mapAlreadyRevealed)
            {
                // Set before RevealMapNow runs. If PlayerController is not ready there, the flag
                // stays true and this client will not try again until Reset.
                mapAlreadyRevealed = true;
                RevealMapNow();
            }
        }

        public static void RevealMapNow()
        {
            if (PlayerController.instance != null)
            {
                // The coroutine is hosted by PlayerController. If that component's object is
                // destroyed or deactivated before the wait ends, Unity stops the coroutine and
                // nothing is revealed.
                PlayerController.instance.StartCoroutine(RevealEverythingRoutine());
            }
            else
            {
                REPOConomyPlugin.Logger.LogWarning("[FoundMap] PlayerController not ready");
            }
        }

        private static IEnumerator RevealEverythingRoutine()
        {
            // Ждем 10 секунд
            yield return new WaitForSeconds(10f);

            // Counters used only for the summary log line at the end.
            int roomsOpened = 0;
            int itemsRevealed = 0;

            // Раскрываем все комнаты (RoomVolume)
            try
            {
                // FindObjectsOfType returns only active objects, so rooms that are inactive at
                // this moment are not marked.
                RoomVolume[] allRooms = UnityEngine.Object.FindObjectsOfType<RoomVolume>();
                if (allRooms != null)
                {
                    foreach (RoomVolume room in allRooms)
                    {
                        if (room != null)
                        {
                            room.SetExplored();
                            roomsOpened++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[FoundMap] Rooms error: {ex.Message}");
            }

            // Раскрываем все предметы (ValuableObject)
            try
            {
                ValuableObject[] allValuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
                if (allValuables != null)
                {
                    foreach (ValuableObject valuable in allValuables)
                    {
                        if (valuable != null)
                        {
                            bool discovered = (bool)FI_discovered.GetValue(valuable);
                            // Skipping valuables that are already discovered keeps itemsRevealed a
                            // count of new discoveries only.
                            if (!discovered)
                            {
                                valuable.Discover(ValuableDiscoverGraphic.State.Discover);
                                itemsRevealed++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[FoundMap] Items error: {ex.Message}");
            }

            // For example, 12 rooms marked and 3 of 40 valuables undiscovered gives "Revealed 12
            // rooms and 3 items".
            REPOConomyPlugin.Logger.LogInfo($"[FoundMap] ✅ Revealed {roomsOpened} rooms and {itemsRevealed} items!");
        }

        // Сбрасываем флаг для нового уровня
        public static void Reset()
        {
            mapAlreadyRevealed = false;
            REPOConomyPlugin.Logger.LogInfo("[FoundMap] Reset");
        }

        // Метод для вызова из сетевого обработчика
        public static void TriggerRevealFromNetwork()
        {
            // Returns early if the Start path or an earlier message already claimed the reveal, so
            // a duplicate message cannot start a second coroutine.
            if (mapAlreadyRevealed)
            {
                REPOConomyPlugin.Logger.LogInfo("[FoundMap] Already revealed, skipping network trigger");
                return;
            }

            // Claimed before PlayerController is checked, the same as the Start path, so a failed
            // start is not retried.
            mapAlreadyRevealed = true;

            if (PlayerController.instance != null)
            {
                PlayerController.instance.StartCoroutine(RevealEverythingRoutineFromNetwork());
            }
            else
            {
                REPOConomyPlugin.Logger.LogWarning("[FoundMap] PlayerController not ready for network trigger");
            }
        }

        /// <summary>
        /// Same steps as RevealEverythingRoutine, with a five-second wait and "(network)" tags in
        /// the log messages.
        /// </summary>
        private static IEnumerator RevealEverythingRoutineFromNetwork()
        {
            // Для сетевого триггера ждем меньше (5 сек)
            yield return new WaitForSeconds(5f);

            int roomsOpened = 0;
            int itemsRevealed = 0;

            // Раскрываем все комнаты (RoomVolume)
            try
            {
                RoomVolume[] allRooms = UnityEngine.Object.FindObjectsOfType<RoomVolume>();
                if (allRooms != null)
                {
                    foreach (RoomVolume room in allRooms)
                    {
                        if (room != null)
                        {
                            room.SetExplored();
                            roomsOpened++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[FoundMap] Rooms error (network): {ex.Message}");
            }

            // Раскрываем все предметы (ValuableObject)
            try
            {
                ValuableObject[] allValuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
                if (allValuables != null)
                {
                    foreach (ValuableObject valuable in allValuables)
                    {
                        if (valuable != null)
                        {
                            bool discovered = (bool)FI_discovered.GetValue(valuable);
                            if (!discovered)
                            {
                                valuable.Discover(ValuableDiscoverGraphic.State.Discover);
                                itemsRevealed++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[FoundMap] Items error (network): {ex.Message}");
            }

            REPOConomyPlugin.Logger.LogInfo($"[FoundMap] ✅ Network reveal: {roomsOpened} rooms and {itemsRevealed} items!");
        }
    }
}
