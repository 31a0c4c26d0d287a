using HarmonyLib;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_DoublePlayerDamage
    {
        // Prefix so the damage is doubled BEFORE the game processes it and displays it in the UI
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.DoublePlayerDamage || !SemiFunc.RunIsLevel()) return;
            // Damage flagged as hurtByHeal is left unchanged.
            if (hurtByHeal) return;

            try
            {
                damage = damage * 2;
                REPOConomyPlugin.Logger.LogInfo($"[DoublePlayerDamage] Damage doubled: {damage}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[DoublePlayerDamage] Error: {ex.Message}");
            }
        }
    }
}
