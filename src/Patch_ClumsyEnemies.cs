/*
 * Weakens enemy attacks while Clumsy Enemies is active in a level by scaling PlayerHealth.Hurt
 * damage in a prefix.
 */
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Clumsy Enemies
    //
    //  Enemies deal 60% of normal damage (0.6x).
    // ------------------------------------------------------------

    // ----------------------------------------------------------
    //  Clumsy Enemies: enemies deal 0.6x damage.
    // ----------------------------------------------------------
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_ClumsyEnemies
    {
        /// <summary>
        /// Skips hurtByHeal hits and hits with a negative enemy index; 10 becomes 6, and 1 stays 1
        /// through the floor.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.ClumsyEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.6f));
        }
    }
}
