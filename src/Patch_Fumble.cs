using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Fumble — 15% chance each hit deals zero damage.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Fumble
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Fumble || !SemiFunc.RunIsLevel()) return;
            // Set to zero with no floor, so other prefixes that floor at 1 may lift it again,
            // depending on patch order.
            if (Random.value < 0.15f) _damage = 0;
        }
    }
}
