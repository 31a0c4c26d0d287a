/*
 * Unlocks a one-time reward pack when the current level reaches 100 and reports which economy,
 * modifier and shop economy it contains. The unlock is a flag in the stats manager's announcement
 * dictionary, saved right away. After setting it, TryUnlockLevel100Pack syncs the black market to
 * clients and starts a coroutine. The coroutine waits for a running level, sends the master client
 * or singleplayer back to the main menu, then shows a popup. The Is* helpers let other code check
 * whether a given economy, modifier or shop economy is the reward one.
 */
using BepInEx;
using REPOConomyMod.Stats;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOConomyMod
{
    public static class LevelMilestoneRewardManager
    {
        public const int Level100Target = 100;
        public const string Level100UnlockKey = "level_100_reward_pack";

        public const string Level100ModifierId = "centurion_compound";
        public const REPOConomyPlugin.EconomyType Level100Economy = REPOConomyPlugin.EconomyType.CenturionMarket;
        public const ShopEconomyType Level100ShopEconomy = ShopEconomyType.CenturionSupply;

        public static bool IsLevel100Unlocked()
        {
            // Counts as unlocked only when the dictionary exists, holds the key and its value is
            // true; any missing piece reads as locked.
            REPOStatsManager statsManager = REPOStatsManager.EnsureInstance();
            return statsManager != null
                && statsManager.stats.challengeRewardUnlockAnnouncements != null
                && statsManager.stats.challengeRewardUnlockAnnouncements.TryGetValue(Level100UnlockKey, out bool unlocked)
                && unlocked;
        }

        public static void TryUnlockLevel100Pack(int currentLevel)
        {
            // Returns early below level 100, during an active challenge, or once unlocked, so
            // calls after the unlock do nothing.
            if (currentLevel < Level100Target || ChallengeManager.HasActiveChallenge || IsLevel100Unlocked())
                return;

            REPOStatsManager statsManager = REPOStatsManager.EnsureInstance();
            if (statsManager == null)
                return;

            // The flag is saved before the coroutine starts, so it persists even if the menu
            // return or popup later fails.
            statsManager.stats.challengeRewardUnlockAnnouncements[Level100UnlockKey] = true;
            statsManager.SaveStats();

            string message =
                "Congratulations!\n" +
                "You reached level 100.\n\n" +
                "Unlocked rewards:\n" +
                $"- {Level100ModifierId} (Modifier)\n" +
                $"- {Level100Economy} (Economy)\n" +
                $"- {Level100ShopEconomy} (Shop Economy)";

            // StartCoroutine needs a MonoBehaviour host, so this falls back to EconomyController.
            // If neither exists, the unlock still stands but there is no menu return or popup.
            if (REPOConomyPlugin.Instance != null)
            {
                REPOConomyPlugin.Instance.StartCoroutine(ReturnToMenuAndNotifyLevel100(message));
            }
            else if (EconomyController.Instance != null)
            {
                EconomyController.Instance.StartCoroutine(ReturnToMenuAndNotifyLevel100(message));
            }
            else
            {
                REPOConomyPlugin.Logger.LogWarning("[Level100Reward] No coroutine host (Instance & EconomyController null)!");
            }

            REPOConomyNetworkHandler.SyncBlackMarketToClients();
            REPOConomyPlugin.Logger.LogInfo("[Level100Reward] Level 100 reward pack unlocked.");
        }

        private static IEnumerator ReturnToMenuAndNotifyLevel100(string message)
        {
            // Waits up to 200 × 0.25 s = 50 s of real time for a player avatar in a running level,
            // then goes on regardless.
            for (int i = 0; i < 200; i++)
            {
                if (PlayerAvatar.instance != null && SemiFunc.RunIsLevel())
                    break;
                
                yield return new WaitForSecondsRealtime(0.25f);
            }

            yield return new WaitForSecondsRealtime(2f);

            bool returnedToMenu = false;
            try
            {
                // Only the master client or singleplayer changes the level. Elsewhere
                // returnedToMenu stays false and the coroutine ends without a popup.
                if (RunManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
                    returnedToMenu = true;
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Level100Reward] Return to menu failed: {e.Message}");
            }

            if (!returnedToMenu)
                yield break;

            // Waits up to 120 × 0.1 s = 12 s for the main menu page, then shows the popup anyway.
            for (int i = 0; i < 120; i++)
            {
                if (MenuManager.instance != null && MenuManager.instance.PageCheck(MenuPageIndex.Main))
                    break;

                yield return new WaitForSecondsRealtime(0.1f);
            }

            yield return new WaitForSecondsRealtime(0.35f);

            try
            {
                MenuManager.instance?.PagePopUp("Level 100 Reward Pack", new Color(1f, 0.84f, 0.18f), message + "\n\nYou can keep playing on your save.", "OK", true);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Level100Reward] Popup failed: {e.Message}");
            }
        }

        public static bool IsRewardEconomy(REPOConomyPlugin.EconomyType economy)
        {
            return economy == Level100Economy;
        }

        public static bool IsRewardModifier(string modifierId)
        {
            // The modifier id is compared without regard to case, so "Centurion_Compound" also
            // matches.
            return string.Equals(modifierId, Level100ModifierId, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRewardShopEconomy(ShopEconomyType shopEconomy)
        {
            return shopEconomy == Level100ShopEconomy;
        }

        public static string GetRewardSummary()
        {
            return $"{Level100ModifierId} (Modifier), {Level100Economy} (Economy), {Level100ShopEconomy} (Shop Economy)";
        }
    }
}
