/*
 * Makes shop contents, prices, upgrade rerolls, level choice and truck screen text repeatable from
 * one shop seed, and scales shop prices by the active shop economy. Harmony prefixes reseed
 * UnityEngine.Random from REPOSeedManager.ShopNext or TruckNext just before a game method draws
 * from it. Where other game code shares the generator, the prefix saves Random.state into a
 * ChangeLevelSeedState and the postfix puts it back. Item and volume lists are sorted by name,
 * position or hierarchy path before any seeded shuffle or pick, so the results depend on the seed
 * and not on scene order. The same hooks also commit or discard black market changes and record
 * per-player statistics.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOConomyMod;

public static class ShopManagerSeededPatches
{
    /// <summary>
    /// Runs before the shop builds its stock, so the seed and the economy are settled before any
    /// seeded draw.
    /// </summary>
    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.ShopInitialize), new Type[] { })]
    public static class Patch_ShopInitialize
    {
        [HarmonyPrefix]
        public static void Prefix()
        {
            // Falls back in turn: an already resolved seed, then a newly minted one, and only when
            // both fail the configured value.
            if (!REPOSeedManager.ResolveShopSeed() && !REPOSeedManager.TryMintFreshShopSeed())
                REPOSeedManager.ReloadFromConfigIfNeeded();
            // The economy and the two shown-once UI flags are cleared for each new shop, so its
            // economy and black market hint are shown again.
            ShopEconomyManager.ResetShopEconomy();
            EconomyController.ShopEconomyUIShownOnce = false;
            EconomyController.BlackMarketHintShownOnce = false;
            // The shop random sequence restarts only after the seed is settled, so ShopNext draws
            // follow from the seed that RememberCurrentShopSeed then records.
            REPOSeedManager.ResetShopRandom();
            REPOSeedManager.RememberCurrentShopSeed();
        }
    }

    /// <summary>
    /// Runs after every ShopManager frame and polls the black market hotkey only while a
    /// ShopManager exists.
    /// </summary>
    [HarmonyPatch(typeof(ShopManager), "Update")]
    public static class Patch_ShopManager_Update
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            REPOBlackMarketManager.TickHotkeyFromGame();
        }
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    public static class Patch_RunManager_ChangeLevel_BlackMarket
    {
        /// <summary>
        /// Seeds the level choice made inside ChangeLevel, and settles black market commits or
        /// discards according to how the level ended.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(bool _completedLevel, bool _levelFailed, RunManager.ChangeLevelType _changeLevelType, out ChangeLevelSeedState __state)
        {
            // The current generator state is saved first, so the postfix can return other game
            // code to the stream it had before the seeded level choice.
            __state = new ChangeLevelSeedState
            {
                RandomState = UnityEngine.Random.state,
                RestoreRandomState = false
            };

            if (ShouldSeedShopLevel(_completedLevel, _levelFailed, _changeLevelType))
            {
                bool seedResolved = REPOSeedManager.ResolveShopSeed();
                if (!seedResolved)
                    seedResolved = REPOSeedManager.TryMintFreshShopSeed();
                if (seedResolved)
                    REPOSeedManager.ResetShopRandom();
                // ShopNext is drawn even when no seed resolved, so the level choice then follows
                // whatever state the shop sequence already holds.
                int levelSeed = REPOSeedManager.ShopNext();
                UnityEngine.Random.InitState(levelSeed);
                __state.RestoreRandomState = true;
                REPOConomyPlugin.Logger.LogInfo($"[ShopSeed] Seeded shop level selection: {levelSeed}");
            }

            // A completed level keeps its consumed blocks. Leaving a level any other way, unless
            // it is the shop, drops the blocks not yet committed.
            if (_completedLevel && SemiFunc.RunIsLevel())
            {
                REPOBlackMarketManager.CommitConsumedBlocksAfterLevelCompleted();
                // Before the game counts it, GetCurrentLevel is still the level just completed.
                REPOConomyMod.Stats.REPOStatsManager.EnsureInstance()?.TrackLevelCompleted(REPOConomyPlugin.GetCurrentLevel());
            }
            else if (!_completedLevel && !SemiFunc.RunIsShop())
                REPOBlackMarketManager.DiscardUncommittedConsumedBlocks();

            // Leaving the shop normally starts the next level, so shop purchases become part of
            // the run. Quitting to the main or lobby menu without completing drops changes that
            // were never committed.
            if (SemiFunc.RunIsShop() && _changeLevelType == RunManager.ChangeLevelType.Normal)
                REPOBlackMarketManager.CommitShopPurchasesForRunStart();
            else if (!_completedLevel && (_changeLevelType == RunManager.ChangeLevelType.MainMenu || _changeLevelType == RunManager.ChangeLevelType.LobbyMenu))
                REPOBlackMarketManager.DiscardUncommittedRunChanges();
        }

        [HarmonyPostfix]
        public static void Postfix(
            bool _completedLevel,
            bool _levelFailed,
            RunManager.ChangeLevelType _changeLevelType,
            ChangeLevelSeedState __state)
        {
            // Restoring happens first, before pinning, so an exception in the pinning code cannot
            // leave the generator seeded.
            if (__state.RestoreRandomState)
                UnityEngine.Random.state = __state.RandomState;

            try
            {
                // Only the host or a single player pins seeds, and only when persistence is on.
                // The postfix reads levelsCompleted after ChangeLevel has run, so the seed is
                // stored under that new count.
                if (ShouldSeedShopLevel(_completedLevel, _levelFailed, _changeLevelType)
                    && REPOSeedManager.IsMasterClientOrSingleplayerForSeeds()
                    && REPOSeedManager.SeedPersistenceEnabled()
                    && RunManager.instance != null)
                {
                    string saveKey = REPOSeedManager.CurrentSaveKeyForSeeds();
                    int levelsCompleted = RunManager.instance.levelsCompleted;
                    // An existing pin for this save and shop index is never overwritten; the log
                    // line appears only when RememberShopSeed reports success.
                    if (!string.IsNullOrWhiteSpace(saveKey)
                        && !REPOSeedManager.TryGetShopSeed(saveKey, levelsCompleted, out _)
                        && REPOSeedManager.RememberShopSeed(saveKey, levelsCompleted, REPOSeedManager.CurrentSeed))
                    {
                        REPOConomyPlugin.Logger.LogInfo(
                            $"[SeedManager] 📌 Shop {levelsCompleted} pinned seed '{REPOSeedManager.CurrentSeed}' (save '{saveKey}')");
                    }
                }
            }
            catch
            {
            }
        }
    }

    // One extraction's haul, counted on the first frame of its completion; each player keeps
    // their own statistics.
    [HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
    public static class Patch_ExtractionPoint_StateComplete_Stats
    {
        [HarmonyPrefix]
        public static void Prefix(bool ___stateStart, bool ___isShop, int ___extractionHaul)
        {
            // stateStart is true only on the first frame of the completion state, so each haul is
            // counted once. Shop extractions and zero hauls are ignored.
            if (___stateStart && !___isShop && ___extractionHaul > 0 && SemiFunc.RunIsLevel())
                REPOConomyMod.Stats.REPOStatsManager.EnsureInstance()?.TrackHaulCollected(___extractionHaul);
        }
    }

    [HarmonyPatch(typeof(StatsManager), "SaveFileDelete")]
    public static class Patch_StatsManager_SaveFileDelete_BlackMarket
    {
        /// <summary>
        /// Clears black market data for the deleted save. A failure is logged as a warning and does
        /// not stop the game from deleting the file.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(string saveFileName)
        {
            try
            {
                REPOBlackMarketManager.DeleteForSaveAndReset(saveFileName, "vanilla save deleted");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Save reset hook failed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), "UpgradeValueGet")]
    public static class Patch_UpgradeValueGet
    {
        /// <summary>
        /// Harmony postfixes act on the patched method body, so prices from the reflective
        /// CallMethod in GetAllItemsFromStatsManager also get this factor. For example, 10 with a
        /// multiplier of 1.25 becomes 12.5.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ref float __result)
        {
            if (REPOConomyPlugin.HasShopEconomy)
            {
                __result = __result * REPOConomyPlugin.ShopUpgradeMultiplier;
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), "HealthPackValueGet")]
    public static class Patch_HealthPackValueGet
    {
        /// <summary>
        /// Scales health pack prices the same way, with the health pack multiplier. Without an
        /// active shop economy the value is left as the game computed it.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ref float __result)
        {
            if (REPOConomyPlugin.HasShopEconomy)
            {
                __result = __result * REPOConomyPlugin.ShopHealthPackMultiplier;
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), "CrystalValueGet")]
    public static class Patch_CrystalValueGet
    {
        /// <summary>
        /// Scales power crystal prices with the consumable multiplier. This is the same factor
        /// GetAllItemsFromStatsManager uses for crystals through CallMethod.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ref float __result)
        {
            if (REPOConomyPlugin.HasShopEconomy)
            {
                __result = __result * REPOConomyPlugin.ShopConsumableMultiplier;
            }
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), nameof(ItemAttributes.GetValue))]
    public static class Patch_ItemAttributes_GetValue
    {
        /// <summary>
        /// Inside the shop, any random draw made by GetValue is seeded from the item, the seed, the
        /// level and the item's position. The same shelf slot in the same shop therefore rolls the
        /// same base price on every client.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(ItemAttributes __instance, out ChangeLevelSeedState __state)
        {
            __state = new ChangeLevelSeedState
            {
                RandomState = UnityEngine.Random.state,
                RestoreRandomState = false
            };

            // Outside the shop, or without an item, the prefix leaves the generator untouched and
            // RestoreRandomState stays false.
            if (!SemiFunc.RunIsShop() || __instance == null || __instance.item == null)
            {
                return;
            }

            int deterministicSeedValue = GetDeterministicShopItemValueSeed(__instance);
            UnityEngine.Random.InitState(deterministicSeedValue);
            __state.RestoreRandomState = true;
        }

        [HarmonyPostfix]
        public static void Postfix(ItemAttributes __instance, ChangeLevelSeedState __state)
        {
            if (__state.RestoreRandomState)
            {
                UnityEngine.Random.state = __state.RandomState;
            }

            // The economy price factor is applied after the original GetValue has stored its
            // value, and only to items flagged as shop items.
            if (!REPOConomyPlugin.HasShopEconomy)
            {
                return;
            }

            if (!SemiFunc.RunIsShop())
            {
                return;
            }

            // The fields are looked up by name on every call, because these members are reached by
            // reflection.
            var shopItemField = AccessTools.Field(typeof(ItemAttributes), "shopItem");
            var valueField = AccessTools.Field(typeof(ItemAttributes), "value");
            var itemNameField = AccessTools.Field(typeof(ItemAttributes), "itemName");

            if (!(bool)shopItemField.GetValue(__instance))
            {
                return;
            }

            Item item = __instance.item;
            if (item == null)
            {
                return;
            }

            // Upgrades, health packs and crystals are skipped here. Those three types have their
            // own multipliers in the ValueGet postfixes.
            switch (item.itemType)
            {
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.healthPack:
                case SemiFunc.itemType.power_crystal:
                    return;
                default:
                    int originalValue = (int)valueField.GetValue(__instance);
                    // Rounded up, so a price never drops below the scaled value. For example, 7 ×
                    // 1.1 = 7.7 becomes 8.
                    int newValue = (int)Mathf.Ceil(originalValue * REPOConomyPlugin.ShopPriceMultiplier);
                    valueField.SetValue(__instance, newValue);

                    string itemName = (string)itemNameField.GetValue(__instance);
                    REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Item '{itemName}' price: {originalValue} -> {newValue} (x{REPOConomyPlugin.ShopPriceMultiplier:F2})");
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager))]
    public static class Patch_GetAllItemsFromStatsManager
    {
        [HarmonyPrefix]
        public static bool Prefix(ShopManager __instance)
        {
            // ShopNext is called before the master-client check, so every client makes the same
            // call, whether or not it goes on to fill the lists.
            int shopSeed = REPOSeedManager.ShopNext();
            UnityEngine.Random.InitState(shopSeed);
            PocketCartPlusCompat.ReseedRandom(shopSeed);

            // Only the host or a single player builds the shop economy once per shop, and then
            // sends it to the other clients.
            if (REPOConfig.EnableShopEconomy.Value && SemiFunc.IsMasterClientOrSingleplayer() && !ShopEconomyManager.ShopEconomyInitialized)
            {
                ShopEconomyManager.InitializeShopEconomy();
                REPOConomyNetworkHandler.SyncShopEconomyToClients();
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Initialized: {REPOConomyPlugin.CurrentShopEconomy} " +
                    $"(Base: x{REPOConomyPlugin.ShopPriceMultiplier:F2}, " +
                    $"Upgrades: x{REPOConomyPlugin.ShopUpgradeMultiplier:F2}, " +
                    $"Health: x{REPOConomyPlugin.ShopHealthPackMultiplier:F2}, " +
                    $"Crystals: x{REPOConomyPlugin.ShopConsumableMultiplier:F2})");
            }

            if (SemiFunc.IsNotMasterClient())
            {
                return false;
            }

            var potentialItems = GetField<System.Collections.Generic.List<Item>>(__instance, "potentialItems");
            var potentialItemConsumables = GetField<System.Collections.Generic.List<Item>>(__instance, "potentialItemConsumables");
            var potentialItemUpgrades = GetField<System.Collections.Generic.List<Item>>(__instance, "potentialItemUpgrades");
            var potentialItemHealthPacks = GetField<System.Collections.Generic.List<Item>>(__instance, "potentialItemHealthPacks");
            var potentialSecretItems = GetField<System.Collections.Generic.Dictionary<SemiFunc.itemSecretShopType, System.Collections.Generic.List<Item>>>(__instance, "potentialSecretItems");
            float itemValueMultiplier = GetField<float>(__instance, "itemValueMultiplier");
            int totalCurrency = GetField<int>(__instance, "totalCurrency");

            potentialItems.Clear();
            potentialItemConsumables.Clear();
            potentialItemUpgrades.Clear();
            potentialItemHealthPacks.Clear();
            potentialSecretItems.Clear();

            // The integer overload excludes the upper bound, so the shop gets 4 or 5 consumables.
            int itemConsumablesAmount = UnityEngine.Random.Range(4, 6);
            SetField(__instance, "itemConsumablesAmount", itemConsumablesAmount);

            var itemsCopy = MoreUpgradesCompat.FilterDisabledItems(ItemBundlesCompat.GetShopItems().Values).ToArray();
            // An ordinal sort by name gives the seeded draws and shuffles below the same input
            // order, whatever order the item dictionary returns.
            Array.Sort(itemsCopy, (a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));

            // With a fixed custom seed, the currency check and its 25% roll are skipped. This
            // keeps the random draw count from depending on how much money the team has.
            bool deterministicMode = REPOConfig.UseCustomSeed.Value && !REPOConfig.RandomizeSeedEachLevel.Value;
            if (deterministicMode)
                REPOConomyPlugin.Logger.LogInfo($"[ShopItems] Deterministic mode: ignoring money check");

            foreach (var item in itemsCopy)
            {
                int purchased = SemiFunc.StatGetItemsPurchased(item.name);
                float opvrItemPriceMultiplier = MoreUpgradesCompat.GetItemPriceMultiplier(item, itemValueMultiplier);
                // Converts the stored maximum value to shop units. For example, valueMax 4000 at
                // multiplier 1 gives 4.0, and each item type then gets its own multiplier.
                float adjustedValue = item.value.valueMax / 1000f * opvrItemPriceMultiplier;

                if (item.itemType == SemiFunc.itemType.item_upgrade)
                {
                    adjustedValue = CallMethod<float>(__instance, "UpgradeValueGet", adjustedValue, item);
                }
                else if (item.itemType == SemiFunc.itemType.healthPack)
                {
                    adjustedValue = CallMethod<float>(__instance, "HealthPackValueGet", adjustedValue);
                }
                else if (item.itemType == SemiFunc.itemType.power_crystal)
                {
                    adjustedValue = CallMethod<float>(__instance, "CrystalValueGet", adjustedValue);
                }
                else if (REPOConomyPlugin.HasShopEconomy)
                {
                    adjustedValue = adjustedValue * REPOConomyPlugin.ShopPriceMultiplier;
                }

                if (item.itemType == SemiFunc.itemType.item_upgrade || item.itemType == SemiFunc.itemType.healthPack || item.itemType == SemiFunc.itemType.power_crystal)
                {
                    try
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[ShopBaseDbg] '{item.name}' valueMax={item.value.valueMax} specMult={opvrItemPriceMultiplier:F4} owned={SemiFunc.StatGetItemsPurchased(item.name)} preEco={adjustedValue:F2}");
                    }
                    catch (Exception) { }
                }

                // Mathf.Clamp raises a value below the minimum first, so 0.5 becomes 1 while 4.0
                // stays 4.0. Every item is then treated as costing at least 1 in the currency
                // check.
                float fractionAdd = Mathf.Clamp(adjustedValue, 1f, adjustedValue);
                int maxAmountInShop = item.maxAmountInShop;

                // The currency check short-circuits, so the 25% roll draws from the generator only
                // for items the team cannot afford. This is why the draw count depends on money
                // outside deterministic mode.
                if (purchased < maxAmountInShop &&
                    (!item.maxPurchase || StatsManager.instance.GetItemsUpgradesPurchasedTotal(item.name) < item.maxPurchaseAmount) &&
                    (deterministicMode || fractionAdd <= totalCurrency || UnityEngine.Random.Range(0, 100) < 25))
                {
                    // Adds one list entry per copy still allowed. For example, maxAmountInShop 3
                    // with 1 purchased adds two entries, and the later shuffle can place both.
                    for (int i = 0; i < maxAmountInShop - purchased; i++)
                    {
                        if (item.itemType == SemiFunc.itemType.item_upgrade)
                        {
                            potentialItemUpgrades.Add(item);
                        }
                        else if (item.itemType == SemiFunc.itemType.healthPack)
                        {
                            potentialItemHealthPacks.Add(item);
                        }
                        else if (item.itemType == SemiFunc.itemType.power_crystal)
                        {
                            potentialItemConsumables.Add(item);
                        }
                        else
                        {
                            if (item.itemSecretShopType == SemiFunc.itemSecretShopType.None)
                            {
                                potentialItems.Add(item);
                            }
                            else
                            {
                                // Secret-shop items are grouped by their secret type, with the
                                // list created the first time that type appears.
                                if (!potentialSecretItems.ContainsKey(item.itemSecretShopType))
                                {
                                    potentialSecretItems.Add(item.itemSecretShopType, new System.Collections.Generic.List<Item>());
                                }
                                potentialSecretItems[item.itemSecretShopType].Add(item);
                            }
                        }
                    }
                }
            }

            potentialItems.Shuffle();
            potentialItemConsumables.Shuffle();
            potentialItemUpgrades.Shuffle();
            potentialItemHealthPacks.Shuffle();
            foreach (var list in potentialSecretItems.Values)
            {
                list.Shuffle();
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemVolumesInScene))]
    public static class Patch_GetAllItemVolumesInScene
    {
        [HarmonyPrefix]
        public static bool Prefix(ShopManager __instance)
        {
            int shopSeed = REPOSeedManager.ShopNext();
            UnityEngine.Random.InitState(shopSeed);
            PocketCartPlusCompat.ReseedRandom(shopSeed);

            if (SemiFunc.IsNotMasterClient())
            {
                return false;
            }

            var itemVolumes = GetField<System.Collections.Generic.List<ItemVolume>>(__instance, "itemVolumes");
            var secretItemVolumes = GetField<System.Collections.Generic.Dictionary<SemiFunc.itemSecretShopType, System.Collections.Generic.List<ItemVolume>>>(__instance, "secretItemVolumes");

            itemVolumes.Clear();
            secretItemVolumes.Clear();

            // FindObjectsOfType gives no fixed order, so the array is sorted before shuffling.
            // Otherwise the same seed could place stock on different shelves.
            var itemVolumeArray = UnityEngine.Object.FindObjectsOfType<ItemVolume>();
            Array.Sort(itemVolumeArray, CompareItemVolumesDeterministically);
            foreach (var volume in itemVolumeArray)
            {
                if (volume.itemSecretShopType == SemiFunc.itemSecretShopType.None)
                {
                    itemVolumes.Add(volume);
                }
                else
                {
                    if (!secretItemVolumes.ContainsKey(volume.itemSecretShopType))
                    {
                        secretItemVolumes.Add(volume.itemSecretShopType, new System.Collections.Generic.List<ItemVolume>());
                    }
                    secretItemVolumes[volume.itemSecretShopType].Add(volume);
                }
            }

            itemVolumes.Shuffle();
            foreach (var list in secretItemVolumes.Values)
            {
                list.Shuffle();
            }

            return false;
        }
    }

    // --- Upgrade shop offering determinism -------------------------------------------------
    //
    // 1. UpgradeStand.StatePressSucceed draws from UnityEngine.Random; seed it from the shop seed
    //    and restore the previous random state afterwards.
    // 2. The upgrade stand cache is sorted deterministically (local position, then item name) so the
    //    seeded draws map to the same upgrades regardless of scene-hierarchy order.
    // 3. UpgradeStand.GetWeightedUpgradeExcluding (reroll) is replaced by a seeded pick over the
    //    items sorted by name.
    private static readonly System.Reflection.FieldInfo UpgradeStandStateStartField =
        AccessTools.Field(typeof(UpgradeStand), "stateStart");

    /// <summary>
    /// Read through IList, so sorting needs no knowledge of the entry type and edits the stand's
    /// own list in place.
    /// </summary>
    private static readonly System.Reflection.FieldInfo UpgradeStandCachedUpgradesField =
        AccessTools.Field(typeof(UpgradeStand), "cachedUpgrades");

    [HarmonyPatch(typeof(UpgradeStand), "StatePressSucceed")]
    public static class Patch_UpgradeStand_StatePressSucceed
    {
        /// <summary>
        /// Seeds only the first frame of the successful press state. Later frames of that state
        /// draw from the generator as it was left.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(UpgradeStand __instance, out ChangeLevelSeedState __state)
        {
            __state = new ChangeLevelSeedState
            {
                RandomState = UnityEngine.Random.state,
                RestoreRandomState = false
            };

            // The shared generator state is saved before any reseed, so the postfix can restore
            // the stream outside code was using.
            if (UpgradeStandStateStartField != null && !(bool)UpgradeStandStateStartField.GetValue(__instance))
            {
                return;
            }

            UnityEngine.Random.InitState(REPOSeedManager.ShopNext());
            __state.RestoreRandomState = true;
        }

        [HarmonyPostfix]
        public static void Postfix(ChangeLevelSeedState __state)
        {
            if (__state.RestoreRandomState)
            {
                UnityEngine.Random.state = __state.RandomState;
            }
        }
    }

    // Sort the cached upgrade entries deterministically so SpawnNewUpgrades' seeded Random draws
    // map to the same upgrades regardless of scene-hierarchy iteration order.
    [HarmonyPatch(typeof(UpgradeStand), "CacheAndDestroyUpgrades")]
    public static class Patch_UpgradeStand_CacheAndDestroyUpgrades
    {
        [HarmonyPostfix]
        public static void Postfix(UpgradeStand __instance)
        {
            // Sorts right after the cache is filled, so any later use of the cache sees the fixed
            // order.
            SortUpgradeStandCache(__instance);
        }
    }

    [HarmonyPatch(typeof(UpgradeStand), "SpawnNewUpgrades")]
    public static class Patch_UpgradeStand_SpawnNewUpgrades
    {
        [HarmonyPrefix]
        public static void Prefix(UpgradeStand __instance)
        {
            // Sorts again right before spawning, so the order holds even if the cache changed
            // after it was filled.
            SortUpgradeStandCache(__instance);
        }
    }

    [HarmonyPatch(typeof(UpgradeStand), "GetWeightedUpgradeExcluding")]
    public static class Patch_UpgradeStand_GetWeightedUpgradeExcluding
    {
        [HarmonyPrefix]
        public static bool Prefix(Item excludeItem, System.Collections.Generic.Dictionary<string, int> displayedCounts, System.Collections.Generic.Dictionary<string, int> selectedDuringReroll, ref Item __result)
        {
            // Returning false skips the game's own weighted pick, so every reroll goes through the
            // seeded, name-sorted choice.
            __result = GetDeterministicWeightedUpgrade(excludeItem, displayedCounts, selectedDuringReroll);
            return false;
        }
    }

    /// <summary>
    /// Carries the generator state from a prefix to its postfix. The ChangeLevel, GetValue and
    /// StatePressSucceed patches all use it.
    /// </summary>
    public struct ChangeLevelSeedState
    {
        public UnityEngine.Random.State RandomState;
        public bool RestoreRandomState;
    }

    /// <summary>
    /// Decides whether the next level choice is seeded: never after a failure or without a
    /// RunManager, always when heading to the shop, and otherwise only when a real level was
    /// completed.
    /// </summary>
    private static bool ShouldSeedShopLevel(
        bool completedLevel,
        bool levelFailed,
        RunManager.ChangeLevelType changeLevelType)
    {
        if (levelFailed || RunManager.instance == null)
            return false;

        if (changeLevelType == RunManager.ChangeLevelType.Shop)
            return true;

        return completedLevel && SemiFunc.RunIsLevel();
    }

    /// <summary>
    /// Orders null first, then by secret shop type, then by exact world position x, y, z. Volumes
    /// at the same position fall back to their full hierarchy path, compared ordinally.
    /// </summary>
    private static int CompareItemVolumesDeterministically(ItemVolume a, ItemVolume b)
    {
        if (ReferenceEquals(a, b))
            return 0;
        if (a == null)
            return -1;
        if (b == null)
            return 1;

        int typeComparison = a.itemSecretShopType.CompareTo(b.itemSecretShopType);
        if (typeComparison != 0)
            return typeComparison;

        int positionComparison = CompareVector(a.transform.position, b.transform.position);
        if (positionComparison != 0)
            return positionComparison;

        return string.Compare(GetHierarchyPath(a.transform), GetHierarchyPath(b.transform), StringComparison.Ordinal);
    }

    /// <summary>
    /// Compares component by component, so (1, 5, 0) sorts before (2, 0, 0) because x decides
    /// first.
    /// </summary>
    private static int CompareVector(Vector3 a, Vector3 b)
    {
        int comparison = a.x.CompareTo(b.x);
        if (comparison != 0)
            return comparison;

        comparison = a.y.CompareTo(b.y);
        if (comparison != 0)
            return comparison;

        return a.z.CompareTo(b.z);
    }

    /// <summary>
    /// Builds a root-first path by pushing names while walking up the parents. For example, root
    /// "A" with child "B" gives "A/B".
    /// </summary>
    private static string GetHierarchyPath(Transform transform)
    {
        if (transform == null)
            return string.Empty;

        var names = new Stack<string>();
        for (; transform != null; transform = transform.parent)
        {
            names.Push(transform.name);
        }
        return string.Join("/", names.ToArray());
    }

    /// <summary>
    /// Orders entries by quantized local position, then by item name. It clears and refills the
    /// same list so the stand keeps its reference. Lists with zero or one entry are left alone.
    /// </summary>
    private static void SortUpgradeStandCache(UpgradeStand stand)
    {
        var cachedUpgrades = UpgradeStandCachedUpgradesField?.GetValue(stand) as System.Collections.IList;
        if (cachedUpgrades == null || cachedUpgrades.Count <= 1)
            return;

        var sortedEntries = cachedUpgrades.Cast<object>()
            .OrderBy(entry => Quantize(GetCachedUpgradeLocalPosition(stand, entry).x))
            .ThenBy(entry => Quantize(GetCachedUpgradeLocalPosition(stand, entry).y))
            .ThenBy(entry => Quantize(GetCachedUpgradeLocalPosition(stand, entry).z))
            .ThenBy(entry => GetCachedUpgradeItemName(entry), StringComparer.Ordinal)
            .ToList();

        cachedUpgrades.Clear();
        foreach (object entry in sortedEntries)
        {
            cachedUpgrades.Add(entry);
        }
    }

    /// <summary>
    /// Returns the zero vector when the entry is null or has no field named position, so such
    /// entries sort together at the origin.
    /// </summary>
    private static Vector3 GetCachedUpgradePosition(object cachedUpgrade)
    {
        if (cachedUpgrade == null)
            return Vector3.zero;

        var positionField = AccessTools.Field(cachedUpgrade.GetType(), "position");
        if (positionField == null)
            return Vector3.zero;

        return (Vector3)positionField.GetValue(cachedUpgrade);
    }

    /// <summary>
    /// Converts to the stand's local space, so the order follows the stand's own layout rather than
    /// where the stand sits in the world.
    /// </summary>
    private static Vector3 GetCachedUpgradeLocalPosition(UpgradeStand stand, object cachedUpgrade)
    {
        Vector3 position = GetCachedUpgradePosition(cachedUpgrade);
        if (stand == null)
            return position;

        return stand.transform.InverseTransformPoint(position);
    }

    /// <summary>
    /// Empty text for a missing entry or missing item data sorts first under ordinal comparison.
    /// </summary>
    private static string GetCachedUpgradeItemName(object cachedUpgrade)
    {
        if (cachedUpgrade == null)
            return string.Empty;

        Item itemData = AccessTools.Field(cachedUpgrade.GetType(), "itemData")?.GetValue(cachedUpgrade) as Item;
        if (itemData == null)
            return string.Empty;

        return itemData.name;
    }

    /// <summary>
    /// Joins the seed, the levels completed ("0" without a RunManager), the level name ("NoLevel"
    /// without one), the item name and the quantized position with "|", then hashes the result. The
    /// item name falls back to the object name when no item is set.
    /// </summary>
    private static int GetDeterministicShopItemValueSeed(ItemAttributes attributes)
    {
        string itemName = attributes.item != null ? attributes.item.name : attributes.name;
        Vector3 relativePosition = GetShopRelativePosition(attributes.transform);
        string levelsCompletedText = RunManager.instance != null ? RunManager.instance.levelsCompleted.ToString() : "0";
        string levelName = RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : "NoLevel";

        return StableHash(string.Join("|", new object[]
        {
            REPOSeedManager.CurrentSeed,
            levelsCompletedText,
            levelName,
            itemName,
            Quantize(relativePosition.x),
            Quantize(relativePosition.y),
            Quantize(relativePosition.z)
        }));
    }

    /// <summary>
    /// Uses the position relative to an UpgradeStand ancestor when there is one, otherwise the
    /// world position.
    /// </summary>
    private static Vector3 GetShopRelativePosition(Transform transform)
    {
        if (transform == null)
            return Vector3.zero;

        UpgradeStand stand = transform.GetComponentInParent<UpgradeStand>();
        if (stand != null)
            return stand.transform.InverseTransformPoint(transform.position);

        return transform.position;
    }

    /// <summary>
    /// Keeps three decimal places as an integer, so 1.2346 becomes 1235. Float noise below a
    /// thousandth of a unit then does not change the ordering or the seed.
    /// </summary>
    private static int Quantize(float value)
    {
        return Mathf.RoundToInt(value * 1000f);
    }

    /// <summary>
    /// A polynomial hash over the characters: "ab" gives 23×31+97 = 810, then 810×31+98 = 25208.
    /// The same text therefore gives the same number on every run and machine.
    /// </summary>
    private static int StableHash(string value)
    {
        int hash = 23;
        for (int i = 0; i < value.Length; i++)
        {
            hash = hash * 31 + value[i];
        }
        return hash;
    }

    /// <summary>
    /// Seeds from ShopNext for this one pick and restores the previous generator state in finally,
    /// even when returning early.
    /// </summary>
    private static Item GetDeterministicWeightedUpgrade(Item excludeItem, System.Collections.Generic.Dictionary<string, int> displayedCounts, System.Collections.Generic.Dictionary<string, int> selectedDuringReroll)
    {
        if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null)
            return null;

        int rerollSeed = REPOSeedManager.ShopNext();
        UnityEngine.Random.State previousState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(rerollSeed);
        try
        {
            var candidates = new System.Collections.Generic.List<Item>();
            int runCurrency = SemiFunc.StatGetRunCurrency();

            // Candidates are gathered in ordinal name order, so the same seed selects the same
            // item whatever order the dictionary holds.
            var sortedItems = StatsManager.instance.itemDictionary.Values
                .Where(item => item != null)
                .OrderBy(item => item.name, StringComparer.Ordinal);

            foreach (Item item in sortedItems)
            {
                if (item.itemType != SemiFunc.itemType.item_upgrade || item == excludeItem)
                    continue;

                string itemName = item.name;
                int purchased = StatsManager.instance.GetItemsUpgradesPurchased(itemName);
                int displayed = displayedCounts != null && displayedCounts.ContainsKey(itemName) ? displayedCounts[itemName] : 0;
                int selected = selectedDuringReroll != null && selectedDuringReroll.ContainsKey(itemName) ? selectedDuringReroll[itemName] : 0;
                // Copies already purchased, already shown on stands and already picked in this
                // reroll all count against the per-shop limit.
                int totalCount = purchased + displayed + selected;

                // A maxAmountInShop of zero or less means no shop limit, and a minPlayerCount of 1
                // or less passes without checking the player list.
                bool underShopLimit = item.maxAmountInShop <= 0 || totalCount < item.maxAmountInShop;
                bool underPurchaseLimit = !item.maxPurchase || StatsManager.instance.GetItemsUpgradesPurchasedTotal(itemName) < item.maxPurchaseAmount;
                bool enoughPlayers = item.minPlayerCount <= 1 || GameDirector.instance.PlayerList.Count >= item.minPlayerCount;
                // The price check passes the stored value ÷ 1000 × 4 through UpgradeValueGet, so
                // the economy multiplier applies; for example, valueMax 2500 gives 10 before it.
                // An unaffordable item still gets a 1-in-4 chance, and that draw happens only when
                // the price check fails.
                bool affordable = ShopManager.instance == null
                    || ShopManager.instance.UpgradeValueGet(item.value.valueMax / 1000f * 4f, item) <= runCurrency
                    || UnityEngine.Random.Range(0, 4) == 0;

                if (underShopLimit && underPurchaseLimit && enoughPlayers && affordable)
                {
                    candidates.Add(item);
                }
            }

            if (candidates.Count == 0)
                return null;

            // A uniform pick, since the integer Range excludes its upper bound.
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }
        finally
        {
            UnityEngine.Random.state = previousState;
        }
    }

    /// <summary>
    /// Resolves the field on the object's runtime type on each call and casts the value to T. An
    /// unknown name gives a null lookup, and the call then throws.
    /// </summary>
    private static T GetField<T>(object instance, string fieldName)
    {
        return (T)AccessTools.Field(instance.GetType(), fieldName).GetValue(instance);
    }

    private static void SetField(object instance, string fieldName, object value)
    {
        AccessTools.Field(instance.GetType(), fieldName).SetValue(instance, value);
    }

    /// <summary>
    /// Invokes through reflection, which still runs any Harmony patches on the target method.
    /// </summary>
    private static T CallMethod<T>(object instance, string methodName, params object[] parameters)
    {
        return (T)AccessTools.Method(instance.GetType(), methodName).Invoke(instance, parameters);
    }
}

[HarmonyPatch(typeof(TruckScreenText))]
public static class TruckScreenTextSeededPatch
{
    [HarmonyPatch("NextLine")]
    [HarmonyPrefix]
    public static void NextLinePrefix()
    {
        // Reseeds before each truck screen line so its random text follows the truck sequence. The
        // prior generator state is not restored.
        UnityEngine.Random.InitState(REPOSeedManager.TruckNext());
    }
}

public static class UILocalization
{
    /// <summary>
    /// Picks Korean or Russian text for three known keys from the configured UI language, with
    /// English for any other language. Unknown keys come back unchanged.
    /// </summary>
    public static string Get(string key)
    {
        string lang = REPOConfig.UILanguage.Value;
        return key switch
        {
            "UI_Event" => lang switch { "Korean" => "경제", "Russian" => "Экономика", _ => "Economy" },
            "UI_Range" => lang switch { "Korean" => "범위", "Russian" => "Диапазон", _ => "Range" },
            "UI_Level" => lang switch { "Korean" => "레벨", "Russian" => "Уровень", _ => "Level" },
            _ => key
        };
    }

}
