using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Berserker's Bargain — incoming damage +30% while own HP < 50%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_BerserkersBargain_Defense
    {
        private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.BerserkersBargain || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            // Uses the hurt player's own ratio; exactly half health gets no penalty.
            if (LegendaryHealthUtil.PlayerRatio(__instance) < 0.5f)
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.3f));
        }
    }
}
