/*
 * Two patches share poisonUntil. The Apply postfix runs on every PlayerHealth.Hurt on this client
 * with a non-negative enemyIndex and sets the end time 4 seconds ahead, so repeated hits refresh
 * it rather than stack. The Tick postfix, on the local player's controller only, removes 1 health
 * each accumulated second until that time. It never takes health below 1.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Plague Bearers — enemy hits poison local: 1 HP/sec for 4s, stacks refresh timer.
    /// Streamlined side effects: poisonUntil cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_PlagueBearers_Apply
    {
        /// <summary>
        /// Reset sets this back to 0, so Time.time in a level is already past it and no poison
        /// runs.
        /// </summary>
        public static float poisonUntil = 0f;

        public static void Reset() => poisonUntil = 0f;

        private static void Postfix(int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.PlagueBearers || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            if (enemyIndex < 0) return;
            poisonUntil = Time.time + 4f;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_PlagueBearers_Tick
    {
        /// <summary>
        /// Not cleared by Reset or when poison ends, so a leftover fraction of a second carries
        /// into the next poisoned period.
        /// </summary>
        private static float timer = 0f;

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.PlagueBearers || !SemiFunc.RunIsLevel()) return;
            // Only the local player's controller ticks, so Update on other players' controllers
            // cannot drain health.
            if (__instance != PlayerController.instance) return;
            if (Time.time > Patch_PlagueBearers_Apply.poisonUntil) return;
            timer += Time.deltaTime;
            if (timer < 1f) return;
            // Subtracting rather than zeroing keeps the remainder, giving one tick per second on
            // average.
            timer -= 1f;
            try
            {
                var h = __instance.playerAvatarScript != null ? __instance.playerAvatarScript.GetComponent<PlayerHealth>() : null;
                if (h == null) return;
                // The health field is written directly, bypassing Hurt, so no Hurt patch sees the
                // poison; at 1 or below nothing changes.
                int left = (int)EnemyUtil.FI_playerHealth.GetValue(h);
                if (left > 1)
                    EnemyUtil.FI_playerHealth.SetValue(h, left - 1);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[PlagueBearers] " + e.Message);
            }
        }
    }
}
