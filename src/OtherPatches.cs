/*
 * Hides the game's moon UI and bridges to two optional plugins through reflection. MoonUIPatches
 * intercepts MoonUI.Check when two config flags are on. It sets a debug-disable field on the UI,
 * logs moon phase changes reported by MoonScalingPatches and clears their change flag.
 * MoreUpgradesCompat and PocketCartPlusCompat each detect their plugin through BepInEx's plugin
 * table the first time IsInstalled is read. They then resolve fields and methods in that plugin's
 * loaded assembly once and cache them in static fields. Later calls use the cached handles and
 * fall back to the caller's input, a default value or a no-op when a handle is missing or a call
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine.Playables;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;

namespace REPOConomyMod
{
    // ==== Moon Phase System ====
    // Hides the vanilla MoonUI when HideVanillaMoonUI is enabled
    
    [HarmonyPatch(typeof(MoonUI))]
    public static class MoonUIPatches
    {
         /// <summary>
         /// Covers public and non-public instance fields and is resolved once by the static
         /// constructor. It stays null if MoonUI has no such field, and the prefix then skips the
         /// assignment.
         /// </summary>
         private static System.Reflection.FieldInfo _debugDisableField;

         static MoonUIPatches()
         {
             _debugDisableField = typeof(MoonUI).GetField("debugDisable", 
                 System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
         }

        [HarmonyPatch("Check")]
        [HarmonyPrefix]
        public static bool CheckPrefix(MoonUI __instance)
        {
            if (!REPOConfig.EnableMoonScaling.Value || !REPOConfig.HideVanillaMoonUI.Value)
                return true; // Use vanilla behavior

            try
            {
                    // Disable MoonUI's internal check entirely
                    if (_debugDisableField != null)
                    {
                        // Assigned on every intercepted call, not only the first.
                        _debugDisableField.SetValue(__instance, true);
                    }

                // Check whether the moon level has changed
                if (MoonScalingPatches.GetMoonLevelChanged())
                {
                    int phase = MoonScalingPatches.GetMoonLevel();
                    REPOConomyPlugin.Logger.LogInfo($"[MoonScaling] 🌙 Moon phase changed to {phase} (vanilla UI hidden)");
                    // Clearing the flag after logging means one change is logged once, unless
                    // something sets it again.
                    MoonScalingPatches.SetMoonLevelChanged(false);
                }
                
                return false; // Skip vanilla MoonUI logic
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[MoonScaling] Error in MoonUI.Check: {e.Message}");
                // The vanilla Check then runs, though debugDisable may already have been set
                // earlier in this call.
                return true; // Fallback to vanilla on error
            }
        }
    }
    
    // ==== MoreUpgrades Compatibility ====
    
    /// <summary>
    /// Compatibility layer for MoreUpgrades mod
    /// Provides item price multipliers and filters disabled upgrades
    /// </summary>
    public static class MoreUpgradesCompat
    {
        /// <summary>
        /// Three states: null means not yet checked, and true or false is the cached answer.
        /// </summary>
        private static bool? _isInstalled;
        private static object _muPluginInstance;
        private static System.Reflection.FieldInfo _upgradeItemsField;
        private static System.Reflection.FieldInfo _playerUpgradeField;
        private static System.Reflection.MethodInfo _getConfigMethod;
        private static System.Reflection.MethodInfo _apiMultiplierMethod;
        
        /// <summary>
        /// Check if MoreUpgrades is installed
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                if (_isInstalled == null)
                {
                    _isInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("samplemodder.moreupgrades");
                    // Reflection runs only on the first read that finds the plugin. If
                    // InitializeReflection throws, its catch resets the flag, so this same read
                    // already returns false.
                    if (_isInstalled.Value)
                    {
                        InitializeReflection();
                    }
                }
                return _isInstalled.Value;
            }
        }

        /// <summary>
        /// Each type lookup is guarded separately, so a missing type only leaves its own handles
        /// null.
        /// </summary>
        private static void InitializeReflection()
        {
            try 
            {
                // Find MoreUpgrades assembly
                var asm = System.AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "MoreUpgrades");
                
                if (asm != null)
                {
                    var pluginType = asm.GetType("MoreUpgrades.Plugin");
                    if (pluginType != null)
                    {
                        // The plugin instance is read from a static field, hence the null target.
                        // If that field is absent, the call on the null handle throws and the
                        // catch marks the plugin as not installed.
                        _muPluginInstance = AccessTools.Field(pluginType, "instance").GetValue(null);
                        _upgradeItemsField = AccessTools.Field(pluginType, "upgradeItems");
                    }

                    var itemType = asm.GetType("MoreUpgrades.Classes.UpgradeItem");
                    if (itemType != null)
                    {
                        _playerUpgradeField = AccessTools.Field(itemType, "playerUpgrade");
                        // Resolves the generic GetConfig closed over bool, taking one string
                        // argument.
                        _getConfigMethod = AccessTools.Method(itemType, "GetConfig", new Type[] { typeof(string) }, new Type[] { typeof(bool) });
                    }

                    var apiType = asm.GetType("MoreUpgrades.Classes.MoreUpgradesAPI");
                    if (apiType != null)
                    {
                        // A static method taking one Item, invoked later with a null target.
                        _apiMultiplierMethod = AccessTools.Method(apiType, "ItemValueMultiplier", new Type[] { typeof(Item) });
                    }
                    
                    REPOConomyPlugin.Logger.LogInfo("[MoreUpgradesCompat] Compatibility initialized.");
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[MoreUpgradesCompat] Init failed: {e.Message}");
                // With the flag false, every public method here returns its fallback from then on.
                _isInstalled = false;
            }
        }

        /// <summary>
        /// Filter out disabled items from incoming shop items
        /// </summary>
        public static IEnumerable<Item> FilterDisabledItems(IEnumerable<Item> incomingItems)
        {
            if (!IsInstalled || _muPluginInstance == null || _upgradeItemsField == null)
                return incomingItems;
            
            try 
            {
                var upgradeItems = _upgradeItemsField.GetValue(_muPluginInstance) as System.Collections.IList;
                // A null or empty upgrade list leaves the shop items untouched.
                if (upgradeItems == null || upgradeItems.Count == 0) return incomingItems;

                var disabledItems = new HashSet<Item>();
                
                foreach (var uItem in upgradeItems) 
                {
                    if (uItem == null) continue;
                    
                    var config = _playerUpgradeField.GetValue(uItem);
                    if (config == null) continue;
                    
                    // Extract Item via Reflection (field Item or property Item)
                    var itemField = AccessTools.Field(config.GetType(), "Item");
                    Item itemRef = null;
                    
                    if (itemField != null)
                    {
                        itemRef = itemField.GetValue(config) as Item;
                    }
                    else
                    {
                        var itemProp = AccessTools.Property(config.GetType(), "Item");
                        if (itemProp != null)
                        {
                            itemRef = itemProp.GetValue(config) as Item;
                        }
                    }

                    if (itemRef == null) continue;
                    
                    if (_getConfigMethod != null)
                    {
                        try 
                        {
                            // Calls GetConfig<bool>("Enabled"). If this throws, the error is
                            // swallowed and the item counts as enabled.
                            bool isEnabled = (bool)_getConfigMethod.Invoke(uItem, new object[] { "Enabled" });
                            if (!isEnabled)
                            {
                                disabledItems.Add(itemRef);
                            }
                        } 
                        catch {}
                    }
                }
                
                // Where is lazy, so the filter runs when the caller enumerates the result.
                // Example: incoming A, B, C with only B disabled yields A, C.
                return incomingItems.Where(x => !disabledItems.Contains(x));
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[MoreUpgradesCompat] Filter error: {e}");
                return incomingItems;
            }
        }

        /// <summary>
        /// Returns MoreUpgrades' own multiplier for the item. globalDefault is used only when the
        /// plugin or method is unavailable or the call throws, and it is never combined with the
        /// plugin's value.
        /// </summary>
        public static float GetItemPriceMultiplier(Item item, float globalDefault)
        {
            if (!IsInstalled || _apiMultiplierMethod == null) return globalDefault;
            try 
            {
                return (float)_apiMultiplierMethod.Invoke(null, new object[] { item });
            }
            catch { return globalDefault; }
        }
    }
    
    // ==== PocketCartPlus Compatibility ====
    // Reseeds PocketCartPlus's random generator
    
    /// <summary>
    /// Compatibility layer for PocketCartPlus
    /// </summary>
    public static class PocketCartPlusCompat
    {
        /// <summary>
        /// Same tri-state caching as in MoreUpgradesCompat, with the reflection handle stored
        /// beside it.
        /// </summary>
        private static bool? _isInstalled;
        private static System.Reflection.FieldInfo _randField;
        private static object _pluginInstance;
        
        /// <summary>
        /// Check if PocketCartPlus is installed
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                if (_isInstalled == null)
                {
                    _isInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.github.exampledev.PocketCartPlus");
                    if (_isInstalled.Value)
                    {
                        InitializeReflection();
                    }
                }
                return _isInstalled.Value;
            }
        }

        private static void InitializeReflection()
        {
            try 
            {
                // Find PocketCartPlus assembly
                var asm = System.AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "com.github.exampledev.PocketCartPlus");
                
                if (asm != null)
                {
                    var pluginType = asm.GetType("PocketCartPlus.Plugin");
                    if (pluginType != null)
                    {
                        // Rand is looked up as a field of the plugin type and is written with a
                        // null target in ReseedRandom.
                        _randField = AccessTools.Field(pluginType, "Rand");
                    }
                    
                    REPOConomyPlugin.Logger.LogInfo("[PocketCartPlusCompat] Compatibility initialized.");
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[PocketCartPlusCompat] Init failed: {e.Message}");
                _isInstalled = false;
            }
        }
        
        /// <summary>
        /// Request PocketCartPlus to reseed its Random with specific value
        /// </summary>
        public static void ReseedRandom(int seed)
        {
            if (!IsInstalled || _randField == null)
                return;

            try
            {
                // For static fields, instance is null
                var newRand = new System.Random(seed);
                // Replacing the generator means that, from this point, the plugin's draws follow
                // the sequence fixed by seed. Calling again with the same seed restarts that
                // sequence.
                _randField.SetValue(null, newRand);
                REPOConomyPlugin.Logger.LogInfo($"[PocketCartPlusCompat] Reseeded with {seed}");
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failed reseed leaves the plugin's previous
                // generator in place.
                REPOConomyPlugin.Logger.LogError($"[PocketCartPlusCompat] Reseed error: {e}");
            }
        }
    }
}
