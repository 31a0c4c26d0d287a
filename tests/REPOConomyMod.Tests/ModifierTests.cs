/*
 * Checks how modifiers are picked and what they do in play. The tests cover forced modifiers that
 * double enemy health and player damage, a regeneration loop on every level, disabled, conflicting
 * and multiplayer-only modifiers, and pools split by category. Most tests call the picker
 * directly, without loading a level.
 */
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class ModifierTests : GameTest
    {
        /// <summary>
        /// The picker fills ActiveEvents, and allowRandom false leaves out the random roll.
        /// </summary>
        private static string[] Picked(bool allowRandom = true)
        {
            REPOEventManager.PickEvents(allowRandom);
            return REPOEventManager.ActiveEvents.Select(e => e.id).ToArray();
        }

        [Fact]
        public void ForcedModifiersArePickedAtLevelStartAndChangeEnemiesAndPlayers()
        {
            EnableOnlyModifiers(1);
            Set(REPOConfig.ForceModifier["Enable double_enemy_health"], true);
            Set(REPOConfig.ForceModifier["Enable double_player_damage"], true);
            Game.LoadLevel(3);
            Assert.Equal(new[] { "double_enemy_health", "double_player_damage" }, REPOEventManager.ActiveEvents.Select(e => e.id).OrderBy(x => x));

            EnemyHealth enemy = Game.SpawnEnemy("Duck", 100);
            // A 100 HP duck spawns with 200, both as its starting and its current health.
            Assert.Equal((200, 200), (enemy.health, Game.EnemyHealthNow(enemy)));
            PlayerAvatar player = Game.SpawnPlayer("Alice");
            player.playerHealth.Hurt(10, false);
            // A 10 damage hit lands as 20, so 100 - 20 = 80.
            Assert.Equal(80, Game.PlayerHealthNow(player));

            // Loading level 1 clears the active modifiers.
            Game.LoadLevel(1);
            Assert.Empty(REPOEventManager.ActiveEvents);
        }

        [Fact]
        public void HealthRegenerationHealsTheLocalPlayerOnEveryLevel()
        {
            ForceOnlyModifiers("health_regeneration");
            // Each level brings a new player controller; the loop starts on each one.
            foreach (int level in new[] { 2, 3 })
            {
                Game.LoadLevel(level);
                PlayerAvatar player = Game.SpawnPlayer("Alice");
                player.playerHealth.Hurt(30, false);
                // After 30 damage leaves 70, 400 frames of regeneration bring it to 71.
                UnityHost.Tick(400);
                Assert.Equal(71, Game.PlayerHealthNow(player));
            }
        }

        [Fact]
        public void DisabledModifierIsNeverPickedAndForcedOneIsActivated()
        {
            EnableOnlyModifiers(2, "jackpot", "health_regeneration");
            Set(REPOConfig.ForceModifier["Enable double_enemy_health"], true);
            // Repeating the pick guards against a lucky roll.
            for (int i = 0; i < 5; i++)
            {
                var ids = Picked();
                // Count 2 with exactly two enabled means both are picked every time, along with
                // the forced one.
                Assert.Equal(new[] { "double_enemy_health", "health_regeneration", "jackpot" }, ids.OrderBy(x => x));
                Assert.True(REPOEventManager.DoubleEnemyHealth);
            }
            // Without random picks, the list is empty, even with a forced modifier.
            Assert.Empty(Picked(allowRandom: false));
            // The flag set by the last pick is cleared again.
            Assert.False(REPOEventManager.DoubleEnemyHealth);
        }

        [Fact]
        public void ConflictingModifierIsNotPickedBesideAForcedOne()
        {
            EnableOnlyModifiers(2, "glass_cannon", "double_player_damage", "jackpot");
            Set(REPOConfig.ForceModifier["Enable one_hit_kill_players"], true);
            for (int i = 0; i < 5; i++)
                Assert.Equal(new[] { "jackpot", "one_hit_kill_players" }, Picked().OrderBy(x => x));
            Set(REPOConfig.ForceModifier["Enable empty_facility"], true);
            // With a second forced modifier, jackpot no longer appears.
            Assert.Equal(new[] { "empty_facility", "one_hit_kill_players" }, Picked().OrderBy(x => x));
        }

        [Fact]
        public void MultiplayerOnlyModifierIsLeftOutInSolo()
        {
            EnableOnlyModifiers(1, "shared_pain", "jackpot");
            // In a solo game, shared_pain is left out and jackpot takes the one slot.
            Assert.Equal(new[] { "jackpot" }, Picked());
        }

        [Fact]
        public void WithoutTheSharedPoolOnlyEnabledCategoriesArePicked()
        {
            EnableOnlyModifiers(2, "lucky_find", "feather_weight", "frozen_enemies", "health_regeneration");
            Set(REPOConfig.EnableSharedPool, false);
            Set(REPOConfig.EnableEnemyModifiers, false);
            Set(REPOConfig.EnablePlayerModifiers, false);
            // With the enemy and player categories off and no shared pool, frozen_enemies and
            // health_regeneration are left out.
            Assert.Equal(new[] { "feather_weight", "lucky_find" }, Picked().OrderBy(x => x));
        }
    }
}
