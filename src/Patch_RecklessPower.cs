/*
 * Multiplies damage to enemies and damage to players by 1.4, rounded with a floor of 1; both
 * patches check the same flag, and hurtByHeal hits on players are left unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Reckless Power — offense and defense both +40%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_RecklessPower_Offense
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.RecklessPower || !SemiFunc.RunIsLevel()) return;
            // Example: 5 becomes 7, and 0 is raised to 1 by the floor.
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.4f));
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_RecklessPower_Defense
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.RecklessPower || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.4f));
        }
    }
}
