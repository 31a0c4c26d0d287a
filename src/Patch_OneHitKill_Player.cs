/*
 * While the OneHitKillPlayers event is on inside a level, the damage of every hit on a player that
 * is not flagged as coming from a heal is replaced with 9999 before PlayerHealth.Hurt runs.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_OneHitKill_Player
    {
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.OneHitKillPlayers || !SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;

            try
            {
                // The value is set outright, not scaled, so even a hit of 0 or 1 becomes 9999.
                damage = 9999; // Force lethal damage
                REPOConomyPlugin.Logger.LogInfo($"[OneHitKill_Player] Set damage to lethal: {damage}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[OneHitKill_Player] Error: {ex.Message}");
            }
        }
    }
}
