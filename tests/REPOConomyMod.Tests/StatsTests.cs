/*
 * Drives a hosted game through levels, the shop, extractions and menu clicks, then checks the
 * records that the stats, challenge and milestone managers keep. These are the survival of
 * statistics when the manager is rebuilt from its file, one count per haul however often the stats
 * page is opened, challenge tiers and level 100. These managers are static singletons, so state
 * built earlier in a test carries into its later steps.
 */
using System.Linq;
using GameHost;
using HarmonyLib;
using REPOConomyMod.Stats;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class StatsTests : GameTest
    {
        [Fact]
        public void StatisticsSurviveARestart()
        {
            // With the modifiers narrowed to feather_weight, its discovery is the one the
            // assertion below can count on.
            EnableOnlyModifiers(1, "feather_weight");
            Game.LoadLevel(2);
            Game.LoadShop();
            Game.LoadLevel(3);
            PlayerStatistics before = REPOStatsManager.EnsureInstance().stats;
            Assert.Contains("feather_weight", before.discoveredModifiers);
            Assert.NotEmpty(before.discoveredEconomies);
            Assert.True(before.totalLevelsPlayed >= 1);

            // The manager is made anew and reads its file, as at the next start of the game.
            Object.DestroyImmediate(REPOStatsManager.instance.gameObject);
            // Clearing the static reference makes EnsureInstance build a new manager rather than
            // hand back the destroyed one.
            REPOStatsManager.instance = null;
            PlayerStatistics after = REPOStatsManager.EnsureInstance().stats;
            // A different object proves the values below came from reloading, not from the kept
            // instance.
            Assert.NotSame(before, after);
            Assert.Equal(before.discoveredModifiers, after.discoveredModifiers);
            Assert.Equal(before.economyOccurrences, after.economyOccurrences);
            Assert.Equal((before.totalLevelsPlayed, before.maxLevelReached, before.totalHaulCollected),
                (after.totalLevelsPlayed, after.maxLevelReached, after.totalHaulCollected));
        }

        /// <summary>
        /// Reaches the Global Stats page from the main menu; the tick after each click lets the UI
        /// act on it before the next label is sought.
        /// </summary>
        private static void OpenGlobalStats()
        {
            Game.MainMenu();
            foreach (string label in new[] { "REPOConomyPlus", "Statistics", "Global Stats", "OK" })
            {
                UnityHost.ClickLabel(label);
                UnityHost.Tick();
            }
        }

        [Fact]
        public void EachHaulCountsOnceWhetherOrNotTheStatsPageLooksAndTheMenuCompletesNoLevel()
        {
            PlayerStatistics st = REPOStatsManager.EnsureInstance().stats;
            Game.LoadLevel(2);
            (long haul, int played) = (st.totalHaulCollected, st.totalLevelsPlayed);
            Game.Extract(5000);
            Game.LoadShop();
            Game.LoadLevel(3);
            Game.Extract(3000);
            // Best Haul is the largest run total, the page opened or not.
            Assert.Equal(StatsManager.instance.runStats["totalHaul"], st.maxSingleHaul);
            OpenGlobalStats();
            Game.LoadLevel(4);
            Game.Extract(7000);
            OpenGlobalStats();
            OpenGlobalStats();
            // Three extractions give 5000 + 3000 + 7000 = 15000, added once even though the page
            // opened three times, and the level count rises by just one across these loads and
            // menu trips.
            Assert.Equal((haul + 15000, played + 1), (st.totalHaulCollected, st.totalLevelsPlayed));
        }

        [Fact]
        public void ChallengeTierIsRecordedOnlyInOrderAndFromAFreshRun()
        {
            const string id = "pit_contract";
            ChallengeManager.StartChallenge(id, 50);
            Game.LoadLevel(1);
            Assert.Equal(REPOConomyPlugin.EconomyType.BlackMarketSurge, REPOConomyPlugin.CurrentEconomy);
            Assert.Contains("single_extraction", REPOEventManager.ActiveEvents.Select(e => e.id));
            // Reaching the target level straight from level 1 must leave the tier unrecorded.
            Game.LoadLevel(50);
            Assert.Equal(0, ChallengeManager.GetCompletedTierCount(id));

            ChallengeManager.StartChallenge(id, 10);
            Game.LoadLevel(5);
            // Starting the new challenge with level 5 marks its progress as blocked.
            Assert.True(ChallengeManager.ActiveChallengeProgressBlocked);
            Game.LoadLevel(1);
            Game.LoadLevel(10);
            // After the return to level 1, reaching level 10 records the tier and ends the
            // challenge.
            Assert.Equal(1, ChallengeManager.GetCompletedTierCount(id));
            Assert.Contains("PIT CONTRACT COMPLETED TO LEVEL 10", Game.Screen());
            Assert.False(ChallengeManager.HasActiveChallenge);
            // Finishing this tier alone does not unlock the PitContractInsurance reward economy.
            Assert.False(ChallengeManager.IsRewardEconomyUnlocked(REPOConomyPlugin.EconomyType.PitContractInsurance));
            // The finished run returns to the menu and deletes its save; then a new save is played.
            UnityHost.Tick(10, 1f);
            // The empty save name shows the finished run's save was deleted.
            Assert.Equal("", Traverse.Create(StatsManager.instance).Field("saveFileCurrent").GetValue<string>());
            Traverse.Create(StatsManager.instance).Field("saveFileCurrent").SetValue("REPO_SAVE_HOST");
        }

        [Fact]
        public void LevelHundredUnlocksTheRewardPackOutsideAChallenge()
        {
            // With no challenge active, any unlock at level 100 can only come from the milestone.
            ChallengeManager.ClearActiveChallenge();
            Game.LoadLevel(99);
            Assert.False(LevelMilestoneRewardManager.IsLevel100Unlocked());
            Game.LoadLevel(100);
            Assert.True(LevelMilestoneRewardManager.IsLevel100Unlocked());
            // The run returns to the menu with the news before the next one.
            UnityHost.Tick(60, 1f);
            // Turning on the config entry that forces CenturionMarket shows the unlocked economy
            // is actually chosen at level 101.
            Set(REPOConfig.ForceEconomy["Enable " + REPOConomyPlugin.EconomyType.CenturionMarket], true);
            Game.LoadLevel(101);
            Assert.Equal(REPOConomyPlugin.EconomyType.CenturionMarket, REPOConomyPlugin.CurrentEconomy);
        }
    }
}
