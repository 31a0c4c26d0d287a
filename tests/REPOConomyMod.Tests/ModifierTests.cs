using System.Linq;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class ModifierTests : GameTest
    {
        private static string[] Picked(bool allowRandom = true)
        {
            REPOEventManager.PickEvents(allowRandom);
            return REPOEventManager.ActiveEvents.Select(e => e.id).ToArray();
        }

        [Fact]
        public void DisabledModifierIsNeverPickedAndForcedOneIsActivated()
        {
            EnableOnlyModifiers(2, "jackpot", "health_regeneration");
            Set(REPOConfig.ForceModifier["Enable double_enemy_health"], true);
            for (int i = 0; i < 5; i++)
            {
                var ids = Picked();
                Assert.Equal(new[] { "double_enemy_health", "health_regeneration", "jackpot" }, ids.OrderBy(x => x));
                Assert.True(REPOEventManager.DoubleEnemyHealth);
            }
            Assert.Empty(Picked(allowRandom: false));
            Assert.False(REPOEventManager.DoubleEnemyHealth);
        }

        [Fact]
        public void ConflictingModifierIsNotPickedBesideAForcedOne()
        {
            EnableOnlyModifiers(2, "glass_cannon", "double_player_damage", "jackpot");
            Set(REPOConfig.ForceModifier["Enable one_hit_kill_players"], true);
            for (int i = 0; i < 5; i++)
                Assert.Equal(new[] { "jackpot", "one_hit_kill_players" }, Picked().OrderBy(x => x));
        }

        [Fact]
        public void MultiplayerOnlyModifierIsLeftOutInSolo()
        {
            EnableOnlyModifiers(1, "shared_pain", "jackpot");
            Assert.Equal(new[] { "jackpot" }, Picked());
        }

        [Fact]
        public void WithoutTheSharedPoolOnlyEnabledCategoriesArePicked()
        {
            EnableOnlyModifiers(2, "jackpot", "empty_facility", "double_enemy_health", "health_regeneration");
            Set(REPOConfig.EnableSharedPool, false);
            Set(REPOConfig.EnableEnemyModifiers, false);
            Set(REPOConfig.EnablePlayerModifiers, false);
            Assert.Equal(new[] { "empty_facility", "jackpot" }, Picked().OrderBy(x => x));
        }
    }
}
