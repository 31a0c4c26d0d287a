using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Adrenaline Cycle — damage vs others scales by (1.5 - ownRatio), clamped [0.5, 1.5].
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_AdrenalineCycle
    {
        /// <summary>
        /// Uses the health of the player nearest the enemy as "own" health.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.AdrenalineCycle || !SemiFunc.RunIsLevel()) return;
            var local = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
            if (local == null) return;
            float ratio = PlayerHealthLookup.HealthRatio(local);
            // Full health gives 0.5x, empty gives 1.5x; 40% health gives 1.1x, so 10 becomes 11.
            float mult = Mathf.Clamp(1.5f - ratio, 0.5f, 1.5f);
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
        }
    }
}
