/*
 * Holds the mod's configuration as a tree of plain [Serializable] classes with inline default
 * values, rooted at REPOSettings. The root keeps one field per area: economy, scaling, modifiers,
 * shop, UI, seed, forced modifiers and per-item toggles. Each section is a separate class, so a
 * section can be replaced or serialized on its own. Nothing here validates or clamps values; each
 * class only declares fields and their defaults.
 */
using System;
using System.Collections.Generic;

namespace REPOConomyMod.Config
{
    [Serializable]
    public class REPOSettings
    {
        /// <summary>
        /// Defaults to 1 for an instance created with new; nothing in this file reads or changes
        /// it.
        /// </summary>
        public int version = 1;
        
        /// <summary>
        /// Every section is created by its field initializer, so a REPOSettings made with new has
        /// all eight sections present and filled with the defaults below rather than null.
        /// </summary>
        public EconomySettings economy = new EconomySettings();
        public ScalingSettings scaling = new ScalingSettings();
        public ModifierSettings modifiers = new ModifierSettings();
        public ShopSettings shop = new ShopSettings();
        public UISettings ui = new UISettings();
        public SeedSettings seed = new SeedSettings();
        public ForcedModifiers forced = new ForcedModifiers();
        public ToggledItems toggles = new ToggledItems();
    }
    
    [Serializable]
    public class EconomySettings
    {
        public bool allowNegativeMultipliers = false;
        public bool globalEnabled = true;
        public float baseValueMultiplier = 1.0f;
        /// <summary>
        /// The default bounds of 0.1 and 10 bracket the default base multiplier of 1.0; these are
        /// plain values and this class does not enforce the base staying between them.
        /// </summary>
        public float minValueMultiplier = 0.1f;
        public float maxValueMultiplier = 10.0f;
        public float selectionWeight = 1.0f;
        public bool enableRareEconomies = true;
        /// <summary>
        /// Defaults to 0.05, a small fraction beside the other chance fields here such as
        /// modifierChance at 0.25.
        /// </summary>
        public float rareEconomyChance = 0.05f;
    }
    
    [Serializable]
    public class ScalingSettings
    {
        public bool enableLevelScaling = true;
        public float levelScalingFactor = 0.1f;
        public float maxLevelScaling = 2.0f;
        public bool enablePlayerCountScaling = true;
        public float playerScalingFactor = 0.15f;
        public bool enableDifficultyScaling = true;
        /// <summary>
        /// Defaults per difficulty are 0.8, 1.0, 1.25 and 1.5, with normal as the neutral factor of
        /// 1.0.
        /// </summary>
        public float easyMultiplier = 0.8f;
        public float normalMultiplier = 1.0f;
        public float hardMultiplier = 1.25f;
        public float nightmareMultiplier = 1.5f;
    }
    
    [Serializable]
    public class ModifierSettings
    {
        public bool allowStackingModifiers = false;
        public bool globalEnabled = true;
        /// <summary>
        /// Plain integer with a default of 3; no lower or upper limit is kept here.
        /// </summary>
        public int maxActiveModifiers = 3;
        public float modifierChance = 0.25f;
        public bool enableNegativeModifiers = true;
        public float negativeModifierChance = 0.3f;
    }
    
    [Serializable]
    public class ShopSettings
    {
        public float shopDiscountBase = 0.0f;
        public float shopMarkupBase = 0.0f;
        public bool enableShopEconomies = true;
        public float maxShopDiscount = 0.5f;
        public float maxShopMarkup = 2.0f;
        public bool showShopPriceModifiers = true;
    }
    
    [Serializable]
    public class UISettings
    {
        public bool useCompactMode = false;
        public bool showDebugInfo = false;
        public bool showEconomyNotifications = true;
        public bool showModifierIcons = true;
        public bool showValueMultipliers = true;
        public float notificationDuration = 3.0f;
        /// <summary>
        /// Stored as free text rather than an enum, with "TopRight" as the default.
        /// </summary>
        public string notificationPosition = "TopRight";
        public float uiScale = 1.0f;
    }
    
    [Serializable]
    public class SeedSettings
    {
        public bool useCustomSeed = false;
        public int customSeed = 0;
        public bool randomizeSeedPerLevel = false;
        public bool syncSeedWithLobby = true;
    }
    
    [Serializable]
    public class ForcedModifiers
    {
        public bool forceScaleInCart = false;
        public bool forceExtractionShrink = false;
        /// <summary>
        /// Kept as a single string of comma-separated Name:value pairs covering seven sizes from
        /// Tiny to VeryTall. Each extraction-shrink default below is 0.05 to 0.1 higher than the
        /// entry of the same size here, for example Tiny 0.85 against 0.75.
        /// </summary>
        public string scaleInCartSettings = "Tiny:0.75, Small:0.65, Medium:0.55, Big:0.45, Wide:0.35, Tall:0.30, VeryTall:0.25";
        public string extractionShrinkSettings = "Tiny:0.85, Small:0.75, Medium:0.65, Big:0.55, Wide:0.45, Tall:0.35, VeryTall:0.30";
        /// <summary>
        /// Starts empty, and ids are kept as plain strings.
        /// </summary>
        public List<string> forcedModifierIds = new List<string>();
    }
    
    [Serializable]
    public class ToggledItems
    {
        /// <summary>
        /// All three maps start empty and pair a string key with an on/off flag.
        /// </summary>
        public Dictionary<string, bool> economies = new Dictionary<string, bool>();
        public Dictionary<string, bool> modifiers = new Dictionary<string, bool>();
        public Dictionary<string, bool> shopEconomies = new Dictionary<string, bool>();
    }
}
