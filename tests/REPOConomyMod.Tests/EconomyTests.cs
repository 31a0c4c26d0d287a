/*
 * Checks the economy that each level load rolls. It covers how valuables are scaled and what the
 * host sends clients as event 179, when the economy falls back to Stable, and how forced, custom
 * and locked economies behave. The tests share the plug-in's static economy state, imported
 * through `using static`. Every config change goes through the base class's Set, so it is undone
 * when the test ends.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using GameHost;
using Photon.Pun;
using REPOConomyMod.Stats;
using Xunit;
using static REPOConomyMod.REPOConomyPlugin;

namespace REPOConomyMod.Tests
{
    public class EconomyTests : GameTest
    {
        /// <summary>
        /// The key is the config entry's name, for example "Enable TreasureRush" built from the
        /// enum member. Set records the old value, so the force is lifted after the test.
        /// </summary>
        private void Force(string key) => Set(REPOConfig.ForceEconomy[key], true);

        [Fact]
        public void LevelRollsAnEconomyThatScalesValuablesOnceAndReachesClients()
        {
            // With the event chance off, the roll is not a matter of luck, so the level is sure to
            // get an economy.
            Set(REPOConfig.UseEventChance, false);
            // With no ids, every modifier is disabled for the random pick, so none can change the
            // vase's value. Only the economy acts on it.
            EnableOnlyModifiers(1);
            Game.LoadLevel(3);
            // This is the last economy message the host sent. It is replayed below to act as a
            // client.
            var sent = PhotonNetwork.SentEvents.Last(e => e.Code == 179);
            Assert.True(HasEconomy);

            ValuableObject valuable = Game.SpawnValuable("Vase", 1000, 1000);
            // The value must lie within the rolled percent range. For example, -5 to 10 allows 950
            // to 1100 for a 1000 vase.
            Assert.InRange(valuable.dollarValueCurrent, MathF.Round(1000 * (1 + MinPercent / 100)), MathF.Round(1000 * (1 + MaxPercent / 100)));
            // The scaled value is remembered under the valuable's instance id.
            Assert.Equal(valuable.dollarValueCurrent, EconomyAdjustedValues[valuable.GetInstanceID()]);
            // Running the game's own value logic again gives back the unscaled 1000, so the
            // economy is not applied a second time.
            valuable.DollarValueSetLogic();
            Assert.Equal(1000f, valuable.dollarValueCurrent);

            // A client that receives the host's event shows the same economy.
            EconomyType hostEconomy = CurrentEconomy;
            // Clearing the host's state makes the same process look like a client that has no
            // economy yet.
            float hostMin = MinPercent, hostMax = MaxPercent;
            CurrentEconomy = EconomyType.NotAssigned;
            HasEconomy = false;
            MinPercent = MaxPercent = 0f;
            Game.Receive(179, sent.Content);
            // One tuple compares all four fields at once, so any single mismatch fails.
            Assert.Equal((hostEconomy, hostMin, hostMax, true), (CurrentEconomy, MinPercent, MaxPercent, HasEconomy));
        }

        [Fact]
        public void TotalMapValueLogIsTheSumOfTheValuesAfterTheValueModifiers()
        {
            Set(REPOConfig.ShowTotalMapValue, true);
            // With golden_touch forced, values are changed by a modifier as well as the economy.
            // The logged total must come after both.
            ForceOnlyModifiers("golden_touch");
            // The log may hold several total lines, so only the last one is compared, trimmed of
            // its line ending.
            string last = ConsoleOf(() => Game.LoadLevel(3)).Split('\n').Last(l => l.Contains("Total map value:")).Trim();
            // "F0" rounds to a whole number, so a sum of 12345.6 must print as 12346.
            Assert.Equal("[Info: REPOConomyPlus] [Economy] Total map value: " + ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent).ToString("F0"), last);
        }

        [Fact]
        public void StableBelowStartLevelWithNoRandomEconomyOrALostChance()
        {
            // Level 1 gives Stable with the range -5 to 10.
            Game.LoadLevel(1);
            Assert.Equal(EconomyType.Stable, CurrentEconomy);
            Assert.Equal((-5f, 10f), (MinPercent, MaxPercent));

            // The force to Stable wins on a level that would otherwise roll an economy.
            Set(REPOConfig.ForceStableEconomy, true);
            Game.LoadLevel(4);
            Assert.Equal(EconomyType.Stable, CurrentEconomy);

            Set(REPOConfig.ForceStableEconomy, false);
            Set(REPOConfig.UseEventChance, true);
            Set(REPOConfig.EventChance, 1);
            // A written seed, so that the 1% chance is not met by luck.
            Set(REPOConfig.SeedPersistence, false);
            Set(REPOConfig.RandomizeSeedEachLevel, false);
            Set(REPOConfig.UseCustomSeed, true);
            Set(REPOConfig.CustomSeedValue, "CHANCE");
            // At a 1% chance, this seed's roll fails and the level stays Stable. The asserted
            // range is what this seed gives on level 5.
            Game.LoadLevel(5);
            Assert.Equal(EconomyType.Stable, CurrentEconomy);
            Assert.Equal((-9f, 18f), (MinPercent, MaxPercent));
        }

        [Fact]
        public void ForcedEconomyWinsAndItsRangeIsClamped()
        {
            Force("Enable " + EconomyType.TreasureRush);
            Set(REPOConfig.MaxClampLimit, 12f);
            // The counter is read before the load, to show that a forced economy does not count as
            // triggered.
            int counted = REPOStatsManager.EnsureInstance().stats.totalEconomiesTriggered;
            Game.LoadLevel(4);
            Assert.Equal(EconomyType.TreasureRush, CurrentEconomy);
            Assert.Equal(counted, REPOStatsManager.instance.stats.totalEconomiesTriggered);
            // The rolled maximum is cut down to the clamp limit of 12.
            Assert.Equal(12f, MaxPercent);
            Assert.Null(CurrentCustomEconomy);
        }

        [Fact]
        public void ForcedCustomEconomyUsesItsOwnRangeAndIsSentAsCustom()
        {
            // test_boom comes from the custom events file written before the plug-in loads, with
            // min 40, max 60 and the name "Test Boom".
            Force("Enable Custom test_boom");
            Game.LoadLevel(4);
            Assert.Equal("test_boom", CurrentCustomEconomy?.id);
            Assert.Equal((40f, 60f), (MinPercent, MaxPercent));
            Assert.Equal("Test Boom", GetEconomyName());
            var payload = (object[])PhotonNetwork.SentEvents.Last(e => e.Code == 179).Content;
            // A custom economy is sent with -1 in place of a built-in type, and its id goes at
            // index 5.
            Assert.Equal(-1, payload[0]);
            Assert.Equal("test_boom", payload[5]);
        }

        [Fact]
        public void LockedRewardEconomyIsNeverPicked()
        {
            Set(REPOConfig.UseEventChance, false);
            Set(REPOConfig.EnableCustomEvents, false);
            // Only GlassBankDividend is left enabled, and custom events are off.
            foreach (var entry in REPOConfig.EconomyEnables)
                Set(entry.Value, entry.Key == "Enable " + EconomyType.GlassBankDividend);
            Game.LoadLevel(4);
            Assert.Equal(EconomyType.Stable, CurrentEconomy);

            // Even when forced, the locked economy is not picked, and the level stays Stable.
            Force("Enable " + EconomyType.GlassBankDividend);
            Game.LoadLevel(5);
            Assert.Equal(EconomyType.Stable, CurrentEconomy);
        }
    }
}
