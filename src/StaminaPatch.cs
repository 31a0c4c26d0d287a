/*
 * After PlayerController.LateStart has fully run, raises maximum energy by the extra stamina bonus
 * over a base of 10 per upgrade level. That extra comes from the global multiplier and from
 * TripledUpgrades. Current energy is then refilled to the new maximum.
 */
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "LateStart")]
    public class StaminaPatch
    {
        static IEnumerator Postfix(IEnumerator original, PlayerController __instance)
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                yield break;

            string steamId = SemiFunc.PlayerGetSteamID(__instance.playerAvatarScript);
            if (StatsManager.instance.playerUpgradeStamina.ContainsKey(steamId))
            {
                // Get the stamina level of the player
                int staminaLevel = StatsManager.instance.playerUpgradeStamina[steamId];
                float originalBonus = staminaLevel * 10f;
                // For example, level 2 with multiplier 1.5 and TripledUpgrades gives an original
                // bonus of 20 and a modified bonus of 2 × 10 × 1.5 × 3 = 90, so EnergyStart rises
                // by 70.
                float modifiedBonus = staminaLevel * 10f * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                float difference = modifiedBonus - originalBonus;
                Debug.Log($"[REPOConomyPlus] Stamina for {steamId}: original bonus +{originalBonus} energy, modified bonus +{modifiedBonus} energy (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                
                // Apply the difference to EnergyStart and EnergyCurrent
                __instance.EnergyStart += difference;
                // Current energy is set to the new maximum, so the player starts the level full.
                __instance.EnergyCurrent = __instance.EnergyStart;
            }
        }
    }
}
