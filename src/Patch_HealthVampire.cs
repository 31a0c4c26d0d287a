/*
 * While the HealthVampire event is on inside a level, each enemy death gives every listed player
 * that has a PlayerHealth 10 extra health, up to their maximum. The new value is written straight
 * into the private health field.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    public static class Patch_HealthVampire
    {
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.HealthVampire || !SemiFunc.RunIsLevel()) return;

            try
            {
                foreach (var player in GameDirector.instance.PlayerList)
                {
                    // Unity's overloaded truth test also skips players or health components that
                    // have been destroyed.
                    if (player && player.playerHealth)
                    {
                        var FI_h = AccessTools.Field(typeof(PlayerHealth), "health");
                        var FI_max = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
                        
                        int current = (int)FI_h.GetValue(player.playerHealth);
                        int maxHp = (int)FI_max.GetValue(player.playerHealth);
                        
                        // The cap means a player at 95 out of 100 ends at 100, not 105.
                        int newHealth = Mathf.Min(current + 10, maxHp);
                        FI_h.SetValue(player.playerHealth, newHealth);
                        
                        REPOConomyPlugin.Logger.LogInfo($"[HealthVampire] Restored 10 HP to {player.name}: {current} -> {newHealth}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[HealthVampire] Error: {ex.Message}");
            }
        }
    }
}
