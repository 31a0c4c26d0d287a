using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace REPOConomyMod
{
    public static class ItemBundlesCompat
    {
        // 1. PROPERTIES & FIELDS
        private static bool? _isInstalled;
        private static object _itemBundlesInstance; // Cache lại object Instance của mod bên kia
        private static FieldInfo _itemDictionaryShopField;
        private static FieldInfo _blacklistField;

        /// <summary>
        /// Evaluated once and cached; reflection setup runs on the first true result only.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                if (!_isInstalled.HasValue)
                {
                    // Check theo GUID chính xác
                    _isInstalled = Chainloader.PluginInfos.ContainsKey("SampleDev.ItemBundles");
                    if (_isInstalled.Value)
                    {
                        InitializeReflection();
                    }
                }
                return _isInstalled.Value;
            }
        }

        // 2. REFLECTION HELPER (KHỞI TẠO)
        private static void InitializeReflection()
        {
            try
            {
                var itemBundlesAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "ItemBundles");

                if (itemBundlesAssembly != null)
                {
                    var type = itemBundlesAssembly.GetType("ItemBundles.ItemBundles");
                    if (type != null)
                    {
                        // Lấy instance của mod gốc để gọi GetValue sau này
                        _itemBundlesInstance = AccessTools.Property(type, "Instance").GetValue(null);

                        _itemDictionaryShopField = AccessTools.Field(type, "itemDictionaryShop");
                        _blacklistField = AccessTools.Field(type, "itemDictionaryShopBlacklist");

                        REPOConomyPlugin.Logger.LogInfo("[ItemBundlesCompat] Compatibility initialized successfully.");
                    }
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[ItemBundlesCompat] Init failed: {e.Message}");
                // On failure the mod is treated as absent, so GetShopItems returns the vanilla
                // dictionary.
                _isInstalled = false;
            }
        }

        // 3. CORE FUNCTION: LẤY ITEM
        public static Dictionary<string, Item> GetShopItems()
        {
            // Nếu chưa cài mod hoặc lỗi instance -> Trả về mặc định
            if (!IsInstalled || _itemBundlesInstance == null)
                return StatsManager.instance.itemDictionary;

            try
            {
                // Lấy trực tiếp từ cái instance đã tìm thấy lúc khởi tạo.
                var customDictionary = _itemDictionaryShopField.GetValue(_itemBundlesInstance) as Dictionary<string, Item>;

                // Kiểm tra null hoặc rỗng
                if (customDictionary == null || customDictionary.Count == 0)
                {
                    // Fallback tự sinh nếu mod kia chưa kịp populate
                    REPOConomyPlugin.Logger.LogInfo("[ItemBundlesCompat] Dictionary empty, populating manually...");
                    // The manual result is not stored back, so each call repeats this while the
                    // other dictionary stays empty.
                    customDictionary = PopulateManually();
                }

                return customDictionary;
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[ItemBundlesCompat] Error getting items: {e}");
                return StatsManager.instance.itemDictionary;
            }
        }

        // 4. FALLBACK LOGIC
        private static Dictionary<string, Item> PopulateManually()
        {
            var result = new Dictionary<string, Item>();

            // Lấy blacklist từ mod gốc
            var blacklistDict = _blacklistField.GetValue(_itemBundlesInstance) as Dictionary<string, Item>;
            var blacklistKeys = blacklistDict?.Keys.ToList() ?? new List<string>();
            var blacklistValues = blacklistDict?.Values.ToList() ?? new List<Item>();

            // Lặp qua item gốc
            foreach (var kvp in StatsManager.instance.itemDictionary)
            {
                // Nếu không nằm trong Blacklist thì thêm vào
                if (!blacklistKeys.Contains(kvp.Key) && !blacklistValues.Contains(kvp.Value))
                {
                    result.Add(kvp.Key, kvp.Value);
                }
            }

            return result;
        }
    }
}
