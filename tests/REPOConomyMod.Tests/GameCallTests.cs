/*
 * Checks that the plug-in's seed and scaling reach the game's own generation. A remembered seed
 * must replay a level and its shop exactly, and a written seed must be used as given. It also
 * covers shop economy prices, level-based module, extraction, value and enemy health scaling, and
 * upgrade multipliers that last across levels. The last test checks the interplay with
 * ItemBundles, MoreUpgrades and PocketCartPlus, which the base class registers as loaded before
 * the plug-in starts.
 */
using System.IO;
using System.Linq;
using GameHost;
using REPOConomyPlus;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class GameCallTests : GameTest
    {
        /// <summary>
        /// Each valuable is captured by name, position and value, followed by the names of spawned
        /// enemies. The arrays compare element by element, so spawn order counts too.
        /// </summary>
        private static string[] LevelContent() =>
            ValuableDirector.instance.valuableList.Select(v => $"{v.name} {v.transform.position} {v.dollarValueCurrent}")
                .Concat(EnemyDirector.instance.enemiesSpawned.Select(e => e.enemyName)).ToArray();

        [Fact]
        public void ReplayedLevelAndShopGiveTheSameContentFromTheRememberedSeed()
        {
            // The shop stocks what the run can pay for.
            SemiFunc.StatSetRunCurrency(100);
            // The first load rolls a seed, and the plug-in remembers it for this level.
            Game.LoadLevel(3);
            string seed = REPOSeedManager.CurrentSeed;
            var level = LevelContent();
            Assert.NotEmpty(level);
            Game.LoadShop();
            var stock = Game.ShopStock();
            Assert.NotEmpty(stock);

            // Loading the same level again must reuse the remembered seed rather than roll a new
            // one.
            Game.LoadLevel(3);
            Assert.Equal(seed, REPOSeedManager.CurrentSeed);
            Assert.Equal(level, LevelContent());
            Game.LoadShop();
            // Stock is sorted by name before comparing, so only the items themselves must match,
            // not their order.
            Assert.Equal(stock.OrderBy(s => s.name), Game.ShopStock().OrderBy(s => s.name));
            // The remembered seed is stored in the host's seed file, on a line beginning "L|2|".
            Assert.Contains("L|2|" + seed, File.ReadAllText(Path.Combine(Game.DataDir, "REPOConomyPlus", "Seeds", "REPO_SAVE_HOST.txt")));
        }

        [Fact]
        public void CustomSeedIsUsedAsWrittenWhenNotRemembered()
        {
            // Persistence and per-level randomizing are off, so the custom text is the seed.
            UseWrittenSeed("ABC123");
            Game.LoadLevel(2);
            var first = LevelContent();
            Assert.Equal("ABC123", REPOSeedManager.CurrentSeed);
            Game.LoadLevel(2);
            // A written seed replays the same level without being remembered.
            Assert.Equal(first, LevelContent());
        }

        [Fact]
        public void ShopPricesFollowTheShopEconomy()
        {
            Set(REPOConfig.ForceEconomy["Enable Shop " + ShopEconomyType.MedicalCrisis], true);
            // A written seed, so that the shop's shelves hold health packs.
            UseWrittenSeed("SHOP");
            Game.LoadLevel(2);
            Game.LoadShop();
            Assert.Equal(ShopEconomyType.MedicalCrisis, REPOConomyPlugin.CurrentShopEconomy);
            // The multiplier is read after the shop loads, once the shop economy is set.
            float m = REPOConomyPlugin.ShopHealthPackMultiplier;
            var packs = Game.ShopStock().Where(s => s.name == "Item Health Pack").ToList();
            Assert.NotEmpty(packs);
            // Health packs must cost between 1.5 and 2.5 times the multiplier, rounded. For
            // example, m = 2 allows 3 to 5.
            Assert.All(packs, s => Assert.InRange(s.price, (int)System.Math.Round(1.5f * m), (int)System.Math.Round(2.5f * m)));
        }

        [Fact]
        public void LevelMoonMapValueAndEnemyHealthScaleWithTheLevel()
        {
            EnableOnlyModifiers(1);
            Game.LoadLevel(40);
            // For loaded level 40, the plug-in's scaling functions are asked for 39. The
            // generator's private fields must hold exactly what they return.
            Assert.Equal(LevelScalingImprovements.GetScaledModuleAmount(39), Game.Get<int>(LevelGenerator.Instance, "ModuleAmount"));
            Assert.Equal(LevelScalingImprovements.GetScaledExtractionAmount(39), Game.Get<int>(LevelGenerator.Instance, "ExtractionAmount"));
            Assert.True(Game.Get<int>(RunManager.instance, "moonLevel") > 0);
            Assert.True(Game.Get<float>(ValuableDirector.instance, "totalMaxValue") > 50000f);
            EnemyHealth enemy = Game.SpawnEnemy("Duck", 100);
            // The plug-in's HP multiplier scales a 100 HP duck. The second assertion requires that
            // multiplier to be above 1 at this level.
            Assert.Equal(UnityEngine.Mathf.RoundToInt(100 * EnemyScaling.GetEnemyHPMultiplier()), enemy.health);
            Assert.True(enemy.health > 100);
        }

        [Fact]
        public void UpgradeMultiplierScalesWhatAnUpgradeAddsAndWhatAPlayerStartsWith()
        {
            // At 0.5 each level is worth half the game's bonus, on top of the prefab's base values.
            EnableOnlyModifiers(0);
            Set(REPOConfig.GlobalUpgradesMultiplier, 0.5f);
            Game.LoadLevel(2);
            PlayerAvatar player = Game.SpawnPlayer("Ann");
            // Health is bought three times and ExtraJump twice, so stacking is covered along with
            // single upgrades.
            foreach (string kind in new[] { "Health", "Health", "Health", "Stamina", "Speed", "Strength", "Range", "Throw", "ExtraJump", "ExtraJump", "Launch", "TumbleClimb" })
                Game.BuyUpgrade(kind, player);
            const string upgraded = "130 105 2.5 2.1 4.5 0.15 1 0 0.5";
            Assert.Equal(upgraded, Values(player));
            // Spawning the same player name on the next level must restore the same upgraded
            // values.
            Game.LoadLevel(3);
            Assert.Equal(upgraded, Values(Game.SpawnPlayer("Ann")));
        }

        // Max health, energy, sprint, grab strength, range, throw, extra jumps, tumble launch, climb.
        static string Values(PlayerAvatar p) => string.Join(" ", new object[] { Game.Get<int>(p.playerHealth, "maxHealth"),
            PlayerController.instance.EnergyStart, PlayerController.instance.SprintSpeed, p.physGrabber.grabStrength, p.physGrabber.grabRange,
            p.physGrabber.throwStrength, Game.Get<int>(PlayerController.instance, "JumpExtra"), Game.Get<int>(p.GetComponent<PlayerTumble>(), "tumbleLaunch"),
            Game.Get<float>(p, "upgradeTumbleClimb") }.Select(v => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}", v)));

        [Fact]
        public void OtherModsShapeTheShopAndTheirRandomIsReseededFromTheRun()
        {
            // This restore is added first. Dispose runs restores in reverse, so the other mods'
            // state is cleared after the config entries are reset.
            restore.Add(() =>
            {
                Game.SetItemBundles(false, new string[0]);
                Game.SetItemBundles(true, new string[0]);
                MoreUpgrades.Plugin.instance.upgradeItems.Clear();
                Game.SetMoreUpgradesMultiplier(1f);
            });
            // ItemBundles blacklists Health Pack, and MoreUpgrades disables the energy upgrade and
            // doubles-and-a-half its multiplier.
            Game.SetItemBundles(true, new[] { "Item Health Pack" });
            Game.SetMoreUpgrade("Item Upgrade Player Energy", false);
            Game.SetMoreUpgradesMultiplier(2.5f);
            SemiFunc.StatSetRunCurrency(100);
            // The log is captured to check what the plug-in reports about each shop item's value.
            string log = ConsoleOf(() =>
            {
                Game.LoadLevel(3);
                Game.LoadShop();
            });
            // ItemBundles' dictionary is empty: the game's items less its blacklist, less MoreUpgrades' disabled one.
            Assert.Equal(new[] { "Item Player Upgrade", "Item Power Crystal", "Item Upgrade Player Health" }, Game.ShopStock().Select(s => s.name).Distinct().OrderBy(n => n));
            // The plug-in logs the Health upgrade with MoreUpgrades' 2.5 multiplier, printed to
            // four decimals.
            Assert.Contains("'Item Upgrade Player Health' valueMax=6000 specMult=2.5000", log);
            // This draw is taken right after the shop built from the remembered seed.
            int draw = PocketCartPlus.Plugin.Rand.Next();

            // With items in ItemBundles' dictionary, the shop's items are those; the level's remembered
            // seed reseeds PocketCartPlus' Rand the same.
            Game.SetItemBundles(false, new[] { "Item Health Pack", "Item Upgrade Player Energy" });
            // Reloading level 3 reuses its seed, so PocketCartPlus' Rand must be reseeded to the
            // same point.
            Game.LoadLevel(3);
            Game.LoadShop();
            // Once ItemBundles' dictionary holds items, the shop stocks only those. The disabled
            // energy upgrade is still left out, so only Health Pack remains.
            Assert.Equal(new[] { "Item Health Pack" }, Game.ShopStock().Select(s => s.name).Distinct());
            Assert.Equal(draw, PocketCartPlus.Plugin.Rand.Next());
        }
    }
}
