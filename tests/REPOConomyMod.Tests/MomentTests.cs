using System.Linq;
using GameHost;
using REPOConomyPlus;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class MomentTests : GameTest
    {
        [Fact]
        public void RoundStartScalesTheHaulGoalByLevelAndFoggyVisionThickensTheLevelsFog()
        {
            ForceOnlyModifiers("foggy_vision");
            Game.LoadLevel(10);
            // The vanilla goal is 70% of the total value, rounded. The expected goal divides out
            // the 0.7 and applies level 9's haul multiplier. With a total of 10000 and a
            // multiplier of 0.8: 7000 vanilla, 8000 goal.
            int vanilla = Mathf.RoundToInt(ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent) * 0.7f);
            Assert.Equal(Mathf.RoundToInt(vanilla * LevelScalingImprovements.GetScaledHaulMultiplier(9) / 0.7f), Game.Get<int>(RoundDirector.instance, "haulGoal"));
            // Foggy Vision sets the fog to 6..24.
            Assert.Equal((6f, 24f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
        }

        [Fact]
        public void ExtractionChaosActsWhileThePointIsExtracting()
        {
            ForceOnlyModifiers("extraction_chaos");
            Game.LoadLevel(2);
            Game.SpawnEnemy("Duck", 100);
            // The log is captured only while the extraction runs, and the enemy spawned above must
            // be activated.
            Assert.Contains("[ExtractionChaos] Enemies activated during extraction", ConsoleOf(() => Game.Extract(1000)));
        }

        [Fact]
        public void HeavyBreakChainsToValuablesWithin5MetresOnceAndUnbreakableValuablesKeepTheirValue()
        {
            ForceOnlyModifiers("chain_reaction");
            Game.LoadLevel(3);
            var (hit, near, far) = (Game.SpawnValuable("Vase", 1000, 1000), Game.SpawnValuable("Vase", 1000, 1000), Game.SpawnValuable("Vase", 1000, 1000));
            (hit.transform.position, near.transform.position, far.transform.position) = (new Vector3(100f, 0f, 0f), new Vector3(103f, 0f, 0f), new Vector3(106f, 0f, 0f));
            var before = new[] { hit, near, far }.Select(v => v.dollarValueCurrent).ToArray();
            Game.Hit(hit, "heavy");
            // A heavy break costs half the original value. The near one loses a quarter of that,
            // rounded: 1000 gives 500 and 125.
            float lost = hit.dollarValueOriginal * 0.5f;
            // The far one keeps its value, and the near one's loss does not chain further.
            Assert.Equal(new[] { before[0] - lost, before[1] - Mathf.RoundToInt(lost * 0.25f), before[2] }, new[] { hit, near, far }.Select(v => v.dollarValueCurrent));

            // Chain reaction is switched off so it cannot touch the second part.
            Set(REPOConfig.ForceModifier["Enable chain_reaction"], false);
            Set(REPOConfig.ForceModifier["Enable valuables_unbreakable"], true);
            Game.LoadLevel(3);
            ValuableObject vase = Game.SpawnValuable("Vase", 1000, 1000);
            float value = vase.dollarValueCurrent;
            Game.Hit(vase, "heavy");
            // Two heavy hits leave an unbreakable vase's value unchanged.
            Game.Hit(vase, "heavy");
            Assert.Equal(value, vase.dollarValueCurrent);
        }

        [Fact]
        public void StickyValuableStaysInHandForAWhile()
        {
            ForceOnlyModifiers("sticky_valuables");
            Game.LoadLevel(3);
            PlayerAvatar player = Game.SpawnPlayer("Ann");
            ValuableObject vase = Game.SpawnValuable("Vase", 1000, 1000);
            // Each release sticks at 45%: within a few grabs one sticks, and lets go once its time is up.
            int tries = 0;
            // At 45% per release, 20 failures in a row are very unlikely.
            for (; tries < 20; tries++)
            {
                Game.Grab(player, vase);
                // Release returns true when the valuable stuck in hand.
                if (Game.Release(player)) break;
            }
            Assert.True(tries < 20);
            UnityHost.Tick(200);
            // After 200 ticks it has let go, so a release no longer sticks.
            Assert.False(Game.Release(player));
        }

        [Fact]
        public void NoFallDamageCancelsATumblesHurtAndPlayerRevivalRevivesOnceByItsHotkey()
        {
            ForceOnlyModifiers("no_fall_damage", "player_revival");
            Game.LoadLevel(2);
            PlayerAvatar player = Game.SpawnPlayer("Ann");
            int full = Game.PlayerHealthNow(player);
            Game.Tumble(player, 30);
            Assert.Equal(full, Game.PlayerHealthNow(player));
            // The first press revives to full. A second death stays at 0, since the revival works
            // only once.
            foreach (int after in new[] { full, 0 })
            {
                player.playerHealth.Hurt(full, false);
                UnityHost.PressKey(REPOConfig.PlayerRevivalHotkey.Value);
                UnityHost.Tick();
                Assert.Equal(after, Game.PlayerHealthNow(player));
            }
        }

        [Fact]
        public void TheSameShopSeedRerollsTheUpgradeStandTheSame()
        {
            UseWrittenSeed("A");
            // With currency 0 the stand holds the same items on each pass.
            SemiFunc.StatSetRunCurrency(0);
            string[] Rerolls()
            {
                Game.LoadLevel(2);
                Game.LoadShop();
                return Enumerable.Range(0, 4).Select(_ => string.Join(",", Game.Reroll())).ToArray();
            }
            var first = Rerolls();
            // At least one reroll differs from that pair, so a reroll that changes nothing would
            // not pass.
            Assert.Contains(first, r => r != "Item Upgrade Player Health,Item Upgrade Player Energy");
            // Unity's Random is reseeded to another state, yet the shop seed alone must decide the
            // rerolls.
            Random.InitState(12345);
            Assert.Equal(first, Rerolls());
        }
    }
}
