/*
 * While the Earthquake event is active in a level, one coroutine on the local PlayerController
 * periodically shakes the camera and sometimes knocks the player over. Either the Start postfix
 * for the local player or TriggerEarthquakeFromNetwork can start it. The shared earthquakeStarted
 * flag lets the first caller win and turns later calls into no-ops until Reset clears it. The
 * coroutine waits for the Main game state, then fires every 8–15 seconds until the event or the
 * level ends.
 */
using UnityEngine;
using HarmonyLib;
using System.Collections;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "Start")]
    public static class Patch_Earthquake
    {
        /// <summary>
        /// This stays true after the coroutine ends, so a new earthquake cannot start until Reset
        /// is called.
        /// </summary>
        private static bool earthquakeStarted = false;

        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.Earthquake || !SemiFunc.RunIsLevel()) return;

            // Start runs for every PlayerController, but only the local singleton hosts the
            // coroutine.
            if (__instance != PlayerController.instance) return;

            if (earthquakeStarted)
                return;

            earthquakeStarted = true;
            __instance.StartCoroutine(EarthquakeCoroutine());
        }

        public static void TriggerEarthquakeFromNetwork()
        {
            if (earthquakeStarted)
            {
                REPOConomyPlugin.Logger.LogInfo("[Earthquake] Already started, skipping network trigger");
                return;
            }

            // The coroutine needs a MonoBehaviour to run on; the flag is left unset so a later
            // call can retry.
            if (PlayerController.instance == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Earthquake] PlayerController not ready for network trigger");
                return;
            }

            earthquakeStarted = true;
            PlayerController.instance.StartCoroutine(EarthquakeCoroutine());
            REPOConomyPlugin.Logger.LogInfo("[Earthquake] Started from network trigger");
        }

        public static void Reset()
        {
            earthquakeStarted = false;
            REPOConomyPlugin.Logger.LogInfo("[Earthquake] Reset");
        }

        private static IEnumerator EarthquakeCoroutine()
        {
            REPOConomyPlugin.Logger.LogInfo("[Earthquake] Started earthquake coroutine");

            // Waiting for a GameDirector in the Main state also means CameraShake and CameraImpact
            // can be read below.
            while (GameDirector.instance == null ||
                GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                yield return null;
            }

            while (REPOEventManager.Earthquake && SemiFunc.RunIsLevel())
            {
                yield return new WaitForSeconds(Random.Range(8f, 15f));

                // Rechecked after the wait because the event or level may have ended during those
                // 8–15 seconds.
                if (!REPOEventManager.Earthquake || !SemiFunc.RunIsLevel())
                    break;

                if (GameDirector.instance.currentState == GameDirector.gameState.Main)
                {
                    try
                    {
                        float strength = Random.Range(0.5f, 1.5f);
                        float duration = Random.Range(0.5f, 1.5f);

                        if (GameDirector.instance.CameraShake != null)
                        {
                            CameraShake shake = GameDirector.instance.CameraShake;
                            // Max keeps any stronger shake already in progress. For example, a
                            // random strength of 1.2 gives at least 6 on the shake and 12 on the
                            // impact, and the impact lasts half as long.
                            shake.Strength = Mathf.Max(shake.Strength, 5f * strength);
                            shake.StrengthLossDelay = Mathf.Max(duration, shake.StrengthLossDelay);
                            shake.SetInstant();
                        }

                        if (GameDirector.instance.CameraImpact != null)
                        {
                            CameraShake impact = GameDirector.instance.CameraImpact;
                            impact.Strength = Mathf.Max(impact.Strength, 10f * strength);
                            impact.StrengthLossDelay = Mathf.Max(duration * 0.5f, impact.StrengthLossDelay);
                            impact.SetInstant();
                        }

                        REPOConomyPlugin.Logger.LogInfo($"[Earthquake] Forced shake: strength={strength:F2}, duration={duration:F2}s");

                        // About 30% of shakes also request a tumble, but only when the avatar
                        // exists and the reflection helper returns a tumble component.
                        if (PlayerController.instance && PlayerController.instance.playerAvatarScript &&
                            Random.value < 0.3f)
                        {
                            var tumble = ReflectionHelper.GetPlayerTumble(PlayerController.instance.playerAvatarScript);
                            if (tumble != null)
                            {
                                tumble.TumbleRequest(true, false);
                                REPOConomyPlugin.Logger.LogInfo("[Earthquake] Player lost balance!");
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        REPOConomyPlugin.Logger.LogError($"[Earthquake] Error: {e.Message}\n{e.StackTrace}");
                    }
                }
            }

            REPOConomyPlugin.Logger.LogInfo("[Earthquake] Ended earthquake coroutine");
        }
    }
}
