/*
 * Raises damage to an enemy by 60%, rounded with a floor of 1, while the player nearest that enemy
 * is below half health.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Berserker's Bargain — damage +60% while own HP < 50%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BerserkersBargain_Offense
    {
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.BerserkersBargain || !SemiFunc.RunIsLevel()) return;
            var local = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
            // Example: 10 damage at ratio 0.4 becomes 16; at exactly 0.5 it is left as is.
            if (local != null && PlayerHealthLookup.HealthRatio(local) < 0.5f)
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.6f));
        }
    }
}
