/*
 * After PlayerController.LateStart has fully run, raises sprint speed by the extra bonus that the
 * global upgrade multiplier implies for the player's speed upgrade level. SprintSpeed,
 * SprintSpeedUpgrades and the private original sprint speed are all shifted by the same amount.
 * Outside a level, arena, shop or lobby, nothing changes.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "LateStart")]
    public class SpeedPatch
    {
        /// <summary>
        /// The original LateStart enumerator is drained first, so the controller's own setup
        /// finishes before the difference is added.
        /// </summary>
        static IEnumerator Postfix(IEnumerator original, PlayerController __instance)
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            
            
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                yield break;
            
            string steamId = SemiFunc.PlayerGetSteamID(__instance.playerAvatarScript);
            if (StatsManager.instance.playerUpgradeSpeed.ContainsKey(steamId))
            {
                // Get the speed level of the player
                int speedLevel = StatsManager.instance.playerUpgradeSpeed[steamId];
                
                // Calculate original bonus and modified bonus
                float originalBonus = speedLevel * 1f;
                // Only the global multiplier applies here. For example, level 3 with multiplier 2
                // gives a bonus of 6 against 3, so 3 is added. With multiplier 1 the difference is
                // 0, and with a multiplier below 1 it is negative and lowers speed.
                float modifiedBonus = speedLevel * 1f * REPOConfig.GlobalUpgradesMultiplier.Value;
                
                // Calculate the difference to apply
                float difference = modifiedBonus - originalBonus;
                
                Debug.Log($"[REPOConomyPlus] Speed for {steamId}: original bonus +{originalBonus} speed, modified bonus +{modifiedBonus} speed (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                
                __instance.SprintSpeed += difference;
                __instance.SprintSpeedUpgrades += difference;
                
                // Update playerOriginalSprintSpeed value
                float currentSprintSpeed = ReflectionH.GetPlayerOriginalSprintSpeed(__instance);
                ReflectionH.SetPlayerOriginalSprintSpeed(__instance, currentSprintSpeed + difference);
            }
        }
    }
}
