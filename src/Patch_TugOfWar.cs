/*
 * Two patches on one flag. The local player's controller heals its own PlayerHealth by 1 every 2
 * seconds of accumulated frame time. Every player hurt with positive damage, except hurtByHeal,
 * gains a flat 5.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Tug of War — incoming +5 per hit, regen local 1 HP every 2 s.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_TugOfWar_Regen
    {
        /// <summary>
        /// Accumulates time only while the event is on and this is the local controller; Reset
        /// zeroes it.
        /// </summary>
        private static float timer;

        public static void Reset() => timer = 0f;

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.TugOfWar || !SemiFunc.RunIsLevel()) return;
            // Other players' controllers return here, so each client regenerates only its own
            // player.
            if (__instance != PlayerController.instance) return;
            timer += Time.deltaTime;
            if (timer < 2f) return;
            // Subtracting keeps the remainder so heals average one per 2 seconds.
            timer -= 2f;
            try
            {
                var h = __instance.playerAvatarScript != null ? __instance.playerAvatarScript.GetComponent<PlayerHealth>() : null;
                if (h != null) h.Heal(1, false);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[TugOfWar] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_TugOfWar_Vuln
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.TugOfWar || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            // Example: 3 becomes 8; 0 stays 0, so a zero-damage hurt gains nothing.
            if (damage > 0) damage = damage + 5;
        }
    }
}
