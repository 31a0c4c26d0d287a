/*
 * Holds the mod's process-wide event state: the lists of all, active and forced events, plus many
 * public static flags and multipliers that say which modifiers are in force. ResetMultipliers sets
 * the multipliers back to 1, the kill counter to 0, each flag it lists to false and the size
 * restriction to null. It leaves the event lists and scale tables alone. HasEvent and the reward
 * multiplier look up ActiveEvents by id, and the pool check asks the challenge and milestone
 * managers whether a reward modifier may appear. A Harmony postfix on EnemyDirector.AmountSetup
 * scales the host's enemy count by EnemySpawnMultiplier and pads the spawn list to match.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOConomyMod;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace REPOConomyMod
{
  public static partial class REPOEventManager
  {
    // All available events (stored in base values)
    public static List<GameEvent> AllEvents = new List<GameEvent>();

    // Currently active events
    public static List<GameEvent> ActiveEvents = new List<GameEvent>();

    // Forced events for next extraction
    public static List<GameEvent> ForcedEvents = new List<GameEvent>();

    // Enemy modifiers
    public static float EnemySpeedMultiplier = 1f;
    /// <summary>
    /// Patch_EnemyHorde does nothing while this is exactly 1f and otherwise scales EnemyDirector's
    /// totalAmount by it. Values below 1 lower the total without trimming the enemy list.
    /// </summary>
    public static float EnemySpawnMultiplier = 1f; // RIESGO #1: Hordas de enemigos
    public static bool EnemiesInvisible = false;
    public static bool EnemiesPacifist = false;

    // Player modifiers
    public static float PlayerSpeedMultiplier = 1f;
    public static float PlayerHealthMultiplier = 1f;
    public static bool PlayersInvisible = false;
    public static bool GoldenTouch = false; // RIESGO #11
    public static bool InvertedControls = false; // RIESGO #12
    public static bool FoggyVision = false;

    // RIESGO #27: Eventos aleatorios
    public static bool RandomBoosts = false; // Cada X segundos da buff aleatorio
    public static bool HealthRegeneration = false; // Regeneración gradual de vida

    // === RIESGO ===
    public static bool FrozenEnemies = false;
    public static bool MagneticValuables = false;
    public static bool ToxicAir = false;
    public static bool EnemyMultiplication = false;
    public static bool SuperJump = false;
    public static bool NightVision = false;
    public static bool LuckyFind = false;
    public static bool StickyFeet = false;
    public static bool TimeWarp = false;

    // === HARDCORE ===
    public static bool InfiniteAmmo = false;
    public static bool OneHitKill = false;
    public static bool OneHitKillPlayers = false;
    public static bool HealthVampire = false;
    /// <summary>
    /// ResetMultipliers restores this to 1 together with the other multipliers.
    /// </summary>
    public static float ValuableCountMultiplier = 1f;
    public static bool ExtractionRush = false;
    public static bool ExtractionMagnet = false;
    public static bool ExtractionShield = false;
    public static bool ExtractionChaos = false;
    public static bool SingleExtraction = false;

    // === INTENSOS ===
    public static bool DoublePlayerDamage = false;
    public static bool DoubleEnemyHealth = false;
    public static bool HalfPlayerDamage = false;
    public static bool DoubleEnemyDamage = false;

    // === CAOS ===
    public static bool ValuablesUnbreakable = false;
    public static bool ValuablesFragile = false;
    public static bool FeatherWeight = false;
    public static bool HeavyBurden = false;
    public static bool EnemyHeavyWeight = false;
    public static bool EnemyLightWeight = false;
    public static bool EnemiesFasterOnKill = false;
    /// <summary>
    /// ResetMultipliers returns this to 1 and the count below to 0, so both restart together.
    /// </summary>
    public static float EnemiesFasterOnKillMultiplier = 1f;
    public static int EnemiesFasterOnKillCount = 0;
    public static bool CriticalHits = false;

    // === MENOR RIESGO ALTA RECOMPENSA ===
    public static bool InstantRespawn = false;
    public static bool PersistentEnemies = false;
    public static bool ExplosiveValuables = false;
    public static bool SlipperyChaos = false;
    public static bool ZeroGravityLoot = false;
    public static bool PhantomObjects = false;
    public static bool BouncyHavoc = false;
    public static bool ScaleInCart = false;
    public static bool HotPotato = false;
    public static bool UnbreakableDoors = false;
    public static bool PlayerRevival = false;
    public static bool ShrinkExtractionValuables = false;
    public static bool EnemiesOmniscient = false;
    public static bool BossFight = false;
    public static bool TooQuiet = false;
    public static bool InvincibleHorror = false;
    public static bool PitImmunity = false;
    public static bool EnemiesPitImmunity = false;

    // === ULTRA EXTREMO ===
    public static bool UnstableGrabbing = false;
    public static bool NoOvercharge = false;
    public static bool LevelGlitch = false;
    public static bool SettleItInSmash = false;
    public static bool FoundMap = false;

    // === MODIFICADORES SUPER COOL ===
    public static string SelectedSizeRestriction = null; // "tiny", "small", "medium", "big", "wide", "tall", "verytall", as Patch_ValuableSpawn_Override compares them
    public static bool SuperRecoil = false;
    public static bool JammingGuns = false;
    public static bool CheapBatteries = false;
    public static bool ExplosiveTumble = false;
    public static bool GlassBones = false;
    public static bool SlipperyHands = false;
    public static bool GiantPlayer = false;
    public static bool TinyPlayer = false;
    public static bool WeakArms = false;
    public static bool StrongArms = false;
    public static bool Earthquake = false;
    public static bool NoJump = false;
    public static bool TotalDarkness = false;
    public static bool KamikazeEnemies = false;
    public static bool RegeneratingEnemies = false;
    public static bool TeleportingEnemies = false;
    public static bool ShadowClones = false;
    public static bool DangerousValuables = false;
    public static bool CloakedValuables = false;
    public static bool RunawayValuables = false;
    public static bool Dodge = false;
    public static bool AlarmSystem = false;
    public static bool EnemyTouchShock = false;

    // === DIFFICULTY EVENT MODIFIERS ===
    public static bool WoundedFury = false;
    public static bool Executioner = false;
    public static bool LifestealStrikes = false;
    public static bool LastBreath = false;
    public static bool Thorns = false;
    public static bool GlassEnemies = false;
    public static bool BountifulKills = false;
    public static bool TaxSeason = false;
    public static bool RiskReward = false;
    public static bool Bloodthirst = false;
    public static bool IronWill = false;
    public static bool GuardianShield = false;
    public static bool DamageWard = false;
    public static bool TitansVigor = false;
    public static bool RegenerationAura = false;
    public static bool BloodthirstyHealer = false;
    public static bool BerserkersResolve = false;
    public static bool ExecutionersEdge = false;
    public static bool LastStand = false;
    public static bool SecondWind = false;
    public static bool FirstStrike = false;
    public static bool AdrenalineSurge = false;
    public static bool Brawler = false;
    public static bool Toughened = false;
    public static bool Frailty = false;
    public static bool Feeble = false;
    public static bool GlassJaw = false;
    public static bool PainAmplifier = false;
    public static bool AdrenalineCrash = false;
    public static bool Exhausted = false;
    public static bool RecoilStrikes = false;
    public static bool Vulnerable = false;
    public static bool SoulDrain = false;
    public static bool Crippled = false;
    public static bool CowardsCurse = false;
    public static bool FaintHeart = false;
    public static bool SlowHealing = false;
    public static bool SluggishRecovery = false;
    public static bool AchillesHeel = false;
    public static bool StageFright = false;
    public static bool ThinSkin = false;
    public static bool RecklessSwings = false;
    public static bool SoftBlows = false;
    public static bool Fumble = false;
    public static bool RecklessPower = false;
    public static bool VampiricPact = false;
    public static bool AdrenalineCycle = false;
    public static bool Gambler = false;
    public static bool CoinFlipDefense = false;
    public static bool BerserkersBargain = false;
    public static bool BloodPrice = false;
    public static bool Equalizer = false;
    public static bool TugOfWar = false;
    public static bool Pendulum = false;
    public static bool JuggernautEnemies = false;
    public static bool ArmoredHides = false;
    public static bool BrutalEnemies = false;
    public static bool ThornedEnemies = false;
    public static bool HardenedCores = false;
    public static bool DeathThroes = false;
    public static bool PlagueBearers = false;
    public static bool PackTactics = false;
    public static bool PhaseShield = false;
    public static bool VengefulHorde = false;
    public static bool PaperEnemies = false;
    public static bool BrittleBonesEnemies = false;
    public static bool FeebleFoes = false;
    public static bool GoldenEnemies = false;
    public static bool SelfDestructEnemies = false;
    public static bool ExposedCores = false;
    public static bool BleedingEnemies = false;
    public static bool GlassJawEnemies = false;
    public static bool ExposedWeakpoint = false;
    public static bool Lootsplosion = false;
    public static bool ToughSkin = false;
    public static bool BulkyEnemies = false;
    public static bool AggressiveEnemies = false;
    public static bool ResilientCores = false;
    public static bool QuickRecovery = false;
    public static bool HardyEnemies = false;
    public static bool SecondSkin = false;
    public static bool VengefulSparks = false;
    public static bool PackInstinct = false;
    public static bool EvasiveEnemies = false;
    public static bool BerserkerEnemies = false;
    public static bool GlassCannonEnemies = false;
    public static bool ErraticEnemies = false;
    public static bool GamblingFoes = false;
    public static bool VampiricFoes = false;
    public static bool AdaptiveEnemies = false;
    public static bool VolatileCores = false;
    public static bool EnragedOnHit = false;
    public static bool ScavengerEnemies = false;
    public static bool ToughLove = false;
    public static bool SoftTargets = false;
    public static bool FrailEnemies = false;
    public static bool ClumsyEnemies = false;
    public static bool SoftSpot = false;
    public static bool StumblingEnemies = false;
    public static bool GenerousKills = false;
    public static bool SoulHarvest = false;
    public static bool BrittleShells = false;
    public static bool Bonanza = false;
    public static bool LuckyStrike = false;
    public static bool ValueFloor = false;
    public static bool HeavyweightBonus = false;
    public static bool CompoundInterest = false;
    public static bool TreasureSense = false;
    public static bool DiamondLoot = false;
    public static bool Salvage = false;
    public static bool PristineValuables = false;
    public static bool LuckyLottery = false;
    public static bool GlassDividendReward = false;
    public static bool PitInsuranceReward = false;
    public static bool StormSurgeReward = false;
    public static bool DebtSilenceReward = false;
    public static bool LuckyEchoesReward = false;
    public static bool MagneticMarginReward = false;
    public static bool FinalNoticeReward = false;
    public static bool CenturionCompoundReward = false;
    public static bool Bankruptcy = false;
    public static bool Pyrite = false;
    public static bool WorthlessHeavies = false;
    public static bool CrumblingTreasures = false;
    public static bool LeakyValue = false;
    public static bool Spoilage = false;
    public static bool GlassHoard = false;
    public static bool VolatileWealth = false;
    public static bool DiminishingHoard = false;
    public static bool FoolsAbundance = false;
    public static bool Windfall = false;
    public static bool LightweightPremium = false;
    public static bool HiddenGems = false;
    public static bool TreasureTrove = false;
    public static bool PaddedValuables = false;
    public static bool ReinforcedEdges = false;
    public static bool SecondChance = false;
    public static bool GoldenCart = false;
    public static bool SurgeDemand = false;
    public static bool AppraisersGlow = false;
    public static bool LightweightTax = false;
    public static bool Misfortune = false;
    public static bool WornEdges = false;
    public static bool FadingFortune = false;
    public static bool Tarnish = false;
    public static bool BruisedGoods = false;
    public static bool HeavyPockets = false;
    public static bool HandlingFee = false;
    public static bool BrittleHandling = false;
    public static bool BoomOrBust = false;
    public static bool JackpotGamble = false;
    public static bool Counterweight = false;
    public static bool RiskPremium = false;
    public static bool SlowInflation = false;
    public static bool LiquidationSale = false;
    public static bool HeadsOrTails = false;
    public static bool WeightSwap = false;
    public static bool LuckyDip = false;
    public static bool LongReach = false;
    public static bool BigLungs = false;
    public static bool Tailwind = false;
    public static bool SpringyLegs = false;
    public static bool NinjaCrouch = false;
    public static bool CrystalAir = false;
    public static bool ExtractionBeacons = false;
    public static bool EnergizedAtmosphere = false;
    public static bool LunarFacility = false;
    public static bool SparseEnemies = false;
    public static bool RichFacility = false;
    public static bool QuietFacility = false;
    public static bool LightQuota = false;
    public static bool ScatteredRiches = false;
    public static bool FleetingEnemies = false;
    public static bool GenerousExtraction = false;
    public static bool HeavyQuota = false;
    public static bool PoorFacility = false;
    public static bool EchoingHalls = false;
    public static bool RelentlessEnemies = false;
    public static bool FlickeringPower = false;
    public static bool LootedFacility = false;
    public static bool ExhaustingAir = false;
    public static bool PowerSurge = false;
    public static bool HazardousSparks = false;
    public static bool PhantomQuota = false;
    public static bool DimFacility = false;
    public static bool StiffDoors = false;
    public static bool AgedTubes = false;
    public static bool FrostCreep = false;
    public static bool CreakyFloors = false;
    public static bool ModestQuota = false;
    public static bool TightBudget = false;
    public static bool StuffyAir = false;
    public static bool CrampedFacility = false;
    public static bool ColdFacility = false;
    public static bool ColoredLights = false;
    public static bool PulsingLights = false;
    public static bool FloatingDust = false;
    public static bool ReverbHall = false;
    public static bool SpaciousFacility = false;
    public static bool LowStakes = false;
    public static bool ShuffledLoot = false;
    public static bool WeakSwarm = false;
    public static bool EliteGuard = false;
    public static bool HighStakes = false;
    public static bool SluggishEnemies = false;
    public static bool ReducedQuota = false;
    public static bool FairBonus = false;
    public static bool FreshAir = false;
    public static bool MuffledHalls = false;
    public static bool ThinnedPatrols = false;
    public static bool RoomyExtractions = false;
    public static bool LuckyScraps = false;
    public static bool SwiftTubes = false;
    public static bool MagneticCarts = false;
    public static bool DeafToMonsters = false;
    public static bool AdrenalineHunters = false;
    public static bool TankyButGentle = false;
    public static bool TierMercy = false;
    public static bool SuicidalAttackers = false;
    public static bool BlinkingHaze = false;
    public static bool ManyExtractions = false;
    public static bool LoneWolf = false;
    public static bool RestorativeRooms = false;
    public static bool HostileRooms = false;
    public static bool MapDisabled = false;
    public static bool HalfStamina = false;
    public static bool GlassRunner = false;
    public static bool KillRecharge = false;
    public static bool TripledUpgrades = false;
    public static bool ValueDrainHeld = false;
    public static bool BulkyCargo = false;
    public static bool OffGrid = false;
    public static bool VitalHaul = false;
    public static bool BattleHardened = false;

    // === MODIFICADORES MULTIJUGADOR ===
    public static bool DoubleJump = false;
    public static bool NoFallDamage = false;
    public static bool DamageTradeoff = false;
    public static bool SpeedZones = false;
    public static bool RandomPlayerTeleportations = false;
    public static bool StickyValuables = false;
    public static bool ExplosiveThrowValuables = false;
    public static bool RoomGravity = false;
    public static bool SharedPain = false;
    public static bool SharedHealing = false;
    public static bool LowHealthSpeedBoost = false;
    public static bool ValuableEncumbrance = false;

    // === FORTUNE CRITICALS ===
    public static bool CursedValuables = false;
    public static bool ChainReaction = false;
    public static bool FakeValuables = false;
    public static bool ValueDecay = false;

    // === COMBAT EXTREMES ===
    public static bool EnemyHealOnDamage = false;
    public static bool PlayerDeaf = false;

    /// <summary>
    /// Multiplies together one factor per enabled reward flag, and every factor is above 1. The
    /// result is therefore 1 when no reward flag is set and only grows as more are set. Example:
    /// GlassDividendReward with ValuablesFragile gives 1.2, and adding FinalNoticeReward gives 1.2
    /// × 1.22 = 1.464.
    /// </summary>
    public static float GetChallengeRewardValueMultiplier()
    {
      float num = 1f;
      if (GlassDividendReward)
        num *= ValuablesFragile ? 1.2f : 1.12f;
      if (PitInsuranceReward)
        num *= PitImmunity ? 1.18f : 1.1f;
      if (StormSurgeReward)
        num *= ActiveEvents.Any(e => e.id == "speed_demons") ? 1.18f : 1.1f;
      if (DebtSilenceReward)
        num *= TotalDarkness || TooQuiet ? 1.18f : 1.1f;
      if (LuckyEchoesReward)
        num *= 1.14f;
      // When MagneticMarginReward is set, exactly one of these two branches applies: 1.2 if
      // MagneticValuables is also on, otherwise 1.12. When it is unset, neither applies.
      if (MagneticMarginReward && MagneticValuables)
        num *= 1.2f;
      else if (MagneticMarginReward)
        num *= 1.12f;
      if (FinalNoticeReward)
        num *= 1.22f;
      if (CenturionCompoundReward)
        num *= REPOConomyPlugin.GetCurrentLevel() >= 100 ? 1.5f : 1.35f;
      return num;
    }
    /// <summary>
    /// Decides whether an event may enter the selection pool, and rejects a null event or a blank
    /// id outright. Otherwise both gates must pass. An id that ChallengeManager treats as a
    /// challenge reward must be unlocked there. An id that LevelMilestoneRewardManager treats as a
    /// reward modifier needs IsLevel100Unlocked to return true. An id in neither category passes
    /// both gates, so the method returns true.
    /// </summary>
    public static bool IsModifierRewardUnlockedForPool(GameEvent gameEvent)
    {
      if (gameEvent == null || string.IsNullOrWhiteSpace(gameEvent.id))
        return false;
      // The || short-circuits, so the unlock lookup runs only for ids that are challenge reward
      // modifiers. The line below works the same way for milestone rewards.
      bool flag1 = !ChallengeManager.IsChallengeRewardModifier(gameEvent.id) || ChallengeManager.IsRewardModifierUnlocked(gameEvent.id);
      bool flag2 = !LevelMilestoneRewardManager.IsRewardModifier(gameEvent.id) || LevelMilestoneRewardManager.IsLevel100Unlocked();
      return flag1 && flag2;
    }

    /// <summary>
    /// The weights, increments, minimum caps and maximum caps all have five entries, so a shared
    /// index from 0 to 4 stays in bounds across all four tables. The base weights sum to 99. Being
    /// readonly fixes only the array reference; the elements can still be written.
    /// </summary>
    private static readonly float[] SharedPoolBaseWeights = new float[5]
    {
      11f,
      23f,
      13f,
      43f,
      9f
    };

    /// <summary>
    /// The signs are mixed: slots 0 and 4 are positive and slots 1 to 3 are negative.
    /// </summary>
    private static readonly float[] SharedPoolIncrements = new float[5]
    {
            0.14f,
      -0.1f,
      -0.05f,
      -0.15f,
      0.25f
    };

    /// <summary>
    /// In every slot this minimum is no greater than the matching entry in SharedPoolMaxCaps. Slot
    /// 4's minimum, 9, equals its base weight.
    /// </summary>
    private static readonly float[] SharedPoolMinCaps = new float[5]
    {
      9f,
      13f,
      7f,
      28f,
      9f
    };

    /// <summary>
    /// Slots 1 and 3 have a maximum equal to their base weight, 23 and 43.
    /// </summary>
    private static readonly float[] SharedPoolMaxCaps = new float[5]
    {
      23f,
      23f,
      12f,
      43f,
      34f
    };

    /// <summary>
    /// Lookups ignore case through StringComparer.OrdinalIgnoreCase, so "Shared_Pain" matches
    /// "shared_pain".
    /// </summary>
    private static readonly HashSet<string> MultiplayerOnlyModifierIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "shared_pain",
      "shared_healing",
      "invisible_players"
    };

    /// <summary>
    /// This table is public, mutable and starts empty. ResetMultipliers does not clear it, so
    /// entries survive across resets.
    /// </summary>
    public static Dictionary<ValuableVolume.Type, float> cartScaleTable = new Dictionary<ValuableVolume.Type, float>();

    /// <summary>
    /// Keyed by the same ValuableVolume.Type as cartScaleTable. Like that table, it starts empty
    /// and ResetMultipliers does not clear it.
    /// </summary>
    public static Dictionary<ValuableVolume.Type, float> extractionScaleTable = new Dictionary<ValuableVolume.Type, float>();

    /// <summary>
    /// Retorna el color nítido para cada tipo de evento (wireframes UI)
    /// </summary>
    public static Color GetEventColor(EventType eventType)
    {
      // Any value that none of the five cases below matches, such as an integer cast to EventType,
      // falls through to the gray default.
      switch (eventType)
      {
        case EventType.VeryGood:
          return new Color(0.082f, 1f, 0.075f); // Verde brillante

        case EventType.Good:
          return new Color(0.047f, 0.475f, 0.114f); // Verde oscuro

        case EventType.Neutral:
          return new Color(1f, 1f, 1f); // Blanco

        case EventType.Bad:
          return new Color(1f, 0f, 0f); // Rojo

        case EventType.VeryBad:
          return new Color(0.38f, 0.02f, 0.051f); // Rojo oscuro

        default:
          return new Color(0.5f, 0.5f, 0.5f); // Gris por defecto
      }
    }

    // Método para resetear todos los multiplicadores
    public static void ResetMultipliers()
    {
      // Multipliers go back to the neutral 1 and the kill counter to 0 first. After that, each
      // listed flag is set to false and the size restriction to null. AllEvents, ActiveEvents,
      // ForcedEvents and both scale tables are not touched. A flag that has no line in this list
      // keeps its value across resets.
      EnemySpeedMultiplier = 1f;
      EnemySpawnMultiplier = 1f;
      PlayerSpeedMultiplier = 1f;
      PlayerHealthMultiplier = 1f;
      ValuableCountMultiplier = 1f;   // resetear contador de valiosos
      EnemiesFasterOnKillMultiplier = 1f;
      // Zeroed together with the multiplier above so that the kill-based count restarts from
      // nothing.
      EnemiesFasterOnKillCount = 0;
      EnemiesInvisible = false;
      EnemiesPacifist = false;
      PlayersInvisible = false;
      GoldenTouch = false;
      InvertedControls = false;
      FoggyVision = false;
      RandomBoosts = false;
      HealthRegeneration = false;
      FrozenEnemies = false;
      MagneticValuables = false;
      ToxicAir = false;
      EnemyMultiplication = false;
      SuperJump = false;
      NightVision = false;
      LuckyFind = false;
      StickyFeet = false;
      TimeWarp = false;
      InfiniteAmmo = false;
      OneHitKill = false;
      OneHitKillPlayers = false;
      HealthVampire = false;
      ExtractionRush = false;
      ExtractionMagnet = false;
      ExtractionShield = false;
      ExtractionChaos = false;
      SingleExtraction = false;
      DoublePlayerDamage = false;
      DoubleEnemyHealth = false;
      HalfPlayerDamage = false;
      DoubleEnemyDamage = false;
      ValuablesUnbreakable = false;
      ValuablesFragile = false;
      FeatherWeight = false;
      HeavyBurden = false;
      EnemyHeavyWeight = false;
      EnemyLightWeight = false;
      EnemiesFasterOnKill = false;
      CriticalHits = false;
      InstantRespawn = false;
      PersistentEnemies = false;
      ExplosiveValuables = false;
      SlipperyChaos = false;
      ZeroGravityLoot = false;
      PhantomObjects = false;
      BouncyHavoc = false;
      ScaleInCart = false;
      HotPotato = false;
      UnbreakableDoors = false;
      PlayerRevival = false;
      ShrinkExtractionValuables = false;
      EnemiesOmniscient = false;
      BossFight = false;
      TooQuiet = false;
      InvincibleHorror = false;
      PitImmunity = false;
      EnemiesPitImmunity = false;
      TeleportingEnemies = false;
      UnstableGrabbing = false;
      NoOvercharge = false;
      LevelGlitch = false;
      SettleItInSmash = false;
      FoundMap = false;
      SuperRecoil = false;
      JammingGuns = false;
      CheapBatteries = false;
      ExplosiveTumble = false;
      GlassBones = false;
      SlipperyHands = false;
      GiantPlayer = false;
      TinyPlayer = false;
      WeakArms = false;
      StrongArms = false;
      Earthquake = false;
      NoJump = false;
      TotalDarkness = false;
      KamikazeEnemies = false;
      RegeneratingEnemies = false;
      ShadowClones = false;
      DangerousValuables = false;
      AlarmSystem = false;
      EnemyTouchShock = false;
      CloakedValuables = false;
      RunawayValuables = false;
      Dodge = false;
      ChainReaction = false;
      FakeValuables = false;
      ValueDecay = false;
      EnemyHealOnDamage = false;
      PlayerDeaf = false;
      SharedPain = false;
SharedHealing = false;
      LowHealthSpeedBoost = false;
      ValuableEncumbrance = false;
      SpeedZones = false;
      RandomPlayerTeleportations = false;
      StickyValuables = false;
      ExplosiveThrowValuables = false;
      RoomGravity = false;
      DoubleJump = false;
      NoFallDamage = false;
      DamageTradeoff = false;
      CursedValuables = false;
      WoundedFury = false;
      Executioner = false;
      LifestealStrikes = false;
      LastBreath = false;
      Thorns = false;
      GlassEnemies = false;
      BountifulKills = false;
      TaxSeason = false;
      RiskReward = false;
      Bloodthirst = false;
      IronWill = false;
      GuardianShield = false;
      DamageWard = false;
      TitansVigor = false;
      RegenerationAura = false;
      BloodthirstyHealer = false;
      BerserkersResolve = false;
      ExecutionersEdge = false;
      LastStand = false;
      SecondWind = false;
      FirstStrike = false;
      AdrenalineSurge = false;
      Brawler = false;
      Toughened = false;
      Frailty = false;
      Feeble = false;
      GlassJaw = false;
      PainAmplifier = false;
      AdrenalineCrash = false;
      Exhausted = false;
      RecoilStrikes = false;
      Vulnerable = false;
      SoulDrain = false;
      Crippled = false;
      CowardsCurse = false;
      FaintHeart = false;
      SlowHealing = false;
      SluggishRecovery = false;
      AchillesHeel = false;
      StageFright = false;
      ThinSkin = false;
      RecklessSwings = false;
      SoftBlows = false;
      Fumble = false;
      RecklessPower = false;
      VampiricPact = false;
      AdrenalineCycle = false;
      Gambler = false;
      CoinFlipDefense = false;
      BerserkersBargain = false;
      BloodPrice = false;
      Equalizer = false;
      TugOfWar = false;
      Pendulum = false;
      JuggernautEnemies = false;
      ArmoredHides = false;
      BrutalEnemies = false;
      ThornedEnemies = false;
      HardenedCores = false;
      DeathThroes = false;
      PlagueBearers = false;
      PackTactics = false;
      PhaseShield = false;
      VengefulHorde = false;
      PaperEnemies = false;
      BrittleBonesEnemies = false;
      FeebleFoes = false;
      GoldenEnemies = false;
      SelfDestructEnemies = false;
      ExposedCores = false;
      BleedingEnemies = false;
      GlassJawEnemies = false;
      ExposedWeakpoint = false;
      Lootsplosion = false;
      ToughSkin = false;
      BulkyEnemies = false;
      AggressiveEnemies = false;
      ResilientCores = false;
      QuickRecovery = false;
      HardyEnemies = false;
      SecondSkin = false;
      VengefulSparks = false;
      PackInstinct = false;
      EvasiveEnemies = false;
      BerserkerEnemies = false;
      GlassCannonEnemies = false;
      ErraticEnemies = false;
      GamblingFoes = false;
      VampiricFoes = false;
      AdaptiveEnemies = false;
      VolatileCores = false;
      EnragedOnHit = false;
      ScavengerEnemies = false;
      ToughLove = false;
      SoftTargets = false;
      FrailEnemies = false;
      ClumsyEnemies = false;
      SoftSpot = false;
      StumblingEnemies = false;
      GenerousKills = false;
      SoulHarvest = false;
      BrittleShells = false;
      Bonanza = false;
      LuckyStrike = false;
      ValueFloor = false;
      HeavyweightBonus = false;
      CompoundInterest = false;
      TreasureSense = false;
      DiamondLoot = false;
      Salvage = false;
      PristineValuables = false;
      LuckyLottery = false;
      GlassDividendReward = false;
      PitInsuranceReward = false;
      StormSurgeReward = false;
      DebtSilenceReward = false;
      LuckyEchoesReward = false;
      MagneticMarginReward = false;
      FinalNoticeReward = false;
      CenturionCompoundReward = false;
      Bankruptcy = false;
      Pyrite = false;
      WorthlessHeavies = false;
      CrumblingTreasures = false;
      LeakyValue = false;
      Spoilage = false;
      GlassHoard = false;
      VolatileWealth = false;
      DiminishingHoard = false;
      FoolsAbundance = false;
      Windfall = false;
      LightweightPremium = false;
      HiddenGems = false;
      TreasureTrove = false;
      PaddedValuables = false;
      ReinforcedEdges = false;
      SecondChance = false;
      GoldenCart = false;
      SurgeDemand = false;
      AppraisersGlow = false;
      LightweightTax = false;
      Misfortune = false;
      WornEdges = false;
      FadingFortune = false;
      Tarnish = false;
      BruisedGoods = false;
      HeavyPockets = false;
      HandlingFee = false;
      BrittleHandling = false;
      BoomOrBust = false;
      JackpotGamble = false;
      Counterweight = false;
      RiskPremium = false;
      SlowInflation = false;
      LiquidationSale = false;
      HeadsOrTails = false;
      WeightSwap = false;
      LuckyDip = false;
      LongReach = false;
      BigLungs = false;
      Tailwind = false;
      SpringyLegs = false;
      NinjaCrouch = false;
      CrystalAir = false;
      ExtractionBeacons = false;
      EnergizedAtmosphere = false;
      LunarFacility = false;
      SparseEnemies = false;
      RichFacility = false;
      QuietFacility = false;
      LightQuota = false;
      ScatteredRiches = false;
      FleetingEnemies = false;
      GenerousExtraction = false;
      HeavyQuota = false;
      PoorFacility = false;
      EchoingHalls = false;
      RelentlessEnemies = false;
      FlickeringPower = false;
      LootedFacility = false;
      ExhaustingAir = false;
      PowerSurge = false;
      HazardousSparks = false;
      PhantomQuota = false;
      DimFacility = false;
      StiffDoors = false;
      AgedTubes = false;
      FrostCreep = false;
      CreakyFloors = false;
      ModestQuota = false;
      TightBudget = false;
      StuffyAir = false;
      CrampedFacility = false;
      ColdFacility = false;
      ColoredLights = false;
      PulsingLights = false;
      FloatingDust = false;
      ReverbHall = false;
      SpaciousFacility = false;
      LowStakes = false;
      ShuffledLoot = false;
      WeakSwarm = false;
      EliteGuard = false;
      HighStakes = false;
      SluggishEnemies = false;
      ReducedQuota = false;
      FairBonus = false;
      FreshAir = false;
      MuffledHalls = false;
      ThinnedPatrols = false;
      RoomyExtractions = false;
      LuckyScraps = false;
      SwiftTubes = false;
      MagneticCarts = false;
      DeafToMonsters = false;
      AdrenalineHunters = false;
      TankyButGentle = false;
      TierMercy = false;
      SuicidalAttackers = false;
      BlinkingHaze = false;
      ManyExtractions = false;
      LoneWolf = false;
      RestorativeRooms = false;
      HostileRooms = false;
      MapDisabled = false;
      HalfStamina = false;
      GlassRunner = false;
      KillRecharge = false;
      TripledUpgrades = false;
      ValueDrainHeld = false;
      BulkyCargo = false;
      OffGrid = false;
      VitalHaul = false;
      BattleHardened = false;
      // Null is the field's initial value, so this puts it back in its starting state.
      SelectedSizeRestriction = null;
    }

    // Verificar si un evento está activo
    public static bool HasEvent(string eventId)
    {
      // Matches ids exactly and case-sensitively against ActiveEvents only. It returns false when
      // that list is empty and ignores ForcedEvents.
      return ActiveEvents.Any(e => e.id == eventId);
    }
  }
  /// <summary>
  /// Harmony runs Postfix after EnemyDirector.AmountSetup, so it sees the totalAmount and enemyList
  /// that method has just filled.
  /// </summary>
  [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
  public static class Patch_EnemyHorde
  {
    /// <summary>
    /// Works only on the master client or in singleplayer, and only inside a level, so clients
    /// never rewrite spawn counts.
    /// </summary>
    static void Postfix(EnemyDirector __instance)
    {
      // Solo en levels reales y server-side
      if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
        return;

      // This is an exact compare against the default. Any other value, including 0 or values below
      // 1, goes on to the rescale.
      if (REPOEventManager.EnemySpawnMultiplier == 1f)
        return;

      try
      {
        // AccessTools.Field finds these fields by name whatever their access level, so they can be
        // read and written through reflection.
        var fiTotalAmount = AccessTools.Field(typeof(EnemyDirector), "totalAmount");
        var fiEnemyList = AccessTools.Field(typeof(EnemyDirector), "enemyList");

        int originalTotal = (int)fiTotalAmount.GetValue(__instance);
        // Mathf.RoundToInt rounds halves to the even integer. For example, 5 enemies at ×1.5 is
        // 7.5, which gives 8, and 3 enemies at ×1.5 is 4.5, which gives 4.
        int newTotal = Mathf.RoundToInt(originalTotal * REPOEventManager.EnemySpawnMultiplier);
        // The total is written before the list is padded, so if the padding step throws, the new
        // total stays in place.
        fiTotalAmount.SetValue(__instance, newTotal);

        // Repetir los setups existentes de enemyList
        var enemyList = (List<EnemySetup>)fiEnemyList.GetValue(__instance);
        // Captured before anything is appended, so the modulo below cycles only through the
        // original entries and never through the copies.
        int originalList = enemyList.Count;

        // Añadimos los setups repetidos que falten para cubrir el nuevo total
        int extraNeeded = newTotal - originalTotal;
        // The difference in totals drives the padding, not the list length. With 3 setups, a total
        // of 5 and ×2, the total becomes 10 and 5 entries are added from indices 0, 1, 2, 0, 1,
        // leaving 8 entries. A zero or negative difference skips the loop and leaves the list
        // unchanged.
        for (int i = 0; i < extraNeeded; i++)
        {
          // If the list is empty and extras are needed, i % 0 throws DivideByZeroException, and
          // the catch below logs it.
          enemyList.Add(enemyList[i % originalList]);
        }

        REPOConomyPlugin.Logger.LogInfo(
          $"[EnemyHorde] Multiplied spawns x{REPOEventManager.EnemySpawnMultiplier}: " +
          $"{originalTotal} -> {newTotal} (enemyList: {originalList} -> {enemyList.Count})");
      }
      catch (Exception ex)
      {
        // Only the message is logged. The exception does not propagate out of the postfix.
        REPOConomyPlugin.Logger.LogError($"[EnemyHorde] Error: {ex.Message}");
      }
    }
  }
}
