/*
 * Tests for modifiers that act at set moments of a level: the round's start, an extraction, a
 * break, a grab and release, a tumble, a hurt, a valuable's spawn, a cart and a shop reroll. Each
 * test forces only the named modifiers through GameTest, loads a level with the Game host, then
 * drives it with ticks, key presses, hits and calls before reading values back from the game's
 * objects. Every config entry changed with Set, and the EconomyController swapped out in one test,
 * is put back by GameTest's Dispose when the test ends.
 */
using System.Collections.Generic;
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
            // The unscaled goal is rounded from 70% of the sum of the valuables' current values,
            // read after the level has loaded.
            int vanilla = Mathf.RoundToInt(ValuableDirector.instance.valuableList.Sum(v => v.dollarValueCurrent) * 0.7f);
            // Dividing by 0.7 undoes the 70% before the multiplier for 9 is applied. For valuables
            // summing to 1000 with a multiplier m: vanilla is 700 and the goal is round(700 × m /
            // 0.7), which is round(1000 × m).
            Assert.Equal(Mathf.RoundToInt(vanilla * LevelScalingImprovements.GetScaledHaulMultiplier(9) / 0.7f), Game.Get<int>(RoundDirector.instance, "haulGoal"));
            // Foggy Vision is expected to set the scene's fog to start at 6 and end at 24.
            Assert.Equal((6f, 24f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
        }

        [Fact]
        public void ExtractionChaosActsWhileThePointIsExtracting()
        {
            ForceOnlyModifiers("extraction_chaos");
            Game.LoadLevel(2);
            Game.SpawnEnemy("Duck", 100);
            // The console is captured only while Extract runs, so the log line has to come from
            // the extraction itself.
            Assert.Contains("[ExtractionChaos] Enemies activated during extraction", ConsoleOf(() => Game.Extract(1000)));
        }

        [Fact]
        public void HeavyBreakChainsToValuablesWithin5MetresOnceAndUnbreakableValuablesKeepTheirValue()
        {
            ForceOnlyModifiers("chain_reaction");
            Game.LoadLevel(3);
            // All three vases are built alike. They sit on one line: near is 3 m from the hit vase
            // and far is 6 m from it.
            var (hit, near, far) = (Game.SpawnValuable("Vase", 1000, 1000), Game.SpawnValuable("Vase", 1000, 1000), Game.SpawnValuable("Vase", 1000, 1000));
            (hit.transform.position, near.transform.position, far.transform.position) = (new Vector3(100f, 0f, 0f), new Vector3(103f, 0f, 0f), new Vector3(106f, 0f, 0f));
            var before = new[] { hit, near, far }.Select(v => v.dollarValueCurrent).ToArray();
            Game.Hit(hit, "heavy");
            // For a vase worth 1000, the hit one loses 500, and the near one loses round(500 ×
            // 0.25) = 125.
            float lost = hit.dollarValueOriginal * 0.5f;
            // Far is only 3 m from near. Its unchanged value shows that the chain stops at the
            // vases hit directly and does not pass on from near.
            Assert.Equal(new[] { before[0] - lost, before[1] - Mathf.RoundToInt(lost * 0.25f), before[2] }, new[] { hit, near, far }.Select(v => v.dollarValueCurrent));

            // Set records each old value, so both switches are undone when the test ends.
            Set(REPOConfig.ForceModifier["Enable chain_reaction"], false);
            Set(REPOConfig.ForceModifier["Enable valuables_unbreakable"], true);
            // A fresh level, so that the vase below meets valuables_unbreakable alone.
            Game.LoadLevel(3);
            ValuableObject vase = Game.SpawnValuable("Vase", 1000, 1000);
            float value = vase.dollarValueCurrent;
            Game.Hit(vase, "heavy");
            // Two heavy breaks would each take half the original value, leaving nothing. The
            // unchanged value shows that neither break counted.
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
            // At 45% a release, the chance that none of 20 releases sticks is 0.55^20, about 6 in
            // a million. Release returning true is taken as the vase staying in hand.
            for (; tries < 20; tries++)
            {
                Game.Grab(player, vase);
                if (Game.Release(player)) break;
            }
            Assert.True(tries < 20);
            // After these ticks the sticky time has run out, so the next release lets the vase go.
            UnityHost.Tick(200);
            Assert.False(Game.Release(player));
        }

        [Fact]
        public void NoFallDamageCancelsATumblesHurtAndPlayerRevivalRevivesOnceByItsHotkey()
        {
            ForceOnlyModifiers("no_fall_damage", "player_revival");
            Game.LoadLevel(2);
            PlayerAvatar player = Game.SpawnPlayer("Ann");
            int full = Game.PlayerHealthNow(player);
            // A tumble with force 30 would hurt the player without No Fall Damage, so full health
            // afterwards shows the hurt was cancelled.
            Game.Tumble(player, 30);
            Assert.Equal(full, Game.PlayerHealthNow(player));
            // The first pass must revive to full health; the second must leave the player dead,
            // since revival is used up after once.
            foreach (int after in new[] { full, 0 })
            {
                // A hit of the player's full health takes it to 0 and kills the player.
                player.playerHealth.Hurt(full, false);
                UnityHost.PressKey(REPOConfig.PlayerRevivalHotkey.Value);
                UnityHost.Tick();
                Assert.Equal(after, Game.PlayerHealthNow(player));
            }
        }

        [Fact]
        public void SharedPainPassesAQuarterOfATakenHitToATeammateOnceAndNoneOfAnIgnoredOne()
        {
            ForceOnlyModifiers("shared_pain");
            // Bob joins before the level loads, so the level starts with two players.
            Join("Bob");
            Game.LoadLevel(2);
            PlayerAvatar ann = Game.SpawnPlayer("Ann"), bob = Game.SpawnPlayer("Bob", joined: true);
            var full = (Game.PlayerHealthNow(ann), Game.PlayerHealthNow(bob));
            // The same expected pair holds on both passes. On the second pass Ann's hit is ignored
            // and nothing reaches Bob, so neither health moves from after the first pass.
            foreach (bool invincible in new[] { false, true })
            {
                // Extraction Shield's invincibility: the game ignores the hit.
                if (invincible) ann.playerHealth.InvincibleSet(1f);
                // Bob is expected to lose a quarter of the 40, which is 10.
                ann.playerHealth.Hurt(40, false);
                Assert.Equal((full.Item1 - 40, full.Item2 - 10), (Game.PlayerHealthNow(ann), Game.PlayerHealthNow(bob)));
            }
        }

        [Fact]
        public void APhantomValuableComesBackAfterFiveSecondsWithoutTheEconomyController()
        {
            ForceOnlyModifiers("phantom_objects");
            Game.LoadLevel(2);
            EconomyController controller = EconomyController.Instance;
            restore.Add(() => EconomyController.Instance = controller);
            // With the controller cleared, the phantom timing must run on its own.
            EconomyController.Instance = null;
            ValuableObject vase = Game.SpawnValuable("Vase", 1000, 1000);
            // The extra 5 ticks carry the wait just past the point where the vase should have
            // vanished, as 5 × 60 + 5 below does for its return.
            UnityHost.Tick(15 * 60 + 5);
            Assert.False(vase.gameObject.activeSelf);
            UnityHost.Tick(5 * 60 + 5);
            Assert.True(vase.gameObject.activeSelf);
            // A returned vase must be back under physics, not left kinematic from while it was
            // hidden.
            Assert.False(vase.GetComponent<PhysGrabObject>().rb.isKinematic);
        }

        [Fact]
        public void AHeavyValuableInACartWeighsItsHeavyMassTimesItsCartScale()
        {
            ForceOnlyModifiers("heavy_burden", "scale_in_cart");
            Game.LoadLevel(2);
            ValuableObject vase = Game.SpawnValuable("Vase", 1000, 1000);
            Rigidbody rb = vase.GetComponent<PhysGrabObject>().rb;
            // Heavy Burden alone gives the vase a mass of 3 before any cart scaling.
            Assert.Equal(3f, rb.mass);
            PhysGrabCart cart = new GameObject("Cart").AddComponent<PhysGrabCart>();
            // Get hands back the cart's own private list, so adding to it puts the vase in that
            // cart.
            Game.Get<List<PhysGrabObject>>(cart, "itemsInCart").Add(vase.GetComponent<PhysGrabObject>());
            Game.Call(cart, "ObjectsInCart");
            UnityHost.Tick(600);
            Assert.InRange(vase.transform.localScale.x, 0.1f, 0.9f);
            // The mass follows the scale. For a scale of 0.5 it must be 1.5, within 0.001.
            Assert.Equal(3f * vase.transform.localScale.x, rb.mass, 0.001f);
        }

        [Fact]
        public void TheSameShopSeedRerollsTheUpgradeStandTheSame()
        {
            UseWrittenSeed("A");
            SemiFunc.StatSetRunCurrency(0);
            // Each run loads level 2 and then the shop, and rerolls the upgrade stand four times.
            // Each reroll's items are joined with commas into one string.
            string[] Rerolls()
            {
                Game.LoadLevel(2);
                Game.LoadShop();
                return Enumerable.Range(0, 4).Select(_ => string.Join(",", Game.Reroll())).ToArray();
            }
            var first = Rerolls();
            // At least one reroll must differ from this pair, so that matching runs cannot come
            // from a stand that never changes.
            Assert.Contains(first, r => r != "Item Upgrade Player Health,Item Upgrade Player Energy");
            // Unity's random state is reseeded before the second run, so matching rerolls must
            // come from the written seed and not from state carried over.
            Random.InitState(12345);
            Assert.Equal(first, Rerolls());
        }
    }
}
