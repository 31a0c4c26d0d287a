using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Feeble Foes — enemy-to-player damage x0.25, floor 1.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_FeebleFoes
    {
        private static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.FeebleFoes || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            if (enemyIndex < 0) return;
            // Quarter of enemy damage, floor 1: 10 becomes 2 (2.5 rounded to even) and 1 stays 1.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.25f));
        }
    }
}
