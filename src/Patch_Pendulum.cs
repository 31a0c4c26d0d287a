/*
 * Two patches share one clock cut into 10-second windows of Time.time. In even windows, damage to
 * enemies rises by half. In odd windows, damage to players, except hurtByHeal, is halved.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Pendulum — every 10 s alternates: attack even: +50% dmg; defense odd: -50% incoming.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Pendulum_Offense
    {
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Pendulum || !SemiFunc.RunIsLevel()) return;
            // Example: Time.time 23.4 gives 2, phase 0, so damage is boosted; 31 gives 3, phase 1,
            // so no boost.
            int phase = (int)(Time.time / 10f) % 2;
            if (phase == 0)
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Pendulum_Defense
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.Pendulum || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            int phase = (int)(Time.time / 10f) % 2;
            // The floor keeps a 1-damage hit at 1 rather than rounding it to 0.
            if (phase != 0)
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.5f));
        }
    }
}
