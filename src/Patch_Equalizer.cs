using HarmonyLib;

namespace REPOConomyMod
{
    /// <summary>
    /// Equalizer — every weapon hit normalized to 8 damage.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Equalizer
    {
        /// <summary>
        /// Zero-damage hits, such as ones already cancelled, stay at zero; any other value becomes
        /// exactly 8.
        /// </summary>
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Equalizer || !SemiFunc.RunIsLevel()) return;
            if (_damage > 0) _damage = 8;
        }
    }
}
