using System;
using UnityEngine;

namespace REPOConomyMod
{
    public static partial class REPOEventManager
    {
        /// <summary>
        /// Fills AllEvents with every modifier. Each onActivate only raises its flag or sets its
        /// multiplier; the patches read those, and ResetMultipliers clears them all before each
        /// pick, so no modifier needs an onDeactivate. Modifiers without a flag are read by id
        /// through HasEvent. The colour follows the modifier's type.
        /// </summary>
        private static void RegisterAllEvents()
        {
            const EventCategory L = EventCategory.LootModifier, E = EventCategory.EnemyModifier,
                P = EventCategory.PlayerModifier, V = EventCategory.EnvironmentModifier;
            const EventType VG = EventType.VeryGood, G = EventType.Good, N = EventType.Neutral,
                B = EventType.Bad, VB = EventType.VeryBad;

            // === Enemies ===
            Add("enemy_horde", "Enemy Horde", "50% more enemies spawn.", E, VB, () => EnemySpawnMultiplier = 1.5f);
            Add("enemy_multiplication", "Enemy Multiplication", "The enemy count is multiplied by 1.5.", E, VB, () => EnemyMultiplication = true);
            Add("speed_demons", "Speed Demons", "Enemies move 50% faster.", E, B, () => EnemySpeedMultiplier = 1.5f);
            Add("pacifist_mode", "Pacifist Mode", "Enemies lose their target and never chase anyone.", E, VG, () => EnemiesPacifist = true);
            Add("invisible_enemies", "Invisible Enemies", "Enemies are invisible but still hunt you.", E, VB, () => EnemiesInvisible = true);
            Add("frozen_enemies", "Frozen Enemies", "Every so often an enemy freezes in place for 3 seconds.", E, G, () => FrozenEnemies = true);
            Add("tiny_enemies", "Tiny Enemies", "Enemies are half their normal size.", E, N, null);
            Add("giant_enemies", "Giant Enemies", "Enemies are 30% bigger.", E, N, null);
            Add("instant_respawn", "Quick Respawn", "Despawned enemies come back in half the time.", E, B, () => InstantRespawn = true);
            Add("persistent_enemies", "Persistent Enemies", "Enemies never despawn once they appear.", E, B, () => PersistentEnemies = true);
            Add("one_hit_kill", "One Hit Kill", "Any hit kills an enemy.", E, VG, () => OneHitKill = true);
            Add("double_enemy_health", "Double Enemy Health", "Enemies spawn with twice their health.", E, B, () => DoubleEnemyHealth = true);
            Add("double_enemy_damage", "Double Enemy Damage", "Enemies take double damage.", E, G, () => DoubleEnemyDamage = true);
            Add("enemy_heavy_weight", "Heavy Enemies", "Enemies are twice as heavy to grab and throw.", E, B, () => EnemyHeavyWeight = true);
            Add("enemy_light_weight", "Light Enemies", "Enemies are half as heavy to grab and throw.", E, G, () => EnemyLightWeight = true);
            Add("enemies_faster_on_kill", "Bloodlust", "Every enemy killed makes all enemies 5% faster.", E, B, () => EnemiesFasterOnKill = true);
            Add("enemies_omniscient", "Omniscient Enemies", "Every 2 seconds enemies learn where the players are.", E, VB, () => EnemiesOmniscient = true);
            Add("boss_fight", "Boss Fight", "One tough enemy becomes a boss: triple health, bigger, never leaves, and drops an upgrade on death.", E, B, () => BossFight = true);
            Add("too_quiet", "Too Quiet", "Enemies wait 60 to 150 seconds before their first spawn.", E, G, () => TooQuiet = true);
            Add("invincible_horror", "Invincible Horror", "One enemy, tinted black, cannot be damaged.", E, B, () => InvincibleHorror = true);
            Add("enemies_pit_immunity", "Pit-Proof Enemies", "Pits no longer kill enemies.", E, B, () => EnemiesPitImmunity = true);
            Add("kamikaze_enemies", "Kamikaze Enemies", "Enemies explode when they die.", E, B, () => KamikazeEnemies = true);
            Add("regenerating_enemies", "Regenerating Enemies", "Enemies heal 10 HP every 2 seconds.", E, B, () => RegeneratingEnemies = true);
            Add("teleporting_enemies", "Teleporting Enemies", "Every 30 seconds each enemy teleports to a spot away from the players.", E, N, () => TeleportingEnemies = true);
            Add("shadow_clones", "Shadow Clones", "A killed enemy leaves a clone with half its health.", E, B, () => ShadowClones = true);
            Add("enemy_touch_shock", "Shocking Enemies", "Grabbing an enemy shocks you for 5 damage and a tumble; the enemy takes 15.", E, B, () => EnemyTouchShock = true);
            Add("extraction_chaos", "Extraction Chaos", "While extracting, every enemy comes to investigate the extraction point.", E, B, () => ExtractionChaos = true);

            // === Players ===
            Add("sonic_speed", "Sonic Speed", "You move 50% faster.", P, G, () => PlayerSpeedMultiplier = 1.5f);
            Add("glass_cannon", "Glass Cannon", "Your health is set to 1/1.", P, VB, null);
            Add("tank_mode", "Tank Mode", "+100 max health.", P, VG, null);
            Add("infinite_stamina", "Infinite Stamina", "Your stamina never runs out.", P, VG, null);
            Add("invisible_players", "Invisible Players", "Players are invisible to each other.", P, N, () => PlayersInvisible = true);
            Add("clumsy", "Clumsy", "Every 30 seconds you trip and tumble.", P, B, null);
            Add("random_boosts", "Random Boosts", "Every 2 minutes you get a random boost: speed, jump or full stamina.", P, G, () => RandomBoosts = true);
            Add("health_regeneration", "Health Regeneration", "Every 5 seconds every player heals 1 HP.", P, VG, () => HealthRegeneration = true);
            Add("long_reach", "Long Reach", "Double grab range and 50% more grab strength.", P, G, () => LongReach = true);
            Add("big_lungs", "Big Lungs", "Double stamina.", P, G, () => BigLungs = true);
            Add("tailwind", "Tailwind", "You move 25% faster.", P, G, () => Tailwind = true);
            Add("springy_legs", "Springy Legs", "You jump 40% higher.", P, G, () => SpringyLegs = true);
            Add("ninja_crouch", "Ninja Crouch", "You move 2.2x faster while crouching.", P, G, () => NinjaCrouch = true);
            Add("one_hit_kill_players", "One Hit Kill Players", "Any hit kills a player.", P, VB, () => OneHitKillPlayers = true);
            Add("double_player_damage", "Double Player Damage", "Players take double damage.", P, VB, () => DoublePlayerDamage = true);
            Add("half_player_damage", "Half Player Damage", "Players take half damage.", P, VG, () => HalfPlayerDamage = true);
            Add("health_vampire", "Health Vampire", "Every enemy killed heals every player 10 HP.", P, G, () => HealthVampire = true);
            Add("critical_hits", "Critical Hits", "Hits on enemies have a 15% chance to deal triple damage.", P, G, () => CriticalHits = true);
            Add("infinite_ammo", "Infinite Ammo", "Guns refill before every shot.", P, VG, () => InfiniteAmmo = true);
            Add("super_jump", "Super Jump", "Very high jumps and low gravity.", P, G, () => SuperJump = true);
            Add("sticky_feet", "Sticky Feet", "Every 5 seconds there is a 20% chance you get stuck for 2 seconds.", P, B, () => StickyFeet = true);
            Add("inverted_controls", "Inverted Controls", "Movement controls are reversed.", P, VB, () => InvertedControls = true);
            Add("player_revival", "Player Revival", "Once per level a dead player can revive with the revival hotkey.", P, VG, () => PlayerRevival = true);
            Add("pit_immunity", "Pit Immunity", "Pits throw players back up instead of killing them.", P, VG, () => PitImmunity = true);
            Add("unstable_grabbing", "Unstable Grabbing", "Grab overcharge has no cap and keeps building.", P, B, () => UnstableGrabbing = true);
            Add("no_overcharge", "No Overcharge", "Your grab never overcharges.", P, G, () => NoOvercharge = true);
            Add("settle_it_in_smash", "Settle It In Smash", "Hits do not lower health; they add damage % and launch you further, like a fighting game. Only pits and hits while flying hurt.", P, N, () => SettleItInSmash = true);
            Add("super_recoil", "Super Recoil", "Guns knock you back hard when fired.", P, B, () => SuperRecoil = true);
            Add("jamming_guns", "Jamming Guns", "25% of gun shots jam.", P, B, () => JammingGuns = true);
            Add("cheap_batteries", "Cheap Batteries", "Batteries drain 2.5x faster.", P, B, () => CheapBatteries = true);
            Add("explosive_tumble", "Explosive Tumble", "Hard tumble impacts explode.", P, B, () => ExplosiveTumble = true);
            Add("glass_bones", "Glass Bones", "Tumble impacts deal triple damage.", P, B, () => GlassBones = true);
            Add("slippery_hands", "Slippery Hands", "Every 5 seconds you will likely drop what you hold.", P, B, () => SlipperyHands = true);
            Add("giant_player", "Giant Players", "Players are 1.5x bigger.", P, N, () => GiantPlayer = true);
            Add("tiny_player", "Tiny Players", "Players are half their size.", P, N, () => TinyPlayer = true);
            Add("weak_arms", "Weak Arms", "You throw three times weaker.", P, B, () => WeakArms = true);
            Add("strong_arms", "Strong Arms", "You throw three times stronger.", P, G, () => StrongArms = true);
            Add("no_jump", "No Jump", "You cannot jump.", P, B, () => NoJump = true);
            Add("dodge", "Dodge", "Each hit has a 20% chance to deal no damage.", P, G, () => Dodge = true);
            Add("damage_tradeoff", "Damage Tradeoff", "Players take 50% more damage, enemies take double damage.", P, N, () => DamageTradeoff = true);

            // === Environment ===
            Add("toxic_air", "Toxic Air", "Every 10 seconds every player loses 1 HP, never below 1.", V, B, () => ToxicAir = true);
            Add("low_gravity", "Low Gravity", "Low gravity and much higher jumps.", V, N, null);
            Add("heavy_gravity", "Heavy Gravity", "Heavy gravity and low jumps.", V, B, null);
            Add("energized_atmosphere", "Energized Atmosphere", "Stamina recharges much faster.", V, VG, () => EnergizedAtmosphere = true);
            Add("exhausting_air", "Exhausting Air", "Sprinting drains 60% more stamina and it recharges much slower.", V, B, () => ExhaustingAir = true);
            Add("stuffy_air", "Stuffy Air", "Stamina recharges slower.", V, B, () => StuffyAir = true);
            Add("fresh_air", "Fresh Air", "Stamina recharges faster.", V, G, () => FreshAir = true);
            Add("foggy_vision", "Foggy Vision", "Thick fog limits how far you can see.", V, B, () => FoggyVision = true);
            Add("night_vision", "Night Vision", "The facility is brightly lit.", V, G, () => NightVision = true);
            Add("total_darkness", "Total Darkness", "All lights go out.", V, VB, () => TotalDarkness = true);
            Add("time_warp", "Time Warp", "Every minute time slows to half speed for 5 seconds.", V, N, () => TimeWarp = true);
            Add("earthquake", "Earthquake", "Every 8 to 15 seconds the ground shakes, sometimes knocking you over.", V, B, () => Earthquake = true);
            Add("found_map", "Found Map", "The whole map and its valuables are revealed.", V, VG, () => FoundMap = true);
            Add("unbreakable_doors", "Unbreakable Doors", "Doors cannot be broken off their hinges.", V, N, () => UnbreakableDoors = true);
            Add("single_extraction", "Single Extraction", "Only one extraction point.", V, B, () => SingleExtraction = true);
            Add("extraction_rush", "Extraction Rush", "The extraction countdown drops to 1.5 seconds.", V, N, () => ExtractionRush = true);
            Add("extraction_magnet", "Extraction Magnet", "An active extraction point pulls in nearby valuables.", V, G, () => ExtractionMagnet = true);
            Add("extraction_shield", "Extraction Shield", "Players are invincible while extracting.", V, G, () => ExtractionShield = true);

            // === Loot ===
            Add("golden_touch", "Golden Touch", "Every valuable is worth double.", L, VG, () => GoldenTouch = true);
            Add("magnetic_valuables", "Magnetic Valuables", "Loose valuables drift toward the players.", L, G, () => MagneticValuables = true);
            Add("lucky_find", "Lucky Find", "Extra small valuables spawn across the level.", L, G, () => LuckyFind = true);
            Add("valuables_unbreakable", "Unbreakable Valuables", "Valuables cannot break.", L, VG, () => ValuablesUnbreakable = true);
            Add("valuables_fragile", "Fragile Valuables", "Valuables break twice as easily and lose double value.", L, B, () => ValuablesFragile = true);
            Add("feather_weight", "Feather Weight", "Valuables weigh five times less.", L, G, () => FeatherWeight = true);
            Add("heavy_burden", "Heavy Burden", "Valuables weigh three times more.", L, B, () => HeavyBurden = true);
            Add("explosive_valuables", "Explosive Valuables", "Destroyed valuables explode; pricier ones blow harder.", L, B, () => ExplosiveValuables = true);
            Add("slippery_chaos", "Slippery Chaos", "Valuables have no friction.", L, B, () => SlipperyChaos = true);
            Add("zero_gravity_loot", "Zero Gravity Loot", "Valuables float unless they are in a cart.", L, N, () => ZeroGravityLoot = true);
            Add("phantom_objects", "Phantom Objects", "Every 15 seconds valuables vanish for 5 seconds.", L, B, () => PhantomObjects = true);
            Add("bouncy_havoc", "Bouncy Havoc", "Valuables bounce off everything.", L, B, () => BouncyHavoc = true);
            Add("scale_in_cart", "Scale in Cart", "Valuables shrink while in a cart.", L, G, () => ScaleInCart = true);
            Add("shrink_extraction_valuables", "Extraction Shrink", "Valuables shrink at the extraction point.", L, G, () => ShrinkExtractionValuables = true);
            Add("hot_potato", "Hot Potato", "Holding a valuable for 3.5 seconds burns you for 5 damage.", L, B, () => HotPotato = true);
            Add("level_glitch", "Level Glitch", "Valuables from every level can spawn.", L, N, () => LevelGlitch = true);
            Add("dangerous_valuables", "Dangerous Valuables", "The first grab of each valuable costs 5 HP.", L, B, () => DangerousValuables = true);
            Add("cloaked_valuables", "Cloaked Valuables", "Valuables are invisible until you are within 5 m.", L, B, () => CloakedValuables = true);
            Add("runaway_valuables", "Runaway Valuables", "Valuables roll away from players who come close.", L, B, () => RunawayValuables = true);
            Add("alarm_system", "Alarm System", "Breaking a valuable alerts enemies nearby.", L, B, () => AlarmSystem = true);

            RegisterChallengeRewardEvents();
        }

        private static void Add(string id, string name, string desc, EventCategory category, EventType type, Action onActivate, Action onDeactivate = null)
        {
            AllEvents.Add(new GameEvent
            {
                id = id,
                name_en = name,
                desc_en = desc,
                category = category,
                eventType = type,
                color = GetEventColor(type),
                onActivate = onActivate,
                onDeactivate = onDeactivate
            });
        }
    }
}
