using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Soft Spot (bonus damage to weakened enemies)
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_SoftSpot
    {
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.SoftSpot) return;
            if (!SemiFunc.RunIsLevel()) return;
            
            // Hits only count as soft-spot hits once the enemy is below half health; the ratio
            // comes from LegendaryHealthUtil.
            if (LegendaryHealthUtil.EnemyRatio(__instance) < 0.5f)
            {
                // Multiplies by 1.3 and rounds, floored at 1, so a 1-damage hit stays 1 and a
                // 10-damage hit becomes 13.
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.3f));
            }
        }
    }
}
