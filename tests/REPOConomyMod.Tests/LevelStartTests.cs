/*
 * Checks what a level start does. It rolls difficulty, modifiers and economy, counts the level in
 * the stats, and sends eight event codes that let a client rebuild the host's level. It also
 * covers a Black Market reserve that blocks one later roll, and the level below which no modifier
 * applies. The Black Market is reached through the phone UI in the shop, driven by hotkeys, clicks
 * and frame ticks.
 */
using System.Linq;
using GameHost;
using Photon.Pun;
using UnityEngine;
using REPOConomyMod.Stats;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class LevelStartTests : GameTest
    {
        [Fact]
        public void LevelStartRollsDifficultyModifiersAndEconomyAndSendsThemToClients()
        {
            // super_jump is forced throughout, yet level 1 still ends with no active modifiers.
            Set(REPOConfig.ForceModifier["Enable super_jump"], true);
            Game.LoadLobby();
            Game.LoadLevel(1);
            Assert.Empty(REPOEventManager.ActiveEvents);
            // The count is read before level 2, so that level must add exactly one.
            int levelsPlayed = REPOStatsManager.EnsureInstance().stats.totalLevelsPlayed;
            Game.LoadShop();
            // The UI hotkey opens the menu, and each click needs a tick before its result shows on
            // screen.
            UnityHost.PressKey(REPOConfig.UIToggleHotkey.Value);
            UnityHost.Tick();
            UnityHost.ClickLabel("Black Market");
            UnityHost.Tick();
            Assert.Contains("Press B to open the Black Market.", Game.Screen());

            // Only events sent from here on belong to level 2.
            int firstSent = PhotonNetwork.SentEvents.Count;
            Game.LoadLevel(2);
            Assert.Equal(levelsPlayed + 1, REPOStatsManager.EnsureInstance().stats.totalLevelsPlayed);
            // After one level step, the difficulty equals one per-level increment.
            Assert.Equal(REPOConfig.DifficultyPerLevel.Value, REPODifficultyManager.CurrentDifficulty);
            Assert.Contains("super_jump", REPOEventManager.ActiveEvents.Select(e => e.id));
            var sent = PhotonNetwork.SentEvents.Skip(firstSent).ToList();
            // The level sends codes 179 through 186, each at least once.
            Assert.Equal(new byte[] { 179, 180, 181, 182, 183, 184, 185, 186 }, sent.Select(e => e.Code).Distinct().OrderBy(c => c));

            // A client that receives them takes the host's level.
            var modifiers = REPOEventManager.ActiveEvents.Select(e => e.id).OrderBy(x => x).ToList();
            var economy = REPOConomyPlugin.CurrentEconomy;
            // Clearing the host's rolls makes this process act as a client with nothing set.
            REPOEventManager.ActiveEvents.Clear();
            REPODifficultyManager.SetDifficulty(0f);
            REPOConomyPlugin.CurrentEconomy = REPOConomyPlugin.EconomyType.NotAssigned;
            // The events are replayed in the order they were sent.
            foreach (var e in sent) Game.Receive(e.Code, e.Content);
            Assert.Equal(modifiers, REPOEventManager.ActiveEvents.Select(e => e.id).OrderBy(x => x));
            Assert.Equal(economy, REPOConomyPlugin.CurrentEconomy);
            Assert.Equal(REPOConfig.DifficultyPerLevel.Value, REPODifficultyManager.CurrentDifficulty);
        }

        [Fact]
        public void ReserveBoughtInTheBlackMarketBlocksTheNextRollOnce()
        {
            // brawler is the only enabled modifier, so the level's single pick must be brawler.
            EnableOnlyModifiers(1, "brawler");
            Game.LoadLevel(2);
            Assert.Equal(new[] { "brawler" }, REPOEventManager.ActiveEvents.Select(e => e.id));
            // The large extraction gives enough money to buy the reserve.
            Game.Extract(200000);
            Game.LoadShop();
            UnityHost.PressKey(REPOConfig.BlackMarketHotkey.Value);
            UnityHost.Tick();
            foreach (string prefix in new[] { "Modifier - from", "$" })
            {
                // The first click picks the reserve entry, and the second picks the priced row
                // that ends in Brawler.
                UnityHost.ClickLabel(Game.Screen().First(t => t.StartsWith(prefix) && (prefix != "$" || t.EndsWith("Brawler"))));
                UnityHost.Tick();
            }
            // The extra frames let the purchase finish before the next level loads.
            UnityHost.Tick(30);

            // From now on brawler comes only forced, so nothing else can fill its slot.
            Set(REPOConfig.ModifierEnables["Enable brawler"], false);
            Set(REPOConfig.ForceModifier["Enable brawler"], true);
            Game.LoadLevel(3);
            // The reserve blocks even a forced brawler on the next level.
            Assert.Empty(REPOEventManager.ActiveEvents);
            Game.LoadLevel(4);
            // The reserve is used up, so the forced brawler returns.
            Assert.Equal(new[] { "brawler" }, REPOEventManager.ActiveEvents.Select(e => e.id));
        }

        [Fact]
        public void NoModifiersBelowTheModifierStartLevelNotEvenForcedOnes()
        {
            Set(REPOConfig.ForceModifier["Enable super_jump"], true);
            // Below level 4, not even a forced modifier is applied.
            Set(REPOConfig.ModifierStartLevel, 4);
            Game.LoadLevel(3);
            Assert.Empty(REPOEventManager.ActiveEvents);
            Game.LoadLevel(4);
            Assert.Contains("super_jump", REPOEventManager.ActiveEvents.Select(e => e.id));
        }
    }
}
