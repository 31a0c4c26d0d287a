using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MonoMod.RuntimeDetour;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.SceneManagement;


namespace REPOConomyMod
{
    public static class REPODifficultyManager
    {
        public static float CurrentDifficulty { get; private set; } = 0f;
        
        public static void SetDifficulty(float difficulty)
        {
            // Stores the value as given, with no clamp and no resend.
            CurrentDifficulty = difficulty;
            REPOConomyPlugin.Logger.LogInfo($"[Difficulty] Set to: {difficulty:F1}");
        }
        
        public static void CalculateDifficulty()
        {
            // Only the host or a singleplayer game computes the score; other clients receive it
            // through event 181 instead.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                REPOConomyPlugin.Logger.LogInfo("[Difficulty] Skipped - not host");
                return;
            }
            
            float difficulty = 0f;
            
            int level = REPOConomyPlugin.GetCurrentLevel();
            // Level 1 adds nothing, and Max stops levels below 1 from subtracting. With
            // DifficultyPerLevel 5, level 4 gives 3 × 5 = 15.
            float levelBonus = Mathf.Max(0, level - 1) * REPOConfig.DifficultyPerLevel.Value;
            
            int playerCount = 0;
            if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
            {
                playerCount = GameDirector.instance.PlayerList.Count;
            }
            float playerBonus = playerCount * REPOConfig.DifficultyPerPlayer.Value;
            
            int valuableCount = 0;
            if (ValuableDirector.instance != null && ValuableDirector.instance.valuableList != null)
            {
                valuableCount = ValuableDirector.instance.valuableList.Count;
            }
            float valuableBonus = valuableCount * REPOConfig.DifficultyPerValuable.Value;
            
            difficulty = levelBonus + playerBonus + valuableBonus;
            // Clamping keeps the score between 0 and the configured cap, even when the per-unit
            // settings are negative.
            difficulty = Mathf.Clamp(difficulty, 0f, REPOConfig.DifficultyMaxCap.Value);
            
            CurrentDifficulty = difficulty;
            
            REPOConomyPlugin.Logger.LogInfo($"[Difficulty] Total: {difficulty:F1} (Level: {levelBonus:F1}, Players: {playerBonus:F1} [{playerCount} players], Valuables: {valuableBonus:F1} [{valuableCount} items])");
            
            // Singleplayer passes the check above, but only the Photon master client broadcasts.
            if (PhotonNetwork.IsMasterClient)
            {
                SyncDifficultyToClients();
            }
        }
        
        private static void SyncDifficultyToClients()
        {
            try
            {
                object[] content = new object[] { CurrentDifficulty };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others
                };
                // Sent only to the others because the host already holds the value. Code 181 must
                // match the receiving side's event handler.
                PhotonNetwork.RaiseEvent((byte)181, content, options, SendOptions.SendReliable);
                
                REPOConomyPlugin.Logger.LogInfo($"[Difficulty] 📤 Synced to clients: {CurrentDifficulty:F1}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Difficulty] Sync error: {ex.Message}");
            }
        }
        
        public static string GetDifficultyText()
        {
            // These thresholds are fixed and do not scale with DifficultyMaxCap.
            if (CurrentDifficulty < 20f) return "Easy";
            else if (CurrentDifficulty < 40f) return "Medium";
            else if (CurrentDifficulty < 60f) return "Hard";
            else if (CurrentDifficulty < 80f) return "Very Hard";
            else return "Extreme";
        }
        
        public static Color GetDifficultyColor()
        {
            float ratio = CurrentDifficulty / REPOConfig.DifficultyMaxCap.Value;
            // Color.Lerp clamps the ratio to 0..1. With a cap of 100, a score of 50 gives the
            // colour halfway between green and red.
            return Color.Lerp(Color.green, Color.red, ratio);
        }
    }

    public class GameEvent
{
    public string id;
    
    public string name_en;
    public string name_ru;
    public string name_ko;
    public string desc_en;
    public string desc_ru;
    public string desc_ko;
    
    public EventCategory category;
    public EventType eventType;
    public Color color;
    public Action onActivate;
    public Action onDeactivate;
    public List<string> conflictsWith = new List<string>();
    
    // 언어별 값 반환 메서드
    public string GetName()
    {
        string uiLanguage = REPOConfig.UILanguage.Value;
        
        // Blank translations and any other language setting fall back to English.
        if (uiLanguage == "Korean" && !string.IsNullOrWhiteSpace(name_ko))
            return name_ko;
        else if (uiLanguage == "Russian" && !string.IsNullOrWhiteSpace(name_ru))
            return name_ru;
        else
            return name_en;
    }
    
    public string GetDescription()
    {
        string uiLanguage = REPOConfig.UILanguage.Value;
        
        if (uiLanguage == "Korean" && !string.IsNullOrWhiteSpace(desc_ko))
            return desc_ko;
        else if (uiLanguage == "Russian" && !string.IsNullOrWhiteSpace(desc_ru))
            return desc_ru;
        else
            return desc_en;
    }
}
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class REPOConomyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "REPOConomyPlus";
        public const string PluginName = "REPOConomyPlus";
        public const string PluginVersion = "1.0.0";

        internal static new ManualLogSource Logger;
        public static REPOConomyPlugin Instance;
        internal static Harmony HarmonyInstance;

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // REPOConfig.InitDynamicConfigs must run after the custom economies and the modifiers exist.
            REPOConfig.Init(Config);
            CustomEconomyLoader.LoadCustomEvents();
            REPOEventManager.Initialize();
            REPOConfig.InitDynamicConfigs(Config);

            HarmonyInstance = new Harmony(PluginGuid);
            HarmonyInstance.PatchAll(typeof(REPOConomyPlugin).Assembly);
            ChallengeSaveRenameGuardPatch.TryInstall(HarmonyInstance);
            REPOUIMenuLibHooks.Install();

            GameObject managers = new GameObject("REPOConomyManagers");
            DontDestroyOnLoad(managers);
            managers.AddComponent<EconomyController>();
            managers.AddComponent<REPOConomyNetworkHandler>();
            managers.AddComponent<REPOConomyMod.Config.REPOSettingsManager>();
            REPOConomyMod.Menu.REPOInGameEconomyMenu.EnsureInstance();

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        // Level economy. Synced to clients as an int (event 179), so values keep their order.
        public enum EconomyType
        {
            NotAssigned, Stable,
            CrashAndBurn, MarketKraken, CommonCrash, FlashCrash, EtherCrash, CometCrash, CrystalCrash, EchoCrash,
            Deflation, MysticDeflation, LateDeflation, DeflationDip, BearTrap, MarketDrain, PennyPinch, DumpsterDive,
            FoolsGold, CoinDecay, TaxAudit, TaxFrenzy, ScamSeason, SupplyShortage, SupplyGlut, AssetDump,
            HoardersHavoc, BlackoutSale,
            SuddenDrop, PanicSale, PriceCascade, BargainHunt, FalseDemand, SilentDip, InflationEbb, BargainBlitz,
            Clearance, BubbleBurst, CrystalBubble, SpeculationBubble, PanicBuying, CollectorsVoid, VoidMarket, AuroraBust,
            BlackMarketSurge, Turbulence, MarketEclipse, ValueVortex,
            Inflation, SyntheticDemand, InflationSpike, PriceSpike,
            TreasureRush, GoldenHour, RareBoom, MarketBoom, BullRun, ExtraProfit, CenturionMarket, CloneLotteryJackpot,
            LuxuryHunt, ResourceRush, EchoOfWealth, GlitchedGoldrush, JackpotMirage, CryptoSurge, PriceSurge, DemandSpike,
            MarketRebound, ConsumerConfidence,
            GlassBankDividend, PitContractInsurance, StormRunnerSurge, SilentDebtEclipse, MagnetShiftVortex, LastInvoiceJudgement
        }

        public enum PercentRollMode { Random, Stable, Volatile, Dynamic }

        public static EconomyType CurrentEconomy = EconomyType.NotAssigned;
        public static CustomEconomyData CurrentCustomEconomy;
        public static bool HasEconomy;
        public static Color CurrentEconomyColor = Color.white;
        public static float MinPercent;
        public static float MaxPercent;
        public static float ClientDeltaMin;
        public static float ClientDeltaMax;
        public static PercentRollMode CurrentRollMode = PercentRollMode.Random;
        public static HashSet<int> ProcessedByEconomy = new HashSet<int>();
        public static Dictionary<int, float> EconomyAdjustedValues = new Dictionary<int, float>();

        public static ShopEconomyType CurrentShopEconomy = ShopEconomyType.NormalPrices;
        public static bool HasShopEconomy;
        public static float ShopPriceMultiplier = 1f;
        public static float ShopUpgradeMultiplier = 1f;
        public static float ShopHealthPackMultiplier = 1f;
        public static float ShopConsumableMultiplier = 1f;

        public static int GetCurrentLevel() => 0;
        public static string GetEconomyName(string lang = null) => "";
        public static string GetEconomyFlavor(string lang = null) => "";
        public static Color GetEconomyColor() => Color.white;
        public static string GetEconomyNameForId(string id, string lang) => "";
        public static string GetEconomyFlavorForId(string id, string lang) => "";
        public static Color GetEconomyColorForId(string id, Color fallback) => fallback;
        public static void ResetEconomy() { }
        public static void ApplyChallengeEconomy(EconomyType type) { }
    }
}
