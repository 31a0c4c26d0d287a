using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Thorned Enemies — each hit on an enemy deals 5 reflect damage to the nearest player (capped).
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ThornedEnemies
    {
        /// <summary>
        /// Reflect 5 damage to the nearest player for each hit the enemy survives; killing blows
        /// reflect nothing.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.ThornedEnemies || !SemiFunc.RunIsLevel()) return;
            try
            {
                int left = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (left <= 0) return;
                var target = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                LegendaryHealthUtil.HurtOtherCapped(target, 5);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[ThornedEnemies] " + e.Message);
            }
        }
    }
}
