using System;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Cold Facility — every 6–17 s a cold draft slows the local player to 30–90% of their
    // speed for 2.5–5 s. Scales PlayerController.MoveSpeed and SprintSpeed for the gust
    // window, then restores the saved baselines. Random timer, no network state.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_ColdFacility
    {
        private static float timer = UnityEngine.Random.Range(6f, 17f);   // next-gust countdown
        /// <summary>
        /// Counts down only while gusting; Postfix restores speeds when it reaches 0.
        /// </summary>
        private static float gustTimer = 0f;             // remaining slow time (0 = not gusting)
        private static bool gusting = false;             // a gust is in progress
        private static float savedMove = 0f;
        private static float savedSprint = 0f;

        public static void Reset()
        {
            // Only mid-gust are the speeds scaled, so only then are the saved baselines put back.
            if (gusting && PlayerController.instance != null)
            {
                PlayerController.instance.MoveSpeed = savedMove;
                PlayerController.instance.SprintSpeed = savedSprint;
            }
            timer = UnityEngine.Random.Range(6f, 17f);
            gustTimer = 0f;
            gusting = false;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.ColdFacility) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            float dt = Time.deltaTime;

            if (gusting)
            {
                gustTimer -= dt;
                if (gustTimer <= 0f)
                {
                    __instance.MoveSpeed = savedMove;
                    __instance.SprintSpeed = savedSprint;
                    gusting = false;
                    timer = UnityEngine.Random.Range(6f, 17f);
                }
                // No new gust can start during one, so savedMove is never overwritten with an
                // already-slowed speed.
                return;
            }

            timer -= dt;
            if (timer <= 0f)
            {
                // Baselines are taken just before scaling, so any speed change between gusts is
                // kept.
                savedMove = __instance.MoveSpeed;
                savedSprint = __instance.SprintSpeed;
                // 0.3–0.9 factor: a 5 move speed becomes 1.5 to 4.5.
                float factor = UnityEngine.Random.Range(0.3f, 0.9f);
                __instance.MoveSpeed = savedMove * factor;
                __instance.SprintSpeed = savedSprint * factor;
                gusting = true;
                gustTimer = UnityEngine.Random.Range(2.5f, 5f);
            }
        }
    }
}
