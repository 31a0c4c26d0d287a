/*
 * While the HalfPlayerDamage event is on inside a level, halves damage to players. Damage flagged
 * as coming from a heal, and damage on a frame that SmashBrosManager flags as a death-pit frame,
 * pass through unhalved.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_HalfPlayerDamage
    {
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.HalfPlayerDamage || !SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;

            if (SmashBrosManager.IsDeathPitFrame)
            {
                REPOConomyPlugin.Logger.LogInfo($"[HalfPlayerDamage] Ignored pit damage (Instant Kill)");
                return;
            }

            try
            {
                // Mathf.RoundToInt rounds halves to the even integer, so 5 becomes 2 and 7 becomes
                // 4.
                damage = Mathf.RoundToInt(damage * 0.5f);
                REPOConomyPlugin.Logger.LogInfo($"[HalfPlayerDamage] Damage reduced by 50%: {damage}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[HalfPlayerDamage] Error: {ex.Message}");
            }
        }
    }
}
