using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Coin Flip Defense — 50% chance damage taken x0.5, otherwise x2.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_CoinFlipDefense
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.CoinFlipDefense || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            // Rolled per hit; 7 becomes 4 (rounding 3.5 to even) or 14.
            float roll = Random.value < 0.5f ? 0.5f : 2f;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * roll));
        }
    }
}
