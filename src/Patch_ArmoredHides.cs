using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Armored Hides — all damage dealt to enemies is halved.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ArmoredHides
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.ArmoredHides || !SemiFunc.RunIsLevel()) return;
            // Halved with a floor of 1, so 1 damage stays 1 and 3 becomes 2.
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.5f));
        }
    }
}
