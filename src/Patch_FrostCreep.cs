/*
 * Narrows every camera's field of view in timed episodes, as a postfix on CameraZoom.Update, so it
 * scales the FOV left after that update. An idle countdown of 6–12 s starts an active window of
 * 2.5–4.5 s. During the window frost ramps toward 1, and afterwards back to 0, each at 0.8 per
 * second. Turning the event off or leaving a level zeroes frost at once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Frost Creep — every 6–12 s the view creeps tighter for 2.5–4.5 s: the camera FOV
    // eases toward ~30% narrower and back. Local timer, no network state.
    [HarmonyPatch(typeof(CameraZoom), "Update")]
    public static class Patch_FrostCreep
    {
        private static float timer = UnityEngine.Random.Range(6f, 12f);
        private static bool active = false;
        private static float activeTimer = 0f;
        private static float frost = 0f;   // 0 = neutral, 1 = fully tight

        public static void Reset()
        {
            timer = UnityEngine.Random.Range(6f, 12f);
            activeTimer = 0f;
            active = false;
            frost = 0f;
        }

        private static void Postfix(CameraZoom __instance)
        {
            if (!REPOEventManager.FrostCreep || !SemiFunc.RunIsLevel())
            {
                frost = 0f;
                return;
            }

            float dt = Time.deltaTime;
            if (active)
            {
                // A full ramp takes 1.25 s; at 60 fps frost moves about 0.0133 per frame.
                frost = Mathf.MoveTowards(frost, 1f, dt * (1f / 1.25f));
                activeTimer -= dt;
                if (activeTimer <= 0f) { active = false; timer = UnityEngine.Random.Range(6f, 12f); }
            }
            else
            {
                frost = Mathf.MoveTowards(frost, 0f, dt * (1f / 1.25f));
                timer -= dt;
                if (timer <= 0f) { active = true; activeTimer = UnityEngine.Random.Range(2.5f, 4.5f); }
            }
            if (frost <= 0f) return;

            if (__instance.cams == null) return;
            // At frost 1 the factor is 0.7, so a 70° FOV becomes 49°; at frost 0.5 it is 0.85.
            float k = 1f - 0.3f * frost;
            foreach (Camera cam in __instance.cams)
                if (cam != null) cam.fieldOfView *= k;
        }
    }
}
