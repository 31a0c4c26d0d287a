using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Brutal Enemies — enemy damage to players +75%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_BrutalEnemies
    {
        private static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.BrutalEnemies || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            // A negative enemyIndex is treated as non-enemy damage and left as is.
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.75f));
        }
    }
}
