/*
 * Makes all damage stronger while DamageTradeoff is active in a level: players take 1.5× and
 * enemies take 2×. Both multipliers are prefixes that rewrite the damage argument before the
 * game's Hurt runs.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_DamageTradeoff_PlayerTakeDamage
    {
        [HarmonyPrefix]
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.DamageTradeoff)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (hurtByHeal)
            {
                return;
            }

            var originalDamage = damage;
            // Mathf.RoundToInt rounds halves to even, so 3 becomes 4.5 → 4 and 5 becomes 7.5 → 8.
            damage = Mathf.RoundToInt(damage * 1.5f);

            REPOConomyPlugin.Logger.LogInfo($"[DamageTradeoff] 🔴 Player takes MORE damage: {originalDamage} -> {damage} (x1.5)");
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_DamageTradeoff_EnemyTakeDamage
    {
        [HarmonyPrefix]
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.DamageTradeoff)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            var originalDamage = _damage;
            // Plain integer doubling with no rounding. It compounds with any other prefix scaling
            // the same argument.
            _damage = _damage * 2;

            REPOConomyPlugin.Logger.LogInfo($"[DamageTradeoff] 🟢 Enemy takes MORE damage: {originalDamage} -> {_damage} (x2)");
        }
    }
}
