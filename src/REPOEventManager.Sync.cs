/*
 * Packs the active modifier state into one Photon event and picks new events by weighted chance.
 * SyncModifiersToClients gathers the ids in ActiveEvents, packs the boolean modifier switches into
 * six 64-bit masks, and adds the multipliers and four config overrides. It sends all of this as
 * event 180 to every other client. PickEventByCategory narrows a category's events through a chain
 * of filters, then rolls a weighted draw with GetEventWeight and REPOSeedManager; a black market
 * block can cancel the result. GetSharedPoolWeight gives a clamped weight from per-tier tables,
 * and HasConflict tests a candidate against the active events.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOConomyPlus;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPOConomyMod
{
    public static partial class REPOEventManager
    {
        /// <summary>
        /// Builds and sends the full modifier snapshot on every call rather than a change list, so
        /// one received event carries the whole state. It reads the static switches as they are at
        /// the moment of the call.
        /// </summary>
        public static void SyncModifiersToClients()
        {
            // The ids keep the order of ActiveEvents and go first in the payload.
            string[] ids = ActiveEvents.Select(e => e.id).ToArray();

            // Each switch owns one fixed bit in one of six masks, so the bit layout works as a
            // contract with whatever decodes the event. A new switch needs a bit no other switch
            // uses in the same mask. The shifts use 1L because an int shift only uses the low five
            // bits of the count: 1 << 32 on an int equals 1, so the switch would land on bit 0.
            long flags1 = 0, flags2 = 0, flags3 = 0, flags4 = 0, flags5 = 0, flags6 = 0;
            if (EnemiesInvisible) flags1 |= 1L << 0;
            if (PlayersInvisible) flags1 |= 1L << 1;
            if (RandomBoosts) flags1 |= 1L << 2;
            if (HealthRegeneration) flags1 |= 1L << 3;
            if (ToxicAir) flags1 |= 1L << 4;
            if (FoggyVision) flags1 |= 1L << 5;
            if (InvertedControls) flags1 |= 1L << 6;
            if (GoldenTouch) flags1 |= 1L << 7;
            if (FrozenEnemies) flags1 |= 1L << 8;
            if (MagneticValuables) flags1 |= 1L << 9;
            if (EnemyMultiplication) flags1 |= 1L << 10;
            if (SuperJump) flags1 |= 1L << 11;
            if (NightVision) flags1 |= 1L << 12;
            if (LuckyFind) flags1 |= 1L << 13;
            if (StickyFeet) flags1 |= 1L << 14;
            if (TimeWarp) flags1 |= 1L << 15;
            if (InfiniteAmmo) flags1 |= 1L << 16;
            if (OneHitKill) flags1 |= 1L << 17;
            if (OneHitKillPlayers) flags1 |= 1L << 18;
            if (HealthVampire) flags1 |= 1L << 19;
            if (ExtractionRush) flags1 |= 1L << 20;
            if (ExtractionMagnet) flags1 |= 1L << 21;
            if (ExtractionShield) flags1 |= 1L << 22;
            if (ExtractionChaos) flags1 |= 1L << 23;
            if (SingleExtraction) flags1 |= 1L << 24;
            if (DoublePlayerDamage) flags1 |= 1L << 25;
            if (DoubleEnemyHealth) flags1 |= 1L << 26;
            if (HalfPlayerDamage) flags1 |= 1L << 27;
            if (DoubleEnemyDamage) flags1 |= 1L << 28;
            if (ValuablesUnbreakable) flags1 |= 1L << 29;
            if (ValuablesFragile) flags1 |= 1L << 30;
            if (FeatherWeight) flags1 |= 1L << 31;
            // Bit 32 and every bit above it only exist because the shifted value is a long.
            if (HeavyBurden) flags1 |= 1L << 32;
            if (SlipperyChaos) flags1 |= 1L << 33;
            if (ZeroGravityLoot) flags1 |= 1L << 34;
            if (PhantomObjects) flags1 |= 1L << 35;
            if (BouncyHavoc) flags1 |= 1L << 36;
            if (ScaleInCart) flags1 |= 1L << 37;
            if (EnemyHeavyWeight) flags1 |= 1L << 38;
            if (EnemyLightWeight) flags1 |= 1L << 39;
            if (InstantRespawn) flags1 |= 1L << 40;
            if (PersistentEnemies) flags1 |= 1L << 41;
            if (ExplosiveValuables) flags1 |= 1L << 42;
            if (HotPotato) flags1 |= 1L << 43;
            if (UnbreakableDoors) flags1 |= 1L << 44;
            if (PlayerRevival) flags1 |= 1L << 45;
            if (ShrinkExtractionValuables) flags1 |= 1L << 46;
            if (EnemiesOmniscient) flags1 |= 1L << 47;
            if (BossFight) flags1 |= 1L << 48;
            if (TooQuiet) flags1 |= 1L << 49;
            if (InvincibleHorror) flags1 |= 1L << 50;
            if (PitImmunity) flags1 |= 1L << 51;
            if (EnemiesPitImmunity) flags1 |= 1L << 52;
            if (UnstableGrabbing) flags1 |= 1L << 53;
            if (NoOvercharge) flags1 |= 1L << 54;
            if (LevelGlitch) flags1 |= 1L << 55;
            if (SettleItInSmash) flags1 |= 1L << 56;
            if (FoundMap) flags1 |= 1L << 57;
            if (SuperRecoil) flags1 |= 1L << 58;
            if (JammingGuns) flags1 |= 1L << 59;
            if (CheapBatteries) flags1 |= 1L << 60;
            if (ExplosiveTumble) flags1 |= 1L << 61;
            // flags1 stops at bit 62 and leaves bit 63 unset.
            if (GlassBones) flags1 |= 1L << 62;

            // flags2 holds its switches in bits 0 to 31.
            if (SlipperyHands) flags2 |= 1L << 0;
            if (GiantPlayer) flags2 |= 1L << 1;
            if (TinyPlayer) flags2 |= 1L << 2;
            if (WeakArms) flags2 |= 1L << 3;
            if (StrongArms) flags2 |= 1L << 4;
            if (Earthquake) flags2 |= 1L << 5;
            if (NoJump) flags2 |= 1L << 6;
            if (TotalDarkness) flags2 |= 1L << 7;
            if (KamikazeEnemies) flags2 |= 1L << 8;
            if (RegeneratingEnemies) flags2 |= 1L << 9;
            if (ShadowClones) flags2 |= 1L << 10;
            if (DangerousValuables) flags2 |= 1L << 11;
            if (CloakedValuables) flags2 |= 1L << 12;
            if (RunawayValuables) flags2 |= 1L << 13;
            if (EnemiesFasterOnKill) flags2 |= 1L << 14;
            if (CriticalHits) flags2 |= 1L << 15;
            if (Dodge) flags2 |= 1L << 16;
            if (ChainReaction) flags2 |= 1L << 17;
            if (FakeValuables) flags2 |= 1L << 18;
            if (ValueDecay) flags2 |= 1L << 19;
            if (EnemyHealOnDamage) flags2 |= 1L << 20;
            if (PlayerDeaf) flags2 |= 1L << 21;
            if (TeleportingEnemies) flags2 |= 1L << 22;
            if (SharedPain) flags2 |= 1L << 23;
            if (SharedHealing) flags2 |= 1L << 24;
            if (LowHealthSpeedBoost) flags2 |= 1L << 25;
            if (ValuableEncumbrance) flags2 |= 1L << 26;
            if (SpeedZones) flags2 |= 1L << 27;
            if (RandomPlayerTeleportations) flags2 |= 1L << 28;
            if (StickyValuables) flags2 |= 1L << 29;
            if (ExplosiveThrowValuables) flags2 |= 1L << 30;
            if (RoomGravity) flags2 |= 1L << 31;

            // flags3 runs from bit 0 to bit 59.
            if (DoubleJump) flags3 |= 1L << 0;
            if (NoFallDamage) flags3 |= 1L << 1;
            if (DamageTradeoff) flags3 |= 1L << 2;
            if (CursedValuables) flags3 |= 1L << 3;
            if (AlarmSystem) flags3 |= 1L << 4;
            if (EnemyTouchShock) flags3 |= 1L << 5;
            if (WoundedFury) flags3 |= 1L << 6;
            if (Executioner) flags3 |= 1L << 7;
            if (LifestealStrikes) flags3 |= 1L << 8;
            if (LastBreath) flags3 |= 1L << 9;
            if (Thorns) flags3 |= 1L << 10;
            if (GlassEnemies) flags3 |= 1L << 11;
            if (BountifulKills) flags3 |= 1L << 12;
            if (TaxSeason) flags3 |= 1L << 13;
            if (RiskReward) flags3 |= 1L << 14;
            if (Bloodthirst) flags3 |= 1L << 15;
            if (IronWill) flags3 |= 1L << 16;
            if (GuardianShield) flags3 |= 1L << 17;
            if (DamageWard) flags3 |= 1L << 18;
            if (TitansVigor) flags3 |= 1L << 19;
            if (RegenerationAura) flags3 |= 1L << 20;
            if (BloodthirstyHealer) flags3 |= 1L << 21;
            if (BerserkersResolve) flags3 |= 1L << 22;
            if (ExecutionersEdge) flags3 |= 1L << 23;
            if (LastStand) flags3 |= 1L << 24;
            if (SecondWind) flags3 |= 1L << 25;
            if (FirstStrike) flags3 |= 1L << 26;
            if (AdrenalineSurge) flags3 |= 1L << 27;
            if (Brawler) flags3 |= 1L << 28;
            if (Toughened) flags3 |= 1L << 29;
            if (Frailty) flags3 |= 1L << 30;
            if (Feeble) flags3 |= 1L << 31;
            if (GlassJaw) flags3 |= 1L << 32;
            if (PainAmplifier) flags3 |= 1L << 33;
            if (AdrenalineCrash) flags3 |= 1L << 34;
            if (Exhausted) flags3 |= 1L << 35;
            if (RecoilStrikes) flags3 |= 1L << 36;
            if (Vulnerable) flags3 |= 1L << 37;
            if (SoulDrain) flags3 |= 1L << 38;
            if (Crippled) flags3 |= 1L << 39;
            if (CowardsCurse) flags3 |= 1L << 40;
            if (FaintHeart) flags3 |= 1L << 41;
            if (SlowHealing) flags3 |= 1L << 42;
            if (SluggishRecovery) flags3 |= 1L << 43;
            if (AchillesHeel) flags3 |= 1L << 44;
            if (StageFright) flags3 |= 1L << 45;
            if (ThinSkin) flags3 |= 1L << 46;
            if (RecklessSwings) flags3 |= 1L << 47;
            if (SoftBlows) flags3 |= 1L << 48;
            if (Fumble) flags3 |= 1L << 49;
            if (RecklessPower) flags3 |= 1L << 50;
            if (VampiricPact) flags3 |= 1L << 51;
            if (AdrenalineCycle) flags3 |= 1L << 52;
            if (Gambler) flags3 |= 1L << 53;
            if (CoinFlipDefense) flags3 |= 1L << 54;
            if (BerserkersBargain) flags3 |= 1L << 55;
            if (BloodPrice) flags3 |= 1L << 56;
            if (Equalizer) flags3 |= 1L << 57;
            if (TugOfWar) flags3 |= 1L << 58;
            if (Pendulum) flags3 |= 1L << 59;

            // flags4 runs from bit 0 to bit 57.
            if (JuggernautEnemies) flags4 |= 1L << 0;
            if (ArmoredHides) flags4 |= 1L << 1;
            if (BrutalEnemies) flags4 |= 1L << 2;
            if (ThornedEnemies) flags4 |= 1L << 3;
            if (HardenedCores) flags4 |= 1L << 4;
            if (DeathThroes) flags4 |= 1L << 5;
            if (PlagueBearers) flags4 |= 1L << 6;
            if (PackTactics) flags4 |= 1L << 7;
            if (PhaseShield) flags4 |= 1L << 8;
            if (VengefulHorde) flags4 |= 1L << 9;
            if (PaperEnemies) flags4 |= 1L << 10;
            if (BrittleBonesEnemies) flags4 |= 1L << 11;
            if (FeebleFoes) flags4 |= 1L << 12;
            if (GoldenEnemies) flags4 |= 1L << 13;
            if (SelfDestructEnemies) flags4 |= 1L << 14;
            if (ExposedCores) flags4 |= 1L << 15;
            if (BleedingEnemies) flags4 |= 1L << 16;
            if (GlassJawEnemies) flags4 |= 1L << 17;
            if (ExposedWeakpoint) flags4 |= 1L << 18;
            if (Lootsplosion) flags4 |= 1L << 19;
            if (ToughSkin) flags4 |= 1L << 20;
            if (BulkyEnemies) flags4 |= 1L << 21;
            if (AggressiveEnemies) flags4 |= 1L << 22;
            if (ResilientCores) flags4 |= 1L << 23;
            if (QuickRecovery) flags4 |= 1L << 24;
            if (HardyEnemies) flags4 |= 1L << 25;
            if (SecondSkin) flags4 |= 1L << 26;
            if (VengefulSparks) flags4 |= 1L << 27;
            if (PackInstinct) flags4 |= 1L << 28;
            if (EvasiveEnemies) flags4 |= 1L << 29;
            if (BerserkerEnemies) flags4 |= 1L << 30;
            if (GlassCannonEnemies) flags4 |= 1L << 31;
            if (ErraticEnemies) flags4 |= 1L << 32;
            if (GamblingFoes) flags4 |= 1L << 33;
            if (VampiricFoes) flags4 |= 1L << 34;
            if (AdaptiveEnemies) flags4 |= 1L << 35;
            if (VolatileCores) flags4 |= 1L << 36;
            if (EnragedOnHit) flags4 |= 1L << 37;
            if (ScavengerEnemies) flags4 |= 1L << 38;
            if (ToughLove) flags4 |= 1L << 39;
            if (SoftTargets) flags4 |= 1L << 40;
            if (FrailEnemies) flags4 |= 1L << 41;
            if (ClumsyEnemies) flags4 |= 1L << 42;
            if (SoftSpot) flags4 |= 1L << 43;
            if (StumblingEnemies) flags4 |= 1L << 44;
            if (GenerousKills) flags4 |= 1L << 45;
            if (SoulHarvest) flags4 |= 1L << 46;
            if (BrittleShells) flags4 |= 1L << 47;
            if (Bonanza) flags4 |= 1L << 48;
            if (LuckyStrike) flags4 |= 1L << 49;
            if (ValueFloor) flags4 |= 1L << 50;
            if (HeavyweightBonus) flags4 |= 1L << 51;
            if (CompoundInterest) flags4 |= 1L << 52;
            if (TreasureSense) flags4 |= 1L << 53;
            if (DiamondLoot) flags4 |= 1L << 54;
            if (Salvage) flags4 |= 1L << 55;
            if (PristineValuables) flags4 |= 1L << 56;
            if (LuckyLottery) flags4 |= 1L << 57;

            // flags5 uses all 64 bits. Its switches come from the blocks below, starting at 0
            // here, 38 for LongReach and 43 for LunarFacility.
            if (Bankruptcy) flags5 |= 1L << 0;
            if (Pyrite) flags5 |= 1L << 1;
            if (WorthlessHeavies) flags5 |= 1L << 2;
            if (CrumblingTreasures) flags5 |= 1L << 3;
            if (LeakyValue) flags5 |= 1L << 4;
            if (Spoilage) flags5 |= 1L << 5;
            if (GlassHoard) flags5 |= 1L << 6;
            if (VolatileWealth) flags5 |= 1L << 7;
            if (DiminishingHoard) flags5 |= 1L << 8;
            if (FoolsAbundance) flags5 |= 1L << 9;
            if (Windfall) flags5 |= 1L << 10;
            if (LightweightPremium) flags5 |= 1L << 11;
            if (HiddenGems) flags5 |= 1L << 12;
            if (TreasureTrove) flags5 |= 1L << 13;
            if (PaddedValuables) flags5 |= 1L << 14;
            if (ReinforcedEdges) flags5 |= 1L << 15;
            if (SecondChance) flags5 |= 1L << 16;
            if (GoldenCart) flags5 |= 1L << 17;
            if (SurgeDemand) flags5 |= 1L << 18;
            if (AppraisersGlow) flags5 |= 1L << 19;
            if (LightweightTax) flags5 |= 1L << 20;
            if (Misfortune) flags5 |= 1L << 21;
            if (WornEdges) flags5 |= 1L << 22;
            if (FadingFortune) flags5 |= 1L << 23;
            if (Tarnish) flags5 |= 1L << 24;
            if (BruisedGoods) flags5 |= 1L << 25;
            if (HeavyPockets) flags5 |= 1L << 26;
            if (HandlingFee) flags5 |= 1L << 27;
            if (BrittleHandling) flags5 |= 1L << 28;
            if (BoomOrBust) flags5 |= 1L << 29;
            if (JackpotGamble) flags5 |= 1L << 30;
            if (Counterweight) flags5 |= 1L << 31;
            if (RiskPremium) flags5 |= 1L << 32;
            if (SlowInflation) flags5 |= 1L << 33;
            if (LiquidationSale) flags5 |= 1L << 34;
            if (HeadsOrTails) flags5 |= 1L << 35;
            if (WeightSwap) flags5 |= 1L << 36;
            if (LuckyDip) flags5 |= 1L << 37;

            // These five switches continue flags5 at bits 38 to 42 and do not start a new mask.
            if (LongReach) flags5 |= 1L << 38;
            if (BigLungs) flags5 |= 1L << 39;
            if (Tailwind) flags5 |= 1L << 40;
            if (SpringyLegs) flags5 |= 1L << 41;
            if (NinjaCrouch) flags5 |= 1L << 42;

            if (LunarFacility) flags5 |= 1L << 43;
            if (SparseEnemies) flags5 |= 1L << 44;
            if (CrystalAir) flags5 |= 1L << 45;
            if (ExtractionBeacons) flags5 |= 1L << 46;
            // RichFacility takes bit 48 because bit 47 is assigned to EnergizedAtmosphere a few
            // lines below.
            if (RichFacility) flags5 |= 1L << 48;
            if (QuietFacility) flags5 |= 1L << 49;
            if (LightQuota) flags5 |= 1L << 50;
            if (ScatteredRiches) flags5 |= 1L << 51;
            if (FleetingEnemies) flags5 |= 1L << 52;
            if (GenerousExtraction) flags5 |= 1L << 53;
            // The order of the lines does not matter, only the bit index does. Bit 47 fills the
            // gap between ExtractionBeacons (46) and RichFacility (48), so no two switches in
            // flags5 share a bit.
            if (EnergizedAtmosphere) flags5 |= 1L << 47;
            if (HeavyQuota) flags5 |= 1L << 54;
            if (PoorFacility) flags5 |= 1L << 55;
            if (EchoingHalls) flags5 |= 1L << 56;
            if (RelentlessEnemies) flags5 |= 1L << 57;
            if (FlickeringPower) flags5 |= 1L << 58;
            if (LootedFacility) flags5 |= 1L << 59;
            if (ExhaustingAir) flags5 |= 1L << 60;
            if (PowerSurge) flags5 |= 1L << 61;
            if (HazardousSparks) flags5 |= 1L << 62;
            // 1L << 63 is the sign bit and equals long.MinValue, so flags5 turns negative when
            // this switch is on. It stays a separate bit, so a bitwise test still reads it
            // correctly.
            if (PhantomQuota) flags5 |= 1L << 63;

            // flags6 runs from bit 0 to bit 49.
            if (DimFacility) flags6 |= 1L << 0;
            if (StiffDoors) flags6 |= 1L << 1;
            if (AgedTubes) flags6 |= 1L << 2;
            if (FrostCreep) flags6 |= 1L << 3;
            if (CreakyFloors) flags6 |= 1L << 4;
            if (ModestQuota) flags6 |= 1L << 5;
            if (TightBudget) flags6 |= 1L << 6;
            if (StuffyAir) flags6 |= 1L << 7;
            if (CrampedFacility) flags6 |= 1L << 8;
            if (ColdFacility) flags6 |= 1L << 9;
            if (ColoredLights) flags6 |= 1L << 10;
            if (PulsingLights) flags6 |= 1L << 11;
            if (FloatingDust) flags6 |= 1L << 12;
            if (ReverbHall) flags6 |= 1L << 13;
            if (SpaciousFacility) flags6 |= 1L << 14;
            if (LowStakes) flags6 |= 1L << 15;
            if (ShuffledLoot) flags6 |= 1L << 16;
            if (WeakSwarm) flags6 |= 1L << 17;
            if (EliteGuard) flags6 |= 1L << 18;
            if (HighStakes) flags6 |= 1L << 19;
            if (SluggishEnemies) flags6 |= 1L << 20;
            if (ReducedQuota) flags6 |= 1L << 21;
            if (FairBonus) flags6 |= 1L << 22;
            if (FreshAir) flags6 |= 1L << 23;
            if (MuffledHalls) flags6 |= 1L << 24;
            if (ThinnedPatrols) flags6 |= 1L << 25;
            if (RoomyExtractions) flags6 |= 1L << 26;
            if (LuckyScraps) flags6 |= 1L << 27;
            if (SwiftTubes) flags6 |= 1L << 28;
            if (MagneticCarts) flags6 |= 1L << 29;
            if (DeafToMonsters) flags6 |= 1L << 30;
            if (AdrenalineHunters) flags6 |= 1L << 31;
            if (TankyButGentle) flags6 |= 1L << 32;
            if (TierMercy) flags6 |= 1L << 33;
            if (SuicidalAttackers) flags6 |= 1L << 34;
            if (BlinkingHaze) flags6 |= 1L << 35;
            if (ManyExtractions) flags6 |= 1L << 36;
            if (LoneWolf) flags6 |= 1L << 37;
            if (RestorativeRooms) flags6 |= 1L << 38;
            if (HostileRooms) flags6 |= 1L << 39;
            if (MapDisabled) flags6 |= 1L << 40;
            if (HalfStamina) flags6 |= 1L << 41;
            if (GlassRunner) flags6 |= 1L << 42;
            if (KillRecharge) flags6 |= 1L << 43;
            if (TripledUpgrades) flags6 |= 1L << 44;
            if (ValueDrainHeld) flags6 |= 1L << 45;
            if (BulkyCargo) flags6 |= 1L << 46;
            if (OffGrid) flags6 |= 1L << 47;
            if (VitalHaul) flags6 |= 1L << 48;
            if (BattleHardened) flags6 |= 1L << 49;

            // ===== MOD CONFIGURABLE SETTINGS =====
            // Send mod conditional setting overrides to the other clients
            bool forceScaleInCart = REPOConfig.ForceScaleInCart.Value;
            // These four values come from this machine's config on each call, so the receivers get
            // the sender's settings rather than their own.
            bool forceExtractionShrink = REPOConfig.ForceExtractionShrink.Value;
            string scaleInCartSettings = REPOConfig.ScaleInCartSettings.Value;
            string extractionShrinkSettings = REPOConfig.ExtractionShrinkSettings.Value;

            // The payload is an untyped array read by position. Index 0 holds the ids, 1 and 2 the
            // speed and health multipliers, and 3 to 5 flags1 to flags3. Indexes 6 to 9 hold the
            // config overrides, 10 the kill multiplier, and 11 to 13 flags4 to flags6. Moving an
            // entry shifts every later index for the reader.
            object[] data = new object[]
            {
                ids,
                PlayerSpeedMultiplier,
                PlayerHealthMultiplier,
                flags1,
                flags2,
                flags3,
                forceScaleInCart,
                forceExtractionShrink,
                scaleInCartSettings,
                extractionShrinkSettings,
                EnemiesFasterOnKillMultiplier,
                flags4,
                flags5,
                flags6
            };
            // ReceiverGroup.Others leaves out the sending client, so this client's own state is
            // not changed by the event.
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            // Event code 180 tells receivers how to decode the array. SendReliable makes Photon
            // resend a lost event, so clients do not silently miss a snapshot.
            PhotonNetwork.RaiseEvent(180, data, options, SendOptions.SendReliable);

            // The logged count is the number of active event ids, not the number of set bits.
            REPOConomyPlugin.Logger.LogInfo($"[EventManager] 📤 Synced {ids.Length} modifiers (compressed)");
        }


        // Checks if an event is redundant on the current level (e.g. single_extraction when the level
        // already has a single extraction point). The event is only filtered out here, so another event
        // gets picked instead, and it can still be picked on later levels.
        private static bool IsEventRedundantOnThisLevel(GameEvent e)
        {
            // A null event counts as not redundant, so this check never removes it.
            if (e == null) return false;
            // Only this one id is tested. Every other event returns false at the end and is never
            // treated as redundant.
            if (e.id == "single_extraction")
            {
                RunManager runManager = RunManager.instance;
                // With no RunManager the check cannot read levelsCompleted, so it lets the event
                // through instead of blocking it.
                if (runManager == null) return false; // can't determine level, allow pick
                // The scaled amount comes from the number of completed levels. Any result of 0 or
                // below marks the event as redundant for this level.
                int scaledAmount = LevelScalingImprovements.GetScaledExtractionAmount(runManager.levelsCompleted);
                if (scaledAmount <= 0)
                {
                    REPOConomyPlugin.Logger.LogInfo(
                        $"[EventManager] Skipping 'single_extraction': level already has a single extraction point " +
                        $"(levelsCompleted={runManager.levelsCompleted}, scaledExtractionAmount={scaledAmount}).");
                    // Returning true only drops the event from this pick's candidates. Nothing is
                    // stored, so the same test runs again on later levels.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns one event from the category, or null. Null comes back when the category is
        /// empty, when the filters leave nothing, or when a black market block eats the chosen
        /// event, so callers must handle null. The filters run in a fixed order: enabled in config,
        /// unlocked, allowed for the player count, not redundant, not forced, and not in conflict
        /// with an active event.
        /// </summary>
        private static GameEvent PickEventByCategory(EventCategory category)
        {
            // ✅ Get ALL events in this category
            var categoryEvents = AllEvents.Where(e => e.category == category).ToList();

            // An empty category returns null without logging anything.
            if (categoryEvents.Count == 0)
                return null;

            // ✅ STEP 1: Filter out disabled events FIRST
            categoryEvents = categoryEvents.Where(e =>
                REPOConfig.ModifierEnables[$"Enable {e.id}"].Value == true
            ).ToList();

            // Filter out modifiers that aren't unlocked for the pool
            categoryEvents = categoryEvents.Where(e => IsModifierRewardUnlockedForPool(e)).ToList();

            // Filter out modifiers that aren't allowed for the current player count
            categoryEvents = categoryEvents.Where(e => IsModifierAllowedForCurrentPlayerCount(e)).ToList();

            // Skip events like "single_extraction" that are redundant on the current level;
            // they can still be picked on later levels.
            categoryEvents = categoryEvents.Where(e => !IsEventRedundantOnThisLevel(e)).ToList();

            // This return is silent too. A warning only appears from the forced-event step onward.
            if (categoryEvents.Count == 0)
            {
                return null;
            }

            // ✅ STEP 2: ONLY exclude forced events
            categoryEvents = categoryEvents.Where(e => !ForcedEvents.Contains(e)).ToList();
            // Events already in ForcedEvents are removed, so the weighted draw never returns one
            // of them.
            if (categoryEvents.Count == 0)
            {
                REPOConomyPlugin.Logger.LogWarning($"[EventManager] All events in category {category} are either disabled or forced!");
                return null;
            }

            // Filter out events that conflict with active events before rolling the probabilities
            var validEvents = categoryEvents.Where(e => !HasConflict(e, ActiveEvents)).ToList();

            // Conflicts are checked only against ActiveEvents, so two candidates that would
            // conflict with each other are not caught here.
            if (validEvents.Count == 0)
            {
                REPOConomyPlugin.Logger.LogWarning($"[EventManager] ⚠️ All events in category {category} conflict with active events!");
                return null;
            }
            // Each event's weight depends only on its EventType, so a tier with more valid events
            // gets a larger share. For example, at difficulty 0 two Good events weigh 30 each and
            // one VeryBad event weighs 5, for a total of 65.
            float totalWeight = 0f;
            foreach (var evt in validEvents)
            {
                totalWeight += GetEventWeight(evt.eventType);
            }
            // The roll uses REPOSeedManager rather than UnityEngine.Random, and the draw comes
            // from the range 0 to totalWeight.
            float roll = REPOSeedManager.Range(0f, totalWeight);
            float cumulative = 0f;

            // This loop walks the candidates in the same order and with the same weights as the
            // sum above. In the example a roll of 62 passes 30 and 60, then lands on the third
            // event at 65. Because the test is roll <= cumulative, a roll of exactly 0 picks the
            // first event.
            foreach (var evt in validEvents)
            {
                cumulative += GetEventWeight(evt.eventType);
                if (roll <= cumulative)
                {
                    // The block check runs only on the event that won the roll. A consumed block
                    // returns null instead of rolling again, so this category yields nothing for
                    // this pick.
                    if (REPOBlackMarketManager.TryConsumeModifierBlock(evt.id, evt.name_en))
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[EventManager] Black market prevented modifier: {evt.id}");
                        return null;
                    }
                    return evt;
                }
            }

            // Fallback: return first valid event
            if (REPOBlackMarketManager.TryConsumeModifierBlock(validEvents[0].id, validEvents[0].name_en))
            {
                // This point is reached only when the roll exceeded every cumulative sum, such as
                // a roll above the final total. The first valid event then goes through the same
                // black market check, and a consumed block cancels it in the same way.
                REPOConomyPlugin.Logger.LogInfo($"[EventManager] Black market prevented modifier: {validEvents[0].id}");
                return null;
            }
            return validEvents[0];
        }

        /// <summary>
        /// Gives tier weights that move from good to bad tiers as difficulty rises. At any ratio
        /// the five tiers add up to 95, because VeryGood and Good lose 30 between them while Bad
        /// and VeryBad gain 30. At a ratio of 0.5, for example, the weights are 12.5, 22.5, 25,
        /// 22.5 and 12.5.
        /// </summary>
        public static float GetEventWeight(EventType type)
        {
            // The ratio places the current difficulty against the configured cap. Mathf.Lerp
            // clamps its t to 0..1, so a difficulty above the cap gives the end weights and a
            // negative ratio gives the start weights.
            float difficultyRatio = REPODifficultyManager.CurrentDifficulty / REPOConfig.DifficultyMaxCap.Value;

            switch (type)
            {
                case EventType.VeryGood:
                    // At difficulty 0: weight 20 (very common)
                    // At max difficulty: weight 5 (rare)
                    return Mathf.Lerp(20f, 5f, difficultyRatio);

                case EventType.Good:
                    // At difficulty 0: weight 30 (most common)
                    // At max difficulty: weight 15
                    return Mathf.Lerp(30f, 15f, difficultyRatio);

                case EventType.Neutral:
                    // Constant weight - balanced events
                    return 25f;

                case EventType.Bad:
                    // At difficulty 0: weight 15
                    // At max difficulty: weight 30
                    return Mathf.Lerp(15f, 30f, difficultyRatio);

                case EventType.VeryBad:
                    // At difficulty 0: weight 5 (rare)
                    // At max difficulty: weight 20
                    return Mathf.Lerp(5f, 20f, difficultyRatio);

                // Any EventType not listed above gets a flat weight of 10 that does not depend on
                // difficulty.
                default:
                    return 10f;
            }
        }
        // Shared pool weight: the tier's base weight plus its increment scaled by difficulty,
        // clamped to the tier's caps. The lookup tables are indexed by the EventType cast to int.


        public static float GetSharedPoolWeight(EventType type)
        {
            // The four tables are indexed by the enum's integer value, so each tier used needs an
            // entry at that position. An enum value past a table's length fails at the lookup.
            int typeIndex = (int)type;
            float difficulty = REPODifficultyManager.CurrentDifficulty;
            float baseWeight = SharedPoolBaseWeights[typeIndex];
            float increment = SharedPoolIncrements[typeIndex];
            float minCap = SharedPoolMinCaps[typeIndex];
            float maxCap = SharedPoolMaxCaps[typeIndex];
            // This uses the raw difficulty, not the ratio to the cap that GetEventWeight uses. For
            // example, a base of 10, an increment of 2 and a difficulty of 3 give 16, which is
            // then held between the tier's min and max caps.
            return Mathf.Clamp(baseWeight + (increment * difficulty), minCap, maxCap);
        }


        /// <summary>
        /// Returns true at the first active event that conflicts and logs only that pair; any
        /// further conflicts are not checked. A null candidate, a null list or an empty list gives
        /// false.
        /// </summary>
        private static bool HasConflict(GameEvent newEvent, List<GameEvent> activeEvents)
        {
            if (newEvent == null || activeEvents == null || activeEvents.Count == 0)
                return false;

            foreach (var existingEvent in activeEvents)
            {
                // The candidate is passed first and the existing event second.
                if (AreEventsConflicting(newEvent, existingEvent))
                {
                    REPOConomyPlugin.Logger.LogInfo($"[EventManager] ❌ Conflict: {newEvent.id} conflicts with {existingEvent.id}");
                    return true;
                }
            }

            return false;
        }
    }
}
