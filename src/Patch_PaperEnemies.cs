using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Paper Enemies — outgoing damage x3.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_PaperEnemies
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.PaperEnemies || !SemiFunc.RunIsLevel()) return;
            // A plain triple with no rounding needed; the floor turns 0-damage hits into 1.
            _damage = Mathf.Max(1, _damage * 3);
        }
    }
}
