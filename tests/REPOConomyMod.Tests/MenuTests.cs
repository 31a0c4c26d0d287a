/*
 * Drives the plug-in's menus through the test host: config toggles, reset confirmation, sliders,
 * text fields and search in the mod menu, plus the phone menu's level, economy and Black Market
 * views. The file checks are read from the BepInEx config file that the plug-in writes under the
 * test root.
 */
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

namespace REPOConomyMod.Tests
{
    public class MenuTests : GameTest
    {
        /// <summary>
        /// A tick after each click lets the next label appear before it is clicked.
        /// </summary>
        private static void Click(params string[] labels)
        {
            foreach (string label in labels)
            {
                UnityHost.ClickLabel(label);
                UnityHost.Tick();
            }
        }

        /// <summary>
        /// The config file is named by the plug-in's GUID.
        /// </summary>
        private static string Cfg() => File.ReadAllText(Path.Combine(Root, "config", REPOConomyPlugin.PluginGuid + ".cfg"));

        [Fact]
        public void ToggleChangedInTheModMenuLandsInTheConfigFileAndResetAsksFirst()
        {
            // Starting from OFF means the click must switch the toggle ON.
            Set(REPOConfig.ShowTotalMapValue, false);
            Game.MainMenu();
            Click("REPOConomyPlus", "Config", "UI Settings", "Show Total Map Value > ON");
            Assert.Contains("ShowTotalMapValue = true", Cfg());

            // Answering NO leaves every setting as it was.
            Click("RESET TO DEFAULT", "NO");
            Assert.True(REPOConfig.ShowTotalMapValue.Value);
            Click("RESET TO DEFAULT", "YES");
            // Answering YES writes the default back to the file.
            Assert.Contains("ShowTotalMapValue = false", Cfg());
        }

        [Fact]
        public void PhoneMenuShowsTheLevelsModifiersAndEconomyAndTheShopItsBlackMarket()
        {
            // Only Feather Weight can be picked, so its name must show on the phone menu.
            EnableOnlyModifiers(1, "feather_weight");
            Game.LoadLevel(4);
            Assert.Contains("Feather Weight", Game.Screen());
            Click("Economy");
            Assert.Contains(REPOConomyPlugin.GetEconomyName(), Game.Screen());

            Game.LoadShop();
            UnityHost.PressKey(REPOConfig.BlackMarketHotkey.Value);
            UnityHost.Tick();
            Assert.Contains("Black Market", Game.Screen());
        }

        [Fact]
        public void SliderTakesItsValueWithinTheRangeAndTextFieldOnSubmit()
        {
            Set(REPOConfig.EventStartLevel, 2);
            Set(REPOConfig.UIToggleHotkey, KeyCode.G);
            Game.MainMenu();
            // Halfway along the slider, the value lands on 6.
            Click("REPOConomyPlus", "Config", "Economy/Modifiers", "Economy Start Level > 0.5");
            Assert.Equal(6, REPOConfig.EventStartLevel.Value);

            Click("Back", "Config", "UI Settings", "UI Toggle Hotkey > G");
            UnityHost.PressKey(KeyCode.Backspace);
            UnityHost.Tick();
            // Typing changes only the field. The entry keeps G until Return submits.
            UnityHost.TypeText("H");
            UnityHost.Tick();
            Assert.Equal(KeyCode.G, REPOConfig.UIToggleHotkey.Value);
            UnityHost.PressKey(KeyCode.Return);
            UnityHost.Tick();
            // On submit, the new key is written to the file.
            Assert.Contains("UIToggleHotkey = H", Cfg());
        }

        [Fact]
        public void SearchKeepsOnlyTheMatchingSettings()
        {
            Game.MainMenu();
            Click("REPOConomyPlus", "Config", "UI Settings", "Search > Search settings...");
            UnityHost.TypeText("hotkey");
            UnityHost.PressKey(KeyCode.Return);
            // Two ticks let the filtered list rebuild before the screen is read.
            UnityHost.Tick(2);
            var shown = Game.Screen();
            Assert.Contains(shown, t => t.Contains("UI Toggle Hotkey"));
            // Settings that don't match the search text are hidden.
            Assert.DoesNotContain(shown, t => t.Contains("Show Total Map Value"));
        }
    }
}
