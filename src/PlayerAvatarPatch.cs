/*
 * After PlayerAvatar.LateStart has fully run, rescales four per-player upgrade values for the
 * avatar, but only in a level, arena, shop or lobby. Each value comes from StatsManager by the
 * player's Steam id. It is multiplied by the global upgrade multiplier and by 3 while
 * TripledUpgrades is active. The result is written into the avatar's private field through
 * ReflectionH.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerAvatar), "LateStart")]
    public class PlayerAvatarPatch
    {
        /// <summary>
        /// Harmony passes in the original LateStart enumerator. Draining it with MoveNext and
        /// re-yielding each Current lets every original step run first, frame by frame, before any
        /// values are changed.
        /// </summary>
        static IEnumerator Postfix(IEnumerator original, PlayerAvatar __instance)
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                yield break;

            string steamId = SemiFunc.PlayerGetSteamID(__instance);
            // Without a Steam id there is nothing to look up, so the postfix ends here.
            if (steamId == null)
                yield break;

            // The field is overwritten with the scaled level rather than increased by a
            // difference. For example, level 2 with multiplier 1.5 and TripledUpgrades stores 2 ×
            // 1.5 × 3 = 9.
            if (StatsManager.instance.playerUpgradeTumbleClimb.ContainsKey(steamId)) {
                float originalValue = StatsManager.instance.playerUpgradeTumbleClimb[steamId];
                float modifiedValue = originalValue * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                Debug.Log($"[REPOConomyPlus] Tumble Climb for {steamId}: original value {originalValue}, modified value {modifiedValue} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                ReflectionH.SetUpgradeTumbleClimb(__instance, modifiedValue);
            }

            if (StatsManager.instance.playerUpgradeTumbleWings.ContainsKey(steamId)) {
                float originalValue = StatsManager.instance.playerUpgradeTumbleWings[steamId];
                float modifiedValue = originalValue * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                Debug.Log($"[REPOConomyPlus] Tumble Wings for {steamId}: original value {originalValue}, modified value {modifiedValue} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                ReflectionH.SetUpgradeTumbleWings(__instance, modifiedValue);
            }

            if (StatsManager.instance.playerUpgradeDeathHeadBattery.ContainsKey(steamId)) {
                float originalValue = StatsManager.instance.playerUpgradeDeathHeadBattery[steamId];
                float modifiedValue = originalValue * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                Debug.Log($"[REPOConomyPlus] Death Head Battery for {steamId}: original value {originalValue}, modified value {modifiedValue} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                ReflectionH.SetUpgradeDeathHeadBattery(__instance, modifiedValue);
            }

            if (StatsManager.instance.playerUpgradeCrouchRest.ContainsKey(steamId)) {
                float originalValue = StatsManager.instance.playerUpgradeCrouchRest[steamId];
                float modifiedValue = originalValue * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                Debug.Log($"[REPOConomyPlus] Crouch Rest for {steamId}: original value {originalValue}, modified value {modifiedValue} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                ReflectionH.SetUpgradeCrouchRest(__instance, modifiedValue);
            }
        }
    }
}
