/*
 * Carries the mod's per-run state from the Photon master client to the other players as custom
 * events, with one event code for each kind of data. Public static Sync...ToClients methods pack
 * values into an object[] in a fixed order and raise them reliably to every peer except the
 * sender. OnEvent is subscribed while the component lives and sends each incoming code to a
 * Handle... method. That method reads the same positions and writes them into static state on
 * REPOConomyPlugin, REPOEventManager, REPOConfig and other managers. Each handler logs its own
 * failures, and the modifiers handler starts a coroutine that waits for a level.
 */
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace REPOConomyMod
{
    /// <summary>
    /// Handles network synchronization of game events between host and clients
    /// </summary>
    public class REPOConomyNetworkHandler : MonoBehaviour
    {
        /// <summary>
        /// Event codes shared by sender and receiver: a host and a client must use the same
        /// numbers, or OnEvent ignores the event. All of them sit below 200, because Photon keeps
        /// codes from 200 upward for its own operations.
        /// </summary>
        private const byte ECONOMY_SYNC_EVENT = 179;
        private const byte MODIFIERS_SYNC_EVENT = 180;
        private const byte DIFFICULTY_SYNC_EVENT = 181;
        private const byte UPGRADES_MULTIPLIER_SYNC_EVENT = 182;
        private const byte UI_SHOW_EVENT = 183;
        private const byte SHARED_POOL_SYNC_EVENT = 184;
        private const byte SCALING_SYNC_EVENT = 185;
        private const byte SEED_SYNC_EVENT = 186;
        private const byte BLOODLUST_SYNC_EVENT = 187;
        private const byte SHOP_ECONOMY_SYNC_EVENT = 188;
        private const byte EXPLOSION_SYNC_EVENT = 189;
        private const byte BLACK_MARKET_SYNC_EVENT = 190;
        private const byte CHALLENGE_COMPLETION_SYNC_EVENT = 191;
        private const byte DANGEROUS_VALUABLE_SYNC_EVENT = 192;

        /// <summary>
        /// The handler is attached only when Start runs. Events that arrive before then on a
        /// freshly created component are not seen by it.
        /// </summary>
        private void Start()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        /// <summary>
        /// Removing the delegate keeps the Photon client from calling OnEvent on a destroyed
        /// component. Without it, the subscription would keep the object referenced and still fire
        /// after destruction.
        /// </summary>
        private void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }

        /// <summary>
        /// Handle incoming network events
        /// </summary>
        private void OnEvent(EventData evt)
        {
            // Codes not listed here, including the game's own events, fall through with no action.
            // Each branch passes the whole EventData, so the handler unpacks CustomData itself.
            if (evt.Code == ECONOMY_SYNC_EVENT)
            {
                HandleEconomySync(evt);
            }
            else if (evt.Code == MODIFIERS_SYNC_EVENT)
            {
                HandleModifiersSync(evt);
            }
            else if (evt.Code == DIFFICULTY_SYNC_EVENT)
            {
                HandleDifficultySync(evt);
            }
            else if (evt.Code == UPGRADES_MULTIPLIER_SYNC_EVENT)
            {
                HandleUpgradesMultiplierSync(evt);
            }
            else if (evt.Code == UI_SHOW_EVENT)
            {
                HandleUiShow(evt);
            }
            else if (evt.Code == SHARED_POOL_SYNC_EVENT)
            {
                HandleSharedPoolSync(evt);
            }
            else if (evt.Code == SCALING_SYNC_EVENT)
            {
                HandleScalingSync(evt);
            }
            else if (evt.Code == SEED_SYNC_EVENT)
            {
                HandleSeedSync(evt);
            }
            else if (evt.Code == BLOODLUST_SYNC_EVENT)
            {
                HandleBloodlustSync(evt);
            }
            else if (evt.Code == SHOP_ECONOMY_SYNC_EVENT)
            {
                HandleShopEconomySync(evt);
            }
            else if (evt.Code == EXPLOSION_SYNC_EVENT)
            {
                HandleExplosionSync(evt);
            }
            else if (evt.Code == BLACK_MARKET_SYNC_EVENT)
            {
                HandleBlackMarketSync(evt);
            }
            else if (evt.Code == CHALLENGE_COMPLETION_SYNC_EVENT)
            {
                HandleChallengeCompletionSync(evt);
            }
            else if (evt.Code == DANGEROUS_VALUABLE_SYNC_EVENT)
            {
                HandleDangerousValuableSync(evt);
            }
        }

        /// <summary>
        /// Handle economy sync event from host
        /// </summary>
        private void HandleEconomySync(EventData evt)
        {
            // The outer catch turns any cast or index failure into one error log. Whatever was
            // assigned before the failure stays in place, and the Photon event loop is never
            // interrupted.
            try
            {
                // Layout: [0] is an economy index, or -1 for a custom economy; [1] and [2] are min
                // and max; [3] and [4] are the client delta min and max. Custom payloads add
                // [5..9] for the id and the English and Russian names and descriptions, and
                // [10..12] for the RGB colour. The direct (float) and (string) casts need exactly
                // those boxed types, so a boxed double in a float slot throws
                // InvalidCastException.
                object[] data = (object[])evt.CustomData;

                // Only five entries are checked, because the vanilla branch reads no further. The
                // custom branch reads up to index 12, so a shorter custom payload throws inside
                // the object initializer before any field is assigned, and the outer catch logs
                // it.
                if (data.Length < 5)
                {
                    REPOConomyPlugin.Logger.LogWarning("[REPOConomy] Invalid economy event data.");
                    return;
                }

                int ecoIndex = (int)data[0];

                // Any value other than -1 is cast straight to EconomyType with no range check, so
                // an index with no matching member is stored as a bare number.
                if (ecoIndex == -1)
                {
                    // min and max come from slots [1] and [2], the same slots later written to
                    // MinPercent and MaxPercent, so the custom record and the global range always
                    // match.
                    var cEco = new CustomEconomyData
                    {
                        id = (string)data[5],
                        name_en = (string)data[6],
                        name_ru = (string)data[7],
                        desc_en = (string)data[8],
                        desc_ru = (string)data[9],
                        color = new float[] { (float)data[10], (float)data[11], (float)data[12] },
                        min = (float)data[1],
                        max = (float)data[2],
                    };

                    // The custom record is stored before the enum is set. The id choice further
                    // down checks CurrentCustomEconomy first and falls back to the enum name only
                    // when it is null.
                    REPOConomyPlugin.CurrentCustomEconomy = cEco;
                    REPOConomyPlugin.CurrentEconomy = REPOConomyPlugin.EconomyType.Stable;
                    // The colour is built from the three payload floats, not looked up, so it
                    // arrives exactly as the host sent it.
                    REPOConomyPlugin.CurrentEconomyColor = new Color(cEco.color[0], cEco.color[1], cEco.color[2]);
                    REPOConomyPlugin.Logger.LogInfo($"[Economy] Synced custom event: {cEco.id}");
                }
                else
                {
                    REPOConomyPlugin.CurrentEconomy = (REPOConomyPlugin.EconomyType)ecoIndex;
                    // Clearing the custom record matters here. A custom economy left over from an
                    // earlier sync would otherwise still win the id choice below.
                    REPOConomyPlugin.CurrentCustomEconomy = null;
                    // GetEconomyColor runs only after CurrentEconomy and CurrentCustomEconomy hold
                    // the synced values.
                    REPOConomyPlugin.CurrentEconomyColor = REPOConomyPlugin.GetEconomyColor();
                    REPOConomyPlugin.Logger.LogInfo($"[Economy] Synced vanilla event: {REPOConomyPlugin.CurrentEconomy}");
                }

                // These four assignments run for both branches; slots [3] and [4] are read only
                // here.
                REPOConomyPlugin.MinPercent = (float)data[1];
                REPOConomyPlugin.MaxPercent = (float)data[2];
                REPOConomyPlugin.ClientDeltaMin = (float)data[3];
                REPOConomyPlugin.ClientDeltaMax = (float)data[4];

                // HasEconomy is raised only after every economy field above is in place.
                REPOConomyPlugin.HasEconomy = true;
                // Stats and black market bookkeeping have their own try with an empty catch. A
                // failure there is neither logged nor able to undo the sync already applied.
                try
                {
                    // Example: a custom economy with id "x" is tracked as "x", while a vanilla
                    // economy is tracked by its enum name, such as "Stable".
                    string econId = REPOConomyPlugin.CurrentCustomEconomy != null
                        ? REPOConomyPlugin.CurrentCustomEconomy.id
                        : REPOConomyPlugin.CurrentEconomy.ToString();
                    // The ?. skips tracking when EnsureInstance returns null. The current level is
                    // passed so the occurrence is recorded against it.
                    REPOConomyMod.Stats.REPOStatsManager.EnsureInstance()?.TrackEconomyOccurrence(
                        econId,
                        REPOConomyPlugin.GetEconomyName(null),
                        REPOConomyPlugin.GetEconomyFlavor(null),
                        REPOConomyPlugin.CurrentEconomyColor,
                        REPOConomyPlugin.GetCurrentLevel());
                    // The same id string that went to stats is recorded as seen by the black
                    // market manager.
                    REPOBlackMarketManager.NoteEconomySeen(econId);
                }
                catch { }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[REPOConomy] HandleEconomySync: {ex}");
            }
        }

        /// <summary>
        /// Handle modifiers sync event from host
        /// </summary>
        private void HandleModifiersSync(EventData evt)
        {
            try
            {
                // The cast requires CustomData to be an object[]. Any other payload throws before
                // a single flag changes and is logged by the outer catch.
                object[] data = (object[])evt.CustomData;

                // [0]=eventIds, [1]=playerSpeedMult, [2]=playerHealthMult, 
                // [3]=flags1(uint64), [4]=flags2(uint64), [5]=flags3(uint64),
                // [6]=forceCart, [7]=forceExtraction, [8]=cartTable, [9]=extrTable, [10]=playerKillSpeedMult,
                // [11]=flags4(uint64), [12]=flags5(uint64), [13]=flags6(uint64)

                // 1) Нормализуем массив eventIds (Photon часто даёт object[])
                string[] eventIds;
                // Both string[] and object[] are accepted. In the object[] case each element's
                // ToString is used, so a null element throws and aborts the whole sync before any
                // flag is written.
                if (data[0] is string[] arr)
                {
                    eventIds = arr;
                }
                else if (data[0] is object[] objArr)
                {
                    eventIds = objArr.Select(o => o.ToString()).ToArray();
                }
                else
                {
                    // Returning here skips every update below, so the previous modifier state
                    // stays exactly as it was.
                    REPOConomyPlugin.Logger.LogError("[Modifiers] Invalid eventIds type");
                    return;
                }

                // 2) Множители (float)
                float speedMult = ConvertToFloat(data[1]);
                // Both multipliers go through ConvertToFloat, so an unconvertible value becomes
                // 1.0 instead of aborting the sync.
                float healthMult = ConvertToFloat(data[2]);

                // The flag words are read as signed 64-bit values. Convert.ToInt64 accepts int,
                // long and other boxed integers, but a ulong above long.MaxValue throws
                // OverflowException and ends the sync in the catch.
                long flags1 = Convert.ToInt64(data[3]);
                long flags2 = Convert.ToInt64(data[4]);
                long flags3 = Convert.ToInt64(data[5]);
                // Words 4 to 6 are optional. With an 11-entry payload, flags4, flags5 and flags6
                // are 0, which turns every modifier in those groups off instead of keeping earlier
                // values.
                long flags4 = data.Length > 11 ? Convert.ToInt64(data[11]) : 0L;
                long flags5 = data.Length > 12 ? Convert.ToInt64(data[12]) : 0L;
                long flags6 = data.Length > 13 ? Convert.ToInt64(data[13]) : 0L;

                // invisible / visibility
                REPOEventManager.EnemiesInvisible    = (flags1 & (1L << 0)) != 0;
                // Each modifier is one bit test, so bit n set means that modifier is on. Example:
                // flags1 = 5 (binary 101) turns on EnemiesInvisible (bit 0) and RandomBoosts (bit
                // 2). Every other flags1 modifier turns off, because all of them are reassigned on
                // every sync.
                REPOEventManager.PlayersInvisible    = (flags1 & (1L << 1)) != 0;
                REPOEventManager.RandomBoosts        = (flags1 & (1L << 2)) != 0;
                REPOEventManager.HealthRegeneration  = (flags1 & (1L << 3)) != 0;
                REPOEventManager.ToxicAir            = (flags1 & (1L << 4)) != 0;
                // fog + controls
                REPOEventManager.FoggyVision         = (flags1 & (1L << 5)) != 0;
                // Bits are positional. The sending side must set the same word and bit for the
                // same modifier, or a different modifier is toggled.
                REPOEventManager.InvertedControls    = (flags1 & (1L << 6)) != 0;
                // valuables / loot
                REPOEventManager.GoldenTouch         = (flags1 & (1L << 7)) != 0;
                REPOEventManager.FrozenEnemies       = (flags1 & (1L << 8)) != 0;
                REPOEventManager.MagneticValuables   = (flags1 & (1L << 9)) != 0;

                REPOEventManager.EnemyMultiplication = (flags1 & (1L << 10)) != 0;

                REPOEventManager.SuperJump           = (flags1 & (1L << 11)) != 0;
                REPOEventManager.NightVision         = (flags1 & (1L << 12)) != 0;
                REPOEventManager.LuckyFind           = (flags1 & (1L << 13)) != 0;
                REPOEventManager.StickyFeet          = (flags1 & (1L << 14)) != 0;
                REPOEventManager.TimeWarp            = (flags1 & (1L << 15)) != 0;
                REPOEventManager.InfiniteAmmo        = (flags1 & (1L << 16)) != 0; 

                REPOEventManager.OneHitKill          = (flags1 & (1L << 17)) != 0; 
                REPOEventManager.OneHitKillPlayers  = (flags1 & (1L << 18)) != 0; 
                // Several modifiers here form opposing pairs, such as OneHitKill and
                // OneHitKillPlayers. Each is still read from its own bit, so nothing on this side
                // stops both of a pair from being on.
                REPOEventManager.HealthVampire      = (flags1 & (1L << 19)) != 0;

                REPOEventManager.ExtractionRush    = (flags1 & (1L << 20)) != 0; 
                REPOEventManager.ExtractionMagnet  = (flags1 & (1L << 21)) != 0;
                REPOEventManager.ExtractionShield  = (flags1 & (1L << 22)) != 0;
                REPOEventManager.ExtractionChaos   = (flags1 & (1L << 23)) != 0;
                REPOEventManager.SingleExtraction  = (flags1 & (1L << 24)) != 0;

                REPOEventManager.DoublePlayerDamage  = (flags1 & (1L << 25)) != 0;
                REPOEventManager.DoubleEnemyHealth   = (flags1 & (1L << 26)) != 0;
                REPOEventManager.HalfPlayerDamage    = (flags1 & (1L << 27)) != 0;
                REPOEventManager.DoubleEnemyDamage   = (flags1 & (1L << 28)) != 0;

                REPOEventManager.ValuablesUnbreakable  = (flags1 & (1L << 29)) != 0;
                REPOEventManager.ValuablesFragile      = (flags1 & (1L << 30)) != 0;

                REPOEventManager.FeatherWeight         = (flags1 & (1L << 31)) != 0;
                // Bits from 32 upward depend on the 1L literal. In C#, an int shift count is taken
                // mod 32, so 1 << 32 on an int would test bit 0 again.
                REPOEventManager.HeavyBurden           = (flags1 & (1L << 32)) != 0;
                REPOEventManager.SlipperyChaos         = (flags1 & (1L << 33)) != 0;
                REPOEventManager.ZeroGravityLoot       = (flags1 & (1L << 34)) != 0;
                REPOEventManager.PhantomObjects        = (flags1 & (1L << 35)) != 0;
                REPOEventManager.BouncyHavoc           = (flags1 & (1L << 36)) != 0;

                REPOEventManager.ScaleInCart           = (flags1 & (1L << 37)) != 0;
                REPOEventManager.EnemyHeavyWeight     = (flags1 & (1L << 38)) != 0;
                REPOEventManager.EnemyLightWeight     = (flags1 & (1L << 39)) != 0;

                REPOEventManager.InstantRespawn       = (flags1 & (1L << 40)) != 0;
                REPOEventManager.PersistentEnemies    = (flags1 & (1L << 41)) != 0;
                REPOEventManager.ExplosiveValuables   = (flags1 & (1L << 42)) != 0;
                REPOEventManager.HotPotato            = (flags1 & (1L << 43)) != 0;
                REPOEventManager.UnbreakableDoors     = (flags1 & (1L << 44)) != 0;
                REPOEventManager.PlayerRevival        = (flags1 & (1L << 45)) != 0;
                REPOEventManager.ShrinkExtractionValuables = (flags1 & (1L << 46)) != 0;
                REPOEventManager.EnemiesOmniscient    = (flags1 & (1L << 47)) != 0;
                REPOEventManager.BossFight            = (flags1 & (1L << 48)) != 0;
                REPOEventManager.TooQuiet             = (flags1 & (1L << 49)) != 0;
                REPOEventManager.InvincibleHorror     = (flags1 & (1L << 50)) != 0;
                REPOEventManager.PitImmunity          = (flags1 & (1L << 51)) != 0;
                REPOEventManager.EnemiesPitImmunity   = (flags1 & (1L << 52)) != 0;
                REPOEventManager.UnstableGrabbing     = (flags1 & (1L << 53)) != 0;
                REPOEventManager.NoOvercharge         = (flags1 & (1L << 54)) != 0;
                REPOEventManager.LevelGlitch          = (flags1 & (1L << 55)) != 0;
                REPOEventManager.SettleItInSmash      = (flags1 & (1L << 56)) != 0;
                REPOEventManager.FoundMap             = (flags1 & (1L << 57)) != 0;
                REPOEventManager.SuperRecoil          = (flags1 & (1L << 58)) != 0;
                REPOEventManager.JammingGuns          = (flags1 & (1L << 59)) != 0;
                REPOEventManager.CheapBatteries       = (flags1 & (1L << 60)) != 0;
                REPOEventManager.ExplosiveTumble      = (flags1 & (1L << 61)) != 0;
                // flags1 is read for bits 0 to 62. Bit 63, the sign bit, is not read from this
                // word.
                REPOEventManager.GlassBones           = (flags1 & (1L << 62)) != 0;

                // flags2 is read only for bits 0 to 31, and its higher bits are ignored.
                REPOEventManager.SlipperyHands      = (flags2 & (1L << 0)) != 0;
                REPOEventManager.GiantPlayer        = (flags2 & (1L << 1)) != 0;
                REPOEventManager.TinyPlayer         = (flags2 & (1L << 2)) != 0;
                REPOEventManager.WeakArms           = (flags2 & (1L << 3)) != 0;
                REPOEventManager.StrongArms         = (flags2 & (1L << 4)) != 0;
                REPOEventManager.Earthquake         = (flags2 & (1L << 5)) != 0;
                REPOEventManager.NoJump             = (flags2 & (1L << 6)) != 0;
                REPOEventManager.TotalDarkness      = (flags2 & (1L << 7)) != 0;
                REPOEventManager.KamikazeEnemies    = (flags2 & (1L << 8)) != 0;
                REPOEventManager.RegeneratingEnemies = (flags2 & (1L << 9)) != 0;
                REPOEventManager.ShadowClones       = (flags2 & (1L << 10)) != 0;
                REPOEventManager.DangerousValuables = (flags2 & (1L << 11)) != 0;
                REPOEventManager.CloakedValuables   = (flags2 & (1L << 12)) != 0;
                REPOEventManager.RunawayValuables   = (flags2 & (1L << 13)) != 0;
                REPOEventManager.EnemiesFasterOnKill = (flags2 & (1L << 14)) != 0; 
                REPOEventManager.CriticalHits       = (flags2 & (1L << 15)) != 0;
                REPOEventManager.Dodge              = (flags2 & (1L << 16)) != 0;
                REPOEventManager.ChainReaction   = (flags2 & (1L << 17)) != 0;
                REPOEventManager.FakeValuables   = (flags2 & (1L << 18)) != 0;
                REPOEventManager.ValueDecay      = (flags2 & (1L << 19)) != 0;
                REPOEventManager.EnemyHealOnDamage = (flags2 & (1L << 20)) != 0;
                REPOEventManager.PlayerDeaf = (flags2 & (1L << 21)) != 0;
                REPOEventManager.TeleportingEnemies = (flags2 & (1L << 22)) != 0;
                REPOEventManager.SharedPain      = (flags2 & (1L << 23)) != 0;
                REPOEventManager.SharedHealing   = (flags2 & (1L << 24)) != 0;
                REPOEventManager.LowHealthSpeedBoost = (flags2 & (1L << 25)) != 0;
                REPOEventManager.ValuableEncumbrance = (flags2 & (1L << 26)) != 0;
                REPOEventManager.SpeedZones          = (flags2 & (1L << 27)) != 0;
                REPOEventManager.RandomPlayerTeleportations = (flags2 & (1L << 28)) != 0;
                REPOEventManager.StickyValuables = (flags2 & (1L << 29)) != 0; 
                REPOEventManager.ExplosiveThrowValuables = (flags2 & (1L << 30)) != 0;
                REPOEventManager.RoomGravity             = (flags2 & (1L << 31)) != 0;
                // flags3 starts again at bit 0. The same bit number means a different modifier in
                // each word, so both the word and the bit must match the sender.
                REPOEventManager.DoubleJump              = (flags3 & (1L << 0)) != 0;
                REPOEventManager.NoFallDamage            = (flags3 & (1L << 1)) != 0;
                REPOEventManager.DamageTradeoff          = (flags3 & (1L << 2)) != 0;
                REPOEventManager.CursedValuables         = (flags3 & (1L << 3)) != 0;
                REPOEventManager.AlarmSystem             = (flags3 & (1L << 4)) != 0;
                REPOEventManager.EnemyTouchShock         = (flags3 & (1L << 5)) != 0;
                REPOEventManager.WoundedFury             = (flags3 & (1L << 6)) != 0;
                REPOEventManager.Executioner             = (flags3 & (1L << 7)) != 0;
                REPOEventManager.LifestealStrikes        = (flags3 & (1L << 8)) != 0;
                REPOEventManager.LastBreath              = (flags3 & (1L << 9)) != 0;
                REPOEventManager.Thorns                  = (flags3 & (1L << 10)) != 0;
                REPOEventManager.GlassEnemies            = (flags3 & (1L << 11)) != 0;
                REPOEventManager.BountifulKills          = (flags3 & (1L << 12)) != 0;
                REPOEventManager.TaxSeason               = (flags3 & (1L << 13)) != 0;
                REPOEventManager.RiskReward              = (flags3 & (1L << 14)) != 0;
                REPOEventManager.Bloodthirst             = (flags3 & (1L << 15)) != 0;
                REPOEventManager.IronWill                = (flags3 & (1L << 16)) != 0;
                REPOEventManager.GuardianShield          = (flags3 & (1L << 17)) != 0;
                REPOEventManager.DamageWard              = (flags3 & (1L << 18)) != 0;
                REPOEventManager.TitansVigor             = (flags3 & (1L << 19)) != 0;
                REPOEventManager.RegenerationAura        = (flags3 & (1L << 20)) != 0;
                REPOEventManager.BloodthirstyHealer      = (flags3 & (1L << 21)) != 0;
                REPOEventManager.BerserkersResolve       = (flags3 & (1L << 22)) != 0;
                REPOEventManager.ExecutionersEdge        = (flags3 & (1L << 23)) != 0;
                REPOEventManager.LastStand               = (flags3 & (1L << 24)) != 0;
                REPOEventManager.SecondWind              = (flags3 & (1L << 25)) != 0;
                REPOEventManager.FirstStrike             = (flags3 & (1L << 26)) != 0;
                REPOEventManager.AdrenalineSurge         = (flags3 & (1L << 27)) != 0;
                REPOEventManager.Brawler                 = (flags3 & (1L << 28)) != 0;
                REPOEventManager.Toughened               = (flags3 & (1L << 29)) != 0;
                REPOEventManager.Frailty                 = (flags3 & (1L << 30)) != 0;
                REPOEventManager.Feeble                  = (flags3 & (1L << 31)) != 0;
                REPOEventManager.GlassJaw                = (flags3 & (1L << 32)) != 0;
                REPOEventManager.PainAmplifier           = (flags3 & (1L << 33)) != 0;
                REPOEventManager.AdrenalineCrash         = (flags3 & (1L << 34)) != 0;
                REPOEventManager.Exhausted               = (flags3 & (1L << 35)) != 0;
                REPOEventManager.RecoilStrikes           = (flags3 & (1L << 36)) != 0;
                REPOEventManager.Vulnerable              = (flags3 & (1L << 37)) != 0;
                REPOEventManager.SoulDrain               = (flags3 & (1L << 38)) != 0;
                REPOEventManager.Crippled                = (flags3 & (1L << 39)) != 0;
                REPOEventManager.CowardsCurse            = (flags3 & (1L << 40)) != 0;
                REPOEventManager.FaintHeart              = (flags3 & (1L << 41)) != 0;
                REPOEventManager.SlowHealing             = (flags3 & (1L << 42)) != 0;
                REPOEventManager.SluggishRecovery        = (flags3 & (1L << 43)) != 0;
                REPOEventManager.AchillesHeel            = (flags3 & (1L << 44)) != 0;
                REPOEventManager.StageFright             = (flags3 & (1L << 45)) != 0;
                REPOEventManager.ThinSkin                = (flags3 & (1L << 46)) != 0;
                REPOEventManager.RecklessSwings          = (flags3 & (1L << 47)) != 0;
                REPOEventManager.SoftBlows               = (flags3 & (1L << 48)) != 0;
                REPOEventManager.Fumble                  = (flags3 & (1L << 49)) != 0;
                REPOEventManager.RecklessPower           = (flags3 & (1L << 50)) != 0;
                REPOEventManager.VampiricPact            = (flags3 & (1L << 51)) != 0;
                REPOEventManager.AdrenalineCycle         = (flags3 & (1L << 52)) != 0;
                REPOEventManager.Gambler                 = (flags3 & (1L << 53)) != 0;
                REPOEventManager.CoinFlipDefense         = (flags3 & (1L << 54)) != 0;
                REPOEventManager.BerserkersBargain       = (flags3 & (1L << 55)) != 0;
                REPOEventManager.BloodPrice              = (flags3 & (1L << 56)) != 0;
                REPOEventManager.Equalizer               = (flags3 & (1L << 57)) != 0;
                REPOEventManager.TugOfWar                = (flags3 & (1L << 58)) != 0;
                // flags3 is read for bits 0 to 59, and its top four bits are unused here.
                REPOEventManager.Pendulum                = (flags3 & (1L << 59)) != 0;
                
                // flags4 comes from payload index 11 and is read for bits 0 to 57. When the
                // payload is shorter it is 0, and every one of these modifiers is false.
                REPOEventManager.JuggernautEnemies = (flags4 & (1L << 0)) != 0;
                REPOEventManager.ArmoredHides = (flags4 & (1L << 1)) != 0;
                REPOEventManager.BrutalEnemies = (flags4 & (1L << 2)) != 0;
                REPOEventManager.ThornedEnemies = (flags4 & (1L << 3)) != 0;
                REPOEventManager.HardenedCores = (flags4 & (1L << 4)) != 0;
                REPOEventManager.DeathThroes = (flags4 & (1L << 5)) != 0;
                REPOEventManager.PlagueBearers = (flags4 & (1L << 6)) != 0;
                REPOEventManager.PackTactics = (flags4 & (1L << 7)) != 0;
                REPOEventManager.PhaseShield = (flags4 & (1L << 8)) != 0;
                REPOEventManager.VengefulHorde = (flags4 & (1L << 9)) != 0;
                REPOEventManager.PaperEnemies = (flags4 & (1L << 10)) != 0;
                REPOEventManager.BrittleBonesEnemies = (flags4 & (1L << 11)) != 0;
                REPOEventManager.FeebleFoes = (flags4 & (1L << 12)) != 0;
                REPOEventManager.GoldenEnemies = (flags4 & (1L << 13)) != 0;
                REPOEventManager.SelfDestructEnemies = (flags4 & (1L << 14)) != 0;
                REPOEventManager.ExposedCores = (flags4 & (1L << 15)) != 0;
                REPOEventManager.BleedingEnemies = (flags4 & (1L << 16)) != 0;
                REPOEventManager.GlassJawEnemies = (flags4 & (1L << 17)) != 0;
                REPOEventManager.ExposedWeakpoint = (flags4 & (1L << 18)) != 0;
                REPOEventManager.Lootsplosion = (flags4 & (1L << 19)) != 0;
                REPOEventManager.ToughSkin = (flags4 & (1L << 20)) != 0;
                REPOEventManager.BulkyEnemies = (flags4 & (1L << 21)) != 0;
                REPOEventManager.AggressiveEnemies = (flags4 & (1L << 22)) != 0;
                REPOEventManager.ResilientCores = (flags4 & (1L << 23)) != 0;
                REPOEventManager.QuickRecovery = (flags4 & (1L << 24)) != 0;
                REPOEventManager.HardyEnemies = (flags4 & (1L << 25)) != 0;
                REPOEventManager.SecondSkin = (flags4 & (1L << 26)) != 0;
                REPOEventManager.VengefulSparks = (flags4 & (1L << 27)) != 0;
                REPOEventManager.PackInstinct = (flags4 & (1L << 28)) != 0;
                REPOEventManager.EvasiveEnemies = (flags4 & (1L << 29)) != 0;
                REPOEventManager.BerserkerEnemies = (flags4 & (1L << 30)) != 0;
                REPOEventManager.GlassCannonEnemies = (flags4 & (1L << 31)) != 0;
                REPOEventManager.ErraticEnemies = (flags4 & (1L << 32)) != 0;
                REPOEventManager.GamblingFoes = (flags4 & (1L << 33)) != 0;
                REPOEventManager.VampiricFoes = (flags4 & (1L << 34)) != 0;
                REPOEventManager.AdaptiveEnemies = (flags4 & (1L << 35)) != 0;
                REPOEventManager.VolatileCores = (flags4 & (1L << 36)) != 0;
                REPOEventManager.EnragedOnHit = (flags4 & (1L << 37)) != 0;
                REPOEventManager.ScavengerEnemies = (flags4 & (1L << 38)) != 0;
                REPOEventManager.ToughLove = (flags4 & (1L << 39)) != 0;
                REPOEventManager.SoftTargets = (flags4 & (1L << 40)) != 0;
                REPOEventManager.FrailEnemies = (flags4 & (1L << 41)) != 0;
                REPOEventManager.ClumsyEnemies = (flags4 & (1L << 42)) != 0;
                REPOEventManager.SoftSpot = (flags4 & (1L << 43)) != 0;
                REPOEventManager.StumblingEnemies = (flags4 & (1L << 44)) != 0;
                REPOEventManager.GenerousKills = (flags4 & (1L << 45)) != 0;
                REPOEventManager.SoulHarvest = (flags4 & (1L << 46)) != 0;
                REPOEventManager.BrittleShells = (flags4 & (1L << 47)) != 0;
                REPOEventManager.Bonanza = (flags4 & (1L << 48)) != 0;
                REPOEventManager.LuckyStrike = (flags4 & (1L << 49)) != 0;
                REPOEventManager.ValueFloor = (flags4 & (1L << 50)) != 0;
                REPOEventManager.HeavyweightBonus = (flags4 & (1L << 51)) != 0;
                REPOEventManager.CompoundInterest = (flags4 & (1L << 52)) != 0;
                REPOEventManager.TreasureSense = (flags4 & (1L << 53)) != 0;
                REPOEventManager.DiamondLoot = (flags4 & (1L << 54)) != 0;
                REPOEventManager.Salvage = (flags4 & (1L << 55)) != 0;
                REPOEventManager.PristineValuables = (flags4 & (1L << 56)) != 0;
                REPOEventManager.LuckyLottery = (flags4 & (1L << 57)) != 0;

                // flags5 comes from payload index 12 and is read across all 64 bits, the sign bit
                // included.
                REPOEventManager.Bankruptcy = (flags5 & (1L << 0)) != 0;
                REPOEventManager.Pyrite = (flags5 & (1L << 1)) != 0;
                REPOEventManager.WorthlessHeavies = (flags5 & (1L << 2)) != 0;
                REPOEventManager.CrumblingTreasures = (flags5 & (1L << 3)) != 0;
                REPOEventManager.LeakyValue = (flags5 & (1L << 4)) != 0;
                REPOEventManager.Spoilage = (flags5 & (1L << 5)) != 0;
                REPOEventManager.GlassHoard = (flags5 & (1L << 6)) != 0;
                REPOEventManager.VolatileWealth = (flags5 & (1L << 7)) != 0;
                REPOEventManager.DiminishingHoard = (flags5 & (1L << 8)) != 0;
                REPOEventManager.FoolsAbundance = (flags5 & (1L << 9)) != 0;
                REPOEventManager.Windfall = (flags5 & (1L << 10)) != 0;
                REPOEventManager.LightweightPremium = (flags5 & (1L << 11)) != 0;
                REPOEventManager.HiddenGems = (flags5 & (1L << 12)) != 0;
                REPOEventManager.TreasureTrove = (flags5 & (1L << 13)) != 0;
                REPOEventManager.PaddedValuables = (flags5 & (1L << 14)) != 0;
                REPOEventManager.ReinforcedEdges = (flags5 & (1L << 15)) != 0;
                REPOEventManager.SecondChance = (flags5 & (1L << 16)) != 0;
                REPOEventManager.GoldenCart = (flags5 & (1L << 17)) != 0;
                REPOEventManager.SurgeDemand = (flags5 & (1L << 18)) != 0;
                REPOEventManager.AppraisersGlow = (flags5 & (1L << 19)) != 0;
                REPOEventManager.LightweightTax = (flags5 & (1L << 20)) != 0;
                REPOEventManager.Misfortune = (flags5 & (1L << 21)) != 0;
                REPOEventManager.WornEdges = (flags5 & (1L << 22)) != 0;
                REPOEventManager.FadingFortune = (flags5 & (1L << 23)) != 0;
                REPOEventManager.Tarnish = (flags5 & (1L << 24)) != 0;
                REPOEventManager.BruisedGoods = (flags5 & (1L << 25)) != 0;
                REPOEventManager.HeavyPockets = (flags5 & (1L << 26)) != 0;
                REPOEventManager.HandlingFee = (flags5 & (1L << 27)) != 0;
                REPOEventManager.BrittleHandling = (flags5 & (1L << 28)) != 0;
                REPOEventManager.BoomOrBust = (flags5 & (1L << 29)) != 0;
                REPOEventManager.JackpotGamble = (flags5 & (1L << 30)) != 0;
                REPOEventManager.Counterweight = (flags5 & (1L << 31)) != 0;
                REPOEventManager.RiskPremium = (flags5 & (1L << 32)) != 0;
                REPOEventManager.SlowInflation = (flags5 & (1L << 33)) != 0;
                REPOEventManager.LiquidationSale = (flags5 & (1L << 34)) != 0;
                REPOEventManager.HeadsOrTails = (flags5 & (1L << 35)) != 0;
                REPOEventManager.WeightSwap = (flags5 & (1L << 36)) != 0;
                REPOEventManager.LuckyDip = (flags5 & (1L << 37)) != 0;
                REPOEventManager.LongReach = (flags5 & (1L << 38)) != 0;
                REPOEventManager.BigLungs = (flags5 & (1L << 39)) != 0;
                REPOEventManager.Tailwind = (flags5 & (1L << 40)) != 0;
                REPOEventManager.SpringyLegs = (flags5 & (1L << 41)) != 0;
                REPOEventManager.NinjaCrouch = (flags5 & (1L << 42)) != 0;
                REPOEventManager.LunarFacility = (flags5 & (1L << 43)) != 0;
                REPOEventManager.SparseEnemies = (flags5 & (1L << 44)) != 0;
                REPOEventManager.CrystalAir = (flags5 & (1L << 45)) != 0;
                REPOEventManager.ExtractionBeacons = (flags5 & (1L << 46)) != 0;
                REPOEventManager.RichFacility = (flags5 & (1L << 48)) != 0;
                REPOEventManager.QuietFacility = (flags5 & (1L << 49)) != 0;
                REPOEventManager.LightQuota = (flags5 & (1L << 50)) != 0;
                REPOEventManager.ScatteredRiches = (flags5 & (1L << 51)) != 0;
                REPOEventManager.FleetingEnemies = (flags5 & (1L << 52)) != 0;
                REPOEventManager.GenerousExtraction = (flags5 & (1L << 53)) != 0;
                // EnergizedAtmosphere reads bit 47 even though it is written after bit 53. The
                // order of these assignments does not matter, because each one is an independent
                // test of an unchanging local; only the bit number counts.
                REPOEventManager.EnergizedAtmosphere = (flags5 & (1L << 47)) != 0;
                REPOEventManager.HeavyQuota = (flags5 & (1L << 54)) != 0;
                REPOEventManager.PoorFacility = (flags5 & (1L << 55)) != 0;
                REPOEventManager.EchoingHalls = (flags5 & (1L << 56)) != 0;
                REPOEventManager.RelentlessEnemies = (flags5 & (1L << 57)) != 0;
                REPOEventManager.FlickeringPower = (flags5 & (1L << 58)) != 0;
                REPOEventManager.LootedFacility = (flags5 & (1L << 59)) != 0;
                REPOEventManager.ExhaustingAir = (flags5 & (1L << 60)) != 0;
                REPOEventManager.PowerSurge = (flags5 & (1L << 61)) != 0;
                REPOEventManager.HazardousSparks = (flags5 & (1L << 62)) != 0;
                // 1L << 63 is long.MinValue, so this test is true exactly when flags5 is negative.
                // For example, flags5 = -1 turns on every flags5 modifier.
                REPOEventManager.PhantomQuota = (flags5 & (1L << 63)) != 0;

                // flags6 comes from payload index 13 and is read for bits 0 to 49.
                REPOEventManager.DimFacility = (flags6 & (1L << 0)) != 0;
                REPOEventManager.StiffDoors = (flags6 & (1L << 1)) != 0;
                REPOEventManager.AgedTubes = (flags6 & (1L << 2)) != 0;
                REPOEventManager.FrostCreep = (flags6 & (1L << 3)) != 0;
                REPOEventManager.CreakyFloors = (flags6 & (1L << 4)) != 0;
                REPOEventManager.ModestQuota = (flags6 & (1L << 5)) != 0;
                REPOEventManager.TightBudget = (flags6 & (1L << 6)) != 0;
                REPOEventManager.StuffyAir = (flags6 & (1L << 7)) != 0;
                REPOEventManager.CrampedFacility = (flags6 & (1L << 8)) != 0;
                REPOEventManager.ColdFacility = (flags6 & (1L << 9)) != 0;
                REPOEventManager.ColoredLights = (flags6 & (1L << 10)) != 0;
                REPOEventManager.PulsingLights = (flags6 & (1L << 11)) != 0;
                REPOEventManager.FloatingDust = (flags6 & (1L << 12)) != 0;
                REPOEventManager.ReverbHall = (flags6 & (1L << 13)) != 0;
                REPOEventManager.SpaciousFacility = (flags6 & (1L << 14)) != 0;
                REPOEventManager.LowStakes = (flags6 & (1L << 15)) != 0;
                REPOEventManager.ShuffledLoot = (flags6 & (1L << 16)) != 0;
                REPOEventManager.WeakSwarm = (flags6 & (1L << 17)) != 0;
                REPOEventManager.EliteGuard = (flags6 & (1L << 18)) != 0;
                REPOEventManager.HighStakes = (flags6 & (1L << 19)) != 0;
                REPOEventManager.SluggishEnemies = (flags6 & (1L << 20)) != 0;  
                REPOEventManager.ReducedQuota = (flags6 & (1L << 21)) != 0;
                REPOEventManager.FairBonus = (flags6 & (1L << 22)) != 0;
                REPOEventManager.FreshAir = (flags6 & (1L << 23)) != 0;
                REPOEventManager.MuffledHalls = (flags6 & (1L << 24)) != 0;
                REPOEventManager.ThinnedPatrols = (flags6 & (1L << 25)) != 0;
                REPOEventManager.RoomyExtractions = (flags6 & (1L << 26)) != 0;
                REPOEventManager.LuckyScraps = (flags6 & (1L << 27)) != 0;
                REPOEventManager.SwiftTubes = (flags6 & (1L << 28)) != 0;
                REPOEventManager.MagneticCarts = (flags6 & (1L << 29)) != 0;
                REPOEventManager.DeafToMonsters = (flags6 & (1L << 30)) != 0;
                REPOEventManager.AdrenalineHunters = (flags6 & (1L << 31)) != 0;
                REPOEventManager.TankyButGentle = (flags6 & (1L << 32)) != 0;
                REPOEventManager.TierMercy = (flags6 & (1L << 33)) != 0;
                REPOEventManager.SuicidalAttackers = (flags6 & (1L << 34)) != 0;
                REPOEventManager.BlinkingHaze = (flags6 & (1L << 35)) != 0;
                REPOEventManager.ManyExtractions = (flags6 & (1L << 36)) != 0;
                REPOEventManager.LoneWolf = (flags6 & (1L << 37)) != 0;
                REPOEventManager.RestorativeRooms = (flags6 & (1L << 38)) != 0;
                REPOEventManager.HostileRooms = (flags6 & (1L << 39)) != 0;
                REPOEventManager.MapDisabled = (flags6 & (1L << 40)) != 0;
                REPOEventManager.HalfStamina = (flags6 & (1L << 41)) != 0;
                REPOEventManager.GlassRunner = (flags6 & (1L << 42)) != 0;
                REPOEventManager.KillRecharge = (flags6 & (1L << 43)) != 0;
                REPOEventManager.TripledUpgrades = (flags6 & (1L << 44)) != 0;
                REPOEventManager.ValueDrainHeld = (flags6 & (1L << 45)) != 0;
                REPOEventManager.BulkyCargo = (flags6 & (1L << 46)) != 0;
                REPOEventManager.OffGrid = (flags6 & (1L << 47)) != 0;
                REPOEventManager.VitalHaul = (flags6 & (1L << 48)) != 0;
                REPOEventManager.BattleHardened = (flags6 & (1L << 49)) != 0;

                // These defaults apply when the payload has fewer than ten entries: no forced
                // scaling and empty table strings.
                bool forceCart = false;
                bool forceExtraction = false;
                string cartTable = "";
                string extrTable = "";
                // Entries 6 to 9 are read as a group, and entry 10 only when present. Entry 10 is
                // written to EnemiesFasterOnKillMultiplier, which HandleBloodlustSync also writes,
                // so whichever event arrives later decides the value.
                if (data.Length >= 10)
                {
                    forceCart = Convert.ToBoolean(data[6]);
                    forceExtraction = Convert.ToBoolean(data[7]);
                    // A null table entry becomes an empty string before it is parsed.
                    cartTable = data[8]?.ToString() ?? "";
                    extrTable = data[9]?.ToString() ?? "";

                    if (data.Length >= 11)
                    {
                        REPOEventManager.EnemiesFasterOnKillMultiplier = ConvertToFloat(data[10]);
                    }

                    // A forced cart flag overrides bit 37: ScaleInCart becomes true even if the
                    // bit was clear. The cart table is then rebuilt from the synced string.
                    if (forceCart)
                    {
                        REPOEventManager.ScaleInCart = true;
                        REPOEventManager.cartScaleTable =
                            REPOEventManager.ParseScaleSettingsByType(cartTable);
                        REPOConomyPlugin.Logger.LogInfo(
                            $"[Modifiers] 🔒 Forced Scale in Cart enabled (table: {REPOEventManager.cartScaleTable.Count} entries)");
                    }

                    if (forceExtraction)
                    {
                        // This is the same override for bit 46. Forced extraction shrink turns
                        // ShrinkExtractionValuables on and replaces the extraction table.
                        REPOEventManager.ShrinkExtractionValuables = true;
                        REPOEventManager.extractionScaleTable =
                            REPOEventManager.ParseScaleSettingsByType(extrTable);
                        REPOConomyPlugin.Logger.LogInfo(
                            $"[Modifiers] 🔒 Forced Extraction Shrink enabled (table: {REPOEventManager.extractionScaleTable.Count} entries)");
                    }
                }

                // The summary reads the flags just written, so it shows the final state, including
                // forced overrides.
                REPOConomyPlugin.Logger.LogInfo(
                  $"[Modifiers] 🔥 Parsed: {eventIds.Length} events, " +
                  $"Speed={speedMult}x, Health={healthMult}x, " +
                  $"SuperJump={REPOEventManager.SuperJump}, NightVision={REPOEventManager.NightVision}, " +
                  $"LuckyFind={REPOEventManager.LuckyFind}, StickyFeet={REPOEventManager.StickyFeet}, " +
                  $"TimeWarp={REPOEventManager.TimeWarp}, InfiniteAmmo={REPOEventManager.InfiniteAmmo}, " +
                  $"OneHitKill={REPOEventManager.OneHitKill}, OneHitKillPlayers={REPOEventManager.OneHitKillPlayers}, HealthVampire={REPOEventManager.HealthVampire}, " +
                  $"ExtractionRush={REPOEventManager.ExtractionRush}, ExtractionMagnet={REPOEventManager.ExtractionMagnet}, " +
                  $"ExtractionShield={REPOEventManager.ExtractionShield}, ExtractionChaos={REPOEventManager.ExtractionChaos}, " + 
                  $"SingleExtraction={REPOEventManager.SingleExtraction}, " +
                  $"HalfPlayerDamage={REPOEventManager.HalfPlayerDamage}, DoubleEnemyDamage={REPOEventManager.DoubleEnemyDamage}, " +
                  $"ValuablesUnbreakable={REPOEventManager.ValuablesUnbreakable}, ValuablesFragile={REPOEventManager.ValuablesFragile}, " +
                  $"FeatherWeight={REPOEventManager.FeatherWeight}, HeavyBurden={REPOEventManager.HeavyBurden}, SlipperyChaos={REPOEventManager.SlipperyChaos}, " +
                  $"ZeroGravityLoot={REPOEventManager.ZeroGravityLoot}, PhantomObjects={REPOEventManager.PhantomObjects}, BouncyHavoc={REPOEventManager.BouncyHavoc}, " +
                  $"EnemyHeavyWeight={REPOEventManager.EnemyHeavyWeight}, EnemyLightWeight={REPOEventManager.EnemyLightWeight}, " +
                  $"HotPotato={REPOEventManager.HotPotato}, ShrinkExtractionValuables={REPOEventManager.ShrinkExtractionValuables}");

                // ✅ применяем множители
                REPOEventManager.PlayerSpeedMultiplier  = speedMult;
                // The multipliers are replaced even when eventIds is empty, so each sync sets both
                // values fresh.
                REPOEventManager.PlayerHealthMultiplier = healthMult;

                // ✅ инициализируем список событий на клиенте
                if (REPOEventManager.AllEvents == null || REPOEventManager.AllEvents.Count == 0)
                {
                    // A client that never ran Initialize, or has an empty catalogue, has nothing
                    // to look ids up in. Building the catalogue here lets the lookup below resolve
                    // them.
                    REPOEventManager.Initialize();
                    REPOConomyPlugin.Logger.LogInfo("[Modifiers] ✅ Initialized event list on client");
                }

                // ✅ добавляем активные события
                REPOEventManager.ActiveEvents.Clear();
                // ActiveEvents was cleared first, so the list mirrors only the ids in this
                // payload. A repeated id adds the same object twice, and an unknown id is only
                // logged.
                foreach (var id in eventIds)
                {
                    // This is a linear search with ordinal string equality, so the cost grows with
                    // catalogue size times the number of ids.
                    var evtObj = REPOEventManager.AllEvents.FirstOrDefault(e => e.id == id);
                    if (evtObj != null)
                    {
                        REPOEventManager.ActiveEvents.Add(evtObj);
                        // A reward modifier's value bonus reads the flag that only its onActivate sets.
                        if (ChallengeManager.IsChallengeRewardModifier(id) || LevelMilestoneRewardManager.IsRewardModifier(id))
                            evtObj.onActivate?.Invoke();
                        REPOConomyPlugin.Logger.LogInfo($"[Modifiers] ✅ Added event to ActiveEvents: {evtObj.id}");
                    }
                    else
                    {
                        REPOConomyPlugin.Logger.LogWarning($"[Modifiers] ⚠️ Event not found in AllEvents: {id}");
                    }
                }

                REPOConomyPlugin.Logger.LogInfo($"[Modifiers] ✅ ActiveEvents count: {REPOEventManager.ActiveEvents.Count}");
                // Stats failures are swallowed here so they cannot stop the coroutine on the next
                // line from starting.
                try { REPOEventManager.TrackActiveModifiersForStats(); } catch { }
                // The coroutine runs on this component, so destroying or deactivating its
                // GameObject stops it. A second sync that arrives while one is still waiting
                // starts another, and both may trigger the special events.
                StartCoroutine(WaitForSceneAndApplySpecialEvents());
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[REPOConomy] HandleModifiersSync error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        

        /// <summary>
        /// Handle difficulty sync event from host
        /// </summary>
        private void HandleDifficultySync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // Only entry 0 is read. A bad value becomes 1.0 through ConvertToFloat, and that
                // 1.0 is then set as the difficulty.
                float difficulty = ConvertToFloat(data[0]);
                
                // ✅ Используем REPODifficultyManager вместо старого REPOConomyPlugin
                REPODifficultyManager.SetDifficulty(difficulty);
                
                REPOConomyPlugin.Logger.LogInfo($"[Difficulty] ✅ Synced from host: {difficulty:F1}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Difficulty] Sync error: {ex.Message}");
            }
        }

        private void HandleUpgradesMultiplierSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // An unconvertible value gives 1.0, so the synced multiplier falls back to x1.00.
                float multiplier = ConvertToFloat(data[0]);
                
                // This writes the client's own config entry, replacing any value configured
                // locally with the host's.
                REPOConfig.GlobalUpgradesMultiplier.Value = multiplier;
                
                REPOConomyPlugin.Logger.LogInfo($"[UpgradesMultiplier] ✅ Synced from host: x{multiplier:F2}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[UpgradesMultiplier] Sync error: {ex.Message}");
            }
        }

        private void HandleSharedPoolSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // ConvertToBool maps any failure to false, so a malformed payload turns the shared
                // pool off on this client.
                bool sharedPoolEnabled = ConvertToBool(data[0]);
                
                REPOConfig.EnableSharedPool.Value = sharedPoolEnabled;
                
                REPOConomyPlugin.Logger.LogInfo($"[SharedPool] ✅ Synced from host: {sharedPoolEnabled}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SharedPool] Sync error: {ex.Message}");
            }
        }

        

        /// <summary>
        /// Handle UI show event from host
        /// </summary>
        private void HandleUiShow(EventData evt)
        {
            try
            {
                // The payload is never read; the event only acts as a trigger.
                REPOConomyPlugin.Logger.LogInfo("[UI] UI show event received (handled locally)");

                // Backup для multiplayer client:
                // если moon/run update уже прошёл до синхронизации экономики, обычный hook опоздает.
                // Здесь экономика уже синхронизирована, поэтому можно безопасно открыть меню один раз.
                try
                {
                    // The conditions are checked left to right and stop at the first false one, so
                    // the menu instance is tested for null before IsOpen is read. While
                    // UIShownOnce stays true, later UI events skip the open.
                    if (REPOConomyMod.Menu.REPOInGameEconomyMenu.UseNativeMenu &&
                        !EconomyController.UIShownOnce &&
                        EconomyController.Instance != null &&
                        REPOConomyPlugin.HasEconomy &&
                        REPOConfig.UIAutoShowOnLevelStart.Value &&
                        REPOConomyMod.Menu.REPOInGameEconomyMenu.CanOpen() &&
                        REPOConomyMod.Menu.REPOInGameEconomyMenu.instance != null &&
                        !REPOConomyMod.Menu.REPOInGameEconomyMenu.IsOpen)
                    {
                        // The tab to open is chosen by the menu from the current scene.
                        REPOConomyMod.Menu.REPOInGameEconomyMenu.OpenStatic(REPOConomyMod.Menu.REPOInGameEconomyMenu.DefaultTabForScene());
                        // The flag is set only after OpenStatic returns. If OpenStatic throws, the
                        // flag stays false and a later UI event can try again.
                        EconomyController.UIShownOnce = true;
                    }
                }
                catch (Exception menuEx)
                {
                    REPOConomyPlugin.Logger.LogWarning($"[UI] Native auto-open backup failed: {menuEx.Message}");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[UI] Show error: {ex.Message}");
            }
        }
        /// <summary>
        /// Handle Bloodlust sync event from host
        /// </summary>
        private void HandleBloodlustSync(EventData evt)
        {
            try
            {
                // Layout: [0] is the kill count and [1] the multiplier; payloads with fewer than
                // two entries are rejected below.
                object[] data = (object[])evt.CustomData;

                // [0]=MySafeKills, [1]=MySafeMult
                if (data.Length < 2)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Bloodlust] Invalid bloodlust event data.");
                    return;
                }

                // Convert.ToInt32 rounds a fractional value half to even, so 2.5 gives 2 and 3.5
                // gives 4. It throws on overflow, and the catch logs that.
                int kills = Convert.ToInt32(data[0]);
                float mult = ConvertToFloat(data[1]);

                // The count and the multiplier are replaced together, overwriting any multiplier
                // the modifiers sync set from its index 10.
                REPOEventManager.EnemiesFasterOnKillCount = kills;
                REPOEventManager.EnemiesFasterOnKillMultiplier = mult;

                REPOConomyPlugin.Logger.LogInfo($"[Bloodlust] ✅ Synced from host: {kills} kills, x{mult:F2}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Bloodlust] Sync error: {ex.Message}");
            }
        }

        // === HELPER METHODS ===

        private float ConvertToFloat(object value)
        {
            try
            {
                // Boxed primitives are unboxed by their exact type, because a boxed int cannot be
                // cast with (float)value. Anything else goes to Convert.ToSingle, which parses
                // strings with the current culture and returns 0 for null.
                if (value is float f)
                    return f;
                if (value is double d)
                    return (float)d;
                if (value is int i)
                    return i;
                if (value is long l)
                    return l;
                
                return Convert.ToSingle(value);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Modifiers] ❌ Failed to convert {value} to float: {ex.Message}");
                // 1.0 is the fallback for every failed conversion, so a multiplier caller gets an
                // unchanged value. Example: "abc" logs an error and yields 1.0.
                return 1.0f;
            }
        }

        private bool ConvertToBool(object value)
        {
            try
            {
                if (value is bool b)
                    return b;
                
                // Convert.ToBoolean treats any nonzero number as true, parses "True" and "False"
                // strings, and returns false for null.
                return Convert.ToBoolean(value);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Modifiers] ❌ Failed to convert {value} to bool: {ex.Message}");
                // false is the fallback, so a bad flag entry reads as off.
                return false;
            }
        }

        /// <summary>
        /// Ждём, пока уровень загружен и GameDirector в состоянии Main.
        /// Только после этого применяем специальные события (Found Map / Earthquake).
        /// </summary>
        private IEnumerator WaitForSceneAndApplySpecialEvents()
        {
            REPOConomyPlugin.Logger.LogInfo("[Client] 🎮 Event IDs synced!");

            // The first phase polls every 0.5 s for up to 30 s, at most 60 checks, until the run
            // is in a level.
            float timeout = 30f;
            while (!SemiFunc.RunIsLevel() && timeout > 0)
            {
                yield return new WaitForSeconds(0.5f);
                timeout -= 0.5f;
            }

            // The check is repeated because the loop also ends on timeout. Only a real level lets
            // the coroutine go on.
            if (!SemiFunc.RunIsLevel())
            {
                REPOConomyPlugin.Logger.LogWarning("[Client] Timeout waiting for level");
                yield break;
            }

            // The second phase gives GameDirector up to 60 s, or 120 polls, to reach Main. The
            // bool cast uses Unity's overloaded object test, so a destroyed director counts as
            // absent.
            timeout = 60f;
            while (timeout > 0)
            {
                if ((bool)GameDirector.instance &&
                    GameDirector.instance.currentState == GameDirector.gameState.Main)
                {
                    break;
                }

                yield return new WaitForSeconds(0.5f);
                timeout -= 0.5f;
            }

            // This repeats the loop condition so that a timeout can be told apart from success.
            if (!(bool)GameDirector.instance ||
                GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                REPOConomyPlugin.Logger.LogWarning("[Client] Timeout waiting for GameDirector.Main state");
                yield break;
            }

            REPOConomyPlugin.Logger.LogInfo("[Client] ✅ GameDirector is in Main state, applying events...");

            
            // One extra second passes after Main before anything is triggered.
            yield return new WaitForSeconds(1.0f);

            // The flags are read now, not when the sync arrived. If a newer modifiers sync changed
            // them in the meantime, the newer values decide what fires.
            if (REPOEventManager.FoundMap)
            {
                REPOConomyPlugin.Logger.LogInfo("[Client] 🗺️ Triggering Found Map reveal");
                Patch_FoundMap_RevealAll.TriggerRevealFromNetwork();
            }

            if (REPOEventManager.Earthquake)
            {
                REPOConomyPlugin.Logger.LogInfo("[Client] 🌍 Triggering Earthquake from network sync");
                Patch_Earthquake.TriggerEarthquakeFromNetwork();
            }

            REPOConomyPlugin.Logger.LogInfo("[Client] ✅ Special events applied after network sync");
        }

        /// <summary>
        /// Сброс клиентских флагов (больше не нужен, но оставляем для совместимости)
        /// </summary>
        public static void ResetClientFlags()
        {
            // This only logs; it clears no state.
            REPOConomyPlugin.Logger.LogInfo("[NetworkHandler] ✅ Reset client flags");
        }

        /// <summary>
        /// Sync upgrades multiplier (host only)
        /// </summary>
        public static void SyncUpgradesMultiplierToClients()
        {
            // A caller that is not the master client returns silently, so only the host sends this
            // value.
            if (!PhotonNetwork.IsMasterClient)
                return;

            try
            {
                float multiplier = REPOConfig.GlobalUpgradesMultiplier.Value;
                
                object[] data = { multiplier };
                // ReceiverGroup.Others leaves out the sender, so the host never runs its own
                // handler and its state is not rewritten by an echo.
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                
                // SendReliable makes Photon resend until the event is delivered, so a dropped
                // packet does not lose the setting.
                PhotonNetwork.RaiseEvent(UPGRADES_MULTIPLIER_SYNC_EVENT, data, options, SendOptions.SendReliable);
                
                REPOConomyPlugin.Logger.LogInfo($"[UpgradesMultiplier] 📤 Synced to clients: x{multiplier:F2}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[UpgradesMultiplier] Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sync difficulty to clients (host only)
        /// </summary>
        public static void SyncDifficultyToClients()
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            try
            {
                // ✅ Используем REPODifficultyManager
                float difficulty = REPODifficultyManager.CurrentDifficulty;
                
                // The payload is a single float at index 0, which is all HandleDifficultySync
                // reads.
                object[] data = { difficulty };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                
                PhotonNetwork.RaiseEvent(DIFFICULTY_SYNC_EVENT, data, options, SendOptions.SendReliable);
                
                REPOConomyPlugin.Logger.LogInfo($"[Difficulty] 📤 Synced to clients: {difficulty:F1}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Difficulty] Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sync shared pool setting to clients (host only)
        /// </summary>
        public static void SyncSharedPoolToClients()
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            try
            {
                bool sharedPoolEnabled = REPOConfig.EnableSharedPool.Value;
                
                // The payload is one boolean at index 0, which is what HandleSharedPoolSync reads
                // back.
                object[] data = { sharedPoolEnabled };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                
                PhotonNetwork.RaiseEvent(SHARED_POOL_SYNC_EVENT, data, options, SendOptions.SendReliable);
                
                REPOConomyPlugin.Logger.LogInfo($"[SharedPool] 📤 Synced to clients: {sharedPoolEnabled}");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SharedPool] Sync error: {ex.Message}");
            }
        }
        /// <summary>
        /// Sync ALL scaling settings to clients (host only)
        /// </summary>
       public static void SyncScalingToClients()
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            try
            {
                bool hpScaling = REPOConfig.EnableEnemyHPScaling.Value;
                int hpStartLevel = REPOConfig.EnemyHPStartLevel.Value;
                float hpMultiplier = REPOConfig.EnemyHPMultiplier.Value;
                bool hpExponential = REPOConfig.EnemyHPUseExponentialScaling.Value;
                bool scaleEnemyDamage = REPOConfig.ScaleEnemyDamageWithEnemyHP.Value;
                float enemyDamageStrength = REPOConfig.EnemyDamageEnemyHPScaleStrength.Value;
                bool scalePlayerDamage = REPOConfig.ScalePlayerDamageWithEnemyHP.Value;
                float playerDamageStrength = REPOConfig.PlayerDamageEnemyHPScaleStrength.Value;

                bool capScaling = REPOConfig.EnableEnemyCapScaling.Value;
                int capStartLevel = REPOConfig.EnemyCapStartLevel.Value;
                float capMultiplier = REPOConfig.EnemyCapMultiplier.Value;
                bool capExponential = REPOConfig.EnemyCapUseExponentialScaling.Value;
                bool scaleRespawn = REPOConfig.ScaleEnemyRespawnWithEnemyCap.Value;
                float respawnStrength = REPOConfig.EnemyRespawnCapScaleStrength.Value;

                bool mapScaling = REPOConfig.EnableMapValueScaling.Value;
                int mapStartLevel = REPOConfig.MapValueStartLevel.Value;
                float mapMultiplier = REPOConfig.MapValueMultiplier.Value;
                bool mapExponential = REPOConfig.MapValueUseExponentialScaling.Value;

                bool levelScaling = REPOConfig.EnableLevelScaling.Value;
                bool multiplicativeScaling = REPOConfig.EnableMultiplicativeScaling.Value;
                int minModules = REPOConfig.LevelScalingMinModules.Value;
                int maxModulesLevel = REPOConfig.LevelScalingMaxModulesLevel.Value;
                int modulesInterval = REPOConfig.LevelScalingModulesInterval.Value;
                int modulesPerInterval = REPOConfig.LevelScalingModulesPerInterval.Value;
                int baseExtractions = REPOConfig.LevelScalingBaseExtractions.Value;
                int extractionsInterval = REPOConfig.LevelScalingExtractionsInterval.Value;
                int extractionsPerInterval = REPOConfig.LevelScalingExtractionsPerInterval.Value;
                int maxExtractions = REPOConfig.LevelScalingMaxExtractions.Value;
                float baseHaulMultiplier = REPOConfig.LevelScalingBaseHaulMultiplier.Value;
                float haulIncrease = REPOConfig.LevelScalingHaulIncreasePerLevel.Value;
                int maxHaulLevel = REPOConfig.LevelScalingMaxHaulLevel.Value;
                float maxHaulMultiplier = REPOConfig.LevelScalingMaxHaulMultiplier.Value;

                // 🆕 Moon scaling
                bool moonScaling     = REPOConfig.EnableMoonScaling.Value;
                float moonPerPhase   = REPOConfig.MoonLevelsPerPhase.Value;
                int moonMaxLevel     = REPOConfig.MoonMaxLevel.Value;
                bool hideVanillaMoon = REPOConfig.HideVanillaMoonUI.Value;

                // This order is the wire layout: 8 enemy HP entries, 6 enemy cap, 4 map value, 14
                // level scaling and 4 moon entries, 36 in all. HandleScalingSync reads them back
                // in the same order, so adding or moving a value must be done in both places.
                object[] data = {
                    hpScaling, hpStartLevel, hpMultiplier, hpExponential, scaleEnemyDamage, enemyDamageStrength, scalePlayerDamage, playerDamageStrength,
                    capScaling, capStartLevel, capMultiplier, capExponential, scaleRespawn, respawnStrength,
                    mapScaling, mapStartLevel, mapMultiplier, mapExponential,
                    levelScaling, multiplicativeScaling, minModules, maxModulesLevel, modulesInterval, modulesPerInterval,
                    baseExtractions, extractionsInterval, extractionsPerInterval, maxExtractions,
                    baseHaulMultiplier, haulIncrease, maxHaulLevel, maxHaulMultiplier,
                    moonScaling, moonPerPhase, moonMaxLevel, hideVanillaMoon
                };

                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(SCALING_SYNC_EVENT, data, options, SendOptions.SendReliable);

                REPOConomyPlugin.Logger.LogInfo($"[Scaling] 📤 Synced scaling settings to clients");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Scaling] Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle scaling settings sync from host (with Moon Scaling)
        /// </summary>
        private void HandleScalingSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;

                // All 36 entries are required. A shorter payload changes nothing, and any extra
                // trailing entries are ignored.
                if (data.Length < 36) // теперь минимум 36 параметров
                {
                    REPOConomyPlugin.Logger.LogWarning("[Scaling] Invalid scaling event data.");
                    return;
                }

                // A running index ties each assignment to its position, so moving one line here or
                // in the sender shifts every later setting by one.
                int i = 0;

                // Each converter catches its own errors, so one bad entry falls back to false, 0
                // or 1.0 without stopping the rest.
                REPOConfig.EnableEnemyHPScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.EnemyHPStartLevel.Value = ConvertToInt(data[i++]);
                REPOConfig.EnemyHPMultiplier.Value = ConvertToFloat(data[i++]);
                REPOConfig.EnemyHPUseExponentialScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.ScaleEnemyDamageWithEnemyHP.Value = ConvertToBool(data[i++]);
                REPOConfig.EnemyDamageEnemyHPScaleStrength.Value = ConvertToFloat(data[i++]);
                REPOConfig.ScalePlayerDamageWithEnemyHP.Value = ConvertToBool(data[i++]);
                REPOConfig.PlayerDamageEnemyHPScaleStrength.Value = ConvertToFloat(data[i++]);

                REPOConfig.EnableEnemyCapScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.EnemyCapStartLevel.Value = ConvertToInt(data[i++]);
                REPOConfig.EnemyCapMultiplier.Value = ConvertToFloat(data[i++]);
                REPOConfig.EnemyCapUseExponentialScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.ScaleEnemyRespawnWithEnemyCap.Value = ConvertToBool(data[i++]);
                REPOConfig.EnemyRespawnCapScaleStrength.Value = ConvertToFloat(data[i++]);

                REPOConfig.EnableMapValueScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.MapValueStartLevel.Value = ConvertToInt(data[i++]);
                REPOConfig.MapValueMultiplier.Value = ConvertToFloat(data[i++]);
                REPOConfig.MapValueUseExponentialScaling.Value = ConvertToBool(data[i++]);

                REPOConfig.EnableLevelScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.EnableMultiplicativeScaling.Value = ConvertToBool(data[i++]);
                REPOConfig.LevelScalingMinModules.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingMaxModulesLevel.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingModulesInterval.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingModulesPerInterval.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingBaseExtractions.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingExtractionsInterval.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingExtractionsPerInterval.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingMaxExtractions.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingBaseHaulMultiplier.Value = ConvertToFloat(data[i++]);
                REPOConfig.LevelScalingHaulIncreasePerLevel.Value = ConvertToFloat(data[i++]);
                REPOConfig.LevelScalingMaxHaulLevel.Value = ConvertToInt(data[i++]);
                REPOConfig.LevelScalingMaxHaulMultiplier.Value = ConvertToFloat(data[i++]);

                // 🆕 Moon scaling
                REPOConfig.EnableMoonScaling.Value    = ConvertToBool(data[i++]);
                // MoonLevelsPerPhase is written as a float, matching the float sent at position
                // 33.
                REPOConfig.MoonLevelsPerPhase.Value   = ConvertToFloat(data[i++]);
                REPOConfig.MoonMaxLevel.Value         = ConvertToInt(data[i++]);
                REPOConfig.HideVanillaMoonUI.Value    = ConvertToBool(data[i++]);

                REPOConomyPlugin.Logger.LogInfo("[Scaling] ✅ Synced scaling settings from host (including Moon Scaling)");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Scaling] Sync error: {ex.Message}");
            }
        }

       

        /// <summary>
        /// Обработка входящего события синхронизации сида (КЛИЕНТ)
        /// </summary>
        private void HandleSeedSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // A non-string entry makes the cast throw, and the catch logs it. A null entry
                // passes through to SetRemoteSeed as null.
                string seed = (string)data[0];

                REPOSeedManager.SetRemoteSeed(seed);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Seed] Sync error: {ex.Message}");
            }
        }
        /// <summary>
        /// Sync current seed to all clients (HOST ONLY)
        /// </summary>
        public static void SyncSeedToClients(string seed)
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            // Unlike most senders here, this one has no try/catch, so an exception from RaiseEvent
            // reaches the caller.
            object[] data = { seed };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            PhotonNetwork.RaiseEvent(
                SEED_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );

            REPOConomyPlugin.Logger.LogInfo($"[Seed] 📤 Synced seed to clients: {seed}");
        }

        /// <summary>
        /// Handle shop economy sync event from host
        /// </summary>
        private void HandleShopEconomySync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;

                // [0]=economyIndex, [1]=priceMult, [2]=upgradeMult, [3]=healthMult, [4]=consumableMult
                int economyIndex = ConvertToInt(data[0]);
                // There is no length check, so a payload with fewer than five entries throws
                // IndexOutOfRange, which is logged.
                float priceMultiplier = ConvertToFloat(data[1]);
                float upgradeMultiplier = ConvertToFloat(data[2]);
                float healthPackMultiplier = ConvertToFloat(data[3]);
                float consumableMultiplier = ConvertToFloat(data[4]);

                // The integer is cast to ShopEconomyType without checking that it names a member.
                REPOConomyPlugin.CurrentShopEconomy = (ShopEconomyType)economyIndex;
                REPOConomyPlugin.ShopPriceMultiplier = priceMultiplier;
                REPOConomyPlugin.ShopUpgradeMultiplier = upgradeMultiplier;
                REPOConomyPlugin.ShopHealthPackMultiplier = healthPackMultiplier;
                REPOConomyPlugin.ShopConsumableMultiplier = consumableMultiplier;
                // Both readiness flags are set only after all four multipliers are stored.
                REPOConomyPlugin.HasShopEconomy = true;
                ShopEconomyManager.ShopEconomyInitialized = true;

                REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] ✅ Synced from host: {REPOConomyPlugin.CurrentShopEconomy}");
                try
                {
                    var sType = REPOConomyPlugin.CurrentShopEconomy;
                    // The name and description are fetched in English for the stats record,
                    // whatever the client's language.
                    REPOConomyMod.Stats.REPOStatsManager.EnsureInstance()?.TrackShopEconomyOccurrence(
                        sType.ToString(),
                        ShopEconomyManager.GetShopEconomyName(sType, "English"),
                        ShopEconomyManager.GetShopEconomyDescription(sType, "English"),
                        ShopEconomyManager.GetShopEconomyColor(sType),
                        REPOConomyPlugin.GetCurrentLevel());
                    REPOBlackMarketManager.NoteShopSeen(sType.ToString());
                }
                catch { }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ShopEconomy] Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sync shop economy to all clients (host only) - РАСШИРЕННАЯ ВЕРСИЯ
        /// </summary>
        public static void SyncShopEconomyToClients()
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            // The enum is sent as its int value and cast back to ShopEconomyType by the handler.
            // The four multipliers follow in the order the handler reads them.
            object[] data = {
                (int)REPOConomyPlugin.CurrentShopEconomy,
                REPOConomyPlugin.ShopPriceMultiplier,
                REPOConomyPlugin.ShopUpgradeMultiplier,
                REPOConomyPlugin.ShopHealthPackMultiplier,
                REPOConomyPlugin.ShopConsumableMultiplier
            };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            PhotonNetwork.RaiseEvent(
                SHOP_ECONOMY_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );

            REPOConomyPlugin.Logger.LogInfo($"[ShopEconomy] 📤 Synced to clients: {REPOConomyPlugin.CurrentShopEconomy}");
        }

        /// <summary>
        /// Handle explosion sync event from host and spawn it locally on client.
        /// This makes cosmetic explosions visible to all players from a host-side enemy.
        /// </summary>
        private void HandleExplosionSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // Eight entries are required. Position [0] must arrive as a Vector3, which PUN
                // registers as a serializable type.
                if (data.Length < 8)
                {
                    REPOConomyPlugin.Logger.LogWarning("[ExplosionSync] Invalid explosion event data.");
                    return;
                }

                // A direct unbox, so any other type in slot 0 throws and is logged.
                Vector3 position = (Vector3)data[0];
                float size = ConvertToFloat(data[1]);
                int damage = ConvertToInt(data[2]);
                int enemyDamage = ConvertToInt(data[3]);
                float forceMulti = ConvertToFloat(data[4]);
                bool onlyParticleEffect = ConvertToBool(data[5]);
                bool disableSound = ConvertToBool(data[6]);
                float shakeMultiplier = ConvertToFloat(data[7]);

                // The explosion is spawned on this peer only and never raised again, so clients do
                // not echo it back.
                SpawnExplosionLocal(position, size, damage, enemyDamage, forceMulti, onlyParticleEffect, disableSound, shakeMultiplier);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExplosionSync] Sync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Spawn explosion locally without re-broadcasting.
        /// </summary>
        public static void SpawnExplosionLocal(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f)
        {
            // Any one ParticleScriptExplosion found in the scene acts as the spawner. With none
            // loaded, the explosion is skipped with a warning.
            var explosion = UnityEngine.Object.FindObjectOfType<ParticleScriptExplosion>();
            if (explosion == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[ExplosionSync] ParticleScriptExplosion not found.");
                return;
            }

            // The ninth argument is always passed as 0f, whatever the caller sent.
            explosion.Spawn(position, size, damage, enemyDamage, forceMulti, onlyParticleEffect, disableSound, shakeMultiplier, 0f);
        }

        /// <summary>
        /// Sync explosion event to all clients (host only).
        /// </summary>
        public static void SyncExplosionToClients(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f)
        {
            // Only IsMultiplayer is checked, not master status, so any peer calling this sends to
            // all others. In single player nothing is sent.
            if (!SemiFunc.IsMultiplayer())
                return;

            // The order must match HandleExplosionSync's reads at positions 0 to 7.
            object[] data = new object[] { position, size, damage, enemyDamage, forceMulti, onlyParticleEffect, disableSound, shakeMultiplier };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            PhotonNetwork.RaiseEvent(
                EXPLOSION_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );
        }

        private void HandleBlackMarketSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // Index 0 is the host status line and index 1 the lobby text. With a single entry,
                // the lobby text reuses the first; an empty payload gives two empty strings.
                string line = data.Length == 0 ? string.Empty : (data[0]?.ToString() ?? string.Empty);
                string lobby = data.Length > 1 ? (data[1]?.ToString() ?? string.Empty) : line;
                REPOBlackMarketManager.ApplySyncedStatusText(line, lobby);
                // The list part has its own swallowed try, so the status text above is applied
                // even if list handling fails.
                try
                {
                    // 'as string[]' gives null both for a missing entry and for an entry of any
                    // other type, and the manager receives those nulls.
                    string[] modifierIds = data.Length > 2 ? data[2] as string[] : null;
                    string[] economyIds = data.Length > 3 ? data[3] as string[] : null;
                    string[] shopIds = data.Length > 4 ? data[4] as string[] : null;
                    REPOBlackMarketManager.ApplySyncedBlockedLists(modifierIds, economyIds, shopIds);
                    string[] recentModifierIds = data.Length > 5 ? data[5] as string[] : null;
                    string[] recentEconomyIds = data.Length > 6 ? data[6] as string[] : null;
                    string[] recentShopIds = data.Length > 7 ? data[7] as string[] : null;
                    REPOBlackMarketManager.ApplySyncedRecentBlockedLists(recentModifierIds, recentEconomyIds, recentShopIds);
                }
                catch { }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[BlackMarket] Sync error: {ex.Message}");
            }
        }

        public static void SyncBlackMarketToClients()
        {
            // Both checks are needed: the event is sent only in multiplayer and only by the master
            // client.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient)
                return;

            // Eight entries: two status strings, then the blocked modifier, economy and shop ids,
            // then the recent blocked lists in the same three-way order. ToArray gives each list
            // as a plain string[].
            object[] data = new object[] {
                REPOBlackMarketManager.GetHostStatusTextForSync(),
                REPOBlackMarketManager.GetLobbyStatusText(),
                REPOBlackMarketManager.GetBlockedModifierIdsForDisplay().ToArray(),
                REPOBlackMarketManager.GetBlockedEconomyIdsForDisplay().ToArray(),
                REPOBlackMarketManager.GetBlockedShopIdsForDisplay().ToArray(),
                REPOBlackMarketManager.GetRecentBlockedModifierIdsForDisplay().ToArray(),
                REPOBlackMarketManager.GetRecentBlockedEconomyIdsForDisplay().ToArray(),
                REPOBlackMarketManager.GetRecentBlockedShopIdsForDisplay().ToArray()
            };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            PhotonNetwork.RaiseEvent(
                BLACK_MARKET_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );
        }

        private void HandleChallengeCompletionSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                if (data.Length < 2)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Challenges] Invalid completion sync payload.");
                    return;
                }

                // A null id becomes an empty string, and ConvertToInt maps a bad tier to 0.
                string challengeId = data[0]?.ToString() ?? string.Empty;
                int completedTier = ConvertToInt(data[1]);
                // The manager receives exactly what the host sent, with no filtering done here.
                ChallengeManager.ApplySyncedCompletion(challengeId, completedTier);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Challenges] Completion sync error: {ex.Message}");
            }
        }

        private void HandleDangerousValuableSync(EventData evt)
        {
            try
            {
                object[] data = (object[])evt.CustomData;
                // A null or empty payload returns quietly, without logging.
                if (data == null || data.Length < 1)
                    return;

                // The id names which dangerous valuable is spent, so this client records it as
                // well.
                Patch_DangerousValuables.RegisterSpent(ConvertToInt(data[0]));
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[DangerousValuables] Spent sync error: {ex.Message}");
            }
        }

        public static void SyncDangerousValuableSpentToClients(int valuableId)
        {
            // This sends from any multiplayer peer, not only the master, and logs every send.
            if (!SemiFunc.IsMultiplayer())
                return;

            object[] data = new object[] { valuableId };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(
                DANGEROUS_VALUABLE_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );
            REPOConomyPlugin.Logger.LogInfo($"[DangerousValuables] Synced spent valuable: {valuableId}");
        }

        public static void SyncChallengeCompletionToClients(string challengeId, int completedTier)
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient)
                return;

            // Blank ids and tiers below 1 are never sent; for example, tier 0 returns here.
            if (string.IsNullOrWhiteSpace(challengeId) || completedTier <= 0)
                return;

            object[] data = new object[] { challengeId, completedTier };
            RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(
                CHALLENGE_COMPLETION_SYNC_EVENT,
                data,
                options,
                SendOptions.SendReliable
            );
            REPOConomyPlugin.Logger.LogInfo($"[Challenges] Synced completion to clients: {challengeId} tier {completedTier}");
        }
        /// <summary>
        /// Helper method to convert object to int
        /// </summary>
        private int ConvertToInt(object value)
        {
            try
            {
                // A float rounds to nearest through Mathf.RoundToInt (2.7f gives 3), while a
                // double is truncated toward zero ((int)2.7 gives 2). The same number can
                // therefore convert differently depending on its boxed type.
                if (value is int i)
                    return i;
                if (value is float f)
                    return Mathf.RoundToInt(f);
                if (value is double d)
                    return (int)d;
                // A long is narrowed by a plain cast, which keeps the low 32 bits in the default
                // unchecked context (4294967297L gives 1).
                if (value is long l)
                    return (int)l;
                
                // Other types go through Convert.ToInt32, which rounds half to even, parses
                // strings and returns 0 for null.
                return Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Scaling] ❌ Failed to convert {value} to int: {ex.Message}");
                // 0 is the fallback for every failed conversion, so a bad level or tier entry
                // reads as zero.
                return 0;
            }
        }
    }
}
