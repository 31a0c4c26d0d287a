/*
 * Gives every hit an enemy takes a random 15% chance to triple its damage, while the CriticalHits
 * event is on inside a level. A Harmony prefix does this by rewriting the ref damage argument
 * before EnemyHealth.Hurt runs.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_CriticalHits
    {
        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[CriticalHits] Reset");
            // No persistent state needed
        }

        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.CriticalHits || !SemiFunc.RunIsLevel()) return;

            try
            {
                // 15% chance to deal CRITICAL hit (3x damage)
                if (Random.value < 0.15f)
                {
                    int baseDamage = _damage;
                    // The damage is tripled first and the cap is applied to the result: a
                    // 50-damage hit becomes 150, while a 400-damage hit becomes 1200 and is then
                    // cut to 1000.
                    _damage = _damage * 3;
                    
                    // Cap critical damage to prevent game crashes/weirdness
                    if (_damage > 1000)
                    {
                        _damage = 1000;
                        REPOConomyPlugin.Logger.LogInfo($"[CriticalHits] CRITICAL! {baseDamage} -> {_damage} (capped to prevent bugs)");
                    }
                    else
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[CriticalHits] CRITICAL! {baseDamage} -> {_damage} (x3)");
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[CriticalHits] Error: {ex.Message}");
            }
        }
    }
}
