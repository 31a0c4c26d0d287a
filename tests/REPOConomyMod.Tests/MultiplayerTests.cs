using System.Globalization;
using System.Linq;
using GameHost;
using Photon.Pun;
using REPOConomyMod.Stats;
using UnityEngine;
using Xunit;
using static REPOConomyMod.REPOConomyPlugin;

namespace REPOConomyMod.Tests
{
    public class MultiplayerTests : GameTest
    {
        [Fact]
        public void AClientTakesTheHostsLevelFromWhatItSentAndRollsNothing()
        {
            // Glass Bank mastered, so that its reward modifier can be forced.
            var tiers = REPOStatsManager.EnsureInstance().stats.challengeCompletedTiers;
            tiers["glass_bank"] = 3;
            restore.Add(() => tiers.Remove("glass_bank"));
            ForceOnlyModifiers("glass_dividend", "kamikaze_enemies", "shared_pain");
            Set(REPOConfig.UseLevelBasedSeed, true);

            // The host, with another player in the room: the multiplayer-only modifier is picked,
            // and a kamikaze's explosion is sent.
            Join("Bob");
            int first = PhotonNetwork.SentEvents.Count;
            Game.LoadLevel(2);
            float hostValue = Game.SpawnValuable("Vase", 1000, 1000).dollarValueCurrent;
            Game.SpawnEnemy("Duck", 10).Hurt(10, Vector3.zero);
            UnityHost.Tick(); // the orb that the kill drops takes its value, and the seed its despawn scheduled
            Assert.Equal(189, PhotonNetwork.SentEvents.Last().Code);
            var host = (CurrentEconomy, MinPercent, MaxPercent, REPODifficultyManager.CurrentDifficulty, REPOSeedManager.CurrentSeed,
                string.Join(",", REPOEventManager.ActiveEvents.Select(e => e.id)));
            Assert.Contains("shared_pain", host.Item6);

            // A client of that room, whose regional settings write a decimal comma, starts the same
            // level and waits for the host's events, as sent.
            CultureInfo culture = CultureInfo.CurrentCulture;
            restore.Add(() => CultureInfo.CurrentCulture = culture);
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Game.JoinRoom(Root);
            Game.LoadLevel(2);
            Assert.False(HasEconomy);
            Assert.Empty(REPOEventManager.ActiveEvents);
            for (int n = first; n < PhotonNetwork.SentEvents.Count; n++) Game.Deliver(n);
            // The received seed gives the streams that the same seed applied here gives.
            int received = REPOSeedManager.ShopNext();
            REPOSeedManager.ApplySeed(REPOSeedManager.CurrentSeed);
            Assert.Equal(REPOSeedManager.ShopNext(), received);
            Assert.Equal(host, (CurrentEconomy, MinPercent, MaxPercent, REPODifficultyManager.CurrentDifficulty, REPOSeedManager.CurrentSeed,
                string.Join(",", REPOEventManager.ActiveEvents.Select(e => e.id))));
            Assert.Equal(hostValue, Game.SpawnValuable("Vase", 1000, 1000).dollarValueCurrent);
        }
    }
}
