using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Gambler — 50% chance per hit: dealt damage x0.5, OR x2.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Gambler
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Gambler || !SemiFunc.RunIsLevel()) return;
            // Even odds of half or double; with the floor, 1 damage stays 1 on the low roll.
            float roll = Random.value < 0.5f ? 0.5f : 2f;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * roll));
        }
    }
}
