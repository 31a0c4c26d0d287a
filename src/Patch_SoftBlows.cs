using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Soft Blows — weapons deal 25% less against enemies above 50% HP.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_SoftBlows
    {
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.SoftBlows || !SemiFunc.RunIsLevel()) return;
            // Only above half health; at exactly 0.5 the hit is full. With the floor, 3 damage
            // becomes 2.
            if (LegendaryHealthUtil.EnemyRatio(__instance) > 0.5f)
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.75f));
        }
    }
}
