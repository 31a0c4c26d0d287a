using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Power Surge — the grid keeps overloading and releasing an electric gust that shoves
    // the local player sideways every 3–7 s through PlayerController.ForceImpulse.
    // Random timing only — every peer rolls on its own.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_PowerSurge
    {
        /// <summary>
        /// Seeded at class load and again by Reset, so the first gust of each level also waits 3–7
        /// s.
        /// </summary>
        private static float nextGust = UnityEngine.Random.Range(3f, 7f);
        private static float timer = 0f;

        public static void Reset()
        {
            timer = 0f;
            nextGust = UnityEngine.Random.Range(3f, 7f);
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.PowerSurge) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            timer += Time.deltaTime;
            if (timer < nextGust) return;

            // Rolls a new interval on every gust, so the gap between shoves varies instead of
            // repeating.
            timer = 0f;
            nextGust = UnityEngine.Random.Range(3f, 7f);

            // random lateral heading
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Unit vector on the XZ plane with Y at 0, so the shove is purely sideways; its length
            // comes from the 11.25–18.75 factor.
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            __instance.ForceImpulse(dir * UnityEngine.Random.Range(11.25f, 18.75f));
        }
    }
}
