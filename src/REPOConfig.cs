/*
 * Holds the mod's BepInEx settings as static ConfigEntry fields and dictionaries, so other code
 * reads a setting through its entry's Value. Init must run first. It records the ConfigFile and
 * binds every fixed entry under its section and key. InitDynamicConfigs then walks the economy and
 * shop economy enums, the loaded custom economies and the event list, binding one enable switch
 * per item and then a matching force switch for each enable key. The three Is...Enabled helpers
 * rebuild the same key strings to look switches up, so they return false for anything that was
 * never registered. The two force getters can also bind entries lazily on first request.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Every member is static, so these entries are shared by the whole process. Each fixed field
    /// stays null until Init binds it, and reading its Value before then throws a
    /// NullReferenceException.
    /// </summary>
    public static class REPOConfig
    {
        // === Config file reference for dynamic entry creation ===
        private static ConfigFile configFile;

        // === Enemy HP scaling ===
        public static ConfigEntry<bool> EnableEnemyHPScaling;
        /// <summary>
        /// The enemy HP, enemy cap and map value groups all reuse the key names StartLevel,
        /// Multiplier, UseExponentialScaling, MaxLevel and LevelCap. Only their section names in
        /// Init keep these entries apart in the file.
        /// </summary>
        public static ConfigEntry<int> EnemyHPStartLevel;
        public static ConfigEntry<float> EnemyHPMultiplier;
        public static ConfigEntry<bool> EnemyHPUseExponentialScaling;
        /// <summary>
        /// MaxLevel and LevelCap are two separate entries with the same default of 100 and the same
        /// 1 to 1000 range. Each is read on its own, so changing one leaves the other as it was.
        /// </summary>
        public static ConfigEntry<int> EnemyHPMaxLevel;
        public static ConfigEntry<int> EnemyHPScalingLevelCap;
        /// <summary>
        /// Both damage toggles default to true. Their strengths are bound in a 0 to 2 range with a
        /// default of 1.
        /// </summary>
        public static ConfigEntry<bool> ScaleEnemyDamageWithEnemyHP;
        public static ConfigEntry<float> EnemyDamageEnemyHPScaleStrength;
        public static ConfigEntry<bool> ScalePlayerDamageWithEnemyHP;
        public static ConfigEntry<float> PlayerDamageEnemyHPScaleStrength;

        // === Enemy cap scaling ===
        public static ConfigEntry<bool> EnableEnemyCapScaling;
        /// <summary>
        /// Enemy cap scaling starts at level 20 by default, much later than enemy HP at 3 and map
        /// value at 2. All three start levels share the same 1 to 50 range.
        /// </summary>
        public static ConfigEntry<int> EnemyCapStartLevel;
        public static ConfigEntry<float> EnemyCapMultiplier;
        public static ConfigEntry<bool> EnemyCapUseExponentialScaling;
        public static ConfigEntry<int> EnemyCapMaxLevel;
        public static ConfigEntry<int> EnemyCapScalingLevelCap;
        /// <summary>
        /// The respawn strength follows the same 0 to 2 pattern, with a default of 1, as the two
        /// damage strengths above.
        /// </summary>
        public static ConfigEntry<bool> ScaleEnemyRespawnWithEnemyCap;
        public static ConfigEntry<float> EnemyRespawnCapScaleStrength;
        // === Map value scaling ===
        public static ConfigEntry<bool> EnableMapValueScaling;
        /// <summary>
        /// Map value scaling starts earliest of the three scaling groups. Its multiplier defaults
        /// to 1.02, the same as enemy HP.
        /// </summary>
        public static ConfigEntry<int> MapValueStartLevel;
        public static ConfigEntry<float> MapValueMultiplier;
        public static ConfigEntry<bool> MapValueUseExponentialScaling;
        public static ConfigEntry<int> MapValueMaxLevel;
        public static ConfigEntry<int> MapValueScalingLevelCap;

        // === Economy ===
        public static ConfigEntry<float> DefaultBaseMin;
        /// <summary>
        /// The economy band is kept as plain percent numbers, not fractions. The defaults 5 and 10
        /// stand for a base of -5% to +10% before any level growth.
        /// </summary>
        public static ConfigEntry<float> DefaultBaseMax;
        /// <summary>
        /// These are per-level additions to the band. With the defaults 1 and 2, five levels of
        /// growth add 5 to the minimum and 10 to the maximum, turning 5/10 into 10/20.
        /// </summary>
        public static ConfigEntry<float> LevelScaleMin;
        public static ConfigEntry<float> LevelScaleMax;
        /// <summary>
        /// Both clamp limits are stored as positive magnitudes: 100 on the reduction side and 10000
        /// on the increase side.
        /// </summary>
        public static ConfigEntry<float> MinClampLimit;
        public static ConfigEntry<float> MaxClampLimit;
        /// <summary>
        /// Bound under the key NoRandomEconomy, so the name in the file differs from this field's
        /// name.
        /// </summary>
        public static ConfigEntry<bool> ForceStableEconomy;
        /// <summary>
        /// Bound under the key EconomyStartLevel and limited to levels 1 to 12.
        /// </summary>
        public static ConfigEntry<int> EventStartLevel;
        public static ConfigEntry<bool> UseEventChance;
        /// <summary>
        /// This chance and its toggle live in their own EconomyChance section, not in Economy.
        /// </summary>
        public static ConfigEntry<int> EventChance;
        public static ConfigEntry<bool> ShowTotalMapValue;
        /// <summary>
        /// Bound under the key UseTwoStepPercentRoll, with a default of false.
        /// </summary>
        public static ConfigEntry<bool> UseSeparateModifiers;
        public static ConfigEntry<string> UILanguage;
        /// <summary>
        /// This string is limited to four accepted words. Any other value read from the file falls
        /// back to the first entry in the list.
        /// </summary>
        public static ConfigEntry<string> RollMode;
        /// <summary>
        /// Bound under the key EnableCustomEconomies. DisableVanillaEvents beside it is bound under
        /// DisableVanillaEconomy.
        /// </summary>
        public static ConfigEntry<bool> EnableCustomEvents;
        public static ConfigEntry<bool> DisableVanillaEvents;
        /// <summary>
        /// The custom-chance pair sits in its own CustomEconomyChance section, separate from the
        /// main chance entries.
        /// </summary>
        public static ConfigEntry<bool> UseCustomEventChance;
        public static ConfigEntry<int> CustomEventChance;

        // === Modifiers ===
        public static ConfigEntry<float> DifficultyPerLevel;
        public static ConfigEntry<float> DifficultyPerPlayer;
        public static ConfigEntry<float> DifficultyPerValuable;
        /// <summary>
        /// DifficultyMaxCap is limited to 10 through 500 and defaults to 100.
        /// </summary>
        public static ConfigEntry<float> DifficultyMaxCap;
        /// <summary>
        /// The modifier start level shares the 1 to 12 range used by EventStartLevel.
        /// </summary>
        public static ConfigEntry<int> ModifierStartLevel;
        /// <summary>
        /// The two counts are bound independently, with ranges of 0 to 5 and 1 to 5, so a file can
        /// hold a minimum that is above the maximum.
        /// </summary>
        public static ConfigEntry<int> MinModifierCount;
        public static ConfigEntry<int> MaxModifierCount;
        /// <summary>
        /// The four category switches all default to true.
        /// </summary>
        public static ConfigEntry<bool> EnableLootModifiers;
        public static ConfigEntry<bool> EnableEnemyModifiers;
        public static ConfigEntry<bool> EnablePlayerModifiers;
        public static ConfigEntry<bool> EnableEnvironmentModifiers;
        /// <summary>
        /// EnableSharedPool defaults to true and is bound in the Event Modifiers section.
        /// </summary>
        public static ConfigEntry<bool> EnableSharedPool;

        // === Upgrades ===
        public static ConfigEntry<float> GlobalUpgradesMultiplier;

        // === Player Revival ===
        public static ConfigEntry<KeyCode> PlayerRevivalHotkey;

        // === UI Controls ===
        public static ConfigEntry<KeyCode> UIToggleHotkey;
        /// <summary>
        /// The UI and revival hotkeys are stored as UnityEngine.KeyCode values, with defaults G and
        /// R, and BepInEx writes them to the file by enum name.
        /// </summary>
        public static ConfigEntry<bool> UIAutoShowOnLevelStart;

        // === Seeds ===
        public static ConfigEntry<bool> SeedPersistence;
        /// <summary>
        /// Although it is declared under Seeds, this entry is bound in the Shop Economy section.
        /// SeedPersistence, by contrast, goes to Seed Settings.
        /// </summary>
        public static ConfigEntry<bool> PerSaveUnlocks;

        // === Level Scaling ===
        public static ConfigEntry<bool> EnableLevelScaling;
        /// <summary>
        /// Defaults to false, so additive scaling is used unless this is turned on.
        /// </summary>
        public static ConfigEntry<bool> EnableMultiplicativeScaling;
        /// <summary>
        /// The module settings use narrow ranges: minimum modules 1 to 10, interval 1 to 10 and
        /// modules per interval 1 to 5. Only the cap level may go up to 1000.
        /// </summary>
        public static ConfigEntry<int> LevelScalingMinModules;
        public static ConfigEntry<int> LevelScalingMaxModulesLevel;
        public static ConfigEntry<int> LevelScalingModulesInterval;
        public static ConfigEntry<int> LevelScalingModulesPerInterval;
        /// <summary>
        /// BaseExtractions allows 0, while MaxExtractions starts at 1 and may reach 20.
        /// </summary>
        public static ConfigEntry<int> LevelScalingBaseExtractions;
        public static ConfigEntry<int> LevelScalingExtractionsInterval;
        /// <summary>
        /// Per-interval extractions may be 0, unlike modules per interval, whose minimum is 1.
        /// </summary>
        public static ConfigEntry<int> LevelScalingExtractionsPerInterval;
        public static ConfigEntry<int> LevelScalingMaxExtractions;
        /// <summary>
        /// With the defaults, 0.5 plus 99 × 0.002525 is 0.749975, which lands just under the 0.75
        /// maximum.
        /// </summary>
        public static ConfigEntry<float> LevelScalingBaseHaulMultiplier;
        public static ConfigEntry<float> LevelScalingHaulIncreasePerLevel;
        public static ConfigEntry<int> LevelScalingMaxHaulLevel;
        public static ConfigEntry<float> LevelScalingMaxHaulMultiplier;

        // === Moon Scaling ===
        public static ConfigEntry<bool> EnableMoonScaling;
        /// <summary>
        /// Levels per phase is a float from 5 to 30. The max moon level is an int from 20 to 200.
        /// </summary>
        public static ConfigEntry<float> MoonLevelsPerPhase;
        public static ConfigEntry<int> MoonMaxLevel;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static ConfigEntry<bool> HideVanillaMoonUI;

        // === Dynamic Econonmy Enables ===
        public static Dictionary<string, ConfigEntry<bool>> EconomyEnables = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Both enable dictionaries are keyed by the full config key. EconomyEnables holds both the
        /// vanilla "Enable X" keys and the "Enable Custom X" keys, which keeps every economy switch
        /// in one map and in one Economies section.
        /// </summary>
        public static Dictionary<string, ConfigEntry<bool>> ModifierEnables = new Dictionary<string, ConfigEntry<bool>>();

        // === Shop Economy ===
        public static ConfigEntry<bool> EnableShopEconomy;
        /// <summary>
        /// Defaults to false. The shop chance entry below is an int from 1 to 100, with a default
        /// of 50.
        /// </summary>
        public static ConfigEntry<bool> ForceNormalShopPrices;
        public static ConfigEntry<int> ShopEconomyChance;
        /// <summary>
        /// Keyed as "Enable Shop " plus the enum name. NormalPrices and NotAssigned are never
        /// added, so they have no entry here.
        /// </summary>
        public static Dictionary<string, ConfigEntry<bool>> ShopEconomyEnables = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// The black market is on by default and opens with KeyCode.B.
        /// </summary>
        public static ConfigEntry<bool> EnableBlackMarketShop;
        public static ConfigEntry<KeyCode> BlackMarketHotkey;
        /// <summary>
        /// The three block costs are bound without a ConfigDescription range, so whatever int the
        /// file holds is used as written. Their defaults are 35, 50 and 65.
        /// </summary>
        public static ConfigEntry<int> BlackMarketModifierBlockCost;
        public static ConfigEntry<int> BlackMarketEconomyBlockCost;
        public static ConfigEntry<int> BlackMarketShopEconomyBlockCost;
        /// <summary>
        /// One toggle covers all five tier multipliers. Each multiplier is limited to 0.001 through
        /// 100.
        /// </summary>
        public static ConfigEntry<bool> BlackMarketTierEnabled;
        public static ConfigEntry<float> BlackMarketTierVeryBad;
        public static ConfigEntry<float> BlackMarketTierBad;
        public static ConfigEntry<float> BlackMarketTierNeutral;
        public static ConfigEntry<float> BlackMarketTierGood;
        public static ConfigEntry<float> BlackMarketTierVeryGood;
        /// <summary>
        /// Demand min and max are bound separately, each limited to 0.001 through 100, and nothing
        /// here keeps min at or below max.
        /// </summary>
        public static ConfigEntry<bool> BlackMarketDemandEnabled;
        public static ConfigEntry<float> BlackMarketDemandMin;
        public static ConfigEntry<float> BlackMarketDemandMax;
        /// <summary>
        /// The level multiplier is the only price factor that is off by default.
        /// </summary>
        public static ConfigEntry<bool> BlackMarketLevelEnabled;
        public static ConfigEntry<float> BlackMarketLevelPercentPerLevel;
        /// <summary>
        /// At the default 5% compounding, two purchases of one category give 1.05 × 1.05 = 1.1025,
        /// so the price rises by 10.25% rather than 10%.
        /// </summary>
        public static ConfigEntry<bool> BlackMarketBuyEnabled;
        public static ConfigEntry<float> BlackMarketBuyPercentPerPurchase;

        // === Seed Settings ===
        public static ConfigEntry<bool> RandomizeSeedEachLevel;
        /// <summary>
        /// UseCustomSeed and UseLevelBasedSeed both default to false, while RandomizeSeedEachLevel
        /// defaults to true.
        /// </summary>
        public static ConfigEntry<bool> UseCustomSeed;
        public static ConfigEntry<string> CustomSeedValue;
        public static ConfigEntry<bool> UseLevelBasedSeed;

        // === Forced Modifiers ===
        public static ConfigEntry<bool> ForceScaleInCart;
        /// <summary>
        /// The two size tables are single raw strings of comma-separated TYPE:SCALE pairs. Nothing
        /// here parses or checks them, so malformed text is stored exactly as typed.
        /// </summary>
        public static ConfigEntry<string> ScaleInCartSettings;
        public static ConfigEntry<bool> ForceExtractionShrink;
        public static ConfigEntry<string> ExtractionShrinkSettings;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static ConfigEntry<bool> StrictForceMode;

        // === Public Methods ===

        public static void Init(ConfigFile config)
        {
            // Storing the file reference first is what lets the two force getters bind entries
            // later; until this line runs, they return null. Each Bind that follows registers its
            // section and key. If the file already holds that pair, the saved value replaces the
            // default given here.
            configFile = config;
            // Base percentages
            DefaultBaseMin = config.Bind("Economy", "DefaultBaseMin", 5f,
                new ConfigDescription("Base minimum (-%) value without modifiers.", new AcceptableValueRange<float>(0f, 500f)));
            // AcceptableValueRange clamps values read from the file, so a hand-edited 900 here
            // becomes 500.
            DefaultBaseMax = config.Bind("Economy", "DefaultBaseMax", 10f,
                new ConfigDescription("Base maximum (+%) value without modifiers.", new AcceptableValueRange<float>(0f, 500f)));

            // percentage mode
            UseSeparateModifiers = config.Bind("Economy", "UseTwoStepPercentRoll", false,
                "Use separate positive and negative percent rolls. Result = (base - rollMin) + rollMax.");

            // Values read from the file are matched against this list. Anything outside it falls
            // back to Random, the first listed value.
            RollMode = config.Bind(
                "Economy",
                "PercentRollMode",
                "Random",
                new ConfigDescription(
                    "Determines weighed percentage RNG: Random = Uniform (Flat), Stable = Near center (Bell curve), Volatile = Near Min/Max (Inverse bell curve), Dynamic (Changes per level)",
                    new AcceptableValueList<string>("Random", "Stable", "Volatile", "Dynamic")
                )
            );

            // scaling per level
            LevelScaleMin = config.Bind("LevelScale", "LevelScaleMin", 1f,
                new ConfigDescription("How much to add to the minimum (-%) for each level.", new AcceptableValueRange<float>(0f, 500f)));
            // Both level-growth entries are bound in a LevelScale section rather than Economy.
            LevelScaleMax = config.Bind("LevelScale", "LevelScaleMax", 2f,
                new ConfigDescription("How much to add to the maximum (+%) for each level.", new AcceptableValueRange<float>(0f, 500f)));

            // difficulty cap
            MinClampLimit = config.Bind("Limit", "ClampMinLimit", 100f,
                new ConfigDescription("Maximum reduction limit (for example: -100%).", new AcceptableValueRange<float>(0f, 500f)));
            // The range tops out at the default of 10000, so the file can lower this limit but
            // never raise it.
            MaxClampLimit = config.Bind("Limit", "ClampMaxLimit", 10000f,
                new ConfigDescription("Maximum increase limit (for example: +10000%).", new AcceptableValueRange<float>(0f, 10000f)));

            // Level at which random economy starts
            EventStartLevel = config.Bind("Economy", "EconomyStartLevel", 2,
                new ConfigDescription("At what level will random economy start (1–12). 1 = immediately, 2 = from the second level, etc.",
                new AcceptableValueRange<int>(1, 12)));
            // A key string here is the entry's persisted identity. Renaming one makes BepInEx
            // treat it as a new entry at its default, and the old saved value is then ignored.
            ForceStableEconomy = config.Bind("Economy", "NoRandomEconomy", false,
                "Force enable a stable economy (without random economy).");

            DisableVanillaEvents = config.Bind("Economy", "DisableVanillaEconomy", false,
                "If true, disables all built-in vanilla random economies. Only custom economies will be used, if EnableCustomEconomies enabled.");

            // Custom economies are on by default, while DisableVanillaEconomy defaults to false,
            // so by default vanilla and custom economies are both active.
            EnableCustomEvents = config.Bind("Economy", "EnableCustomEconomies", true,
                "Enable loading of custom economy events from JSON files to appear in-game.");

            // Random economy appearance chance
            UseEventChance = config.Bind("EconomyChance", "UseEconomyChance", true,
                "Enable the random economy drop system based on chance.");
            // A 0 in the file is clamped up to 1, because the range starts at 1.
            EventChance = config.Bind("EconomyChance", "EconomyChance", 50,
                new ConfigDescription("Chance (1–100) for an random economy to occur instead of a stable economy.", new AcceptableValueRange<int>(1, 100)));
            // This entry is bound in the CustomEconomyChance section.
            UseCustomEventChance = config.Bind("CustomEconomyChance", "UseCustomEconomyChance", true,
            "Enable a separate chance check for custom random economy (only applies if UseEventsChance is true). If this feature is disabled, there will be a 50/50 chance of either a vanilla economy or a custom economy occurring.");
            // Like EventChance, this entry cannot go below 1.
            CustomEventChance = config.Bind("CustomEconomyChance", "CustomEconomyChance", 50,
                new ConfigDescription("Chance (1–100%) for custom economy to occur instead of vanilla economy if UseCustomEconomyChance is enabled.", new AcceptableValueRange<int>(1, 100)));

            // debug
            ShowTotalMapValue = config.Bind("Debug", "ShowTotalMapValue", false,
                "Show total value of all valuables on the map in logs.");

            // === UI Settings ===
            UILanguage = config.Bind("UI Settings", "UILanguage", "English",
                new ConfigDescription(
                    "Language used for the economy UI.",
                    new AcceptableValueList<string>("English", "Russian", "Korean")
                )
            );

            // Bound under the UI Settings section, next to UILanguage.
            UIToggleHotkey = config.Bind("UI Settings", "UIToggleHotkey", KeyCode.G,
                "Hotkey to toggle the economy UI on/off.");

            UIAutoShowOnLevelStart = config.Bind("UI Settings", "UIAutoShowOnLevelStart", true,
                "Automatically show UI when entering a level.");
        
            // === Enemy HP Scaling ===
            EnableEnemyHPScaling = config.Bind("Enemy HP Scaling", "EnableEnemyHPScaling", true,
                "Enable enemy HP scaling per level.");

            // This is the first use of the shared key name StartLevel. The section name "Enemy HP
            // Scaling" is what separates it from the cap and map value entries.
            EnemyHPStartLevel = config.Bind("Enemy HP Scaling", "StartLevel", 3,
                new ConfigDescription("Level at which enemy HP scaling starts.", new AcceptableValueRange<int>(1, 50)));

            // The range starts at 1.0, so a value below 1 in the file is clamped to 1.0.
            EnemyHPMultiplier = config.Bind("Enemy HP Scaling", "Multiplier", 1.02f,
                new ConfigDescription("Enemy HP multiplier per level (1.02 = +2% per level).", new AcceptableValueRange<float>(1.0f, 2.0f)));

            EnemyHPUseExponentialScaling = config.Bind("Enemy HP Scaling", "UseExponentialScaling", false,
                "Use exponential scaling (pow) instead of linear scaling for enemy HP.");

            // Enemy HP has both MaxLevel and LevelCap, each defaulting to 100. They are bound as
            // two independent entries.
            EnemyHPMaxLevel = config.Bind("Enemy HP Scaling", "MaxLevel", 100,
                new ConfigDescription("Maximum level for enemy HP scaling. Scaling stops increasing beyond this level.", new AcceptableValueRange<int>(1, 1000)));
            EnemyHPScalingLevelCap = config.Bind("Enemy HP Scaling", "LevelCap", 100,
                new ConfigDescription("Level at which enemy HP scaling stops.", new AcceptableValueRange<int>(1, 1000)));

            ScaleEnemyDamageWithEnemyHP = config.Bind("Enemy HP Scaling", "ScaleEnemyDamageWithEnemyHP", true,
                "Scale damage dealt to enemies from the extra enemy HP multiplier.");

            // At 0, extra damage is off. At 2, the range's top, the strength is twice the default.
            EnemyDamageEnemyHPScaleStrength = config.Bind("Enemy HP Scaling", "EnemyDamageEnemyHPScaleStrength", 1.0f,
                new ConfigDescription("How much enemy HP scaling affects damage dealt to enemies. 0 = no extra damage, 1 = full enemy HP multiplier.", new AcceptableValueRange<float>(0.0f, 2.0f)));

            ScalePlayerDamageWithEnemyHP = config.Bind("Enemy HP Scaling", "ScalePlayerDamageWithEnemyHP", true,
                "Scale enemy damage dealt to players from the extra enemy HP multiplier.");

            // This mirrors the enemy-damage strength: same range, same default.
            PlayerDamageEnemyHPScaleStrength = config.Bind("Enemy HP Scaling", "PlayerDamageEnemyHPScaleStrength", 1.0f,
                new ConfigDescription("How much enemy HP scaling affects damage to players. 0 = no extra damage, 1 = full enemy HP multiplier.", new AcceptableValueRange<float>(0.0f, 2.0f)));
            
            // === Enemy Cap Scaling ===
            EnableEnemyCapScaling = config.Bind("Enemy Cap Scaling", "EnableEnemyCapScaling", true,
                "Enable max enemy cap scaling per level.");

            // Uses the StartLevel key again, this time under the Enemy Cap Scaling section.
            EnemyCapStartLevel = config.Bind("Enemy Cap Scaling", "StartLevel", 20,
                new ConfigDescription("Level at which enemy cap scaling starts.", new AcceptableValueRange<int>(1, 50)));

            // The default of 1.03 lies inside the same 1.0 to 2.0 range that the HP and map
            // multipliers use.
            EnemyCapMultiplier = config.Bind("Enemy Cap Scaling", "Multiplier", 1.03f,
                new ConfigDescription("Max enemy cap multiplier per level (1.05 = +5 per level).", new AcceptableValueRange<float>(1.0f, 2.0f)));

            EnemyCapUseExponentialScaling = config.Bind("Enemy Cap Scaling", "UseExponentialScaling", false,
                "Use exponential scaling (pow) instead of linear scaling for enemy cap.");

            // Same pattern as enemy HP: MaxLevel and LevelCap are separate entries that both
            // default to 100.
            EnemyCapMaxLevel = config.Bind("Enemy Cap Scaling", "MaxLevel", 100,
                new ConfigDescription("Maximum level for enemy cap scaling. Scaling stops increasing beyond this level.", new AcceptableValueRange<int>(1, 1000)));

            EnemyCapScalingLevelCap = config.Bind("Enemy Cap Scaling", "LevelCap", 100,
                new ConfigDescription("Level at which enemy cap scaling stops.", new AcceptableValueRange<int>(1, 1000)));

            // Defaults to true.
            ScaleEnemyRespawnWithEnemyCap = config.Bind("Enemy Cap Scaling", "ScaleEnemyRespawnWithEnemyCap", true,
                "Scale enemy respawn/despawn timers from the extra enemy cap multiplier.");

            // Respawn strength uses a 0 to 2 range with a default of 1.
            EnemyRespawnCapScaleStrength = config.Bind("Enemy Cap Scaling", "EnemyRespawnCapScaleStrength", 1.0f,
                new ConfigDescription("How much enemy cap scaling affects enemy respawn time. 0 = no extra delay, 1 = full enemy cap multiplier.", new AcceptableValueRange<float>(0.0f, 2.0f)));

            // === Map Value Scaling ===
            EnableMapValueScaling = config.Bind("Map Value Scaling", "EnableMapValueScaling", true,
                "Enable total map value scaling per level.");

            // Map value uses the StartLevel key once more, under the Map Value Scaling section,
            // with a default of 2.
            MapValueStartLevel = config.Bind("Map Value Scaling", "StartLevel", 2,
                new ConfigDescription("Level at which map value scaling starts.", new AcceptableValueRange<int>(1, 50)));

            // A default of 1.02, clamped to between 1.0 and 2.0.
            MapValueMultiplier = config.Bind("Map Value Scaling", "Multiplier", 1.02f,
                new ConfigDescription("Total map value multiplier per level (1.03 = +3% per level).", new AcceptableValueRange<float>(1.0f, 2.0f)));

            MapValueUseExponentialScaling = config.Bind("Map Value Scaling", "UseExponentialScaling", false,
                "Use exponential scaling (pow) instead of linear scaling for map value.");

            MapValueMaxLevel = config.Bind("Map Value Scaling", "MaxLevel", 100,
                new ConfigDescription("Maximum level for map value scaling. Scaling stops increasing beyond this level.", new AcceptableValueRange<int>(1, 1000)));

            // Uses the third LevelCap key, this one in the Map Value Scaling section.
            MapValueScalingLevelCap = config.Bind("Map Value Scaling", "LevelCap", 100,
                new ConfigDescription("Level at which map value scaling stops.", new AcceptableValueRange<int>(1, 1000)));
        
            // === Level Scaling ===
            EnableLevelScaling = config.Bind("Level Scaling", "EnableLevelScaling", true,
                "Enable level scaling for modules, extractions, and haul multiplier.");
            // Bound directly after EnableLevelScaling, in the same section.
            EnableMultiplicativeScaling = config.Bind("Level Scaling", "EnableMultiplicativeScaling", false,
                "Enable multiplicative scaling instead of additive. Each level multiplies the current value.");

            // The minimum modules value is limited to 1 through 10, with a default of 3.
            LevelScalingMinModules = config.Bind("Level Scaling", "MinModules", 3,
                new ConfigDescription("Minimum number of modules per level.", new AcceptableValueRange<int>(1, 10)));
            // MaxModulesLevel may reach 1000 even though MinModules stays within 1 to 10.
            LevelScalingMaxModulesLevel = config.Bind("Level Scaling", "MaxModulesLevel", 48,
                new ConfigDescription("Up to which level modules will increase (after this level, modules stay the same).", new AcceptableValueRange<int>(1, 1000)));
            // Interval and per-interval defaults are 3 and 1.
            LevelScalingModulesInterval = config.Bind("Level Scaling", "ModulesInterval", 3,
                new ConfigDescription("Every how many levels to add modules.", new AcceptableValueRange<int>(1, 10)));
            LevelScalingModulesPerInterval = config.Bind("Level Scaling", "ModulesPerInterval", 1,
                new ConfigDescription("How many modules to add every interval levels.", new AcceptableValueRange<int>(1, 5)));

            // Base extractions are limited to 0 through 10.
            LevelScalingBaseExtractions = config.Bind("Level Scaling", "BaseExtractions", 0,
                new ConfigDescription("Base number of extractions (0 = 1 extraction).", new AcceptableValueRange<int>(0, 10)));
            // The maximum defaults to 4, within a range of 1 to 20.
            LevelScalingMaxExtractions = config.Bind("Level Scaling", "MaxExtractions", 4,
                new ConfigDescription("Maximum number of extractions.", new AcceptableValueRange<int>(1, 20)));
            // The extraction interval defaults to 20, which is also the top of its range.
            LevelScalingExtractionsInterval = config.Bind("Level Scaling", "ExtractionsInterval", 20,
                new ConfigDescription("Every how many levels to add extractions.", new AcceptableValueRange<int>(1, 20)));
            // 0 is allowed here, unlike modules per interval.
            LevelScalingExtractionsPerInterval = config.Bind("Level Scaling", "ExtractionsPerInterval", 1,
                new ConfigDescription("How many extractions to add every interval levels.", new AcceptableValueRange<int>(0, 5)));

            // The base haul multiplier defaults to 0.5, within a range of 0.1 to 2.
            LevelScalingBaseHaulMultiplier = config.Bind("Level Scaling", "BaseHaulMultiplier", 0.5f,
                new ConfigDescription("Base haul goal multiplier.", new AcceptableValueRange<float>(0.1f, 2.0f)));
            // The lower bound of this range, 0.5, equals the base haul default.
            LevelScalingMaxHaulMultiplier = config.Bind("Level Scaling", "MaxHaulMultiplier", 0.75f,
                new ConfigDescription("Maximum haul multiplier.", new AcceptableValueRange<float>(0.5f, 5.0f)));
            // MaxHaulLevel is limited to at most 100, unlike the 1000-level caps elsewhere.
            LevelScalingMaxHaulLevel = config.Bind("Level Scaling", "MaxHaulLevel", 100,
                new ConfigDescription("Up to which level haul multiplier will increase.", new AcceptableValueRange<int>(1, 100)));          
            // The per-level increase is limited to 0 through 0.1. At 0, the haul multiplier never
            // grows.
            LevelScalingHaulIncreasePerLevel = config.Bind("Level Scaling", "HaulIncreasePerLevel", 0.002525f,
                new ConfigDescription("How much to increase haul multiplier per level.", new AcceptableValueRange<float>(0f, 0.1f)));

            // === Moon Phase Progression ===
            EnableMoonScaling = config.Bind("Moon Scaling", "EnableMoonScaling", true,
                "Enable custom moon phase progression based on levels. Moon phases control difficulty modifiers.");

            // This is a float entry even though it counts levels, so fractional values such as 7.5
            // are accepted.
            MoonLevelsPerPhase = config.Bind("Moon Scaling", "LevelsPerPhase", 10f,
                new ConfigDescription("How many levels per moon phase (e.g., 10 = phase changes every 10 levels).", 
                    new AcceptableValueRange<float>(5f, 30f)));

            // An int from 20 to 200, with a default of 60.
            MoonMaxLevel = config.Bind("Moon Scaling", "MaxMoonLevel", 60,
                new ConfigDescription("Level at which max moon phase is reached (e.g., 60 = phase 4 at level 60).", 
                    new AcceptableValueRange<int>(20, 200)));

            // Defaults to true.
            HideVanillaMoonUI = config.Bind("Moon Scaling", "HideVanillaMoonUI", true,
                "Hide the vanilla moon phase UI animation and show moon info in mod UI instead.");

            // === Difficulty System ===
            DifficultyPerLevel = config.Bind("Difficulty System", "DifficultyPerLevel", 1f,
                new ConfigDescription("How much difficulty to add per level (e.g., level 5 = +5 difficulty).", 
                    new AcceptableValueRange<float>(0.01f, 50f)));
            
            DifficultyPerPlayer = config.Bind("Difficulty System", "DifficultyPerPlayer", 0f,
                new ConfigDescription("How much difficulty to add per player (e.g., 4 players = +0 difficulty). NOT WORKING!", 
                    new AcceptableValueRange<float>(0.01f, 50f)));
            
            DifficultyPerValuable = config.Bind("Difficulty System", "DifficultyPerValuable", 0f,
                new ConfigDescription("How much difficulty to add per valuable on map (e.g., 100 valuables = +0 difficulty). NOT WORKING!", 
                    new AcceptableValueRange<float>(0f, 5f)));
            
            // Limited to 10 through 500.
            DifficultyMaxCap = config.Bind("Difficulty System", "DifficultyMaxCap", 100f,
                new ConfigDescription("Maximum difficulty cap. Difficulty will never go above this value.", 
                    new AcceptableValueRange<float>(10f, 500f)));

            // Bound in its own section, "Upgrades Rework", with a default of 0.5 and a range of
            // 0.1 to 10.
            GlobalUpgradesMultiplier = config.Bind("Upgrades Rework", "GlobalUpgradesMultiplier", 0.5f,
                new ConfigDescription("Multiplier for upgrades (1.0 = default, 2.0 = double upgrades bonus)", 
                    new AcceptableValueRange<float>(0.1f, 10.0f)));

            // === Player Revival ===
            PlayerRevivalHotkey = config.Bind("Player Revival", "RevivalHotkey", KeyCode.R,
                "Hotkey to revive player when dead (only works once per player per round).");

            // === Forced Modifiers ===
            ForceScaleInCart = config.Bind("Forced Modifiers", "ForceScaleInCart", false,
                "Always enable 'Compact Storage' modifier.");
            // A free-form string. The valid TYPE names appear in the description, but nothing here
            // enforces them.
            ScaleInCartSettings = config.Bind("Forced Modifiers", "ScaleInCartSettings", "Tiny:0.75, Small:0.65, Medium:0.55, Big:0.45, Wide:0.35, Tall:0.30, VeryTall:0.25",
               "Scale in cart settings (TYPE:SCALE). Valid types: Tiny, Small, Medium, Big, Wide, Tall, VeryTall.");
            ForceExtractionShrink = config.Bind("Forced Modifiers", "ForceExtractionShrink", false,
                "Always enable 'Extraction Shrink' modifier.");
            // Same format as ScaleInCartSettings, with its own default table.
            ExtractionShrinkSettings = config.Bind("Forced Modifiers", "ExtractionShrinkSettings", "Tiny:0.85, Small:0.75, Medium:0.65, Big:0.55, Wide:0.45, Tall:0.35, VeryTall:0.30",
                "Extraction shrink settings (TYPE:SCALE).");
            // Defaults to true.
            StrictForceMode = config.Bind("Forced Modifiers", "StrictForceMode", true,
                "Strict force mode: when forced modifiers conflict, a newly applied forced modifier replaces conflicting forced ones.");

            // Bound in the Event Modifiers section. Its 1 to 12 range matches EconomyStartLevel.
            ModifierStartLevel = config.Bind("Event Modifiers", "ModifierStartLevel", 2,
                new ConfigDescription("At what level modifiers will start appearing (1–12). 1 = immediately, 2 = from the second level, etc.",
                new AcceptableValueRange<int>(1, 12)));

            // MinModifierCount may be 0, per its bound range.
            MinModifierCount = config.Bind("Event Modifiers", "MinModifierCount", 2,
                new ConfigDescription("Minimum number of gameplay modifiers per level (2-5).",
                new AcceptableValueRange<int>(0, 5)));

            // MaxModifierCount has a floor of 1, not 0.
            MaxModifierCount = config.Bind("Event Modifiers", "MaxModifierCount", 5,
                new ConfigDescription("Maximum number of gameplay modifiers per level (2-5).",
                    new AcceptableValueRange<int>(1, 5)));

            // Each category toggle defaults to true.
            EnableLootModifiers = config.Bind("Event Modifiers", "EnableLootModifiers", true,
                "Enable loot-related events (e.g., Jackpot, Empty Facility, Value Lottery).");

            EnableEnemyModifiers = config.Bind("Event Modifiers", "EnableEnemyModifiers", true,
                "Enable enemy-related events (e.g., Enemy Horde, Speed Demons, Pacifist Mode).");

            EnablePlayerModifiers = config.Bind("Event Modifiers", "EnablePlayerModifiers", true,
                "Enable player-related events (e.g., Sonic Speed, Glass Cannon, Infinite Stamina).");

            EnableEnvironmentModifiers = config.Bind("Event Modifiers", "EnableEnvironmentModifiers", true,
                "Enable environment-related events (e.g., Darkness, Disco Lights).");

            // Defaults to true.
            EnableSharedPool = config.Bind("Event Modifiers", "EnableSharedPool", true,
                "Enable shared pool mode: all events are in one pool, selected based on difficulty-adjusted chances.");

            // Shop economy is on by default.
            EnableShopEconomy = config.Bind("Shop Economy", "EnableShopEconomy", true,
                "Enable the shop economy system that modifies shop prices.");

            // Defaults to false.
            ForceNormalShopPrices = config.Bind("Shop Economy", "ForceNormalShopPrices", false,
                "Force normal shop prices (disable random shop economy events).");

            // A shop chance of 0 is clamped to 1, so this entry alone cannot stop shop economy
            // rolls.
            ShopEconomyChance = config.Bind("Shop Economy", "ShopEconomyChance", 50,
                new ConfigDescription("Chance (1–100) for a shop economy event to occur. If roll fails, normal prices apply.",
                    new AcceptableValueRange<int>(1, 100)));

            // REPOConomyPlus - black market
            EnableBlackMarketShop = config.Bind("Shop Economy", "EnableBlackMarketShop", true,
                "Enable the REPOConomyPlus black market menu in the shop.");
            // A KeyCode entry with a default of B.
            BlackMarketHotkey = config.Bind("Shop Economy", "BlackMarketHotkey", KeyCode.B,
                "Hotkey used to open the REPOConomyPlus black market while in the shop.");
            // No ConfigDescription is passed, so no range applies to this int.
            BlackMarketModifierBlockCost = config.Bind("Shop Economy", "BlackMarketModifierBlockCost", 35,
                "Base cost to block one modifier from the next level roll. Final price = base x tier x demand x level x buy - each multiplier has its own toggle and strength below.");
            BlackMarketEconomyBlockCost = config.Bind("Shop Economy", "BlackMarketEconomyBlockCost", 50,
                "Base cost to block one economy from the next level roll. Final price = base x tier x demand x level x buy - each multiplier has its own toggle and strength below.");
            BlackMarketShopEconomyBlockCost = config.Bind("Shop Economy", "BlackMarketShopEconomyBlockCost", 65,
                "Base cost to block one shop economy from the next shop economy roll. Final price = base x tier x demand x level x buy - each multiplier has its own toggle and strength below.");

            // --- Independent multipliers (each has its own toggle + strength; they multiply into the final price) ---
            // Tier: danger level of the currently rolled economy. Direct strength multiplier per tier.
            BlackMarketTierEnabled = config.Bind("Shop Economy", "BlackMarketTierEnabled", true,
                "Enable the danger tier price multipliers (see BlackMarketTier* values below).");
            // Tier multipliers share one range, 0.001 to 100, with defaults of 2, 1.5, 1, 0.7 and
            // 0.5.
            BlackMarketTierVeryBad = config.Bind("Shop Economy", "BlackMarketTierVeryBad", 2f,
                new ConfigDescription("Direct price multiplier for VeryBad tier. 2 = doubles the base price.", new AcceptableValueRange<float>(0.001f, 100f)));
            BlackMarketTierBad = config.Bind("Shop Economy", "BlackMarketTierBad", 1.5f,
                new ConfigDescription("Direct price multiplier for Bad tier.", new AcceptableValueRange<float>(0.001f, 100f)));
            BlackMarketTierNeutral = config.Bind("Shop Economy", "BlackMarketTierNeutral", 1.0f,
                new ConfigDescription("Direct price multiplier for Neutral tier.", new AcceptableValueRange<float>(0.001f, 100f)));
            BlackMarketTierGood = config.Bind("Shop Economy", "BlackMarketTierGood", 0.7f,
                new ConfigDescription("Direct price multiplier for Good tier.", new AcceptableValueRange<float>(0.001f, 100f)));
            BlackMarketTierVeryGood = config.Bind("Shop Economy", "BlackMarketTierVeryGood", 0.5f,
                new ConfigDescription("Direct price multiplier for VeryGood tier.", new AcceptableValueRange<float>(0.001f, 100f)));

            // Demand: popular/wanted modifiers and economies cost more.
            BlackMarketDemandEnabled = config.Bind("Shop Economy", "BlackMarketDemandEnabled", true,
                "Enable the demand price multiplier (popular modifiers/economies cost more, rare ones cost less).");
            // The defaults 0.7 and 1.5 lie outside the 0.8 to 1.2 range recommended in the
            // description, which is text only and is not enforced.
            BlackMarketDemandMin = config.Bind("Shop Economy", "BlackMarketDemandMin", 0.7f,
                new ConfigDescription("Minimum demand multiplier (recommended range 0.8-1.2).", new AcceptableValueRange<float>(0.001f, 100f)));
            BlackMarketDemandMax = config.Bind("Shop Economy", "BlackMarketDemandMax", 1.5f,
                new ConfigDescription("Maximum demand multiplier (recommended range 0.8-1.2).", new AcceptableValueRange<float>(0.001f, 100f)));

            // Level price multiplier: prices grow with your current level. Off by default.
            BlackMarketLevelEnabled = config.Bind("Shop Economy", "BlackMarketLevelEnabled", false,
                "Enable the level price multiplier (prices grow with your level). Off by default.");
            // At the default, ten levels make 10 × 3.5 = 35 percent, if applied linearly.
            BlackMarketLevelPercentPerLevel = config.Bind("Shop Economy", "BlackMarketLevelPercentPerLevel", 3.5f,
                new ConfigDescription("Price increase in percent per level. 3.5 = +3.5% per level (half of the legacy 7).", new AcceptableValueRange<float>(0.01f, 100f)));

            // Buy progressive multiplier (compounds per purchase of the same category).
            BlackMarketBuyEnabled = config.Bind("Shop Economy", "BlackMarketBuyEnabled", true,
                "Enable the per-purchase escalation: every purchase of the same category makes the next one more expensive (compounding).");
            // Limited to 0.01 through 50 percent per purchase.
            BlackMarketBuyPercentPerPurchase = config.Bind("Shop Economy", "BlackMarketBuyPercentPerPurchase", 5f,
                new ConfigDescription("Price increase in percent per purchase of the same category (compounding). 5 = +5% per buy.", new AcceptableValueRange<float>(0.01f, 50f)));

            // When ON: Black Market can only block modifiers/economies you have encountered in the current save.
            PerSaveUnlocks = config.Bind("Shop Economy", "PerSaveUnlocks", true,
                "Black Market can only block modifiers and economies encountered in the current save (each save unlocks its own). If off, everything is available globally.");

            // Defaults to true.
            RandomizeSeedEachLevel = config.Bind("Seed Settings", "RandomizeSeedEachLevel", true,
                "Generate a new random seed for each level and save it to config. If enabled, a new seed is created every level. If disabled, uses CustomSeedValue.");

            // Defaults to false.
            UseCustomSeed = config.Bind("Seed Settings", "UseCustomSeed", false,
                "Use a specific seed for economy and modifiers generation. Useful for fun or speedruns.");

            CustomSeedValue = config.Bind("Seed Settings", "CustomSeedValue", "",
                "The seed to use (text or numbers). If empty, a random seed is generated.");

            // Defaults to false.
            UseLevelBasedSeed = config.Bind("Seed Settings", "UseLevelBasedSeed", false,
                "If true, the level number is added to the custom seed (different results each level). If false, the seed stays exactly as written (same results every level if seed is same).");

            // Defaults to true.
            SeedPersistence = config.Bind("Seed Settings", "SeedPersistence", true,
                "Remember the seed of each level and shop per save file. Re-entering restores it. Takes precedence: remembered wins, fresh content always gets new random seeds (custom seed is ignored while this is on).");


        }

        /// <summary>
        /// Call after Init, and after the custom economy loader and the event manager have filled
        /// their lists, since entries exist only for the items present at this moment. The force
        /// entries at the end also need the file reference that Init stores.
        /// </summary>
        public static void InitDynamicConfigs(ConfigFile config)
        {
            // Enum.GetValues yields every defined value, and interpolating the value puts its name
            // into the key, so a member named X becomes "Enable X".
            foreach (REPOConomyPlugin.EconomyType type in Enum.GetValues(typeof(REPOConomyPlugin.EconomyType)))
            {
                // This format must match the one rebuilt in IsEconomyEnabled, or lookups miss and
                // report the economy as disabled.
                string enableKey = $"Enable {type}";
                // Assigning through the indexer instead of Add means running this again overwrites
                // the slot rather than throwing. BepInEx hands back the already-bound entry for
                // the same section and key.
                EconomyEnables[enableKey] = config.Bind("Economies", enableKey, true,
                    $"Enable the {type} economy event.");
            }

            // The "Custom " prefix keeps custom ids apart from enum names within the shared
            // Economies section.
            foreach (var customEvent in CustomEconomyLoader.CustomEvents)
            {
                string enableKey = "Enable Custom " + customEvent.id;
                // If two custom events share an id, both map to one key: the second Bind returns
                // the first entry, and the first event's description stays.
                EconomyEnables[enableKey] = config.Bind("Economies", enableKey, true,
                    "Enable the custom economy: " + customEvent.name_en + ".");
            }

            // Modifiers enables
            foreach (GameEvent gameEvent in REPOEventManager.AllEvents)
            {
                // Modifier keys share the plain "Enable " prefix with vanilla economy keys, but
                // they live in a different dictionary and under the Modifiers section, so the same
                // text can exist in both.
                string enableKey = "Enable " + gameEvent.id;
                ModifierEnables[enableKey] = config.Bind("Modifiers", enableKey, true,
                    "Enable the " + gameEvent.name_en + " modifier.");
            }

            // Iterates every shop economy value and skips the two excluded ones.
            foreach (ShopEconomyType type in Enum.GetValues(typeof(ShopEconomyType)))
            {
                // NormalPrices gets neither an enable nor a force switch, so it can never be
                // turned off and stays available as the plain-price outcome; NotAssigned is no economy.
                if (type == ShopEconomyType.NormalPrices || type == ShopEconomyType.NotAssigned) continue;
                // The "Shop " prefix matters because shop keys and economy keys are later merged
                // into the one Force Economies section.
                string enableKey = $"Enable Shop {type}";
                ShopEconomyEnables[enableKey] = config.Bind("Shop Economies", enableKey, true,
                    $"Enable the {type} shop economy.");
            }

            // Force Random Economy dynamic entries
            foreach (var key in EconomyEnables.Keys)
            {
                // A force entry reuses the full enable key as its own key, so the file shows, for
                // example, "Enable Shop X" under Force Economies, and lookups must use that whole
                // string.
                GetOrCreateForceEconomyEntry(key);
            }
            // Shop force switches go into the same ForceEconomy dictionary as economy switches,
            // not into a dictionary of their own.
            foreach (var key in ShopEconomyEnables.Keys)
            {
                GetOrCreateForceEconomyEntry(key);
            }

            // Force Random Modifier Events dynamic entries
            foreach (var key in ModifierEnables.Keys)
            {
                // Every modifier enable key gets a matching entry in the Force Modifiers section.
                GetOrCreateForceModifierEntry(key);
            }
        }

        // === Force Economy - create dynamic config entries ===

        public static Dictionary<string, ConfigEntry<bool>> ForceEconomy = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Both force dictionaries start empty and fill only through the two getters below.
        /// </summary>
        public static Dictionary<string, ConfigEntry<bool>> ForceModifier = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>
        /// Returns the cached force switch for a key, or binds a new one that defaults to false.
        /// Callers pass the full enable key, such as "Enable " plus the type name, to reach the
        /// entries that InitDynamicConfigs made.
        /// </summary>
        public static ConfigEntry<bool> GetOrCreateForceEconomyEntry(string key)
        {
            // A null or blank key returns null and creates no entry, so callers must handle null.
            if (string.IsNullOrWhiteSpace(key)) return null;
            // A key that is cached with a null value is treated as absent and bound again.
            if (ForceEconomy.TryGetValue(key, out ConfigEntry<bool> existing) && existing != null)
                return existing;
            // Before Init, this returns null without caching anything, so a call after Init still
            // binds normally.
            if (configFile == null) return null;
            
            // If the file already holds this key, the saved true or false wins over the false
            // default.
            ConfigEntry<bool> entry = configFile.Bind("Force Economies", key, false,
                $"Force economy '{key}' to be selected.");
            // Caching the entry means later calls return it straight from the dictionary.
            ForceEconomy[key] = entry;
            return entry;
        }

        /// <summary>
        /// Mirrors GetOrCreateForceEconomyEntry, but uses the Force Modifiers section and the
        /// ForceModifier dictionary.
        /// </summary>
        public static ConfigEntry<bool> GetOrCreateForceModifierEntry(string key)
        {
            // Blank keys return null, just as in the economy getter.
            if (string.IsNullOrWhiteSpace(key)) return null;
            if (ForceModifier.TryGetValue(key, out ConfigEntry<bool> existing) && existing != null)
                return existing;
            // Returns null before Init has stored the file, and caches nothing.
            if (configFile == null) return null;

            // The default is false, so a modifier is forced only when the file sets it to true.
            ConfigEntry<bool> entry = configFile.Bind("Force Modifiers", key, false,
                $"Force modifier '{key}' to be selected.");
            ForceModifier[key] = entry;
            return entry;
        }

        /// <summary>
        /// A missing key reads as disabled, so before InitDynamicConfigs runs every economy reports
        /// false, not its default of true.
        /// </summary>
        public static bool IsEconomyEnabled(REPOConomyPlugin.EconomyType economyType)
        {
            // Builds the same "Enable " plus name format used at registration time.
            string enableKey = $"Enable {economyType}";
            return EconomyEnables.ContainsKey(enableKey) && EconomyEnables[enableKey].Value;
        }

        /// <summary>
        /// Only custom ids that were present during InitDynamicConfigs have a key, so ids loaded
        /// later report false.
        /// </summary>
        public static bool IsCustomEconomyEnabled(string customId)
        {
            string enableKey = "Enable Custom " + customId;
            // The lookup goes to EconomyEnables, where custom and vanilla switches are stored side
            // by side.
            return EconomyEnables.ContainsKey(enableKey) && EconomyEnables[enableKey].Value;
        }

        /// <summary>
        /// Modifier ids get the plain "Enable " prefix, looked up in ModifierEnables.
        /// </summary>
        public static bool IsModifierEnabled(string modifierId)
        {
            string enableKey = "Enable " + modifierId;
            // ContainsKey runs before the indexer, so an unknown id returns false instead of
            // throwing KeyNotFoundException.
            return ModifierEnables.ContainsKey(enableKey) && ModifierEnables[enableKey].Value;
        }
    }
}
