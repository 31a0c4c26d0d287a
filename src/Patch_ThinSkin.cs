using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Thin Skin — incoming damage +30%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_ThinSkin
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            // Heal-driven hurts pass through untouched; otherwise the floor of 1 keeps a 1-damage
            // hit from rounding down, e.g. 10 becomes 13.
            if (!REPOEventManager.ThinSkin || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.3f));
        }
    }
}
