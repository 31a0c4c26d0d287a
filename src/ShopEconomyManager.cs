/*
 * Rolls, applies and describes a per-visit shop price event. When the host enters the shop, it
 * seeds a Random from the run hash and the completed-level count. It then settles on an economy
 * type from, in order, a challenge preset, the forced list in config, a percent chance over the
 * enabled types, or normal prices. ApplyShopEconomy turns that type into four price factors (base,
 * upgrades, health, consumables) and stores them as statics on REPOConomyPlugin, optionally
 * recording the roll in stats and with the black market. ShopEconomyInitialized makes the roll
 * happen once until ResetShopEconomy clears it, and the name, description, color and modifier-text
 * methods read the type and those statics to build display text.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using REPOConomyMod.Stats;
using UnityEngine;

namespace REPOConomyMod;

/// <summary>
/// Holds no instance data: its own state is the flag and the Random below, and everything else it
/// produces is written into REPOConomyPlugin statics (CurrentShopEconomy, HasShopEconomy and the
/// four multipliers).
/// </summary>
public static class ShopEconomyManager
{
    /// <summary>
    /// Set true as soon as the host commits to a roll, before any economy is picked, so a second
    /// call returns at the first check; only ResetShopEconomy sets it back to false. Calls that
    /// return on the shop or host checks leave it unchanged.
    /// </summary>
    public static bool ShopEconomyInitialized = false;

    /// <summary>
    /// Replaced on every successful initialization and handed as a parameter to each helper that
    /// draws, so one sequence decides the preset, forced pick, chance roll, type pick and
    /// multiplier values, in that order.
    /// </summary>
    private static System.Random shopEconomyRandom;

    /// <summary>
    /// The three guards run in order: already rolled, not in the shop, not the host. Each one only
    /// logs and returns without touching any state, so repeated calls do nothing until the host is
    /// in a shop with the flag cleared.
    /// </summary>
    public static void InitializeShopEconomy()
    {
        if (REPOConomyMod.ShopEconomyManager.ShopEconomyInitialized)
        {
            REPOConomyPlugin.Logger.LogInfo((object)"[ShopEconomy] Already initialized. Skipping.");
            return;
        }

        // Because this check comes after the flag check, a flag left true from an earlier visit
        // blocks rolling in a later shop unless ResetShopEconomy ran in between.
        if (!SemiFunc.RunIsShop())
        {
            REPOConomyPlugin.Logger.LogInfo((object)"[ShopEconomy] Not in shop. Skipping.");
            return;
        }

        // Only the master client or a single player rolls. Other clients return with the flag
        // still false and, going by the log text, get the values through sync instead.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            REPOConomyPlugin.Logger.LogInfo((object)"[ShopEconomy] Not master client. Waiting for sync.");
            return;
        }

        // The flag is set before BeginShopRoll and before every branch below, including the
        // challenge-preset early return, so any path past this point counts as this visit's roll.
        REPOConomyMod.ShopEconomyManager.ShopEconomyInitialized = true;
        REPOBlackMarketManager.BeginShopRoll();

        // Детерминированный seed: уровень/сид + индекс проройденных уровней.
        // Так все игроки в мультиплеере получают одинаковые магазины на разных уровнях,
        // а магазин может меняться при каждом новом входе в магазин.
        int seed = REPOSeedManager.GetCurrentHash();
        // levelsCompleted serves as the shop index, and it is 0 when there is no RunManager
        // instance, so every visit in that state uses the same seed.
        int shopIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        // Example: with shopIndex 0 the middle term is 0, so combinedSeed is just the hash XOR
        // 777777. With shopIndex 1, 73856093 is XORed in as well, so visits in one run get
        // different seeds. From 30 completed levels the product exceeds the int range and, in C#'s
        // default unchecked context, wraps instead of throwing.
        int combinedSeed = seed ^ (shopIndex * 73856093) ^ 777777;
        // A System.Random built from a fixed int seed repeats its sequence on a given runtime, so
        // the same hash and level count reproduce the same shop only while the draws below keep
        // their number and order.
        shopEconomyRandom = new System.Random(combinedSeed);
        // The seed and index are logged so a given shop can be matched to its inputs.
        REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Deterministic seed: {combinedSeed} (shopIndex={shopIndex})");

        // Both settings are read before the preset check. forceNormal matters only when no preset
        // applies, and chancePercent matters only on the random path.
        bool forceNormal = REPOConfig.ForceNormalShopPrices.Value;
        int chancePercent = REPOConfig.ShopEconomyChance.Value;
        // The preset receives the shared Random. When it reports success the method ends here, so
        // the black-market pending-block consumption and the branch logging below do not run on
        // this path.
        if (ChallengeManager.TryApplyShopEconomyPreset(shopEconomyRandom))
        {
            return;
        }
        // forceNormal overrides both the forced list and the chance roll. NormalPrices takes no
        // draws inside ApplyShopEconomy, but it is still tracked in stats.
        if (forceNormal)
        {
            ApplyShopEconomy(ShopEconomyType.NormalPrices, shopEconomyRandom);
            // Each of the three branches calls this only after ApplyShopEconomy, when the visit's
            // type and multipliers are already set.
            REPOBlackMarketManager.ConsumePendingShopEconomyBlocksAfterGeneration();
            REPOConomyPlugin.Logger.LogInfo("[ShopEconomy] Normal prices applied (no event).");
        }
        else
        {
            // Forced entries take priority: if any enabled forced type passes the lock and
            // black-market checks, the chance percentage is never rolled and PickRandomShopEconomy
            // is never called.
            ShopEconomyType? forcedShopEconomy = GetForcedShopEconomy(shopEconomyRandom);
            if (forcedShopEconomy.HasValue)
            {
                // trackInStats false keeps forced picks out of REPOStatsManager and also skips
                // NoteShopSeen for them.
                ApplyShopEconomy(forcedShopEconomy.Value, shopEconomyRandom, trackInStats: false);
                REPOBlackMarketManager.ConsumePendingShopEconomyBlocksAfterGeneration();
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Forced shop economy applied: {forcedShopEconomy.Value}");
            }
            else if (shopEconomyRandom.Next(1, 101) <= chancePercent)
            {
                // Getting here means Next(1, 101), which returns 1 to 100, came out at or below
                // chancePercent. A setting of 0 never passes, 100 or more always passes, and 30
                // passes for 30 of the 100 values. PickRandomShopEconomy can still return
                // NormalPrices, and that is then tracked as a NormalPrices occurrence.
                ShopEconomyType type = PickRandomShopEconomy(shopEconomyRandom);
                ApplyShopEconomy(type, shopEconomyRandom);
                REPOBlackMarketManager.ConsumePendingShopEconomyBlocksAfterGeneration();
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Applied: {type}");
            }
            else
            {
                // The chance roll failed: normal prices apply, and one draw has already been spent
                // on the roll.
                ApplyShopEconomy(ShopEconomyType.NormalPrices, shopEconomyRandom);
                REPOBlackMarketManager.ConsumePendingShopEconomyBlocksAfterGeneration();
                REPOConomyPlugin.Logger.LogInfo("[ShopEconomy] Normal prices applied (no event).");
            }
        }
    }

    /// <summary>
    /// Clears the once-per-visit flag and puts the type, HasShopEconomy and all four multipliers
    /// back to neutral. It leaves shopEconomyRandom and all black-market state alone, so the next
    /// InitializeShopEconomy builds a fresh Random from the seed.
    /// </summary>
    public static void ResetShopEconomy()
    {
        REPOConomyMod.ShopEconomyManager.ShopEconomyInitialized = false;
        REPOConomyPlugin.CurrentShopEconomy = ShopEconomyType.NormalPrices;
        REPOConomyPlugin.HasShopEconomy = false;
        REPOConomyPlugin.ShopPriceMultiplier = 1f;
        REPOConomyPlugin.ShopUpgradeMultiplier = 1f;
        REPOConomyPlugin.ShopHealthPackMultiplier = 1f;
        REPOConomyPlugin.ShopConsumableMultiplier = 1f;
    }

    /// <summary>
    /// Collects the forced types that are enabled, valid, unlocked and not blocked, then picks one
    /// with a single draw. It returns null, and draws nothing, when the dictionary is null or empty
    /// or no entry passes the filters.
    /// </summary>
    private static ShopEconomyType? GetForcedShopEconomy(System.Random rng)
    {
        if (REPOConfig.ForceEconomy == null || REPOConfig.ForceEconomy.Count == 0)
        {
            // Nothing is drawn on this path, so the chance roll in the caller is the first draw.
            return null;
        }

        List<ShopEconomyType> enabledForcedEconomies = new List<ShopEconomyType>();

        // Проверяем все ForceEconomy записи
        foreach (var kvp in REPOConfig.ForceEconomy)
        {
            // Entries whose setting object is missing or switched off are skipped before their key
            // is even looked at.
            if (kvp.Value == null || !kvp.Value.Value) continue;

            // A null key becomes empty and then fails the prefix test. Trimming lets keys with
            // stray outer spaces still match.
            string key = (kvp.Key ?? string.Empty).Trim();
            // The prefix test ignores case, so "enable shop FlashSale" qualifies. The rest of the
            // key after the prefix is trimmed again, so "Enable Shop  FlashSale" yields
            // "FlashSale".
            const string prefix = "Enable Shop ";

            // Проверяем, начинается ли ключ с "Enable Shop "
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            // Извлекаем ТОЧНОЕ имя магазина после "Enable Shop "
            string shopName = key.Substring(prefix.Length).Trim();

            // Парсим ТОЧНОЕ имя магазина в enum
            if (!Enum.TryParse<ShopEconomyType>(shopName, true, out ShopEconomyType parsedType))
            {
                // The enum parse ignores case. A name that matches no member is logged with its
                // original key and skipped, and the scan goes on to the next entry.
                REPOConomyPlugin.Logger.LogWarning($"[ShopEconomy] Invalid forced shop economy key: '{kvp.Key}'");
                continue;
            }

            // Пропускаем NormalPrices если оно включено (не должно быть, но на всякий случай)
            if (parsedType == ShopEconomyType.NormalPrices || parsedType == ShopEconomyType.NotAssigned)
            {
                // Because these two are excluded, a config that enables only them yields null and
                // falls through to the chance roll.
                continue;
            }

            // Reward types stay out of the pool until unlocked: challenge rewards through
            // ChallengeManager, milestone rewards through the level 100 unlock. Locked entries are
            // logged at info level, not as warnings.
            if (ChallengeManager.IsChallengeRewardShopEconomy(parsedType) && !ChallengeManager.IsRewardShopEconomyUnlocked(parsedType))
            {
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Forced challenge reward shop economy '{parsedType}' is locked.");
                continue;
            }
            if (LevelMilestoneRewardManager.IsRewardShopEconomy(parsedType) && !LevelMilestoneRewardManager.IsLevel100Unlocked())
            {
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Forced level 100 reward shop economy '{parsedType}' is locked.");
                continue;
            }

            // The black-market check runs on every candidate that passed the filters, before the
            // random pick, so a true return drops that type whether or not it would have been
            // chosen. Each type is identified by its enum name and its English display name.
            if (REPOBlackMarketManager.TryConsumeShopEconomyBlock(parsedType.ToString(), GetShopEconomyName(parsedType, "English")))
            {
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Black market prevented forced shop economy: {parsedType}");
            }
            else if (!enabledForcedEconomies.Contains(parsedType))
            {
                // The Contains check keeps one copy per type, so two keys that parse to the same
                // type, for example ones differing only in case, do not double its odds.
                enabledForcedEconomies.Add(parsedType);
            }
        }

        // Если есть включенные магазины - выбираем случайный
        if (enabledForcedEconomies.Count > 0)
        {
            // A uniform pick: Next(0, n) returns 0 to n-1, so with three survivors each has a
            // one-in-three chance. This is the only draw the method makes.
            int index = rng.Next(0, enabledForcedEconomies.Count);
            ShopEconomyType forced = enabledForcedEconomies[index];
            return forced;
        }

        // Если ни одного не найдено - возвращаем null
        return null;
    }

    /// <summary>
    /// Builds the pool of enabled, unlocked types, then draws until it hits one the black market
    /// does not block. NormalPrices is returned both for an empty pool and for a pool emptied by
    /// blocks.
    /// </summary>
    private static ShopEconomyType PickRandomShopEconomy(System.Random rng)
    {
        List<ShopEconomyType> enabledEconomies = new List<ShopEconomyType>();

        ShopEconomyType shopEconomy;
        string enableKey;
        ConfigEntry<bool> configEntry;
        
        // Проверяем какие shop economies включены
        foreach (ShopEconomyType shopEconomyType in Enum.GetValues(typeof(ShopEconomyType)))
        {
            // Enum.GetValues lists members in order of their underlying values. The pool order,
            // and so which type a given draw maps to, follows the enum declaration, and adding a
            // member can change the pick for the same seed.
            if (shopEconomyType == ShopEconomyType.NormalPrices || shopEconomyType == ShopEconomyType.NotAssigned) continue;
            if (ChallengeManager.IsChallengeRewardShopEconomy(shopEconomyType) && !ChallengeManager.IsRewardShopEconomyUnlocked(shopEconomyType))
                continue;
            if (LevelMilestoneRewardManager.IsRewardShopEconomy(shopEconomyType) && !LevelMilestoneRewardManager.IsLevel100Unlocked())
                continue;
            
            // The key is built from the enum name exactly as spelled. The lookup uses this string
            // as is, without the trimming and prefix parsing done on the forced path.
            enableKey = $"Enable Shop {shopEconomyType}";
            if (REPOConfig.ShopEconomyEnables.TryGetValue(enableKey, out configEntry) && configEntry.Value)
            {
                // A missing key or a false setting leaves the type out, so a type is offered only
                // when its toggle exists and is on.
                enabledEconomies.Add(shopEconomyType);
            }
        }

        // This warning path draws nothing, so the chance roll is the last draw before
        // ApplyShopEconomy applies NormalPrices.
        if (enabledEconomies.Count == 0)
        {
            REPOConomyPlugin.Logger.LogWarning("[ShopEconomy] No shop economies enabled, using NormalPrices.");
            return ShopEconomyType.NormalPrices;
        }

        // Each pass spends one draw. Example: pool [A, B, C], Next(0, 3) returns 1, B is blocked
        // and removed, the pool becomes [A, C], and the next draw is Next(0, 2). The loop makes at
        // most one pass per candidate.
        while (enabledEconomies.Count > 0)
        {
            // Рандомный выбор
            int randomIndex = rng.Next(0, enabledEconomies.Count);
            shopEconomy = enabledEconomies[randomIndex];
            // Only the drawn candidate is checked here, unlike the forced path, so blocks are
            // tested one at a time as candidates come up.
            if (REPOBlackMarketManager.TryConsumeShopEconomyBlock(shopEconomy.ToString(), GetShopEconomyName(shopEconomy, "English")))
            {
                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] Black market prevented shop economy: {shopEconomy}");
                enabledEconomies.RemoveAt(randomIndex);
            }
            else
            {
                return shopEconomy;
            }
        }

        // Reached only when every enabled candidate was drawn and blocked.
        REPOConomyPlugin.Logger.LogWarning("[ShopEconomy] All rolled shop economies were blocked, using NormalPrices.");
        return ShopEconomyType.NormalPrices;
    }

    /// <summary>
    /// NextDouble returns a value in [0, 1), so the result lies between min and max, reaching max
    /// only through rounding in the float cast. For example, min 0.5, max 0.7 and a draw of 0.25
    /// give 0.55. With 0 and 1 it acts as a uniform coin: "&lt; 0.5f" is an even split and "&lt;
    /// 0.35f" is true about 35% of the time. Each call takes exactly one draw.
    /// </summary>
    private static float RangeFloat(System.Random rng, float min, float max)
    {
        return (float)(min + rng.NextDouble() * (max - min));
    }

    /// <summary>
    /// Writes the type and HasShopEconomy = true first, even for NormalPrices. It then computes
    /// four factors starting at 1, copies them into the plugin statics and optionally tracks the
    /// occurrence. Each case takes its draws from rng in source order, and the number of draws
    /// depends on the case.
    /// </summary>
    static void ApplyShopEconomy(ShopEconomyType type, System.Random rng, bool trackInStats = true)
    {
        REPOConomyPlugin.CurrentShopEconomy = type;
        REPOConomyPlugin.HasShopEconomy = true;

        // Factors multiply prices: below 1 is a discount and above 1 is a markup. Any factor a
        // case does not assign stays at 1, which is how single-category events leave the rest of
        // the shop unchanged.
        float basePrice = 1f;
        float upgrades = 1f;
        float health = 1f;
        float consumableSupply = 1f;

        switch (type)
        {
            // This is the uniform pattern many cases share: one draw sets basePrice and the other
            // three copy it. A draw of 0.6 means every category is 40% off, and
            // GetPriceModifierText then shows only the base line.
            case ShopEconomyType.BlackFriday:
                basePrice = RangeFloat(rng, 0.5f, 0.7f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.ClearanceSale:
                basePrice = RangeFloat(rng, 0.4f, 0.6f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.HappyHour:
                basePrice = RangeFloat(rng, 0.6f, 0.8f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Only health changes; base, upgrades and consumables stay at 1. A draw of 0.4 shows
            // as "Health: -60%".
            case ShopEconomyType.Charity:
                health = RangeFloat(rng, 0.3f, 0.5f);
                break;

            case ShopEconomyType.MemberDiscount:
                basePrice = RangeFloat(rng, 0.75f, 0.85f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.FlashSale:
                basePrice = RangeFloat(rng, 0.3f, 0.5f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Upgrades only, with one draw; the base line is hidden because base stays at 1.
            case ShopEconomyType.LoyaltyReward:
                upgrades = RangeFloat(rng, 0.5f, 0.7f);
                break;

            case ShopEconomyType.BulkDiscount:
                basePrice = RangeFloat(rng, 0.7f, 0.85f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.SeasonalSale:
                basePrice = RangeFloat(rng, 0.55f, 0.75f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.GrandOpening:
                basePrice = RangeFloat(rng, 0.4f, 0.6f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // The first markup case: one factor above 1 applies everywhere, so 1.45 means +45% on
            // all categories.
            case ShopEconomyType.Inflation:
                basePrice = RangeFloat(rng, 1.3f, 1.6f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Upgrades only, so a draw of 1.75 shows as "Upgrades: +75%" while everything else
            // keeps normal prices.
            case ShopEconomyType.LuxuryTax:
                upgrades = RangeFloat(rng, 1.5f, 2f);
                break;

            case ShopEconomyType.Monopoly:
                basePrice = RangeFloat(rng, 1.4f, 1.8f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.EconomicCrisis:
                basePrice = RangeFloat(rng, 1.8f, 2.5f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Two draws. Base is copied to upgrades and consumables, while health gets its own
            // second draw. Base ranges from 1.3 to 1.5 and health from 1.5 to 2, so health is
            // never cheaper than base.
            case ShopEconomyType.SupplyShortage:
                basePrice = RangeFloat(rng, 1.3f, 1.5f);
                upgrades = basePrice;
                health = RangeFloat(rng, 1.5f, 2f);
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.ImportTax:
                basePrice = RangeFloat(rng, 1.2f, 1.4f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Two draws, upgrades first and then consumables, with base and health left at 1.
            case ShopEconomyType.PremiumPricing:
                upgrades = RangeFloat(rng, 1.8f, 2.2f);
                consumableSupply = RangeFloat(rng, 1.5f, 1.8f);
                break;

            case ShopEconomyType.DemandSurge:
                basePrice = RangeFloat(rng, 1.4f, 1.7f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.MarketManipulation:
                basePrice = RangeFloat(rng, 1.5f, 2f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.ScarcityPanic:
                basePrice = RangeFloat(rng, 1.6f, 2.2f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.UpgradeDiscount:
                upgrades = RangeFloat(rng, 0.4f, 0.6f);
                break;

            case ShopEconomyType.HealthcareSubsidy:
                health = RangeFloat(rng, 0.2f, 0.4f);
                break;

            case ShopEconomyType.CrystalCraze:
                consumableSupply = RangeFloat(rng, 0.3f, 0.5f);
                break;

            case ShopEconomyType.UpgradeTax:
                upgrades = RangeFloat(rng, 1.8f, 2.5f);
                break;

            case ShopEconomyType.MedicalCrisis:
                health = RangeFloat(rng, 2f, 3f);
                break;

            case ShopEconomyType.CrystalScarcity:
                consumableSupply = RangeFloat(rng, 2f, 2.5f);
                break;

            // Four independent draws, one per category, each anywhere from 70% off to a 150%
            // markup. Categories usually differ, so the modifier text tends to list several lines.
            case ShopEconomyType.WildMarket:
                basePrice = RangeFloat(rng, 0.3f, 2.5f);
                upgrades = RangeFloat(rng, 0.3f, 2.5f);
                health = RangeFloat(rng, 0.3f, 2.5f);
                consumableSupply = RangeFloat(rng, 0.3f, 2.5f);
                break;

            // Three draws: upgrades are discounted, health and consumables are marked up, and base
            // stays at 1.
            case ShopEconomyType.InvertedPrices:
                upgrades = RangeFloat(rng, 0.4f, 0.6f);
                health = RangeFloat(rng, 1.5f, 2f);
                consumableSupply = RangeFloat(rng, 1.5f, 2f);
                break;

            // Two draws: the first only picks the side, discount or markup, each about half the
            // time, and the second sets a factor copied to all four categories. No factor falls
            // between 0.5 and 1.5.
            case ShopEconomyType.GamblersDream:
                if (RangeFloat(rng, 0f, 1f) < 0.5f)
                {
                    // Скидка
                    basePrice = RangeFloat(rng, 0.2f, 0.5f);
                    upgrades = basePrice;
                    health = basePrice;
                    consumableSupply = basePrice;
                }
                else
                {
                    // Наценка
                    basePrice = RangeFloat(rng, 1.5f, 2.5f);
                    upgrades = basePrice;
                    health = basePrice;
                    consumableSupply = basePrice;
                }
                break;

            case ShopEconomyType.CouponStorm:
                basePrice = RangeFloat(rng, 0.45f, 0.65f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.SupplierFestival:
                basePrice = RangeFloat(rng, 0.6f, 0.8f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.TechRebate:
                upgrades = RangeFloat(rng, 0.35f, 0.55f);
                break;

            case ShopEconomyType.MedBayDonations:
                health = RangeFloat(rng, 0.2f, 0.45f);
                break;

            case ShopEconomyType.CrystalOverflow:
                consumableSupply = RangeFloat(rng, 0.25f, 0.5f);
                break;

            // Four independent draws, each with its own discount range. For example, base 0.8 and
            // upgrades 0.9 show as "Base: -20%, Upgrades: -10%, ..." because upgrades differ from
            // base.
            case ShopEconomyType.PawnshopDeals:
                basePrice = RangeFloat(rng, 0.7f, 0.85f);
                upgrades = RangeFloat(rng, 0.8f, 0.95f);
                health = RangeFloat(rng, 0.65f, 0.8f);
                consumableSupply = RangeFloat(rng, 0.75f, 0.9f);
                break;

            // Two draws, health then consumables; base and upgrades stay at 1.
            case ShopEconomyType.SurplusCrates:
                health = RangeFloat(rng, 0.55f, 0.75f);
                consumableSupply = RangeFloat(rng, 0.55f, 0.75f);
                break;

            // Base and upgrades each get their own draw. Health and consumables are not copied
            // from base here, so they stay at 1.
            case ShopEconomyType.LoyaltyWeekend:
                basePrice = RangeFloat(rng, 0.65f, 0.8f);
                upgrades = RangeFloat(rng, 0.55f, 0.75f);
                break;

            case ShopEconomyType.ContractorDiscount:
                upgrades = RangeFloat(rng, 0.5f, 0.7f);
                health = RangeFloat(rng, 0.75f, 0.9f);
                consumableSupply = RangeFloat(rng, 0.75f, 0.9f);
                break;

            case ShopEconomyType.VaultLiquidation:
                basePrice = RangeFloat(rng, 0.4f, 0.6f);
                upgrades = RangeFloat(rng, 0.65f, 0.85f);
                health = RangeFloat(rng, 0.5f, 0.7f);
                consumableSupply = RangeFloat(rng, 0.5f, 0.7f);
                break;

            case ShopEconomyType.BureaucraticFees:
                basePrice = RangeFloat(rng, 1.2f, 1.4f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.HyperInflation:
                basePrice = RangeFloat(rng, 1.9f, 2.7f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Three draws: upgrades copy base, while health and consumables are drawn separately
            // from a slightly higher range.
            case ShopEconomyType.EnergySurcharge:
                basePrice = RangeFloat(rng, 1.25f, 1.6f);
                upgrades = basePrice;
                health = RangeFloat(rng, 1.35f, 1.8f);
                consumableSupply = RangeFloat(rng, 1.35f, 1.8f);
                break;

            // Two draws for base and upgrades. Health and consumables stay at 1 even though base
            // rises.
            case ShopEconomyType.ContractorStrike:
                basePrice = RangeFloat(rng, 1.15f, 1.35f);
                upgrades = RangeFloat(rng, 1.8f, 2.4f);
                break;

            case ShopEconomyType.LogisticMeltdown:
                basePrice = RangeFloat(rng, 1.5f, 2.1f);
                upgrades = basePrice;
                health = RangeFloat(rng, 1.7f, 2.4f);
                consumableSupply = RangeFloat(rng, 1.7f, 2.4f);
                break;

            case ShopEconomyType.PatentLockdown:
                upgrades = RangeFloat(rng, 2.1f, 2.8f);
                consumableSupply = RangeFloat(rng, 1.4f, 1.9f);
                break;

            // Base is drawn before health, and upgrades and consumables stay at 1.
            case ShopEconomyType.InsuranceHike:
                basePrice = RangeFloat(rng, 1.15f, 1.4f);
                health = RangeFloat(rng, 2.2f, 3f);
                break;

            case ShopEconomyType.CounterfeitClampdown:
                basePrice = RangeFloat(rng, 1.1f, 1.35f);
                consumableSupply = RangeFloat(rng, 2.1f, 2.9f);
                break;

            case ShopEconomyType.SecurityTax:
                basePrice = RangeFloat(rng, 1.35f, 1.75f);
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            case ShopEconomyType.BlackoutTariff:
                basePrice = RangeFloat(rng, 1.45f, 1.95f);
                upgrades = RangeFloat(rng, 1.25f, 1.55f);
                health = RangeFloat(rng, 1.6f, 2.1f);
                consumableSupply = RangeFloat(rng, 1.6f, 2.1f);
                break;

            // Base stays near normal (0.8 to 1.2), while upgrades and the other two categories are
            // pulled in opposite directions by three further draws.
            case ShopEconomyType.SplitMarket:
                basePrice = RangeFloat(rng, 0.8f, 1.2f);
                upgrades = RangeFloat(rng, 0.45f, 0.75f);
                health = RangeFloat(rng, 1.4f, 1.9f);
                consumableSupply = RangeFloat(rng, 1.4f, 1.9f);
                break;

            case ShopEconomyType.UpgradeBoom:
                basePrice = RangeFloat(rng, 1.1f, 1.35f);
                upgrades = RangeFloat(rng, 0.3f, 0.5f);
                health = RangeFloat(rng, 1.05f, 1.25f);
                consumableSupply = RangeFloat(rng, 1.05f, 1.25f);
                break;

            case ShopEconomyType.FirstAidRush:
                basePrice = RangeFloat(rng, 1.1f, 1.35f);
                upgrades = RangeFloat(rng, 1.05f, 1.25f);
                health = RangeFloat(rng, 0.3f, 0.55f);
                consumableSupply = RangeFloat(rng, 1.05f, 1.25f);
                break;

            // One coin and then one factor, for consumables only: about half the time a discount
            // from 0.35 to 0.65, otherwise a markup from 1.6 to 2.4.
            case ShopEconomyType.CrystalSpeculation:
                if (RangeFloat(rng, 0f, 1f) < 0.5f)
                {
                    consumableSupply = RangeFloat(rng, 0.35f, 0.65f);
                }
                else
                {
                    consumableSupply = RangeFloat(rng, 1.6f, 2.4f);
                }
                break;

            // Four draws in a narrow band around 1. GetPriceModifierText hides any factor within
            // 0.01 of its reference, so some lines may not appear.
            case ShopEconomyType.PriceFreeze:
                basePrice = RangeFloat(rng, 0.95f, 1.05f);
                upgrades = RangeFloat(rng, 0.95f, 1.05f);
                health = RangeFloat(rng, 0.95f, 1.05f);
                consumableSupply = RangeFloat(rng, 0.95f, 1.05f);
                break;

            // Four independent draws from 0.6 to 1.8, so each category can land on either side of
            // normal.
            case ShopEconomyType.PriceCascade:
                basePrice = RangeFloat(rng, 0.6f, 1.8f);
                upgrades = RangeFloat(rng, 0.6f, 1.8f);
                health = RangeFloat(rng, 0.6f, 1.8f);
                consumableSupply = RangeFloat(rng, 0.6f, 1.8f);
                break;

            // Base stays near normal, while upgrades, health and consumables each get their own
            // markup draw.
            case ShopEconomyType.TightBudget:
                basePrice = RangeFloat(rng, 0.85f, 1.05f);
                upgrades = RangeFloat(rng, 1.4f, 2f);
                health = RangeFloat(rng, 1.4f, 2f);
                consumableSupply = RangeFloat(rng, 1.4f, 2f);
                break;

            // With a coin threshold of 0.35 the discount branch is taken about 35% of the time and
            // the markup otherwise. Either way one factor is copied to all four categories, for
            // two draws in total.
            case ShopEconomyType.JackpotShop:
                if (RangeFloat(rng, 0f, 1f) < 0.35f)
                {
                    basePrice = RangeFloat(rng, 0.35f, 0.65f);
                }
                else
                {
                    basePrice = RangeFloat(rng, 1.35f, 2.1f);
                }
                upgrades = basePrice;
                health = basePrice;
                consumableSupply = basePrice;
                break;

            // Four draws in order: base and health are discounted, upgrades and consumables are
            // marked up.
            case ShopEconomyType.ReverseAuction:
                basePrice = RangeFloat(rng, 0.55f, 0.8f);
                upgrades = RangeFloat(rng, 1.3f, 1.8f);
                health = RangeFloat(rng, 0.55f, 0.8f);
                consumableSupply = RangeFloat(rng, 1.3f, 1.8f);
                break;

            // Each line draws a coin and then exactly one factor from the chosen band, eight draws
            // in all, taken in the order base, upgrades, health, consumables. Every category lands
            // in 0.45 to 0.8 or 1.25 to 2, never in between.
            case ShopEconomyType.ChaoticCoupons:
                basePrice = RangeFloat(rng, 0f, 1f) < 0.5f ? RangeFloat(rng, 0.45f, 0.8f) : RangeFloat(rng, 1.25f, 2f);
                upgrades = RangeFloat(rng, 0f, 1f) < 0.5f ? RangeFloat(rng, 0.45f, 0.8f) : RangeFloat(rng, 1.25f, 2f);
                health = RangeFloat(rng, 0f, 1f) < 0.5f ? RangeFloat(rng, 0.45f, 0.8f) : RangeFloat(rng, 1.25f, 2f);
                consumableSupply = RangeFloat(rng, 0f, 1f) < 0.5f ? RangeFloat(rng, 0.45f, 0.8f) : RangeFloat(rng, 1.25f, 2f);
                break;

            // The descriptions mark this and the following seven types as rewards. Here each one
            // is just four independent draws with fixed ranges.
            case ShopEconomyType.CollectorsVaultSale:
                basePrice = RangeFloat(rng, 0.72f, 0.88f);
                upgrades = RangeFloat(rng, 0.70f, 0.85f);
                health = RangeFloat(rng, 0.85f, 1.00f);
                consumableSupply = RangeFloat(rng, 0.75f, 0.90f);
                break;

            case ShopEconomyType.HazardPayMarket:
                basePrice = RangeFloat(rng, 0.85f, 1.00f);
                upgrades = RangeFloat(rng, 0.95f, 1.10f);
                health = RangeFloat(rng, 0.45f, 0.65f);
                consumableSupply = RangeFloat(rng, 0.65f, 0.85f);
                break;

            case ShopEconomyType.AdrenalineClearance:
                basePrice = RangeFloat(rng, 0.78f, 0.92f);
                upgrades = RangeFloat(rng, 0.55f, 0.72f);
                health = RangeFloat(rng, 0.95f, 1.10f);
                consumableSupply = RangeFloat(rng, 0.70f, 0.88f);
                break;

            case ShopEconomyType.BlackoutWholesale:
                basePrice = RangeFloat(rng, 0.85f, 1.00f);
                upgrades = RangeFloat(rng, 0.95f, 1.15f);
                health = RangeFloat(rng, 0.68f, 0.84f);
                consumableSupply = RangeFloat(rng, 0.45f, 0.62f);
                break;

            case ShopEconomyType.DuplicateDiscount:
                basePrice = RangeFloat(rng, 0.68f, 0.84f);
                upgrades = RangeFloat(rng, 0.78f, 0.92f);
                health = RangeFloat(rng, 0.78f, 0.92f);
                consumableSupply = RangeFloat(rng, 0.78f, 0.92f);
                break;

            case ShopEconomyType.PolarizedPricing:
                basePrice = RangeFloat(rng, 0.95f, 1.15f);
                upgrades = RangeFloat(rng, 0.45f, 0.62f);
                health = RangeFloat(rng, 1.2f, 1.45f);
                consumableSupply = RangeFloat(rng, 0.62f, 0.78f);
                break;

            case ShopEconomyType.JudgementLiquidation:
                basePrice = RangeFloat(rng, 0.55f, 0.72f);
                upgrades = RangeFloat(rng, 0.60f, 0.78f);
                health = RangeFloat(rng, 1.05f, 1.30f);
                consumableSupply = RangeFloat(rng, 1.05f, 1.30f);
                break;

            // All four draws are discounts, with upgrades in the deepest range (0.38 to 0.58).
            case ShopEconomyType.CenturionSupply:
                basePrice = RangeFloat(rng, 0.48f, 0.68f);
                upgrades = RangeFloat(rng, 0.38f, 0.58f);
                health = RangeFloat(rng, 0.58f, 0.78f);
                consumableSupply = RangeFloat(rng, 0.52f, 0.72f);
                break;

            // NormalPrices draws nothing and keeps every factor at 1. Any enum value without its
            // own case, NotAssigned included, ends up here as well.
            case ShopEconomyType.NormalPrices:
            default:
                break;
        }

        // All four statics are overwritten on every call, so values from an earlier roll never
        // carry over. ResetShopEconomy sets the same four back to 1, and GetPriceModifierText
        // reads them.
        REPOConomyPlugin.ShopPriceMultiplier = basePrice;
        REPOConomyPlugin.ShopUpgradeMultiplier = upgrades;
        REPOConomyPlugin.ShopHealthPackMultiplier = health;
        REPOConomyPlugin.ShopConsumableMultiplier = consumableSupply;

        // Only the forced-list path passes false. The other branches of InitializeShopEconomy and
        // ApplyChallengeShopEconomy all track.
        if (trackInStats)
        {
            // Stats always get the English name and description, whatever the UI language, along
            // with the color and current level. If EnsureInstance returns null, the
            // null-conditional call skips stats, but NoteShopSeen below still runs.
            REPOStatsManager.EnsureInstance()?.TrackShopEconomyOccurrence(
                type.ToString(),
                GetShopEconomyName(type, "English"),
                GetShopEconomyDescription(type, "English"),
                GetShopEconomyColor(type),
                REPOConomyPlugin.GetCurrentLevel());
            // The black market is told about the type by its enum name, the same form passed to
            // TryConsumeShopEconomyBlock.
            REPOBlackMarketManager.NoteShopSeen(type.ToString());
        }
        else
        {
            // The forced path logs this line in place of both tracking calls.
            REPOConomyPlugin.Logger.LogInfo($"[Stats] Skipped shop economy tracking for forced shop economy: {type}");
        }
    }

    /// <summary>
    /// Runs the same multiplier logic with tracking always on. It does not set
    /// ShopEconomyInitialized and makes none of the black-market roll calls InitializeShopEconomy
    /// makes, and it draws from the caller's Random.
    /// </summary>
    public static void ApplyChallengeShopEconomy(ShopEconomyType type, System.Random rng)
    {
        ApplyShopEconomy(type, rng, trackInStats: true);
    }

    /// <summary>
    /// lang must equal "Russian" or "Korean" exactly, case included; any other value, null too,
    /// gives English. The last eight named types return English in every language, and unlisted
    /// values such as NotAssigned fall back to the enum name.
    /// </summary>
    public static string GetShopEconomyName(ShopEconomyType type, string lang)
    {
        bool isRu = lang == "Russian";
        bool isKr = lang == "Korean";

        switch (type)
        {
            // The English names here are also passed to the black-market and stats calls elsewhere
            // in this class, so renaming one changes what those calls receive.
            case ShopEconomyType.NormalPrices:     return isRu ? "Стандартные цены" : isKr ? "표준 가격" : "Normal Prices";
            case ShopEconomyType.BlackFriday:      return isRu ? "Чёрная пятница" : isKr ? "블랙 프라이데이" : "Black Friday";
            case ShopEconomyType.ClearanceSale:    return isRu ? "Распродажа" : isKr ? "클리어런스 세일" : "Clearance Sale";
            case ShopEconomyType.HappyHour:        return isRu ? "Счастливый час" : isKr ? "해피 아워" : "Happy Hour";
            case ShopEconomyType.Charity:          return isRu ? "Благотворительность" : isKr ? "자선 행사" : "Charity Event";
            case ShopEconomyType.MemberDiscount:   return isRu ? "Скидка для участников" : isKr ? "회원 할인" : "Member Discount";
            case ShopEconomyType.FlashSale:        return isRu ? "Молниеносная распродажа" : isKr ? "플래시 세일" : "Flash Sale";
            case ShopEconomyType.LoyaltyReward:    return isRu ? "Награда лояльности" : isKr ? "충성도 보상" : "Loyalty Reward";
            case ShopEconomyType.BulkDiscount:     return isRu ? "Оптовая скидка" : isKr ? "대량 할인" : "Bulk Discount";
            case ShopEconomyType.SeasonalSale:     return isRu ? "Сезонная распродажа" : isKr ? "시즌 세일" : "Seasonal Sale";
            case ShopEconomyType.GrandOpening:     return isRu ? "Грандиозное открытие" : isKr ? "그랜드 오프닝" : "Grand Opening";
            case ShopEconomyType.Inflation:        return isRu ? "Инфляция" : isKr ? "인플레이션" : "Inflation";
            case ShopEconomyType.LuxuryTax:        return isRu ? "Налог на роскошь" : isKr ? "사치세" : "Luxury Tax";
            case ShopEconomyType.Monopoly:         return isRu ? "Монополия" : isKr ? "독점" : "Monopoly";
            case ShopEconomyType.EconomicCrisis:   return isRu ? "Экономический кризис" : isKr ? "경제 위기" : "Economic Crisis";
            case ShopEconomyType.SupplyShortage:   return isRu ? "Дефицит товаров" : isKr ? "공급 부족" : "Supply Shortage";
            case ShopEconomyType.ImportTax:        return isRu ? "Импортный налог" : isKr ? "수입세" : "Import Tax";
            case ShopEconomyType.PremiumPricing:   return isRu ? "Премиум-цены" : isKr ? "프리미엄 가격" : "Premium Pricing";
            case ShopEconomyType.DemandSurge:      return isRu ? "Всплеск спроса" : isKr ? "수요 급증" : "Demand Surge";
            case ShopEconomyType.MarketManipulation: return isRu ? "Манипуляция рынком" : isKr ? "시장 조작" : "Market Manipulation";
            case ShopEconomyType.ScarcityPanic:    return isRu ? "Паника дефицита" : isKr ? "부족 패닉" : "Scarcity Panic";
            case ShopEconomyType.UpgradeDiscount:  return isRu ? "Скидка на апгрейды" : isKr ? "업그레이드 할인" : "Upgrade Discount";
            case ShopEconomyType.HealthcareSubsidy: return isRu ? "Субсидия на лечение" : isKr ? "의료 보조금" : "Healthcare Subsidy";
            case ShopEconomyType.CrystalCraze:     return isRu ? "Кристальная лихорадка" : isKr ? "크리스탈 열풍" : "Crystal Craze";
            case ShopEconomyType.UpgradeTax:       return isRu ? "Налог на апгрейды" : isKr ? "업그레이드 세금" : "Upgrade Tax";
            case ShopEconomyType.MedicalCrisis:    return isRu ? "Медицинский кризис" : isKr ? "의료 위기" : "Medical Crisis";
            case ShopEconomyType.CrystalScarcity:  return isRu ? "Дефицит кристаллов" : isKr ? "크리스탈 부족" : "Crystal Scarcity";
            case ShopEconomyType.WildMarket:       return isRu ? "Дикий рынок" : isKr ? "와일드 마켓" : "Wild Market";
            case ShopEconomyType.InvertedPrices:   return isRu ? "Перевёрнутые цены" : isKr ? "역전된 가격" : "Inverted Prices";
            case ShopEconomyType.GamblersDream:    return isRu ? "Мечта игрока" : isKr ? "도박꾼의 꿈" : "Gambler's Dream";
            case ShopEconomyType.CouponStorm:      return isRu ? "Шторм купонов" : isKr ? "쿠폰 스톰" : "Coupon Storm";
            case ShopEconomyType.SupplierFestival: return isRu ? "Фестиваль поставок" : isKr ? "공급 축제" : "Supplier Festival";
            case ShopEconomyType.TechRebate:       return isRu ? "Тех-ребейт" : isKr ? "기술 리베이트" : "Tech Rebate";
            case ShopEconomyType.MedBayDonations:  return isRu ? "Пожертвования медблоку" : isKr ? "메드베이 기부" : "MedBay Donations";
            case ShopEconomyType.CrystalOverflow:  return isRu ? "Переизбыток кристаллов" : isKr ? "크리스탈 과잉" : "Crystal Overflow";
            case ShopEconomyType.PawnshopDeals:    return isRu ? "Ломбардные сделки" : isKr ? "전당포 거래" : "Pawnshop Deals";
            case ShopEconomyType.SurplusCrates:    return isRu ? "Избыточные ящики" : isKr ? "잉여 상자" : "Surplus Crates";
            case ShopEconomyType.LoyaltyWeekend:   return isRu ? "Выходные лояльности" : isKr ? "충성도 주말" : "Loyalty Weekend";
            case ShopEconomyType.ContractorDiscount: return isRu ? "Скидка подрядчика" : isKr ? "계약자 할인" : "Contractor Discount";
            case ShopEconomyType.VaultLiquidation: return isRu ? "Ликвидация склада" : isKr ? "금고 정리 세일" : "Vault Liquidation";
            case ShopEconomyType.BureaucraticFees: return isRu ? "Бюрократические сборы" : isKr ? "관료적 수수료" : "Bureaucratic Fees";
            case ShopEconomyType.HyperInflation:   return isRu ? "Гиперинфляция" : isKr ? "하이퍼 인플레이션" : "Hyper Inflation";
            case ShopEconomyType.EnergySurcharge:  return isRu ? "Энергетическая надбавка" : isKr ? "에너지 할증" : "Energy Surcharge";
            case ShopEconomyType.ContractorStrike: return isRu ? "Забастовка подрядчиков" : isKr ? "계약자 파업" : "Contractor Strike";
            case ShopEconomyType.LogisticMeltdown: return isRu ? "Логистический коллапс" : isKr ? "물류 붕괴" : "Logistic Meltdown";
            case ShopEconomyType.PatentLockdown:   return isRu ? "Патентная блокада" : isKr ? "특허 봉쇄" : "Patent Lockdown";
            case ShopEconomyType.InsuranceHike:    return isRu ? "Рост страховых тарифов" : isKr ? "보험료 폭등" : "Insurance Hike";
            case ShopEconomyType.CounterfeitClampdown: return isRu ? "Борьба с подделками" : isKr ? "위조 단속" : "Counterfeit Clampdown";
            case ShopEconomyType.SecurityTax:      return isRu ? "Налог безопасности" : isKr ? "보안세" : "Security Tax";
            case ShopEconomyType.BlackoutTariff:   return isRu ? "Тариф отключений" : isKr ? "정전 관세" : "Blackout Tariff";
            case ShopEconomyType.SplitMarket:      return isRu ? "Разделённый рынок" : isKr ? "분할 시장" : "Split Market";
            case ShopEconomyType.UpgradeBoom:      return isRu ? "Бум апгрейдов" : isKr ? "업그레이드 붐" : "Upgrade Boom";
            case ShopEconomyType.FirstAidRush:     return isRu ? "Ажиотаж первой помощи" : isKr ? "응급처치 러시" : "First Aid Rush";
            case ShopEconomyType.CrystalSpeculation: return isRu ? "Кристальная спекуляция" : isKr ? "크리스탈 투기" : "Crystal Speculation";
            case ShopEconomyType.PriceFreeze:      return isRu ? "Заморозка цен" : isKr ? "가격 동결" : "Price Freeze";
            case ShopEconomyType.PriceCascade:     return isRu ? "Каскад цен" : isKr ? "가격 캐스케이드" : "Price Cascade";
            case ShopEconomyType.TightBudget:      return isRu ? "Жёсткий бюджет" : isKr ? "긴축 예산" : "Tight Budget";
            case ShopEconomyType.JackpotShop:      return isRu ? "Джекпот-магазин" : isKr ? "잭팟 상점" : "Jackpot Shop";
            case ShopEconomyType.ReverseAuction:   return isRu ? "Обратный аукцион" : isKr ? "역경매" : "Reverse Auction";
            case ShopEconomyType.ChaoticCoupons:   return isRu ? "Хаотичные купоны" : isKr ? "혼돈 쿠폰" : "Chaotic Coupons";
            case ShopEconomyType.CollectorsVaultSale: return "Collector's Vault Sale";
            case ShopEconomyType.HazardPayMarket:  return "Hazard Pay Market";
            case ShopEconomyType.AdrenalineClearance: return "Adrenaline Clearance";
            case ShopEconomyType.BlackoutWholesale: return "Blackout Wholesale";
            case ShopEconomyType.DuplicateDiscount: return "Duplicate Discount";
            case ShopEconomyType.PolarizedPricing: return "Polarized Pricing";
            case ShopEconomyType.JudgementLiquidation: return "Judgement Liquidation";
            case ShopEconomyType.CenturionSupply: return "Centurion Supply";
            default:                               return type.ToString();
        }
    }

    /// <summary>
    /// Uses the same language rules as GetShopEconomyName; types without a case return an empty
    /// string.
    /// </summary>
    public static string GetShopEconomyDescription(ShopEconomyType type, string lang)
    {
        bool isRu = lang == "Russian";
        bool isKr = lang == "Korean";

        switch (type)
        {
            // These strings are fixed text, not built from the ranges in ApplyShopEconomy, so a
            // changed range needs its sentence updated by hand.
            case ShopEconomyType.NormalPrices:     return isRu ? "Цены без изменений." : isKr ? "가격 변동 없음." : "Prices unchanged.";
            case ShopEconomyType.BlackFriday:      return isRu ? "Огромные скидки на всё!" : isKr ? "모든 것에 큰 할인!" : "Huge discounts on everything!";
            case ShopEconomyType.ClearanceSale:    return isRu ? "Всё должно уйти! Максимальные скидки!" : isKr ? "모든 것이 사라져야 합니다!" : "Everything must go! Maximum discounts!";
            case ShopEconomyType.HappyHour:        return isRu ? "Приятные скидки на всё!" : isKr ? "모든 것에 좋은 할인!" : "Nice discounts on everything!";
            case ShopEconomyType.Charity:          return isRu ? "Аптечки почти бесплатно!" : isKr ? "건강 팩 거의 무료!" : "Health packs almost free!";
            case ShopEconomyType.MemberDiscount:   return isRu ? "Скидка для постоянных клиентов." : isKr ? "단골 고객 할인." : "Discount for regular customers.";
            case ShopEconomyType.FlashSale:        return isRu ? "Срочная распродажа! Скидки огромны!" : isKr ? "긴급 판매! 엄청난 할인!" : "Urgent sale! Discounts are huge!";
            case ShopEconomyType.LoyaltyReward:    return isRu ? "Апгрейды со скидкой!" : isKr ? "업그레이드 할인!" : "Upgrades discounted!";
            case ShopEconomyType.BulkDiscount:     return isRu ? "Скидки за объём!" : isKr ? "대량 할인!" : "Volume discounts!";
            case ShopEconomyType.SeasonalSale:     return isRu ? "Сезонные скидки!" : isKr ? "시즌 할인!" : "Seasonal discounts!";
            case ShopEconomyType.GrandOpening:     return isRu ? "Праздничное открытие! Всё дёшево!" : isKr ? "축제 오프닝! 모든 것이 저렴!" : "Celebration opening! Everything cheap!";
            case ShopEconomyType.Inflation:        return isRu ? "Цены выросли..." : isKr ? "가격이 올랐습니다..." : "Prices have risen...";
            case ShopEconomyType.LuxuryTax:        return isRu ? "Апгрейды стоят дороже!" : isKr ? "업그레이드가 더 비쌉니다!" : "Upgrades cost more!";
            case ShopEconomyType.Monopoly:         return isRu ? "Один поставщик — высокие цены!" : isKr ? "독점 공급자 - 높은 가격!" : "One supplier - high prices!";
            case ShopEconomyType.EconomicCrisis:   return isRu ? "Кризис! Всё очень дорого!" : isKr ? "위기! 모든 것이 매우 비쌉니다!" : "Crisis! Everything very expensive!";
            case ShopEconomyType.SupplyShortage:   return isRu ? "Дефицит товаров, особенно аптечек!" : isKr ? "공급 부족, 특히 건강 팩!" : "Supply shortage, especially health packs!";
            case ShopEconomyType.ImportTax:        return isRu ? "Налог на импорт всех товаров." : isKr ? "모든 상품에 수입세." : "Import tax on all goods.";
            case ShopEconomyType.PremiumPricing:   return isRu ? "Премиум-товары по премиум-ценам!" : isKr ? "프리미엄 상품, 프리미엄 가격!" : "Premium goods at premium prices!";
            case ShopEconomyType.DemandSurge:      return isRu ? "Высокий спрос — высокие цены!" : isKr ? "높은 수요 - 높은 가격!" : "High demand - high prices!";
            case ShopEconomyType.MarketManipulation: return isRu ? "Цены искусственно завышены!" : isKr ? "가격이 인위적으로 부풀려짐!" : "Prices artificially inflated!";
            case ShopEconomyType.ScarcityPanic:    return isRu ? "Паника! Все скупают!" : isKr ? "패닉! 모두가 사재기!" : "Panic! Everyone hoarding!";
            case ShopEconomyType.UpgradeDiscount:  return isRu ? "Только апгрейды со скидкой!" : isKr ? "업그레이드만 할인!" : "Only upgrades discounted!";
            case ShopEconomyType.HealthcareSubsidy: return isRu ? "Субсидия на медикаменты!" : isKr ? "의료 보조금!" : "Medical subsidies!";
            case ShopEconomyType.CrystalCraze:     return isRu ? "Кристаллы почти бесплатно!" : isKr ? "크리스탈 거의 무료!" : "Crystals almost free!";
            case ShopEconomyType.UpgradeTax:       return isRu ? "Налог на улучшения!" : isKr ? "업그레이드 세금!" : "Tax on upgrades!";
            case ShopEconomyType.MedicalCrisis:    return isRu ? "Аптечки очень дороги!" : isKr ? "건강 팩 매우 비쌉니다!" : "Health packs very expensive!";
            case ShopEconomyType.CrystalScarcity:  return isRu ? "Кристаллы в дефиците!" : isKr ? "크리스탈 부족!" : "Crystals in shortage!";
            case ShopEconomyType.WildMarket:       return isRu ? "Цены абсолютно случайны!" : isKr ? "완전히 무작위 가격!" : "Prices completely random!";
            case ShopEconomyType.InvertedPrices:   return isRu ? "Апгрейды дёшевы, остальное дорого!" : isKr ? "업그레이드 저렴, 나머지 비쌈!" : "Upgrades cheap, rest expensive!";
            case ShopEconomyType.GamblersDream:    return isRu ? "50/50: или скидка, или наценка!" : isKr ? "50/50: 할인 또는 추가 요금!" : "50/50: discount or markup!";
            case ShopEconomyType.CouponStorm:      return isRu ? "Купоны повсюду: большие скидки на всё." : isKr ? "쿠폰 폭풍: 전 품목 대폭 할인." : "Coupons everywhere: deep discounts across the board.";
            case ShopEconomyType.SupplierFestival: return isRu ? "Поставщики соревнуются, цены падают." : isKr ? "공급업체 경쟁으로 가격 하락." : "Suppliers compete, pushing prices down.";
            case ShopEconomyType.TechRebate:       return isRu ? "Апгрейды получили крупный ребейт." : isKr ? "업그레이드 대규모 리베이트." : "Major rebate on upgrades.";
            case ShopEconomyType.MedBayDonations:  return isRu ? "Медблок получил пожертвования: аптечки дешевле." : isKr ? "메드베이 기부로 치료품 할인." : "MedBay donations make healing items much cheaper.";
            case ShopEconomyType.CrystalOverflow:  return isRu ? "Кристаллов слишком много, цены обвалились." : isKr ? "크리스탈 과잉 공급." : "Crystal oversupply crashes their prices.";
            case ShopEconomyType.PawnshopDeals:    return isRu ? "Ломбардные сделки: выгодно, но не идеально." : isKr ? "전당포 특가: 전반적 할인." : "Pawnshop-style deals lower most prices.";
            case ShopEconomyType.SurplusCrates:    return isRu ? "Избыток расходников: лечение и кристаллы дешевле." : isKr ? "소모품 과잉: 치료/크리스탈 할인." : "Consumable surplus lowers health and crystal costs.";
            case ShopEconomyType.LoyaltyWeekend:   return isRu ? "Выходные лояльности: скидки и бонусы на апгрейды." : isKr ? "충성 고객 주말 세일." : "Loyalty weekend discounts, especially on upgrades.";
            case ShopEconomyType.ContractorDiscount: return isRu ? "Подрядчики сбили цену на улучшения." : isKr ? "계약자 할인으로 업그레이드 저렴." : "Contractors slash upgrade prices.";
            case ShopEconomyType.VaultLiquidation: return isRu ? "Склад распродают: много дешёвых позиций." : isKr ? "창고 정리: 대규모 세일." : "Warehouse liquidation drops many prices hard.";
            case ShopEconomyType.BureaucraticFees: return isRu ? "Дополнительные сборы подняли все цены." : isKr ? "행정 수수료로 전반적 인상." : "Administrative fees increase all prices.";
            case ShopEconomyType.HyperInflation:   return isRu ? "Гиперинфляция: всё резко подорожало." : isKr ? "하이퍼 인플레이션으로 폭등." : "Hyper inflation sends prices through the roof.";
            case ShopEconomyType.EnergySurcharge:  return isRu ? "Энергосбор: расходники особенно дорогие." : isKr ? "에너지 할증으로 소모품 급등." : "Energy surcharge hits consumables the hardest.";
            case ShopEconomyType.ContractorStrike: return isRu ? "Забастовка подрядчиков: апгрейды дорогие." : isKr ? "파업으로 업그레이드 가격 상승." : "Contractor strike makes upgrades expensive.";
            case ShopEconomyType.LogisticMeltdown: return isRu ? "Логистика сломана: поставки в кризисе." : isKr ? "물류 붕괴로 공급 위기." : "Logistics collapse causes severe markups.";
            case ShopEconomyType.PatentLockdown:   return isRu ? "Патентная блокада: технологии и кристаллы дороже." : isKr ? "특허 봉쇄로 기술/크리스탈 인상." : "Patent lockdown inflates tech and crystal prices.";
            case ShopEconomyType.InsuranceHike:    return isRu ? "Страховка выросла: лечение сильно дороже." : isKr ? "보험료 인상으로 치료비 급등." : "Insurance hike makes health items very expensive.";
            case ShopEconomyType.CounterfeitClampdown: return isRu ? "Борьба с подделками: кристаллы дорожают." : isKr ? "위조 단속으로 크리스탈 인상." : "Counterfeit crackdown spikes crystal costs.";
            case ShopEconomyType.SecurityTax:      return isRu ? "Налог безопасности поднял цены магазина." : isKr ? "보안세로 전 품목 인상." : "Security tax adds markup to nearly everything.";
            case ShopEconomyType.BlackoutTariff:   return isRu ? "Тариф отключений: база и расходники дороже." : isKr ? "정전 관세로 기본/소모품 인상." : "Blackout tariff raises base and consumable costs.";
            case ShopEconomyType.SplitMarket:      return isRu ? "Рынок разделился: апгрейды дешевле, расходники дороже." : isKr ? "분할 시장: 업글↓ 소모품↑." : "Split market: upgrades cheaper, consumables pricier.";
            case ShopEconomyType.UpgradeBoom:      return isRu ? "Бум апгрейдов: улучшения дешёвые, остальное дороже." : isKr ? "업그레이드 붐: 업글 할인, 기타 인상." : "Upgrade boom discounts upgrades while other items climb.";
            case ShopEconomyType.FirstAidRush:     return isRu ? "Ажиотаж помощи: лечение дешёвое, остальное дороже." : isKr ? "응급품 러시: 치료 할인, 기타 인상." : "First aid rush discounts health items, others increase.";
            case ShopEconomyType.CrystalSpeculation: return isRu ? "Спекуляция кристаллами: или скидка, или взлёт." : isKr ? "크리스탈 투기: 폭락 혹은 폭등." : "Crystal speculation can crash or spike crystal prices.";
            case ShopEconomyType.PriceFreeze:      return isRu ? "Цены почти заморожены около нормы." : isKr ? "가격이 기준 근처로 고정." : "Prices are nearly frozen around normal.";
            case ShopEconomyType.PriceCascade:     return isRu ? "Каскад цен: всё меняется в широком диапазоне." : isKr ? "가격 폭포: 넓은 변동폭." : "Price cascade creates broad randomized swings.";
            case ShopEconomyType.TightBudget:      return isRu ? "Жёсткий бюджет: база норм, спецтовары дорогие." : isKr ? "긴축 예산: 기본 유지, 특수품 비쌈." : "Tight budget keeps base near normal but inflates specialties.";
            case ShopEconomyType.JackpotShop:      return isRu ? "Джекпот-магазин: редкая суперскидка или жёсткая наценка." : isKr ? "잭팟 상점: 대할인 또는 대폭 인상." : "Jackpot shop: rare huge discount, otherwise heavy markup.";
            case ShopEconomyType.ReverseAuction:   return isRu ? "Обратный аукцион: часть категорий дешевеет, часть дорожает." : isKr ? "역경매: 일부 할인, 일부 인상." : "Reverse auction flips discounts and markups by category.";
            case ShopEconomyType.ChaoticCoupons:   return isRu ? "Хаотичные купоны: каждая категория живёт по своим правилам." : isKr ? "혼돈 쿠폰: 카테고리별 랜덤 할인/인상." : "Chaotic coupons randomize each category independently.";
            // The reward types have the same English description in every language.
            case ShopEconomyType.CollectorsVaultSale: return "Challenge reward: stable discounts on loot-supporting gear and upgrades.";
            case ShopEconomyType.HazardPayMarket:  return "Challenge reward: survival supplies are heavily subsidized after pit contracts.";
            case ShopEconomyType.AdrenalineClearance: return "Challenge reward: upgrades and consumables drop in price for fast runs.";
            case ShopEconomyType.BlackoutWholesale: return "Challenge reward: crystals and supplies are cheap during blackout logistics.";
            case ShopEconomyType.DuplicateDiscount: return "Challenge reward: broad clone-market discounts across most categories.";
            case ShopEconomyType.PolarizedPricing: return "Challenge reward: upgrades and crystals get cheap while healing costs more.";
            case ShopEconomyType.JudgementLiquidation: return "Challenge reward: final-invoice liquidation cuts base and upgrade prices.";
            case ShopEconomyType.CenturionSupply:  return "Level 100 reward: prestige supply contracts heavily discount every shop category.";
            default:                               return "";
        }
    }

    /// <summary>
    /// Color(r, g, b) sets alpha to 1, so every entry is opaque. ApplyShopEconomy passes this color
    /// with each tracked occurrence.
    /// </summary>
    public static Color GetShopEconomyColor(ShopEconomyType type)
    {
        switch (type)
        {
            case ShopEconomyType.NormalPrices:     return new Color(0.7f, 0.7f, 0.7f);
            case ShopEconomyType.BlackFriday:      return new Color(0.1f, 0.1f, 0.1f);
            case ShopEconomyType.ClearanceSale:    return new Color(0.2f, 0.8f, 0.2f);
            case ShopEconomyType.HappyHour:        return new Color(1f, 0.84f, 0f);
            case ShopEconomyType.Charity:          return new Color(1f, 0.4f, 0.7f);
            case ShopEconomyType.MemberDiscount:   return new Color(0.3f, 0.7f, 1f);
            case ShopEconomyType.FlashSale:        return new Color(1f, 0.5f, 0f);
            case ShopEconomyType.LoyaltyReward:    return new Color(0.6f, 0.3f, 0.9f);
            case ShopEconomyType.BulkDiscount:     return new Color(0.4f, 0.8f, 0.4f);
            case ShopEconomyType.SeasonalSale:     return new Color(0.5f, 0.9f, 0.5f);
            case ShopEconomyType.GrandOpening:     return new Color(1f, 0.8f, 0.2f);
            case ShopEconomyType.Inflation:        return new Color(0.9f, 0.4f, 0.1f);
            case ShopEconomyType.LuxuryTax:        return new Color(0.8f, 0.6f, 0.2f);
            case ShopEconomyType.Monopoly:         return new Color(0.5f, 0.1f, 0.1f);
            case ShopEconomyType.EconomicCrisis:   return new Color(0.8f, 0.1f, 0.1f);
            case ShopEconomyType.SupplyShortage:   return new Color(0.7f, 0.3f, 0.1f);
            case ShopEconomyType.ImportTax:        return new Color(0.6f, 0.4f, 0.2f);
            case ShopEconomyType.PremiumPricing:   return new Color(0.9f, 0.7f, 0.1f);
            case ShopEconomyType.DemandSurge:      return new Color(0.9f, 0.5f, 0.2f);
            case ShopEconomyType.MarketManipulation: return new Color(0.6f, 0.1f, 0.3f);
            case ShopEconomyType.ScarcityPanic:    return new Color(0.7f, 0.2f, 0.2f);
            case ShopEconomyType.UpgradeDiscount:  return new Color(0.3f, 0.9f, 0.6f);
            case ShopEconomyType.HealthcareSubsidy: return new Color(0.2f, 0.8f, 0.9f);
            case ShopEconomyType.CrystalCraze:     return new Color(0.8f, 0.3f, 1f);
            case ShopEconomyType.UpgradeTax:       return new Color(0.9f, 0.4f, 0.4f);
            case ShopEconomyType.MedicalCrisis:    return new Color(0.9f, 0.2f, 0.4f);
            case ShopEconomyType.CrystalScarcity:  return new Color(0.6f, 0.2f, 0.8f);
            case ShopEconomyType.WildMarket:       return new Color(0.9f, 0.1f, 0.9f);
            case ShopEconomyType.InvertedPrices:   return new Color(0.2f, 0.6f, 0.9f);
            case ShopEconomyType.GamblersDream:    return new Color(1f, 0.85f, 0f);
            case ShopEconomyType.CouponStorm:      return new Color(0.2f, 0.9f, 0.7f);
            case ShopEconomyType.SupplierFestival: return new Color(0.3f, 0.8f, 0.5f);
            case ShopEconomyType.TechRebate:       return new Color(0.2f, 0.7f, 1f);
            case ShopEconomyType.MedBayDonations:  return new Color(0.25f, 0.85f, 0.95f);
            case ShopEconomyType.CrystalOverflow:  return new Color(0.75f, 0.45f, 1f);
            case ShopEconomyType.PawnshopDeals:    return new Color(0.6f, 0.75f, 0.45f);
            case ShopEconomyType.SurplusCrates:    return new Color(0.45f, 0.9f, 0.65f);
            case ShopEconomyType.LoyaltyWeekend:   return new Color(0.4f, 0.75f, 1f);
            case ShopEconomyType.ContractorDiscount: return new Color(0.35f, 0.85f, 0.8f);
            case ShopEconomyType.VaultLiquidation: return new Color(0.2f, 1f, 0.55f);
            case ShopEconomyType.BureaucraticFees: return new Color(0.8f, 0.55f, 0.35f);
            case ShopEconomyType.HyperInflation:   return new Color(1f, 0.15f, 0.1f);
            case ShopEconomyType.EnergySurcharge:  return new Color(0.95f, 0.45f, 0.1f);
            case ShopEconomyType.ContractorStrike: return new Color(0.85f, 0.3f, 0.25f);
            case ShopEconomyType.LogisticMeltdown: return new Color(0.9f, 0.25f, 0.15f);
            case ShopEconomyType.PatentLockdown:   return new Color(0.75f, 0.2f, 0.45f);
            case ShopEconomyType.InsuranceHike:    return new Color(0.95f, 0.25f, 0.45f);
            case ShopEconomyType.CounterfeitClampdown: return new Color(0.7f, 0.2f, 0.7f);
            case ShopEconomyType.SecurityTax:      return new Color(0.8f, 0.3f, 0.3f);
            case ShopEconomyType.BlackoutTariff:   return new Color(0.55f, 0.15f, 0.1f);
            case ShopEconomyType.SplitMarket:      return new Color(0.95f, 0.75f, 0.25f);
            case ShopEconomyType.UpgradeBoom:      return new Color(0.2f, 0.95f, 0.55f);
            case ShopEconomyType.FirstAidRush:     return new Color(0.3f, 0.95f, 0.85f);
            case ShopEconomyType.CrystalSpeculation: return new Color(0.7f, 0.35f, 1f);
            case ShopEconomyType.PriceFreeze:      return new Color(0.65f, 0.8f, 1f);
            case ShopEconomyType.PriceCascade:     return new Color(1f, 0.45f, 0.75f);
            case ShopEconomyType.TightBudget:      return new Color(0.95f, 0.65f, 0.3f);
            case ShopEconomyType.JackpotShop:      return new Color(1f, 0.82f, 0.1f);
            case ShopEconomyType.ReverseAuction:   return new Color(0.35f, 0.65f, 0.95f);
            case ShopEconomyType.ChaoticCoupons:   return new Color(0.95f, 0.25f, 0.95f);
            case ShopEconomyType.CollectorsVaultSale: return new Color(1f, 0.78f, 0.22f);
            case ShopEconomyType.HazardPayMarket: return new Color(0.7f, 0.45f, 1f);
            case ShopEconomyType.AdrenalineClearance: return new Color(0.25f, 0.9f, 1f);
            case ShopEconomyType.BlackoutWholesale: return new Color(0.35f, 0.36f, 0.46f);
            case ShopEconomyType.DuplicateDiscount: return new Color(0.35f, 1f, 0.55f);
            case ShopEconomyType.PolarizedPricing: return new Color(0.95f, 0.35f, 0.85f);
            case ShopEconomyType.JudgementLiquidation: return new Color(1f, 0.25f, 0.18f);
            case ShopEconomyType.CenturionSupply: return new Color(1f, 0.84f, 0.18f);
            // Types without a case, NotAssigned included, get white.
            default:                               return Color.white;
        }
    }

    // Helper method to format price multipliers for display
    public static string GetPriceModifierText(string lang)
    {
        // Lists only the categories that stand out. Base is shown when it differs from 1 by more
        // than 0.01, and each other category when it differs from base, not from 1, by more than
        // 0.01. Example: Charity with health 0.4 leaves base at 1 and gives "Health: -60%";
        // BlackFriday at 0.6 everywhere gives just "Base: -40%".
        bool isRu = lang == "Russian";
        bool isKr = lang == "Korean";

        List<string> parts = new List<string>();

        if (Math.Abs(REPOConomyPlugin.ShopPriceMultiplier - 1.0f) > 0.01f)
        {
            string basePriceText = isRu ? "Базовые: " : isKr ? "기본: " : "Base: ";
            parts.Add(basePriceText + FormatMultiplier(REPOConomyPlugin.ShopPriceMultiplier));
        }

        // Because of the comparison against base, a category equal to a non-neutral base folds
        // into the Base line. When base is 1 this is the same as comparing against 1.
        if (Math.Abs(REPOConomyPlugin.ShopUpgradeMultiplier - REPOConomyPlugin.ShopPriceMultiplier) > 0.01f)
        {
            string upgradesText = isRu ? "Апгрейды: " : isKr ? "업그레이드: " : "Upgrades: ";
            parts.Add(upgradesText + FormatMultiplier(REPOConomyPlugin.ShopUpgradeMultiplier));
        }

        if (Math.Abs(REPOConomyPlugin.ShopHealthPackMultiplier - REPOConomyPlugin.ShopPriceMultiplier) > 0.01f)
        {
            string healthText = isRu ? "Аптечки: " : isKr ? "건강 팩: " : "Health: ";
            parts.Add(healthText + FormatMultiplier(REPOConomyPlugin.ShopHealthPackMultiplier));
        }

        if (Math.Abs(REPOConomyPlugin.ShopConsumableMultiplier - REPOConomyPlugin.ShopPriceMultiplier) > 0.01f)
        {
            string crystalsText = isRu ? "Кристаллы: " : isKr ? "크리스탈: " : "Crystals: ";
            parts.Add(crystalsText + FormatMultiplier(REPOConomyPlugin.ShopConsumableMultiplier));
        }

        // Nothing stood out: every factor is within 0.01 of base and base is within 0.01 of 1, so
        // base alone is formatted. All factors at exactly 1 give "0%".
        if (parts.Count == 0)
        {
            return FormatMultiplier(REPOConomyPlugin.ShopPriceMultiplier);
        }

        // Parts always appear in the order base, upgrades, health, crystals. For example,
        // SplitMarket at 1.1, 0.6, 1.5 and 1.6 gives "Base: +10%, Upgrades: -40%, Health: +50%,
        // Crystals: +60%".
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Turns a factor into a signed percent change: 0.6 gives "-40%", 1.75 gives "+75%", and
    /// exactly 1 gives "0%". The sign comes from comparing against 1, not from the rounded number,
    /// so 0.999 prints "-0%".
    /// </summary>
    private static string FormatMultiplier(float mult)
    {
        if (mult < 1f)
        {
            // Mathf.RoundToInt rounds to the nearest whole percent, with halves going to the even
            // neighbour.
            int discount = Mathf.RoundToInt((1f - mult) * 100f);
            return $"-{discount}%";
        }
        else if (mult > 1f)
        {
            int markup = Mathf.RoundToInt((mult - 1f) * 100f);
            return $"+{markup}%";
        }
        return "0%";
    }
}
