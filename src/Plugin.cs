/*
 * Picks an economy for each level that moves every valuable's dollar value by a percent drawn from
 * a range, computes a difficulty score, and holds the localized texts of modifier events. Awake
 * builds the config, seed, custom economies and modifiers, applies the Harmony patches, and
 * creates one persistent object carrying the controllers. Each Level or Lobby, ResetEconomy clears
 * the shared static state on every peer; on the host it computes difficulty, picks modifiers,
 * rolls or presets the economy, sets its range through SetEconomy, and broadcasts it with Photon
 * events. The DollarValueSetLogic postfix then draws one percent per valuable through
 * RollValuePercent and records the instance in ProcessedByEconomy, so no valuable is scaled twice
 * in a level. While HasEconomy is false the postfix leaves values as they are.
 */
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
    /// <summary>
    /// One difficulty score per level, built from the level, the player count and the valuable
    /// count, and sent to the other peers as event 181.
    /// </summary>
    public static class REPODifficultyManager
    {
        /// <summary>
        /// Starts at 0 and changes only through SetDifficulty or CalculateDifficulty;
        /// GetDifficultyText and GetDifficultyColor read it.
        /// </summary>
        public static float CurrentDifficulty { get; private set; } = 0f;
        
        /// <summary>
        /// Stores the value as given, with no clamp to DifficultyMaxCap, unlike
        /// CalculateDifficulty.
        /// </summary>
        public static void SetDifficulty(float difficulty)
        {
            CurrentDifficulty = difficulty;
            REPOConomyPlugin.Logger.LogInfo($"[Difficulty] Set to: {difficulty:F1}");
        }
        
        public static void CalculateDifficulty()
        {
            // Only the host or a singleplayer game computes the score; clients keep whatever value
            // they already hold.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                REPOConomyPlugin.Logger.LogInfo("[Difficulty] Skipped - not host");
                return;
            }
            
            float difficulty = 0f;
            
            int level = REPOConomyPlugin.GetCurrentLevel();
            // The first level adds nothing: at level 4 with DifficultyPerLevel 5 the bonus is (4 -
            // 1) * 5 = 15. Mathf.Max keeps the factor from going below zero.
            float levelBonus = Mathf.Max(0, level - 1) * REPOConfig.DifficultyPerLevel.Value;
            
            // Zero players when there is no GameDirector or no player list, so the player bonus is
            // then 0.
            int playerCount = 0;
            if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
            {
                playerCount = GameDirector.instance.PlayerList.Count;
            }
            float playerBonus = playerCount * REPOConfig.DifficultyPerPlayer.Value;
            
            // Counts whatever valuableList holds at the moment of the call; zero when the director
            // or its list is missing.
            int valuableCount = 0;
            if (ValuableDirector.instance != null && ValuableDirector.instance.valuableList != null)
            {
                valuableCount = ValuableDirector.instance.valuableList.Count;
            }
            float valuableBonus = valuableCount * REPOConfig.DifficultyPerValuable.Value;
            
            // Example: level bonus 15, 3 players at 2 each gives 6, 20 valuables at 0.5 each gives
            // 10, so the total is 31. The clamp keeps it between 0 and DifficultyMaxCap, so
            // negative per-unit settings cannot push it below zero.
            difficulty = levelBonus + playerBonus + valuableBonus;
            difficulty = Mathf.Clamp(difficulty, 0f, REPOConfig.DifficultyMaxCap.Value);
            
            CurrentDifficulty = difficulty;
            
            REPOConomyPlugin.Logger.LogInfo($"[Difficulty] Total: {difficulty:F1} (Level: {levelBonus:F1}, Players: {playerBonus:F1} [{playerCount} players], Valuables: {valuableBonus:F1} [{valuableCount} items])");
            
            // A singleplayer game passes the host check above but is not the master client, so
            // nothing is sent.
            if (PhotonNetwork.IsMasterClient)
            {
                SyncDifficultyToClients();
            }
        }
        
        private static void SyncDifficultyToClients()
        {
            try
            {
                // The payload is the single float at index 0. Receivers is Others because the host
                // already holds the value.
                object[] content = new object[] { CurrentDifficulty };
                RaiseEventOptions options = new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others
                };
                // Sent reliably as event 181. Any exception is logged and swallowed, so a failed
                // send leaves clients with their previous value.
                PhotonNetwork.RaiseEvent((byte)181, content, options, SendOptions.SendReliable);
                
                REPOConomyPlugin.Logger.LogInfo($"[Difficulty] 📤 Synced to clients: {CurrentDifficulty:F1}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Difficulty] Sync error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// The bands are fixed 20-point steps that do not depend on DifficultyMaxCap: a score of 31
        /// gives Medium, and 80 or more gives Extreme.
        /// </summary>
        public static string GetDifficultyText()
        {
            if (CurrentDifficulty < 20f) return "Easy";
            else if (CurrentDifficulty < 40f) return "Medium";
            else if (CurrentDifficulty < 60f) return "Hard";
            else if (CurrentDifficulty < 80f) return "Very Hard";
            else return "Extreme";
        }
        
        public static Color GetDifficultyColor()
        {
            // The score as a share of the cap: 0 is green and the cap is red, so 31 out of 100
            // sits 0.31 of the way. Color.Lerp clamps its t to 0..1, so a score above the cap,
            // possible through SetDifficulty, stays pure red.
            float ratio = CurrentDifficulty / REPOConfig.DifficultyMaxCap.Value;
            return Color.Lerp(Color.green, Color.red, ratio);
        }
    }

    /// <summary>
    /// Data for one modifier event: its id, name and description in three languages, category,
    /// type, colour, the callbacks onActivate and onDeactivate, and the ids it conflicts with.
    /// </summary>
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
    /// <summary>
    /// Starts as an empty list, not null, so callers can read it without a null check.
    /// </summary>
    public List<string> conflictsWith = new List<string>();
    
    // 언어별 값 반환 메서드
    public string GetName()
    {
        // Korean is checked before Russian. A blank or whitespace translation, or any other
        // language setting, falls back to name_en, which may itself be null.
        string uiLanguage = REPOConfig.UILanguage.Value;
        
        if (uiLanguage == "Korean" && !string.IsNullOrWhiteSpace(name_ko))
            return name_ko;
        else if (uiLanguage == "Russian" && !string.IsNullOrWhiteSpace(name_ru))
            return name_ru;
        else
            return name_en;
    }
    
    /// <summary>
    /// The same language choice and fallback as GetName, applied to the desc fields.
    /// </summary>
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
    /// <summary>
    /// Plugin entry point. Awake runs the set-up once and leaves the rest of the work to the static
    /// managers and the added components.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class REPOConomyPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "REPOConomyPlus";
        public const string PluginName = "REPOConomyPlus";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// The new modifier hides BaseUnityPlugin.Logger with a static field so static code can
        /// log. It is null until Awake assigns it.
        /// </summary>
        internal static new ManualLogSource Logger;
        public static REPOConomyPlugin Instance;
        internal static Harmony HarmonyInstance;

        private void Awake()
        {
            // Instance and Logger are set first, since every later step may log through them.
            Instance = this;
            Logger = base.Logger;

            // REPOConfig.InitDynamicConfigs must run after the custom economies and the modifiers exist.
            REPOConfig.Init(Config);
            // Runs after REPOConfig.Init, since the seed is read from the config entries that Init
            // binds.
            REPOSeedManager.LoadSeedFromConfig();
            CustomEconomyLoader.LoadCustomEvents();
            REPOEventManager.Initialize();
            REPOConfig.InitDynamicConfigs(Config);

            // The Harmony id is the plugin GUID. PatchAll applies every Harmony patch class in
            // this assembly, EconomyValuePatch among them.
            HarmonyInstance = new Harmony(PluginGuid);
            HarmonyInstance.PatchAll(typeof(REPOConomyPlugin).Assembly);
            ChallengeSaveRenameGuardPatch.TryInstall(HarmonyInstance);
            REPOConomyMod.Menu.REPOUIMenuLibHooks.Install();

            // DontDestroyOnLoad keeps this object and its components alive across scene loads, so
            // they are added only once per game session.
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
            /// <summary>
            /// NotAssigned is 0 and means no economy yet; it is the reset value and
            /// IsEconomyUnlocked rules it out of every pick. Stable is the fallback whenever
            /// nothing else is picked.
            /// </summary>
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

        /// <summary>
        /// The cast in ResetEconomy maps 0, 1 and 2 onto Random, Stable and Volatile, so these
        /// three must keep their order.
        /// </summary>
        public enum PercentRollMode { Random, Stable, Volatile, Dynamic }

        /// <summary>
        /// This field and those below hold the level's economy for the whole process; ResetEconomy
        /// sets them back to their defaults at each Level or Lobby.
        /// </summary>
        public static EconomyType CurrentEconomy = EconomyType.NotAssigned;
        public static CustomEconomyData CurrentCustomEconomy;
        public static bool HasEconomy;
        public static Color CurrentEconomyColor = Color.white;
        /// <summary>
        /// The clamped percent range each valuable's percent is drawn from, for example -4 to 36.
        /// </summary>
        public static float MinPercent;
        public static float MaxPercent;
        /// <summary>
        /// The tier or custom shift on its own, without the base range. It is zero for a custom
        /// economy that gives absolute values, and is sent to clients in the 179 payload.
        /// </summary>
        public static float ClientDeltaMin;
        public static float ClientDeltaMax;
        public static PercentRollMode CurrentRollMode = PercentRollMode.Random;
        /// <summary>
        /// Instance IDs of valuables already scaled this level; the postfix uses HashSet.Add so
        /// each valuable is scaled only once.
        /// </summary>
        public static HashSet<int> ProcessedByEconomy = new HashSet<int>();
        /// <summary>
        /// The scaled value of each valuable, keyed by instance ID.
        /// </summary>
        public static Dictionary<int, float> EconomyAdjustedValues = new Dictionary<int, float>();

        /// <summary>
        /// The shop state starts at NormalPrices and multipliers of 1, which means no change.
        /// </summary>
        public static ShopEconomyType CurrentShopEconomy = ShopEconomyType.NormalPrices;
        public static bool HasShopEconomy;
        public static float ShopPriceMultiplier = 1f;
        public static float ShopUpgradeMultiplier = 1f;
        public static float ShopHealthPackMultiplier = 1f;
        public static float ShopConsumableMultiplier = 1f;

        // Level N is levelsCompleted + 1, so the first level of a run is level 1.
        public static int GetCurrentLevel() => RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1;

        /// <summary>
        /// lang defaults to the UI language. A custom economy is localized; a built-in one gives
        /// its English name, and NotAssigned has no text entry, so it gives null.
        /// </summary>
        public static string GetEconomyName(string lang = null)
        {
            lang ??= REPOConfig.UILanguage.Value;
            var c = CurrentCustomEconomy;
            return c != null ? Localize(lang, c.name_en, c.name_ru, c.name_ko) : GetEconomyNameForId(CurrentEconomy.ToString(), lang);
        }

        public static string GetEconomyFlavor(string lang = null)
        {
            lang ??= REPOConfig.UILanguage.Value;
            var c = CurrentCustomEconomy;
            return c != null ? Localize(lang, c.desc_en, c.desc_ru, c.desc_ko) : GetEconomyFlavorForId(CurrentEconomy.ToString(), lang);
        }

        /// <summary>
        /// Stable is light blue, NotAssigned gets the white fallback, and any other built-in
        /// economy uses the colour of its tier.
        /// </summary>
        public static Color GetEconomyColor() =>
            CurrentCustomEconomy != null ? CustomColor(CurrentCustomEconomy, Color.white) : GetEconomyColorForId(CurrentEconomy.ToString(), Color.white);

        /// <summary>
        /// A built-in economy by its EconomyType name (English texts only), else a custom one by its
        /// id; null for an unknown id, so that callers take their own fallback.
        /// </summary>
        public static string GetEconomyNameForId(string id, string lang)
        {
            // The parse here is case-sensitive. Enum.TryParse also accepts numeric strings, so "3"
            // resolves as the built-in value 3, and an undefined number finds no text and gives
            // null. A custom id equal to a built-in name is read as the built-in one.
            if (Enum.TryParse(id, out EconomyType type)) return EconomyTexts.TryGetValue(type, out var t) ? t.name : null;
            var c = FindCustomEconomy(id);
            return c != null ? Localize(lang, c.name_en, c.name_ru, c.name_ko) : null;
        }

        public static string GetEconomyFlavorForId(string id, string lang)
        {
            if (Enum.TryParse(id, out EconomyType type)) return EconomyTexts.TryGetValue(type, out var t) ? t.flavor : null;
            var c = FindCustomEconomy(id);
            return c != null ? Localize(lang, c.desc_en, c.desc_ru, c.desc_ko) : null;
        }

        public static Color GetEconomyColorForId(string id, Color fallback)
        {
            // TierColors is indexed by the tier's int value, in the order given beside TierDeltas.
            if (Enum.TryParse(id, out EconomyType type))
                return type == EconomyType.Stable ? new Color(0.6f, 0.8f, 1f) : type == EconomyType.NotAssigned ? fallback : TierColors[(int)GetEconomyTier(type)];
            var c = FindCustomEconomy(id);
            return c != null ? CustomColor(c, fallback) : fallback;
        }

        /// <summary>
        /// A custom colour needs at least three components, read as r, g and b; the three-argument
        /// Color constructor sets alpha to 1. Fewer components give the fallback.
        /// </summary>
        private static Color CustomColor(CustomEconomyData c, Color fallback) =>
            c.color != null && c.color.Length >= 3 ? new Color(c.color[0], c.color[1], c.color[2]) : fallback;

        /// <summary>
        /// Called by EconomyController once per Level or Lobby. Every peer clears the level's state
        /// (the modifiers' patches included) and takes its roll mode from the config; only the host
        /// starts the level, and only in a level: the reward unlock, the difficulty and the block
        /// display first, as the picks read them, then the modifiers, the economy, the syncs
        /// (179, 183, 182, 185, 186), and last the challenge progress. Clients wait for the host.
        /// </summary>
        public static void ResetEconomy()
        {
            // Runs on every peer before anything else, so the previous level's modifier patches
            // and scaled-valuable records do not carry over.
            REPOEventPatchesReset.ResetAll();
            ProcessedByEconomy.Clear();
            EconomyAdjustedValues.Clear();
            CurrentEconomy = EconomyType.NotAssigned;
            CurrentCustomEconomy = null;
            HasEconomy = false;
            CurrentEconomyColor = Color.white;
            MinPercent = MaxPercent = ClientDeltaMin = ClientDeltaMax = 0f;
            // The parse is case-sensitive, and an unknown string gives Random. With Dynamic, level
            // 3 gives 3 % 3 = 0 (Random), level 4 gives Stable, and level 5 gives Volatile.
            CurrentRollMode = Enum.TryParse(REPOConfig.RollMode.Value, out PercentRollMode mode) ? mode : PercentRollMode.Random;
            // Dynamic picks Random, Stable or Volatile by the level number, alike on every peer.
            if (CurrentRollMode == PercentRollMode.Dynamic) CurrentRollMode = (PercentRollMode)(GetCurrentLevel() % 3);

            // Clients, and the host in a lobby, stop here with HasEconomy false, so no value is
            // scaled until an economy is set.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            int level = GetCurrentLevel();
            // These three run before the picks, which read the reward unlock, the difficulty and
            // the block display.
            LevelMilestoneRewardManager.TryUnlockLevel100Pack(level);
            REPODifficultyManager.CalculateDifficulty();
            REPOBlackMarketManager.BeginLevelRoll();
            // Modifiers are picked only from ModifierStartLevel on; below that, false is passed.
            REPOEventManager.PickEvents(level >= REPOConfig.ModifierStartLevel.Value);
            // A challenge's preset economy replaces the roll (ChallengeManager calls ApplyChallengeEconomy).
            bool forced = false;
            // When a preset applies, forced stays false, so a preset economy is still counted
            // below. Otherwise the seed XORs the run hash with the level times a constant and
            // another constant; the same run seed and level then give the same draw sequence, and
            // the same pick as long as the config, unlocks and blocks match.
            if (!ChallengeManager.TryApplyEconomyPreset())
            {
                // Seeded as the shop economy is, so the same run seed and level give the same economy.
                forced = RollEconomy(new System.Random(REPOSeedManager.GetCurrentHash() ^ (level * 19349663) ^ 179179));
            }
            // The host's own record of the economy, as clients keep it when the 179 arrives; a
            // forced one is not counted, as forced modifiers and shop economies are not.
            string econId = CurrentCustomEconomy != null ? CurrentCustomEconomy.id : CurrentEconomy.ToString();
            // The ?. skips tracking when EnsureInstance gives null. The name and flavor are taken
            // in the UI language.
            if (!forced) REPOConomyMod.Stats.REPOStatsManager.EnsureInstance()?.TrackEconomyOccurrence(econId, GetEconomyName(null), GetEconomyFlavor(null), CurrentEconomyColor, level);
            // Noted even for a forced economy, unlike the tracking above.
            REPOBlackMarketManager.NoteEconomySeen(econId);
            SyncEconomyToClients();
            REPOBlackMarketManager.ConsumePendingBlocksAfterGeneration();
            REPOConomyNetworkHandler.SyncUpgradesMultiplierToClients();
            REPOConomyNetworkHandler.SyncScalingToClients();
            REPOConomyNetworkHandler.SyncSeedToClients(REPOSeedManager.CurrentSeed);
            // The challenge progress starts only after the economy and every sync above are done.
            ChallengeManager.OnLevelStarted(level);
        }

        /// <summary>
        /// Runs through SetEconomy, so a challenge economy gets the same level-scaled range as a
        /// rolled one.
        /// </summary>
        public static void ApplyChallengeEconomy(EconomyType type)
        {
            SetEconomy(type, null);
        }

        /// <summary>
        /// Stable below EconomyStartLevel or with NoRandomEconomy. Otherwise forced entries win
        /// ("Enable X" / "Enable Custom id" in Force Economies, one of them at random); else the
        /// EconomyChance roll falls to Stable, or picks vanilla or custom (CustomEconomyChance, or
        /// 50/50) and one enabled, unlocked economy of that kind. As for the shop, a black-market
        /// block stops the economy it names and is spent; nothing left gives Stable. Returns
        /// whether a forced entry was picked.
        /// </summary>
        private static bool RollEconomy(System.Random rng)
        {
            // Below EventStartLevel, or with ForceStableEconomy set, the level is Stable and
            // counts as not forced.
            if (GetCurrentLevel() < REPOConfig.EventStartLevel.Value || REPOConfig.ForceStableEconomy.Value)
            {
                SetEconomy(EconomyType.Stable, null);
                return false;
            }

            var vanilla = new List<EconomyType>();
            var custom = new List<CustomEconomyData>();
            // Keys take the form "Enable Custom <id>" (14 characters of prefix) or "Enable
            // <EconomyType>" (7). The custom prefix is checked first because it also starts with
            // "Enable ". The enum parse ignores case, so "Enable bullrun" gives BullRun.
            foreach (var kvp in REPOConfig.ForceEconomy)
            {
                if (kvp.Value == null || !kvp.Value.Value) continue;
                string key = (kvp.Key ?? string.Empty).Trim();
                var c = key.StartsWith("Enable Custom ", StringComparison.OrdinalIgnoreCase) ? FindCustomEconomy(key.Substring(14).Trim()) : null;
                // A custom entry that is found but blocked is dropped: the else branch needs c to
                // be null, so it is not tried as a built-in. Each block check that succeeds spends
                // that block, even on forced entries.
                if (c != null && !IsEconomyBlocked(c.id, c.name_en))
                    custom.Add(c);
                else if (c == null && key.StartsWith("Enable ", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse(key.Substring(7).Trim(), true, out EconomyType t) && IsEconomyUnlocked(t) && !IsEconomyBlocked(t))
                    vanilla.Add(t);
            }

            // Any forced entry that survives skips the chance roll and the general pools.
            bool forced = vanilla.Count + custom.Count > 0;
            if (!forced)
            {
                // Next(1, 101) gives 1 to 100. With EventChance 70, a roll of 71 to 100 gives
                // Stable, so 30% of levels are Stable.
                if (REPOConfig.UseEventChance.Value && rng.Next(1, 101) > REPOConfig.EventChance.Value)
                {
                    SetEconomy(EconomyType.Stable, null);
                    return false;
                }
                // Every enum value except Stable that is unlocked and enabled; NotAssigned is kept
                // out by IsEconomyUnlocked.
                if (!REPOConfig.DisableVanillaEvents.Value)
                    vanilla.AddRange(((EconomyType[])Enum.GetValues(typeof(EconomyType))).Where(t => t != EconomyType.Stable && IsEconomyUnlocked(t) && REPOConfig.IsEconomyEnabled(t)));
                // Custom economies are filtered only by their enabled setting; blocks are checked
                // when one is drawn below.
                if (REPOConfig.EnableCustomEvents.Value)
                    custom.AddRange(CustomEconomyLoader.CustomEvents.Where(c => REPOConfig.IsCustomEconomyEnabled(c.id)));
            }

            // Forced picks weight each kind by its count: with 3 vanilla and 1 custom, Next(4)
            // must give 3, so custom wins 1 time in 4. Otherwise custom wins with
            // CustomEventChance when both chance settings are on, or on a coin flip. An empty pool
            // of one kind always sends the pick to the other.
            bool useCustom = custom.Count > 0 && (vanilla.Count == 0 || (forced ? rng.Next(vanilla.Count + custom.Count) >= vanilla.Count
                : REPOConfig.UseEventChance.Value && REPOConfig.UseCustomEventChance.Value ? rng.Next(1, 101) <= REPOConfig.CustomEventChance.Value
                : rng.Next(2) == 0));
            // Forced picks had their blocks checked above; a blocked random pick is dropped and the pick repeats.
            while (useCustom && custom.Count > 0)
            {
                // Each removal changes how many draws follow, so the pick stays reproducible only
                // if every peer and run has the same pools and blocks. Once a kind is chosen the
                // other kind is not tried; if all of its entries are blocked, the level falls to
                // Stable below.
                int i = rng.Next(custom.Count);
                if (forced || !IsEconomyBlocked(custom[i].id, custom[i].name_en)) { SetEconomy(EconomyType.Stable, custom[i]); return forced; }
                custom.RemoveAt(i);
            }
            while (!useCustom && vanilla.Count > 0)
            {
                int i = rng.Next(vanilla.Count);
                if (forced || !IsEconomyBlocked(vanilla[i])) { SetEconomy(vanilla[i], null); return forced; }
                vanilla.RemoveAt(i);
            }
            Logger.LogInfo("[Economy] No economy left to pick, using Stable.");
            SetEconomy(EconomyType.Stable, null);
            return false;
        }

        /// <summary>
        /// NotAssigned is never picked; challenge reward economies need their unlock, and level-100
        /// reward economies need the level-100 unlock.
        /// </summary>
        private static bool IsEconomyUnlocked(EconomyType t) => t != EconomyType.NotAssigned
            && !(ChallengeManager.IsChallengeRewardEconomy(t) && !ChallengeManager.IsRewardEconomyUnlocked(t))
            && !(LevelMilestoneRewardManager.IsRewardEconomy(t) && !LevelMilestoneRewardManager.IsLevel100Unlocked());

        /// <summary>
        /// Checks the block by the enum name and the English display name, and spends the block
        /// when one matches.
        /// </summary>
        private static bool IsEconomyBlocked(EconomyType t) => IsEconomyBlocked(t.ToString(), GetEconomyNameForId(t.ToString(), "English"));

        private static bool IsEconomyBlocked(string id, string name)
        {
            if (!REPOBlackMarketManager.TryConsumeEconomyBlock(id, name)) return false;
            Logger.LogInfo($"[Economy] Black market prevented economy: {id}");
            return true;
        }

        /// <summary>
        /// The percent range of the level: the base range (DefaultBaseMin below zero, DefaultBaseMax
        /// above, widened by LevelScaleMin/Max for each level after the first) moved by the
        /// economy's tier, or by a custom economy's min/max when it uses deltas; a custom economy
        /// without deltas gives its min/max as they are. Both ends are clamped to
        /// -ClampMinLimit..ClampMaxLimit.
        /// </summary>
        private static void SetEconomy(EconomyType type, CustomEconomyData custom)
        {
            // Example for level 3, a Good tier delta of (10, 20), DefaultBaseMin 10, LevelScaleMin
            // 2, DefaultBaseMax 10 and LevelScaleMax 3: min = 10 - (10 + 2 * 2) = -4 and max = 20
            // + 10 + 3 * 2 = 36. The base minimum is subtracted, so a larger DefaultBaseMin lowers
            // the bottom of the range.
            int steps = GetCurrentLevel() - 1;
            Vector2 delta = custom != null ? new Vector2(custom.min, custom.max) : type == EconomyType.Stable ? Vector2.zero : TierDeltas[(int)GetEconomyTier(type)];
            // An absolute custom economy uses its min and max unchanged and sends zero deltas.
            bool absolute = custom != null && !custom.useDelta;
            float min = absolute ? custom.min : delta.x - (REPOConfig.DefaultBaseMin.Value + REPOConfig.LevelScaleMin.Value * steps);
            float max = absolute ? custom.max : delta.y + REPOConfig.DefaultBaseMax.Value + REPOConfig.LevelScaleMax.Value * steps;

            // A custom economy shows as Stable underneath, as the clients' 179 handler sets it.
            CurrentEconomy = custom != null ? EconomyType.Stable : type;
            CurrentCustomEconomy = custom;
            ClientDeltaMin = absolute ? 0f : delta.x;
            ClientDeltaMax = absolute ? 0f : delta.y;
            // The lower bound is the negative of MinClampLimit. With limits of 50 and 100, the
            // range -4 to 36 passes through unchanged.
            MinPercent = Mathf.Clamp(min, -REPOConfig.MinClampLimit.Value, REPOConfig.MaxClampLimit.Value);
            MaxPercent = Mathf.Clamp(max, -REPOConfig.MinClampLimit.Value, REPOConfig.MaxClampLimit.Value);
            // Read after CurrentCustomEconomy is assigned, so a custom economy's own colour is
            // used.
            CurrentEconomyColor = GetEconomyColor();
            HasEconomy = true;
            Logger.LogInfo($"[Economy] Level {GetCurrentLevel()}: {custom?.id ?? type.ToString()} ({MinPercent:+0.##;-0.##;0}% .. {MaxPercent:+0.##;-0.##;0}%, {CurrentRollMode})");
        }

        /// <summary>
        /// Payload as REPOConomyNetworkHandler.HandleEconomySync reads it: [0] EconomyType or -1
        /// for a custom economy, [1..2] percent range, [3..4] deltas, and for a custom economy
        /// [5] id, [6..7] name en/ru, [8..9] description en/ru, [10..12] colour.
        /// </summary>
        private static void SyncEconomyToClients()
        {
            // Only the master client sends, so a singleplayer game raises neither 179 nor 183.
            if (!PhotonNetwork.IsMasterClient) return;
            var c = CurrentCustomEconomy;
            // The built-in payload has 5 entries and the custom one 13. The Korean texts are not
            // included, and the colour goes out as the resolved r, g and b floats.
            object[] data = c == null
                ? new object[] { (int)CurrentEconomy, MinPercent, MaxPercent, ClientDeltaMin, ClientDeltaMax }
                : new object[] { -1, MinPercent, MaxPercent, ClientDeltaMin, ClientDeltaMax, c.id, c.name_en, c.name_ru, c.desc_en, c.desc_ru,
                    CurrentEconomyColor.r, CurrentEconomyColor.g, CurrentEconomyColor.b };
            PhotonNetwork.RaiseEvent(179, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // 183 goes to everyone, the host included: its handler opens the economy menu once per level.
            PhotonNetwork.RaiseEvent(183, null, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        /// <summary>
        /// One valuable's percent, drawn from UnityEngine.Random inside the seeded window of
        /// ValuableObjectSeededPatch, so every peer draws the same. Random is flat, Stable a bell
        /// around the middle, Volatile the bell shifted by half so it piles up at both ends.
        /// UseTwoStepPercentRoll draws a fall and a rise apart from the zero point (kept inside the
        /// range): base - rollMin + rollMax.
        /// </summary>
        internal static float RollValuePercent()
        {
            // With one draw, a range of -4 to 36 and a draw of 0.5, the percent is 16.
            if (!REPOConfig.UseSeparateModifiers.Value) return Mathf.Lerp(MinPercent, MaxPercent, DrawRoll());
            // Zero clamped into the range is the split point, so a range of 5 to 30 splits at 5.
            // Example for -4 to 36 with draws 0.25 and 0.5: 0 - 4 * 0.25 + 36 * 0.5 = 17. The
            // result always stays within min and max.
            float b = Mathf.Clamp(0f, MinPercent, MaxPercent);
            return b - (b - MinPercent) * DrawRoll() + (MaxPercent - b) * DrawRoll();
        }

        private static float DrawRoll()
        {
            // Random mode uses one value and the other modes use three, so peers draw the same
            // sequence only when their modes match.
            float t = UnityEngine.Random.value;
            if (CurrentRollMode == PercentRollMode.Random) return t;
            float bell = (t + UnityEngine.Random.value + UnityEngine.Random.value) / 3f;
            // Volatile moves the bell's middle to the ends: a bell of 0.5 becomes 0.0 and 0.2
            // becomes 0.7.
            return CurrentRollMode == PercentRollMode.Stable ? bell : (bell + 0.5f) % 1f;
        }

        /// <summary>
        /// Russian is checked before Korean here, the reverse of GameEvent; a blank translation
        /// falls back to English.
        /// </summary>
        private static string Localize(string lang, string en, string ru, string ko) =>
            lang == "Russian" && !string.IsNullOrWhiteSpace(ru) ? ru : lang == "Korean" && !string.IsNullOrWhiteSpace(ko) ? ko : en;

        /// <summary>
        /// The first entry with an exact, case-sensitive id match; null entries are skipped, and no
        /// match gives null.
        /// </summary>
        private static CustomEconomyData FindCustomEconomy(string id) =>
            CustomEconomyLoader.CustomEvents.FirstOrDefault(c => c != null && c.id == id);

        // The tier of the black market's sets; reward economies those sets leave Neutral count as Good.
        private static EventType GetEconomyTier(EconomyType type)
        {
            // The black market's set gives the tier by the enum name.
            EventType tier = REPOBlackMarketManager.GetEconomyTier(type.ToString());
            return tier == EventType.Neutral && ChallengeManager.IsChallengeRewardEconomy(type) ? EventType.Good : tier;
        }

        // Indexed by EventType: VeryGood, Good, Neutral, Bad, VeryBad. Deltas are added to the base range's ends.
        private static readonly Vector2[] TierDeltas = { new Vector2(25f, 40f), new Vector2(10f, 20f), new Vector2(-15f, 15f), new Vector2(-20f, -12f), new Vector2(-40f, -30f) };
        /// <summary>
        /// Uses the same tier order as TierDeltas, from green for VeryGood to red for VeryBad.
        /// </summary>
        private static readonly Color[] TierColors = { new Color(0.2f, 1f, 0.45f), new Color(0.55f, 0.9f, 0.35f), new Color(0.95f, 0.8f, 0.3f), new Color(1f, 0.5f, 0.2f), new Color(0.9f, 0.15f, 0.15f) };

        /// <summary>
        /// English texts only. NotAssigned has no entry, so its name and flavor are null.
        /// </summary>
        private static readonly Dictionary<EconomyType, (string name, string flavor)> EconomyTexts = new Dictionary<EconomyType, (string, string)>
        {
            [EconomyType.Stable] = ("Stable Economy", "Prices move within their usual range."),
            [EconomyType.CrashAndBurn] = ("Crash and Burn", "The market is on fire and so is your loot's value."),
            [EconomyType.MarketKraken] = ("Market Kraken", "Something huge drags every price into the deep."),
            [EconomyType.CommonCrash] = ("Common Crash", "An ordinary crash, with ordinary ruin."),
            [EconomyType.FlashCrash] = ("Flash Crash", "Prices fell through the floor in seconds."),
            [EconomyType.EtherCrash] = ("Ether Crash", "Digital fortunes evaporate, and so does demand."),
            [EconomyType.CometCrash] = ("Comet Crash", "A falling star took the market with it."),
            [EconomyType.CrystalCrash] = ("Crystal Crash", "Shiny things are suddenly worth very little."),
            [EconomyType.EchoCrash] = ("Echo Crash", "Last crash's echo is still knocking prices down."),
            [EconomyType.Deflation] = ("Deflation", "Money is scarce and buyers pay less for everything."),
            [EconomyType.MysticDeflation] = ("Mystic Deflation", "Nobody knows why, but value keeps shrinking."),
            [EconomyType.LateDeflation] = ("Late Deflation", "The slump arrived late and stayed."),
            [EconomyType.DeflationDip] = ("Deflation Dip", "A deep dip in what buyers will pay."),
            [EconomyType.BearTrap] = ("Bear Trap", "The bears are in charge and they bite."),
            [EconomyType.MarketDrain] = ("Market Drain", "Value drains out of every deal."),
            [EconomyType.PennyPinch] = ("Penny Pinch", "Buyers haggle over every cent."),
            [EconomyType.DumpsterDive] = ("Dumpster Dive", "Your treasures are priced like trash."),
            [EconomyType.FoolsGold] = ("Fool's Gold", "It glitters, but nobody pays for it."),
            [EconomyType.CoinDecay] = ("Coin Decay", "Money rots, and prices rot with it."),
            [EconomyType.TaxAudit] = ("Tax Audit", "The taxman takes a heavy cut."),
            [EconomyType.TaxFrenzy] = ("Tax Frenzy", "New taxes on everything you haul."),
            [EconomyType.ScamSeason] = ("Scam Season", "Buyers assume it's all fake and pay accordingly."),
            [EconomyType.SupplyShortage] = ("Supply Shortage", "No buyers' money left to go around."),
            [EconomyType.SupplyGlut] = ("Supply Glut", "Too much loot on the market drives prices down."),
            [EconomyType.AssetDump] = ("Asset Dump", "Everyone is selling, nobody is buying."),
            [EconomyType.HoardersHavoc] = ("Hoarder's Havoc", "Hoarders flood the market with their stock."),
            [EconomyType.BlackoutSale] = ("Blackout Sale", "Lights out, prices down."),
            [EconomyType.SuddenDrop] = ("Sudden Drop", "Prices slipped when nobody was looking."),
            [EconomyType.PanicSale] = ("Panic Sale", "Sellers panic and undercut each other."),
            [EconomyType.PriceCascade] = ("Price Cascade", "One drop leads to another."),
            [EconomyType.BargainHunt] = ("Bargain Hunt", "Buyers only want a bargain."),
            [EconomyType.FalseDemand] = ("False Demand", "The demand turned out to be a rumour."),
            [EconomyType.SilentDip] = ("Silent Dip", "A quiet, steady dip in value."),
            [EconomyType.InflationEbb] = ("Inflation Ebb", "The boom is ebbing away."),
            [EconomyType.BargainBlitz] = ("Bargain Blitz", "Discounts everywhere drag prices down."),
            [EconomyType.Clearance] = ("Clearance", "Everything must go, cheaply."),
            [EconomyType.BubbleBurst] = ("Bubble Burst", "The bubble popped."),
            [EconomyType.CrystalBubble] = ("Crystal Bubble", "The crystal craze has cracked."),
            [EconomyType.SpeculationBubble] = ("Speculation Bubble", "Speculators pulled out and left prices low."),
            [EconomyType.PanicBuying] = ("Panic Buying", "Buyers spent it all elsewhere."),
            [EconomyType.CollectorsVoid] = ("Collector's Void", "The collectors have gone quiet."),
            [EconomyType.VoidMarket] = ("Void Market", "The market stares back, empty."),
            [EconomyType.AuroraBust] = ("Aurora Bust", "The bright days are over."),
            [EconomyType.BlackMarketSurge] = ("Black Market Surge", "Shady buyers make prices swing both ways."),
            [EconomyType.Turbulence] = ("Turbulence", "Prices shake up and down without warning."),
            [EconomyType.MarketEclipse] = ("Market Eclipse", "Nobody can see where prices are going."),
            [EconomyType.ValueVortex] = ("Value Vortex", "Values spin wildly around their worth."),
            [EconomyType.Inflation] = ("Inflation", "Money is worth less, loot is worth more."),
            [EconomyType.SyntheticDemand] = ("Synthetic Demand", "Somebody is buying everything, for now."),
            [EconomyType.InflationSpike] = ("Inflation Spike", "A sharp rise in what buyers pay."),
            [EconomyType.PriceSpike] = ("Price Spike", "Prices jump up for a while."),
            [EconomyType.TreasureRush] = ("Treasure Rush", "Every treasure hunter's dream market."),
            [EconomyType.GoldenHour] = ("Golden Hour", "Everything shines and sells for more."),
            [EconomyType.RareBoom] = ("Rare Boom", "Rare items are in huge demand."),
            [EconomyType.MarketBoom] = ("Market Boom", "The market is booming."),
            [EconomyType.BullRun] = ("Bull Run", "The bulls charge and prices follow."),
            [EconomyType.ExtraProfit] = ("Extra Profit", "Every haul pays a little extra."),
            [EconomyType.CenturionMarket] = ("Centurion Market", "Level 100 reward: a market fit for veterans."),
            [EconomyType.CloneLotteryJackpot] = ("Clone Lottery Jackpot", "Challenge reward: the clone lottery paid out."),
            [EconomyType.LuxuryHunt] = ("Luxury Hunt", "Buyers want luxury and pay for it."),
            [EconomyType.ResourceRush] = ("Resource Rush", "Everything you carry is in demand."),
            [EconomyType.EchoOfWealth] = ("Echo of Wealth", "Old riches echo through every price."),
            [EconomyType.GlitchedGoldrush] = ("Glitched Goldrush", "A glitch in the market, in your favour."),
            [EconomyType.JackpotMirage] = ("Jackpot Mirage", "The jackpot looks real, and so do the prices."),
            [EconomyType.CryptoSurge] = ("Crypto Surge", "New money floods in."),
            [EconomyType.PriceSurge] = ("Price Surge", "Prices surge across the board."),
            [EconomyType.DemandSpike] = ("Demand Spike", "Buyers can't get enough."),
            [EconomyType.MarketRebound] = ("Market Rebound", "The market bounced back hard."),
            [EconomyType.ConsumerConfidence] = ("Consumer Confidence", "Buyers feel rich and spend freely."),
            [EconomyType.GlassBankDividend] = ("Glass Bank Dividend", "Challenge reward: the glass bank pays its dividend."),
            [EconomyType.PitContractInsurance] = ("Pit Contract Insurance", "Challenge reward: the pit contract's insurance pays out."),
            [EconomyType.StormRunnerSurge] = ("Storm Runner Surge", "Challenge reward: the storm lifts prices."),
            [EconomyType.SilentDebtEclipse] = ("Silent Debt Eclipse", "Challenge reward: the debt is paid and prices rise."),
            [EconomyType.MagnetShiftVortex] = ("Magnet Shift Vortex", "Challenge reward: the vortex pulls prices up."),
            [EconomyType.LastInvoiceJudgement] = ("Last Invoice Judgement", "Challenge reward: the final invoice is in your favour."),
        };
    }

    /// <summary>
    /// Scales each valuable's value once by the level economy's percent and the challenge reward
    /// multiplier. Normal priority puts it after ValuableObjectSeededPatch's prefix and before
    /// both the Low postfixes that need ProcessedByEconomy and the Last one that restores Random,
    /// so the percent is drawn from the seeded sequence.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class EconomyValuePatch
    {
        /// <summary>
        /// FI_set reads the flag that tells whether the valuable's value has been set yet.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly System.Reflection.FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly System.Reflection.FieldInfo FI_set = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");

        private static void Postfix(ValuableObject __instance)
        {
            // Skipped without an economy, outside a level, or before the value is set.
            if (!REPOConomyPlugin.HasEconomy || !SemiFunc.RunIsLevel() || !(bool)FI_set.GetValue(__instance)) return;
            int id = __instance.GetInstanceID();
            // Add returns false for an ID already present, so later calls for the same valuable
            // leave its value alone.
            if (!REPOConomyPlugin.ProcessedByEconomy.Add(id)) return;

            float val = (float)FI_val.GetValue(__instance);
            float percent = REPOConomyPlugin.RollValuePercent();
            // Example: a value of 1000 with +16% and a challenge multiplier of 1.5 gives 1000 *
            // 1.16 * 1.5 = 1740, rounded to a whole number. A percent of -100 gives 0.
            float scaled = Mathf.Round(val * (1f + percent / 100f) * REPOEventManager.GetChallengeRewardValueMultiplier());
            FI_val.SetValue(__instance, scaled);
            // The original follows, so break losses are taken from the economy's value.
            FI_orig.SetValue(__instance, scaled);
            // Kept under the instance ID for later lookup of the economy-scaled value.
            REPOConomyPlugin.EconomyAdjustedValues[id] = scaled;
            REPOConomyPlugin.Logger.LogInfo($"[Economy] {__instance.gameObject.name}: {val:F0} -> {scaled:F0} ({percent:+0.##;-0.##;0}%)");
        }

        // Last, once the value modifiers have run: the map's valuables as their values now stand.
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void LogTotalMapValue(ValuableObject __instance)
        {
            // Runs for every value-set call on a processed valuable, so the total is logged once
            // per valuable, each time with the sum of the current values as they stand then.
            if (REPOConfig.ShowTotalMapValue.Value && REPOConomyPlugin.ProcessedByEconomy.Contains(__instance.GetInstanceID()))
                REPOConomyPlugin.Logger.LogInfo($"[Economy] Total map value: {ValuableDirector.instance.valuableList.Where(v => v != null).Sum(v => (float)FI_val.GetValue(v)):F0}");
        }
    }
}
