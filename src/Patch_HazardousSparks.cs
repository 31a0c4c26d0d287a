/*
 * Deals small random damage to the local player at random 10–20 s intervals from the controller
 * update. Elapsed time builds up in timer until it reaches nextInterval. Both are then reset
 * before the health lookup, so a missing PlayerHealth simply skips that shock. Current health is
 * read by reflection from the health field.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Hazardous Sparks — the wiring is old and sparks catch: every 10–20 s the local player
    // gets shocked mildly (PlayerHealth.Hurt of 1–9). Skipped unless it leaves ≥1 HP —
    // survivable chip damage, never a kill.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_HazardousSparks
    {
        private static readonly FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static float timer = 0f;
        private static float nextInterval = UnityEngine.Random.Range(10f, 20f);

        public static void Reset()
        {
            timer = 0f;
            nextInterval = UnityEngine.Random.Range(10f, 20f);
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.HazardousSparks) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            timer += Time.deltaTime;
            if (timer < nextInterval) return;

            timer = 0f;
            nextInterval = UnityEngine.Random.Range(10f, 20f);

            PlayerHealth ph = PlayerAvatar.instance != null ? PlayerAvatar.instance.playerHealth : null;
            if (ph == null) return;

            try
            {
                // The integer overload excludes the upper bound, so amt is 1–9.
                int amt = UnityEngine.Random.Range(1, 10);
                int hp = (int)FI_health.GetValue(ph);
                // The strict comparison keeps at least 1 HP: with hp 5, amt 4 hurts down to 1,
                // while amt 5 is skipped.
                if (hp > amt)
                    ph.Hurt(amt, false, -1, false);
            }
            catch (System.Exception e)
            {
                // A null FieldInfo or failed cast throws and is only logged here; the timer has
                // already restarted.
                REPOConomyPlugin.Logger.LogError($"[HazardousSparks] {e.Message}");
            }
        }
    }
}
