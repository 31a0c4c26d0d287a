/*
 * While the Dodge event is on inside a level, each hit on a player has a 20% chance of doing
 * nothing, because the damage argument is set to zero before PlayerHealth.Hurt runs.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Dodge
    {
        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[Dodge] Reset");
            // No persistent state needed
        }

        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.Dodge || !SemiFunc.RunIsLevel()) return;
            // Damage flagged as coming from a heal is passed through untouched, so a dodge never
            // cancels it.
            if (hurtByHeal) return;

            try
            {
                // 20% chance to dodge completely (set damage to 0)
                if (Random.value < 0.20f)
                {
                    // The original value is kept only for the log line.
                    int originalDamage = damage;
                    damage = 0; // Completely avoid the damage
                    
                    REPOConomyPlugin.Logger.LogInfo($"[Dodge] DODGED! {originalDamage} damage avoided completely");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Dodge] Error: {ex.Message}");
            }
        }
    }
}
