/*
 * Builds the table of round modifiers. RegisterAllEvents makes one Add call per modifier in four
 * groups: enemies, players, environment and loot. It then appends the challenge-reward entries
 * through RegisterChallengeRewardEvents. Add wraps each call's arguments in a new GameEvent and
 * appends it to AllEvents. The stored fields are the id, the English name and description, the
 * category, the rating, a colour taken from the rating, and the activation delegate. The delegates
 * hold no game logic: each one writes a static field of this partial class, or stores nothing when
 * it is null. Neither method checks whether an id is already present.
 */
using System;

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
            // Short aliases for the four categories keep every Add line on one row. Being const,
            // they exist only at compile time. The environment group uses V because E is already
            // taken by the enemy group, so a misread letter files a modifier in the wrong group
            // without any error.
            const EventCategory L = EventCategory.LootModifier, E = EventCategory.EnemyModifier,
                P = EventCategory.PlayerModifier, V = EventCategory.EnvironmentModifier;
            // Rating aliases, ordered from best to worst for the players. The rating is Add's
            // fifth argument. It is stored as eventType and is the only input GetEventColor
            // receives. Changing G to B on a line therefore changes both the stored rating and the
            // entry's colour.
            const EventType VG = EventType.VeryGood, G = EventType.Good, N = EventType.Neutral,
                B = EventType.Bad, VB = EventType.VeryBad;

            // === Enemies ===
            Add("enemy_horde", "Enemy Horde", "50% more enemies spawn.", E, VB, () => EnemySpawnMultiplier = 1.5f);
            // Unlike enemy_horde above, which writes its 1.5 into EnemySpawnMultiplier, this entry
            // only raises a flag. The 1.5 in its text lives wherever EnemyMultiplication is read.
            // The two entries touch different fields, so activating one never overwrites the
            // other.
            Add("enemy_multiplication", "Enemy Multiplication", "The enemy count is multiplied by 1.5.", E, VB, () => EnemyMultiplication = true);
            // After enemy_horde, this is the only enemy entry that writes a number instead of a
            // flag. The 1.5 is the "50% faster" of its text. Sluggish Enemies further down is a
            // separate flag, not a lower value of this multiplier.
            Add("speed_demons", "Speed Demons", "Enemies move 50% faster.", E, B, () => EnemySpeedMultiplier = 1.5f);
            // The rating is judged from the players' side. An effect that stops enemies from
            // chasing is VeryGood, even though the entry sits in the enemy category.
            Add("pacifist_mode", "Pacifist Mode", "Enemies lose their target and never chase anyone.", E, VG, () => EnemiesPacifist = true);
            Add("invisible_enemies", "Invisible Enemies", "Enemies are invisible but still hunt you.", E, VB, () => EnemiesInvisible = true);
            Add("frozen_enemies", "Frozen Enemies", "Every so often the enemies freeze in place for 3 seconds.", E, G, () => FrozenEnemies = true);
            // Tiny Enemies and Giant Enemies pass null, so activating them writes nothing. The
            // half size and the 30% growth in their texts come from code that checks these ids.
            // They share no field, so neither entry undoes the other here.
            Add("tiny_enemies", "Tiny Enemies", "Enemies are half their normal size.", E, N, null);
            Add("giant_enemies", "Giant Enemies", "Enemies are 30% bigger.", E, N, null);
            // The id says instant while the display name says Quick. The id string is the key that
            // lookups match, so the name and description can be reworded freely. The id itself
            // must keep the exact spelling the reading code uses.
            Add("instant_respawn", "Quick Respawn", "Despawned enemies come back in half the time.", E, B, () => InstantRespawn = true);
            Add("persistent_enemies", "Persistent Enemies", "Enemies never despawn once they appear.", E, B, () => PersistentEnemies = true);
            Add("one_hit_kill", "One Hit Kill", "Any hit kills an enemy.", E, VG, () => OneHitKill = true);
            Add("double_enemy_health", "Double Enemy Health", "Enemies spawn with twice their health.", E, B, () => DoubleEnemyHealth = true);
            // Rated Good because the enemies are the ones taking more damage. Compare
            // double_player_damage in the player group, which is VeryBad.
            Add("double_enemy_damage", "Double Enemy Damage", "Enemies take double damage.", E, G, () => DoubleEnemyDamage = true);
            // Heavy Enemies and Light Enemies are separate flags. Nothing here stops both from
            // being set, so how a pair like this combines depends on the code that reads them.
            Add("enemy_heavy_weight", "Heavy Enemies", "Enemies are twice as heavy to grab and throw.", E, B, () => EnemyHeavyWeight = true);
            Add("enemy_light_weight", "Light Enemies", "Enemies are half as heavy to grab and throw.", E, G, () => EnemyLightWeight = true);
            Add("enemies_faster_on_kill", "Bloodlust", "Every enemy killed makes all enemies 5% faster.", E, B, () => EnemiesFasterOnKill = true);
            Add("enemies_omniscient", "Omniscient Enemies", "Every 2 seconds enemies learn where the players are.", E, VB, () => EnemiesOmniscient = true);
            // The whole boss behaviour in the text hangs on one flag: triple health, larger size,
            // never leaving, and an upgrade drop. Activation names no enemy, so the choice of
            // which enemy becomes the boss is made later, by the code that reads BossFight.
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
            // Boss Rush and Fast Spawn pass null, like the size entries above. Nothing about the
            // spawn table or the idle pause changes at activation time.
            Add("boss_rush", "Boss Rush", "Every enemy that spawns is a top-tier enemy.", E, VB, null);
            Add("fast_spawn", "Fast Spawn", "Enemies skip their idle pause and spawn right away.", E, B, null);
            // Four count-and-health trade-offs start here, each on its own flag. On 10 enemies
            // with 100 health, the texts give: Sparse Enemies 5 enemies, Thinned Patrols 7, Weak
            // Swarm 15 at 60 health, Elite Guard 6 at 160 health. The plain cuts are rated good;
            // the two that trade count for health are Neutral.
            Add("sparse_enemies", "Sparse Enemies", "Half as many enemies.", E, VG, () => SparseEnemies = true);
            Add("thinned_patrols", "Thinned Patrols", "30% fewer enemies.", E, G, () => ThinnedPatrols = true);
            Add("weak_swarm", "Weak Swarm", "50% more enemies, but with 60% of their health.", E, N, () => WeakSwarm = true);
            Add("elite_guard", "Elite Guard", "40% fewer enemies, but with 60% more health.", E, N, () => EliteGuard = true);
            // Three respawn timings, each on its own flag. A 60-second absence becomes 150 seconds
            // under Fleeting Enemies (2.5x), 18 seconds under Relentless Enemies (30%), and 30
            // seconds under Quick Respawn above (half).
            Add("fleeting_enemies", "Fleeting Enemies", "Enemies stay gone 2.5x longer after they despawn.", E, G, () => FleetingEnemies = true);
            Add("relentless_enemies", "Relentless Enemies", "Enemies come back in 30% of the usual time.", E, B, () => RelentlessEnemies = true);
            Add("sluggish_enemies", "Sluggish Enemies", "Enemies move 30% slower.", E, G, () => SluggishEnemies = true);
            Add("adrenaline_hunters", "Adrenaline Hunters", "Chasing enemies move 30-50% faster; weaker ones gain more.", E, B, () => AdrenalineHunters = true);
            // This flag is filed as an enemy modifier and silences only enemies. Deaf in the
            // player group mutes all sound and is a different flag.
            Add("deaf_to_monsters", "Deaf to Monsters", "You cannot hear the enemies.", E, B, () => DeafToMonsters = true);
            Add("tanky_but_gentle", "Tanky but Gentle", "Enemies have double health but deal half damage.", E, N, () => TankyButGentle = true);
            // By its text, a 30-damage hit from a tier 3 enemy lands as 10, while a tier 1 enemy
            // keeps its full damage. The division happens wherever TierMercy is read.
            Add("tier_mercy", "Tier Mercy", "Enemy damage is divided by the enemy's tier.", E, G, () => TierMercy = true);
            Add("suicidal_attackers", "Suicidal Attackers", "An enemy that hits a player deals no damage and despawns.", E, VG, () => SuicidalAttackers = true);
            Add("enemy_heal_on_damage", "Enemy Heal on Damage", "When a player is hurt, the nearest enemy heals by that much.", E, B, () => EnemyHealOnDamage = true);
            // Several flags scale enemy starting health, each on its own. On 100 base health the
            // texts give: Glass Enemies 50, Brittle Bones Enemies 25, Frail Enemies 70, Bulky
            // Enemies 150, Double Enemy Health 200, Juggernaut Enemies 300.
            Add("glass_enemies", "Glass Enemies", "Enemies spawn with half their health.", E, VG, () => GlassEnemies = true);
            Add("bountiful_kills", "Bountiful Kills", "Killed enemies drop an orb sized by their tier.", E, G, () => BountifulKills = true);
            Add("juggernaut_enemies", "Juggernaut Enemies", "Enemies spawn with triple health.", E, VB, () => JuggernautEnemies = true);
            // Damage taken by enemies is set by several independent flags. A 20-damage hit becomes
            // 10 under Armored Hides, 15 under Tough Skin, 30 under Soft Targets and 60 under
            // Paper Enemies. Double Enemy Damage gives 40.
            Add("armored_hides", "Armored Hides", "All damage to enemies is halved.", E, B, () => ArmoredHides = true);
            Add("brutal_enemies", "Brutal Enemies", "Enemies deal 75% more damage.", E, B, () => BrutalEnemies = true);
            Add("thorned_enemies", "Thorned Enemies", "Each hit an enemy survives deals 5 damage to the nearest player.", E, B, () => ThornedEnemies = true);
            Add("hardened_cores", "Hardened Cores", "The first two hits on each enemy deal no damage.", E, B, () => HardenedCores = true);
            Add("death_throes", "Death Throes", "A dying enemy deals 10 damage to players within 5 m.", E, B, () => DeathThroes = true);
            Add("plague_bearers", "Plague Bearers", "Enemy hits poison you for 1 HP per second over 4 seconds.", E, B, () => PlagueBearers = true);
            Add("pack_tactics", "Pack Tactics", "You take 15% more enemy damage per enemy within 6 m, up to +60%.", E, B, () => PackTactics = true);
            Add("phase_shield", "Phase Shield", "Enemies ignore hits for 0.5 seconds after each hit that lands.", E, B, () => PhaseShield = true);
            // Kill-triggered heals for the remaining enemies come in two sizes. Vengeful Horde
            // heals 25% and is rated Bad. Adaptive Enemies heals 15% but also drops an orb, which
            // is why it is rated Neutral.
            Add("vengeful_horde", "Vengeful Horde", "Each kill heals the other enemies by 25% of their health.", E, B, () => VengefulHorde = true);
            Add("paper_enemies", "Paper Enemies", "Enemies take triple damage.", E, VG, () => PaperEnemies = true);
            Add("brittle_bones_enemies", "Brittle Bones Enemies", "Enemies spawn with a quarter of their health.", E, VG, () => BrittleBonesEnemies = true);
            Add("feeble_foes", "Feeble Foes", "Enemies deal a quarter of their damage.", E, VG, () => FeebleFoes = true);
            Add("golden_enemies", "Golden Enemies", "Each kill drops a large valuable orb.", E, G, () => GoldenEnemies = true);
            Add("self_destruct_enemies", "Self-Destruct Enemies", "Enemies lose 1 HP every second until they die.", E, G, () => SelfDestructEnemies = true);
            Add("exposed_cores", "Exposed Cores", "Each hit on an enemy deals 25% more than the last, up to +100%.", E, G, () => ExposedCores = true);
            Add("bleeding_enemies", "Bleeding Enemies", "Hit enemies bleed 2.5% of their health per second for 3 seconds.", E, G, () => BleedingEnemies = true);
            Add("glass_jaw_enemies", "Glass Jaw Enemies", "Every third hit on an enemy deals double damage.", E, G, () => GlassJawEnemies = true);
            Add("exposed_weakpoint", "Exposed Weakpoint", "The first hit on each enemy deals quadruple damage.", E, G, () => ExposedWeakpoint = true);
            Add("lootsplosion", "Lootsplosion", "Each dead enemy drops 4 orbs.", E, VG, () => Lootsplosion = true);
            Add("tough_skin", "Tough Skin", "Enemies take 25% less damage.", E, B, () => ToughSkin = true);
            Add("bulky_enemies", "Bulky Enemies", "Enemies have 50% more health.", E, B, () => BulkyEnemies = true);
            Add("aggressive_enemies", "Aggressive Enemies", "Enemies deal 30% more damage.", E, B, () => AggressiveEnemies = true);
            // A flat reduction with a floor. By the text, a 12-damage hit deals 2, and an 8-damage
            // hit would fall below zero, so it deals 1. Every hit still does at least some damage.
            Add("resilient_cores", "Resilient Cores", "Every hit on an enemy deals 10 less damage, at least 1.", E, B, () => ResilientCores = true);
            Add("quick_recovery", "Quick Recovery", "Enemies not hit for 5 seconds regenerate 10% health per second.", E, B, () => QuickRecovery = true);
            Add("hardy_enemies", "Hardy Enemies", "Each enemy ignores its first hit.", E, B, () => HardyEnemies = true);
            Add("second_skin", "Second Skin", "The first hit on each enemy deals half damage.", E, B, () => SecondSkin = true);
            Add("vengeful_sparks", "Vengeful Sparks", "Hits an enemy survives have a 25% chance to deal 5 damage to the nearest player.", E, B, () => VengefulSparks = true);
            // Pack Instinct and Pack Tactics scale the same way with different steps and caps.
            // With five enemies within 6 m, Pack Instinct reaches 50% and is capped at +30%, while
            // Pack Tactics reaches 75% and is capped at +60%. They are separate flags.
            Add("pack_instinct", "Pack Instinct", "Enemy attacks deal 10% more per enemy within 6 m of you, up to +30%.", E, B, () => PackInstinct = true);
            Add("evasive_enemies", "Evasive Enemies", "Hits on enemies have a 20% chance to deal no damage.", E, B, () => EvasiveEnemies = true);
            Add("berserker_enemies", "Berserker Enemies", "Enemies take and deal 40% more damage.", E, N, () => BerserkerEnemies = true);
            Add("glass_cannon_enemies", "Glass Cannon Enemies", "Enemies have a quarter of their health but deal 75% more damage.", E, N, () => GlassCannonEnemies = true);
            // The text matches Gambler in the player group word for word, but the two are separate
            // flags with different categories. Each can be read and applied on its own.
            Add("erratic_enemies", "Erratic Enemies", "Each hit on an enemy deals half or double damage.", E, N, () => ErraticEnemies = true);
            Add("gambling_foes", "Gambling Foes", "Each enemy attack deals half or double damage.", E, B, () => GamblingFoes = true);
            // Rated Neutral because the regeneration is offset by the 30% extra damage the same
            // enemies take.
            Add("vampiric_foes", "Vampiric Foes", "Hurt enemies regenerate 10% health every 3 seconds, but take 30% more damage.", E, N, () => VampiricFoes = true);
            Add("adaptive_enemies", "Adaptive Enemies", "Each kill heals the other enemies by 15% of their health, and drops an orb.", E, N, () => AdaptiveEnemies = true);
            Add("volatile_cores", "Volatile Cores", "Enemies take 50% more damage but deal 10 damage within 5 m when they die.", E, N, () => VolatileCores = true);
            // With 20-damage hits, the text gives 10 for an enemy's first hit and 30 for every hit
            // after it. Three hits total 70 instead of 60, so the net effect is rated Good.
            Add("enraged_on_hit", "Enraged on Hit", "The first hit on an enemy deals half damage, every later one 50% more.", E, G, () => EnragedOnHit = true);
            Add("scavenger_enemies", "Scavenger Enemies", "Enemies have 50% more health and drop an extra orb on death.", E, N, () => ScavengerEnemies = true);
            Add("tough_love", "Tough Love", "Enemies deal double damage, but each kill heals the nearest player 15 HP.", E, B, () => ToughLove = true);
            Add("soft_targets", "Soft Targets", "Enemies take 50% more damage.", E, G, () => SoftTargets = true);
            Add("frail_enemies", "Frail Enemies", "Enemies spawn with 30% less health.", E, G, () => FrailEnemies = true);
            Add("clumsy_enemies", "Clumsy Enemies", "Enemies deal 40% less damage.", E, G, () => ClumsyEnemies = true);
            Add("soft_spot", "Soft Spot", "Enemies below half health take 30% more damage.", E, G, () => SoftSpot = true);
            Add("stumbling_enemies", "Stumbling Enemies", "Hits an enemy survives have a 15% chance to freeze it for 3 seconds.", E, G, () => StumblingEnemies = true);
            Add("generous_kills", "Generous Kills", "Half of all kills drop an extra orb.", E, G, () => GenerousKills = true);
            Add("soul_harvest", "Soul Harvest", "Each kill heals the nearest player 5 HP.", E, G, () => SoulHarvest = true);
            Add("brittle_shells", "Brittle Shells", "The first hit on each enemy deals 50% more damage.", E, G, () => BrittleShells = true);

            // === Players ===
            Add("sonic_speed", "Sonic Speed", "You move 50% faster.", P, G, () => PlayerSpeedMultiplier = 1.5f);
            // Glass Cannon, Tank Mode and Infinite Stamina pass null. The 1/1 health, the extra
            // 100 max health and the endless stamina are applied by code that checks these ids,
            // not by activation.
            Add("glass_cannon", "Glass Cannon", "Your health is set to 1/1.", P, VB, null);
            Add("tank_mode", "Tank Mode", "+100 max health.", P, VG, null);
            Add("infinite_stamina", "Infinite Stamina", "Your stamina never runs out.", P, VG, null);
            Add("invisible_players", "Invisible Players", "Players are invisible to each other.", P, N, () => PlayersInvisible = true);
            // Clumsy stores nothing. The 30-second trip interval in its text belongs to the code
            // that looks up this id.
            Add("clumsy", "Clumsy", "Every 30 seconds you trip and tumble.", P, B, null);
            Add("random_boosts", "Random Boosts", "Every 2 minutes you get a random boost: speed, jump or full stamina.", P, G, () => RandomBoosts = true);
            Add("health_regeneration", "Health Regeneration", "Every 5 seconds every player heals 1 HP.", P, VG, () => HealthRegeneration = true);
            Add("long_reach", "Long Reach", "Double grab range and 50% more grab strength.", P, G, () => LongReach = true);
            Add("big_lungs", "Big Lungs", "Double stamina.", P, G, () => BigLungs = true);
            Add("tailwind", "Tailwind", "You move 25% faster.", P, G, () => Tailwind = true);
            Add("springy_legs", "Springy Legs", "You jump 40% higher.", P, G, () => SpringyLegs = true);
            // 2.2x applies only while crouching. It is independent of Sonic Speed's
            // PlayerSpeedMultiplier and of Tailwind's flag above.
            Add("ninja_crouch", "Ninja Crouch", "You move 2.2x faster while crouching.", P, G, () => NinjaCrouch = true);
            Add("one_hit_kill_players", "One Hit Kill Players", "Any hit kills a player.", P, VB, () => OneHitKillPlayers = true);
            // Double and half player damage are separate flags, so both can be true at once after
            // activation. Whether they cancel out is decided where the damage is computed.
            Add("double_player_damage", "Double Player Damage", "Players take double damage.", P, VB, () => DoublePlayerDamage = true);
            Add("half_player_damage", "Half Player Damage", "Players take half damage.", P, VG, () => HalfPlayerDamage = true);
            Add("health_vampire", "Health Vampire", "Every enemy killed heals every player 10 HP.", P, G, () => HealthVampire = true);
            Add("critical_hits", "Critical Hits", "Hits on enemies have a 15% chance to deal triple damage.", P, G, () => CriticalHits = true);
            // Refilling before each shot keeps the gun's stored ammo unchanged across shots. This
            // entry only raises the flag that the firing patch reads.
            Add("infinite_ammo", "Infinite Ammo", "Guns refill before every shot.", P, VG, () => InfiniteAmmo = true);
            Add("super_jump", "Super Jump", "Very high jumps and low gravity.", P, G, () => SuperJump = true);
            Add("sticky_feet", "Sticky Feet", "Every 5 seconds there is a 20% chance you get stuck for 2 seconds.", P, B, () => StickyFeet = true);
            Add("inverted_controls", "Inverted Controls", "Movement controls are reversed.", P, VB, () => InvertedControls = true);
            // The once-per-level limit and the revival hotkey belong to the code that reads
            // PlayerRevival. This entry keeps no count.
            Add("player_revival", "Player Revival", "Once per level a dead player can revive with the revival hotkey.", P, VG, () => PlayerRevival = true);
            Add("pit_immunity", "Pit Immunity", "Pits throw players back up instead of killing them.", P, VG, () => PitImmunity = true);
            Add("unstable_grabbing", "Unstable Grabbing", "Grab overcharge has no cap and keeps building.", P, B, () => UnstableGrabbing = true);
            Add("no_overcharge", "No Overcharge", "Your grab never overcharges.", P, G, () => NoOvercharge = true);
            // Rated Neutral: health loss is replaced by knockback that grows with accumulated
            // damage percentage, and only pits and hits taken while airborne still hurt.
            Add("settle_it_in_smash", "Settle It In Smash", "Hits do not lower health; they add damage % and launch you further, like a fighting game. Only pits and hits while flying hurt.", P, N, () => SettleItInSmash = true);
            Add("super_recoil", "Super Recoil", "Guns knock you back hard when fired.", P, B, () => SuperRecoil = true);
            Add("jamming_guns", "Jamming Guns", "25% of gun shots jam.", P, B, () => JammingGuns = true);
            Add("cheap_batteries", "Cheap Batteries", "Batteries drain 2.5x faster.", P, B, () => CheapBatteries = true);
            Add("explosive_tumble", "Explosive Tumble", "Hard tumble impacts explode.", P, B, () => ExplosiveTumble = true);
            Add("glass_bones", "Glass Bones", "Tumble impacts deal triple damage.", P, B, () => GlassBones = true);
            Add("slippery_hands", "Slippery Hands", "Every 5 seconds you will likely drop what you hold.", P, B, () => SlipperyHands = true);
            // Giant Players and Tiny Players are opposite scales on two separate flags. Neither
            // activation clears the other.
            Add("giant_player", "Giant Players", "Players are 1.5x bigger.", P, N, () => GiantPlayer = true);
            Add("tiny_player", "Tiny Players", "Players are half their size.", P, N, () => TinyPlayer = true);
            Add("weak_arms", "Weak Arms", "You throw three times weaker.", P, B, () => WeakArms = true);
            Add("strong_arms", "Strong Arms", "You throw three times stronger.", P, G, () => StrongArms = true);
            Add("no_jump", "No Jump", "You cannot jump.", P, B, () => NoJump = true);
            Add("dodge", "Dodge", "Each hit has a 20% chance to deal no damage.", P, G, () => Dodge = true);
            // Filed as a player modifier although it also changes damage to enemies. By its text a
            // 20-damage hit on a player becomes 30, and a 20-damage hit on an enemy becomes 40.
            Add("damage_tradeoff", "Damage Tradeoff", "Players take 50% more damage, enemies take double damage.", P, N, () => DamageTradeoff = true);
            Add("flashlight_fail", "Flashlight Failure", "Your flashlight does not work.", P, B, null);
            Add("slippery_floor", "Slippery Floor", "The floor is slippery; you slide around.", P, B, null);
            Add("double_jump", "Double Jump", "You can jump once more in the air.", P, G, () => DoubleJump = true);
            Add("no_fall_damage", "No Fall Damage", "Tumble impacts deal you no damage.", P, G, () => NoFallDamage = true);
            // A hit of 20 on one player also deals 5 to each other player, by the text. With
            // Shared Healing on the next line, a 20 HP heal gives each other player 10.
            Add("shared_pain", "Shared Pain", "A quarter of each hit you take is also dealt to every other player.", P, B, () => SharedPain = true);
            Add("shared_healing", "Shared Healing", "Half of each heal is shared with every other player.", P, G, () => SharedHealing = true);
            Add("low_health_speed_boost", "Adrenaline Rush", "The lower your health, the faster you move, up to 2.5x.", P, G, () => LowHealthSpeedBoost = true);
            Add("valuable_encumbrance", "Valuable Encumbrance", "Carrying a valuable slows you by its weight.", P, B, () => ValuableEncumbrance = true);
            Add("random_player_teleportations", "Random Teleportations", "Every 30 to 60 seconds you are teleported somewhere else.", P, B, () => RandomPlayerTeleportations = true);
            Add("player_deaf", "Deaf", "All sound is muted.", P, B, () => PlayerDeaf = true);
            // Rated Neutral because room occupancy decides the sign: 25% faster when alone in a
            // room, 25% slower when sharing it.
            Add("lone_wolf", "Lone Wolf", "Alone in a room you move 25% faster; sharing one, 25% slower.", P, N, () => LoneWolf = true);
            Add("map_disabled", "Map Disabled", "The map does not work.", P, B, () => MapDisabled = true);
            Add("half_stamina", "Half Stamina", "Your stamina is capped at half.", P, B, () => HalfStamina = true);
            // By the text, a 100 max-health player drops to 50, in exchange for 25% more speed and
            // 25% more jump height.
            Add("glass_runner", "Glass Runner", "50 less max health, but you move 25% faster and jump 25% higher.", P, N, () => GlassRunner = true);
            Add("kill_recharge", "Kill Recharge", "Killing an enemy recharges held guns by one bar per enemy tier.", P, G, () => KillRecharge = true);
            // The tripling is applied to the player's upgrade counts by the code that reads
            // TripledUpgrades. Activation does not change any stored upgrade.
            Add("tripled_upgrades", "Tripled Upgrades", "Your upgrades count three times.", P, VG, () => TripledUpgrades = true);
            Add("wounded_fury", "Wounded Fury", "Hits on enemies deal up to 2.5x damage as the nearest player's health drops.", P, G, () => WoundedFury = true);
            Add("executioner", "Executioner", "Enemies at 25% health or less take double damage.", P, G, () => Executioner = true);
            Add("lifesteal_strikes", "Lifesteal Strikes", "Hitting an enemy heals the nearest player 1 to 5 HP.", P, G, () => LifestealStrikes = true);
            // Last Breath and Second Wind share a mechanic: a lethal hit leaves the player at 1
            // HP. They differ only in uses per level, once versus twice, and are separate flags.
            Add("last_breath", "Last Breath", "Once per level, a hit that would kill you leaves you at 1 HP.", P, VG, () => LastBreath = true);
            Add("thorns", "Thorns", "When you are hurt, the nearest enemy within 10 m takes 5 damage.", P, G, () => Thorns = true);
            Add("bloodthirst", "Bloodthirst", "Each kill adds 5% damage to your hits, up to +50%.", P, G, () => Bloodthirst = true);
            // Flat damage-taken scales on separate flags. A 20-damage hit becomes 7 under Iron
            // Will, 15 under Toughened, 26 under Thin Skin and 50 under Vulnerable.
            Add("iron_will", "Iron Will", "You take 65% less damage.", P, VG, () => IronWill = true);
            Add("guardian_shield", "Guardian Shield", "Each player blocks one hit every 8 seconds.", P, G, () => GuardianShield = true);
            Add("damage_ward", "Damage Ward", "The first 3 hits on each player deal no damage.", P, G, () => DamageWard = true);
            // A threshold heal with its own cooldown. A 100-health player who drops to 15 is
            // raised to 50, and cannot be raised again for 30 seconds.
            Add("titans_vigor", "Titan's Vigor", "Dropping to 15% health heals you back to 50%, once every 30 seconds.", P, G, () => TitansVigor = true);
            Add("regeneration_aura", "Regeneration Aura", "Players heal 1 HP every second.", P, VG, () => RegenerationAura = true);
            Add("bloodthirsty_healer", "Bloodthirsty Healer", "Each kill restores 20 HP.", P, G, () => BloodthirstyHealer = true);
            Add("berserkers_resolve", "Berserker's Resolve", "At 30% health or less you take half damage and deal 50% more.", P, G, () => BerserkersResolve = true);
            Add("executioners_edge", "Executioner's Edge", "Enemies below 40% health take triple damage.", P, G, () => ExecutionersEdge = true);
            // Two ways to qualify: being the last player alive, or playing solo below half health.
            Add("last_stand", "Last Stand", "The last player standing (or a solo player below half health) takes half damage and deals double.", P, G, () => LastStand = true);
            Add("second_wind", "Second Wind", "Twice per level, a hit that would kill you leaves you at 1 HP.", P, VG, () => SecondWind = true);
            Add("first_strike", "First Strike", "Hits on enemies near full health deal 50% more.", P, G, () => FirstStrike = true);
            Add("adrenaline_surge", "Adrenaline Surge", "For 3 seconds after you are hit, your attacks deal 30% more.", P, G, () => AdrenalineSurge = true);
            Add("brawler", "Brawler", "Hits on enemies deal 40% more while a player is within 4 m.", P, G, () => Brawler = true);
            Add("toughened", "Toughened", "You take 25% less damage.", P, G, () => Toughened = true);
            Add("frailty", "Frailty", "Healing items have no effect.", P, B, () => Frailty = true);
            Add("feeble", "Feeble", "Your attacks deal 60% less damage.", P, B, () => Feeble = true);
            Add("glass_jaw", "Glass Jaw", "Every fourth hit you take deals double damage.", P, B, () => GlassJaw = true);
            Add("pain_amplifier", "Pain Amplifier", "Every hit you take deals at least 10 damage.", P, B, () => PainAmplifier = true);
            Add("adrenaline_crash", "Adrenaline Crash", "Each kill deals 5 damage to the nearest player.", P, B, () => AdrenalineCrash = true);
            Add("exhausted", "Exhausted", "Your stamina stays empty.", P, VB, () => Exhausted = true);
            Add("recoil_strikes", "Recoil Strikes", "Attacks that hit deal 5 damage to you.", P, B, () => RecoilStrikes = true);
            Add("vulnerable", "Vulnerable", "You take 150% more damage.", P, VB, () => Vulnerable = true);
            Add("soul_drain", "Soul Drain", "Within 5 m of an enemy you lose 1 HP per second, never below 1.", P, B, () => SoulDrain = true);
            Add("crippled", "Crippled", "Your attacks miss enemies 30% of the time.", P, B, () => Crippled = true);
            Add("cowards_curse", "Coward's Curse", "You deal 25% less damage to enemies at full health.", P, B, () => CowardsCurse = true);
            Add("faint_heart", "Faint Heart", "Attacks deal 20% less while the nearest player is near full health.", P, B, () => FaintHeart = true);
            Add("slow_healing", "Slow Healing", "All healing is halved.", P, B, () => SlowHealing = true);
            Add("sluggish_recovery", "Sluggish Recovery", "No healing for 15 seconds after you take damage.", P, B, () => SluggishRecovery = true);
            Add("achilles_heel", "Achilles Heel", "The first hit you take deals double damage.", P, B, () => AchillesHeel = true);
            Add("stage_fright", "Stage Fright", "Each extra enemy within 6 m cuts your damage to enemies by 10%.", P, B, () => StageFright = true);
            Add("thin_skin", "Thin Skin", "You take 30% more damage.", P, B, () => ThinSkin = true);
            Add("reckless_swings", "Reckless Swings", "Hurting an enemy hurts the nearest player for 20% of the damage.", P, B, () => RecklessSwings = true);
            Add("soft_blows", "Soft Blows", "Weapons deal 25% less to enemies above half health.", P, B, () => SoftBlows = true);
            Add("fumble", "Fumble", "Each hit on an enemy has a 15% chance to deal no damage.", P, B, () => Fumble = true);
            Add("reckless_power", "Reckless Power", "You deal and take 40% more damage.", P, N, () => RecklessPower = true);
            Add("vampiric_pact", "Vampiric Pact", "Each kill heals the nearest player 10 HP, but you take 20% more damage.", P, N, () => VampiricPact = true);
            // A linear swing in damage output across the player's health. Full health deals half
            // damage, near death deals 1.5x, and the midpoint sits around 1x.
            Add("adrenaline_cycle", "Adrenaline Cycle", "Your damage goes from 0.5x at full health to 1.5x near death.", P, N, () => AdrenalineCycle = true);
            Add("gambler", "Gambler", "Each hit on an enemy deals half or double damage.", P, N, () => Gambler = true);
            Add("coin_flip_defense", "Coin Flip Defense", "Each hit you take is halved or doubled.", P, N, () => CoinFlipDefense = true);
            Add("berserkers_bargain", "Berserker's Bargain", "Below half health you deal 60% more damage but take 30% more.", P, N, () => BerserkersBargain = true);
            Add("blood_price", "Blood Price", "Weapons deal 50% more, but each hit an enemy survives costs the nearest player 1 HP.", P, N, () => BloodPrice = true);
            // Sets every weapon hit to exactly 8 damage, whatever the weapon deals normally. That
            // both weakens strong weapons and boosts weak ones, hence the Neutral rating.
            Add("equalizer", "Equalizer", "Every weapon hit deals exactly 8 damage.", P, N, () => Equalizer = true);
            Add("tug_of_war", "Tug of War", "Hits you take deal 5 more damage, but you heal 1 HP every 2 seconds.", P, N, () => TugOfWar = true);
            // Rated Good, unlike the other alternating trade-offs here, because both phases
            // benefit the players. One deals 50% more damage; the other takes 50% less.
            Add("pendulum", "Pendulum", "Every 10 seconds switches between dealing 50% more damage and taking 50% less.", P, G, () => Pendulum = true);

            // === Environment ===
            Add("toxic_air", "Toxic Air", "Every 10 seconds every player loses 1 HP, never below 1.", V, B, () => ToxicAir = true);
            // Low Gravity and Heavy Gravity pass null, so the gravity change is applied by code
            // that checks these ids. They are separate from Super Jump and from Lunar Facility
            // further down.
            Add("low_gravity", "Low Gravity", "Low gravity and much higher jumps.", V, N, null);
            Add("heavy_gravity", "Heavy Gravity", "Heavy gravity and low jumps.", V, B, null);
            // Four stamina-recharge flags: Energized Atmosphere is much faster, Fresh Air is
            // faster, Stuffy Air is slower, and Exhausting Air is much slower plus 60% more drain
            // while sprinting. Only their ratings, and the readers of the flags, distinguish the
            // amounts.
            Add("energized_atmosphere", "Energized Atmosphere", "Stamina recharges much faster.", V, VG, () => EnergizedAtmosphere = true);
            Add("exhausting_air", "Exhausting Air", "Sprinting drains 60% more stamina and it recharges much slower.", V, B, () => ExhaustingAir = true);
            Add("stuffy_air", "Stuffy Air", "Stamina recharges slower.", V, B, () => StuffyAir = true);
            Add("fresh_air", "Fresh Air", "Stamina recharges faster.", V, G, () => FreshAir = true);
            Add("foggy_vision", "Foggy Vision", "Thick fog limits how far you can see.", V, B, () => FoggyVision = true);
            Add("night_vision", "Night Vision", "The facility is brightly lit.", V, G, () => NightVision = true);
            Add("total_darkness", "Total Darkness", "All lights go out.", V, VB, () => TotalDarkness = true);
            // Runs on a fixed cycle: half-speed time for 5 seconds out of each minute, by the
            // text. The timer lives with the code that reads TimeWarp.
            Add("time_warp", "Time Warp", "Every minute time slows to half speed for 5 seconds.", V, N, () => TimeWarp = true);
            Add("earthquake", "Earthquake", "Every 8 to 15 seconds the ground shakes, sometimes knocking you over.", V, B, () => Earthquake = true);
            Add("found_map", "Found Map", "The whole map and its valuables are revealed.", V, VG, () => FoundMap = true);
            Add("unbreakable_doors", "Unbreakable Doors", "Doors cannot be broken off their hinges.", V, N, () => UnbreakableDoors = true);
            // Single Extraction and Many Extractions set separate flags for one and for nine
            // extraction points. If both were set, the result would depend on how the layout code
            // reads them.
            Add("single_extraction", "Single Extraction", "Only one extraction point.", V, B, () => SingleExtraction = true);
            Add("extraction_rush", "Extraction Rush", "The extraction countdown drops to 1.5 seconds.", V, N, () => ExtractionRush = true);
            Add("extraction_magnet", "Extraction Magnet", "An active extraction point pulls in nearby valuables.", V, G, () => ExtractionMagnet = true);
            Add("extraction_shield", "Extraction Shield", "Players are invincible while extracting.", V, G, () => ExtractionShield = true);
            // Disco Lights passes null and is checked by id. Colored Lights and Pulsing Lights
            // further down are flags instead.
            Add("disco_lights", "Disco Lights", "The lights flash random colours.", V, N, null);
            Add("speed_zones", "Speed Zones", "Each room sets your speed, from half to double.", V, N, () => SpeedZones = true);
            Add("room_gravity", "Room Gravity", "Each room has its own gravity, from 30% to 200%.", V, N, () => RoomGravity = true);
            Add("crystal_air", "Crystal Air", "No fog, but you can only see 50 m.", V, N, () => CrystalAir = true);
            Add("extraction_beacons", "Extraction Beacons", "Extraction points glow green.", V, G, () => ExtractionBeacons = true);
            Add("lunar_facility", "Lunar Facility", "Players and objects float in near-zero gravity.", V, N, () => LunarFacility = true);
            // Payout scaling on four flags. An extraction worth $10,000 pays $15,000 under Rich
            // Facility, $11,500 under Fair Bonus, $8,500 under Tight Budget and $7,000 under Poor
            // Facility.
            Add("rich_facility", "Rich Facility", "Extractions pay 50% more.", V, VG, () => RichFacility = true);
            Add("poor_facility", "Poor Facility", "Extractions pay 30% less.", V, B, () => PoorFacility = true);
            Add("tight_budget", "Tight Budget", "Extractions pay 15% less.", V, B, () => TightBudget = true);
            Add("fair_bonus", "Fair Bonus", "Extractions pay 15% more.", V, G, () => FairBonus = true);
            // Quota scaling on a 20,000 goal: Light Quota gives 13,000, Reduced Quota 17,000,
            // Modest Quota 23,000 and Heavy Quota 27,000. Low Stakes and High Stakes also move
            // payouts by the same 20%, which is why they are rated Neutral.
            Add("light_quota", "Light Quota", "The haul goal is 35% lower.", V, G, () => LightQuota = true);
            Add("heavy_quota", "Heavy Quota", "The haul goal is 35% higher.", V, B, () => HeavyQuota = true);
            Add("modest_quota", "Modest Quota", "The haul goal is 15% higher.", V, B, () => ModestQuota = true);
            Add("reduced_quota", "Reduced Quota", "The haul goal is 15% lower.", V, G, () => ReducedQuota = true);
            Add("low_stakes", "Low Stakes", "The haul goal and the payouts are both 20% lower.", V, N, () => LowStakes = true);
            Add("high_stakes", "High Stakes", "The haul goal and the payouts are both 20% higher.", V, N, () => HighStakes = true);
            // Ten minutes hold twenty 30-second steps. Whether each 2.5% is taken from the
            // starting goal or from the grown one is decided by the code that reads PhantomQuota.
            Add("phantom_quota", "Phantom Quota", "Every 30 seconds the haul goal grows 2.5%.", V, B, () => PhantomQuota = true);
            Add("generous_extraction", "Generous Extraction", "Extraction phases last twice as long.", V, G, () => GenerousExtraction = true);
            Add("roomy_extractions", "Roomy Extractions", "Extraction phases last a third longer.", V, G, () => RoomyExtractions = true);
            Add("many_extractions", "Many Extractions", "The level has 9 extraction points.", V, G, () => ManyExtractions = true);
            // Aged Tubes and Swift Tubes scale tube fill speed in opposite directions. A fill that
            // takes 6 seconds would take 30 under Aged Tubes and 2 under Swift Tubes.
            Add("aged_tubes", "Aged Tubes", "Extraction tubes fill five times slower.", V, B, () => AgedTubes = true);
            Add("swift_tubes", "Swift Tubes", "Extraction tubes fill three times faster.", V, G, () => SwiftTubes = true);
            // Noise range scaling on four flags. A noise heard at 20 m reaches 8 m under Quiet
            // Facility, 14 m under Muffled Halls, 30 m under Creaky Floors and 50 m under Echoing
            // Halls.
            Add("quiet_facility", "Quiet Facility", "Noises carry 60% less far to enemies.", V, G, () => QuietFacility = true);
            Add("muffled_halls", "Muffled Halls", "Noises carry 30% less far to enemies.", V, G, () => MuffledHalls = true);
            Add("creaky_floors", "Creaky Floors", "Noises carry 50% further to enemies.", V, B, () => CreakyFloors = true);
            Add("echoing_halls", "Echoing Halls", "Noises carry 2.5x as far to enemies.", V, VB, () => EchoingHalls = true);
            Add("cramped_facility", "Cramped Facility", "The facility has 4 more rooms.", V, N, () => CrampedFacility = true);
            Add("spacious_facility", "Spacious Facility", "The facility has 3 fewer rooms.", V, N, () => SpaciousFacility = true);
            Add("restorative_rooms", "Restorative Rooms", "Entering a new room heals you 5 HP.", V, G, () => RestorativeRooms = true);
            // Rated VeryGood because the damage goes only to enemies sharing a room with a player,
            // at 10 per second.
            Add("hostile_rooms", "Hostile Rooms", "Enemies in a room with a player take 10 damage per second.", V, VG, () => HostileRooms = true);
            Add("blinking_haze", "Blinking Haze", "Your screen goes black for 1 second out of every 5.", V, B, () => BlinkingHaze = true);
            Add("flickering_power", "Flickering Power", "The lights keep cutting out for 1 to 3 seconds.", V, B, () => FlickeringPower = true);
            Add("dim_facility", "Dim Facility", "Lights run at half brightness.", V, B, () => DimFacility = true);
            Add("power_surge", "Power Surge", "Every 3 to 7 seconds an electric gust shoves you sideways.", V, B, () => PowerSurge = true);
            // The random damage of 1 to 9 is capped so it can never kill. That cap is kept by the
            // code that applies HazardousSparks.
            Add("hazardous_sparks", "Hazardous Sparks", "Every 10 to 20 seconds sparks shock you for 1 to 9 damage, never lethal.", V, B, () => HazardousSparks = true);
            Add("stiff_doors", "Stiff Doors", "Doors are heavy and hard to open.", V, B, () => StiffDoors = true);
            Add("frost_creep", "Frost Creep", "Every 6 to 12 seconds your view narrows for a few seconds.", V, B, () => FrostCreep = true);
            Add("cold_facility", "Cold Facility", "Every 6 to 17 seconds a cold draft slows you to 30-90% speed.", V, B, () => ColdFacility = true);
            Add("colored_lights", "Colored Lights", "Every lamp takes one random colour.", V, N, () => ColoredLights = true);
            Add("pulsing_lights", "Pulsing Lights", "The lights pulse like a heartbeat.", V, N, () => PulsingLights = true);
            Add("floating_dust", "Floating Dust", "Dust motes drift through the rooms.", V, N, () => FloatingDust = true);
            Add("reverb_hall", "Reverb Hall", "Everything echoes like a long hallway.", V, N, () => ReverbHall = true);

            // === Loot ===
            Add("golden_touch", "Golden Touch", "Every valuable is worth double.", L, VG, () => GoldenTouch = true);
            // Loot entries follow. Their flags are read by valuable and extraction code, with the
            // value percentages living there, not here.
            Add("magnetic_valuables", "Magnetic Valuables", "Loose valuables drift toward the players.", L, G, () => MagneticValuables = true);
            Add("lucky_find", "Lucky Find", "Extra small valuables spawn across the level.", L, G, () => LuckyFind = true);
            // Unbreakable Valuables and Fragile Valuables are opposing flags. Neither activation
            // clears the other.
            Add("valuables_unbreakable", "Unbreakable Valuables", "Valuables cannot break.", L, VG, () => ValuablesUnbreakable = true);
            Add("valuables_fragile", "Fragile Valuables", "Valuables break twice as easily and lose double value.", L, B, () => ValuablesFragile = true);
            // Weight scaling on separate flags. A valuable of mass 10 becomes 2 under Feather
            // Weight, 18 under Heavy Pockets and 30 under Heavy Burden.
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
            // Jackpot and Empty Facility both write ValuableCountMultiplier, the only shared field
            // among the loot entries. If both activate, the value left is the one from whichever
            // onActivate ran last: 1.5 or 0.5.
            Add("jackpot", "Jackpot", "50% more valuables and total value.", L, VG, () => ValuableCountMultiplier = 1.5f);
            Add("empty_facility", "Empty Facility", "Half the valuables and total value.", L, VB, () => ValuableCountMultiplier = 0.5f);
            // Value Lottery passes null and is read by id. By its text the average value comes to
            // 0.1 × 10 + 0.9 × 0.5 = 1.45 times normal, which is why the rating is Neutral rather
            // than bad.
            Add("value_lottery", "Value Lottery", "10% of valuables are worth ten times as much; the rest are worth half.", L, N, null);
            // The size is drawn when the entry activates, not at registration, so each activation
            // can land on a different size. The draw goes through REPOSeedManager.Range with
            // bounds 0 and the array's length of seven. SizeRestrictionTypes is a static readonly
            // field with an initializer, so it is already filled when this lambda runs, even
            // though it is declared below the method.
            Add("size_restriction", "Size Restriction", "Only valuables of one random size spawn, twenty times as many.", L, N,
                () => SelectedSizeRestriction = SizeRestrictionTypes[REPOSeedManager.Range(0, SizeRestrictionTypes.Length)]);
            Add("shuffled_loot", "Shuffled Loot", "Each spot can hold a valuable of any size that fits.", L, N, () => ShuffledLoot = true);
            Add("scattered_riches", "Scattered Riches", "3 to 9 extra valuables spawn across the level.", L, G, () => ScatteredRiches = true);
            Add("lucky_scraps", "Lucky Scraps", "2 to 3 bonus orbs spawn around the level.", L, G, () => LuckyScraps = true);
            Add("looted_facility", "Looted Facility", "3 to 6 valuables are gone at the start of the level.", L, B, () => LootedFacility = true);
            Add("magnetic_carts", "Magnetic Carts", "Valuables within 4 m drift toward a cart.", L, G, () => MagneticCarts = true);
            Add("sticky_valuables", "Sticky Valuables", "Valuables may stick to your hands for a moment when you let go.", L, B, () => StickyValuables = true);
            Add("explosive_throw_valuables", "Explosive Breaks", "Valuables explode when they break outside a cart.", L, B, () => ExplosiveThrowValuables = true);
            // The threshold is on the valuable's worth: one worth over $5,000 costs the holder 2.5
            // HP per second, and a cheaper one costs nothing.
            Add("cursed_valuables", "Cursed Valuables", "Holding a valuable worth over $5,000 hurts you 2.5 HP per second.", L, B, () => CursedValuables = true);
            Add("chain_reaction", "Chain Reaction", "A breaking valuable also damages the value of valuables nearby.", L, B, () => ChainReaction = true);
            Add("fake_valuables", "Fake Valuables", "15% of valuables are fakes that vanish when grabbed.", L, B, () => FakeValuables = true);
            // These rates are small. At 0.1% per 15 seconds, a valuable loses about 0.4% per
            // minute, where Crumbling Treasures on its own flag loses 6%.
            Add("value_decay", "Value Decay", "Every 15 seconds valuables lose 0.1% of their value.", L, B, () => ValueDecay = true);
            Add("tax_season", "Tax Season", "Valuables are worth 15% less.", L, B, () => TaxSeason = true);
            Add("risk_reward", "Risk and Reward", "Valuables are worth 35% more, but are fragile.", L, N, () => RiskReward = true);
            Add("tarnish", "Tarnish", "Pricey valuables lose up to 30% of their value.", L, B, () => Tarnish = true);
            // Bonanza and Golden Touch describe the same doubling, but they are separate flags. If
            // both are active, whether the value doubles once or twice is decided where they are
            // read.
            Add("bonanza", "Bonanza", "Valuables are worth double.", L, VG, () => Bonanza = true);
            Add("pristine_valuables", "Pristine Valuables", "Valuables are worth 50% more.", L, G, () => PristineValuables = true);
            Add("diamond_loot", "Diamond Loot", "Valuables are worth 25% more and cannot break.", L, VG, () => DiamondLoot = true);
            // Average multipliers by the texts: Lucky Strike 0.2 × 3 + 0.8 = 1.4, Lucky Lottery
            // 0.15 × 5 + 0.85 = 1.6, Hidden Gems 1.1, Treasure Trove 0.1 × 2.5 + 0.9 = 1.15.
            Add("lucky_strike", "Lucky Strike", "Each valuable has a 20% chance to be worth triple.", L, G, () => LuckyStrike = true);
            Add("lucky_lottery", "Lucky Lottery", "Each valuable has a 15% chance to be worth five times as much.", L, G, () => LuckyLottery = true);
            Add("value_floor", "Value Floor", "Every valuable is worth at least $1,500.", L, G, () => ValueFloor = true);
            Add("heavyweight_bonus", "Heavyweight Bonus", "Heavy valuables are worth 50% more.", L, G, () => HeavyweightBonus = true);
            Add("compound_interest", "Compound Interest", "Every 5 seconds valuables gain 0.5% value.", L, G, () => CompoundInterest = true);
            Add("treasure_sense", "Treasure Sense", "Valuables glow gold.", L, G, () => TreasureSense = true);
            Add("appraisers_glow", "Appraiser's Glow", "Each valuable glows brighter and warmer the more it is worth.", L, G, () => AppraisersGlow = true);
            Add("salvage", "Salvage", "A destroyed valuable leaves a small orb behind.", L, G, () => Salvage = true);
            Add("bankruptcy", "Bankruptcy", "Valuables are worth half.", L, VB, () => Bankruptcy = true);
            // Average multipliers by the texts: Pyrite 0.3 × 0.1 + 0.7 = 0.73, Fool's Abundance
            // 0.4 × 0.25 + 0.6 = 0.7, Misfortune 0.15 × 0.6 + 0.85 = 0.91.
            Add("pyrite", "Pyrite", "30% of valuables are worth a tenth.", L, B, () => Pyrite = true);
            Add("worthless_heavies", "Worthless Heavies", "Heavy valuables are worth half.", L, B, () => WorthlessHeavies = true);
            Add("diminishing_hoard", "Diminishing Hoard", "Valuables are worth 30% less.", L, B, () => DiminishingHoard = true);
            Add("fools_abundance", "Fool's Abundance", "40% of valuables are worth a quarter.", L, B, () => FoolsAbundance = true);
            Add("crumbling_treasures", "Crumbling Treasures", "Every 10 seconds valuables lose 1% value.", L, B, () => CrumblingTreasures = true);
            Add("leaky_value", "Leaky Value", "Held valuables lose 2.5% value every 3 seconds.", L, B, () => LeakyValue = true);
            Add("spoilage", "Spoilage", "Valuables in a cart lose 0.5% value every 5 seconds.", L, B, () => Spoilage = true);
            // The drift range is lopsided, -12% to +6%, so the value trends downward over time.
            // That is why it is rated Bad despite the random gains.
            Add("volatile_wealth", "Volatile Wealth", "Every 4 seconds values drift between -12% and +6%.", L, B, () => VolatileWealth = true);
            Add("value_drain_held", "Spoiling Touch", "Each 6 seconds held drains 10% of a valuable's value, down to half.", L, B, () => ValueDrainHeld = true);
            Add("glass_hoard", "Glass Hoard", "Any break destroys a valuable at once.", L, VB, () => GlassHoard = true);
            Add("windfall", "Windfall", "Valuables are worth 20% more.", L, G, () => Windfall = true);
            Add("lightweight_premium", "Lightweight Premium", "Light valuables are worth 40% more.", L, G, () => LightweightPremium = true);
            Add("hidden_gems", "Hidden Gems", "Each valuable has a 20% chance to be worth 50% more.", L, G, () => HiddenGems = true);
            Add("treasure_trove", "Treasure Trove", "Each valuable has a 10% chance to be worth 2.5x.", L, G, () => TreasureTrove = true);
            Add("off_grid", "Off Grid", "Value markers vanish from the map, but valuables are worth 10% more.", L, N, () => OffGrid = true);
            Add("padded_valuables", "Padded Valuables", "Breaks cost half as much value.", L, G, () => PaddedValuables = true);
            Add("second_chance", "Second Chance", "Each valuable ignores its first break.", L, G, () => SecondChance = true);
            Add("reinforced_edges", "Reinforced Edges", "Valuables cannot be destroyed and keep at least 25% of their best value.", L, G, () => ReinforcedEdges = true);
            // The reverse of the break penalties: hits raise the value instead of lowering it,
            // capped at +50%. It is a separate flag from Reinforced Edges and Second Chance above.
            Add("battle_hardened", "Battle-Hardened", "Valuables never lose value; hits raise it instead, up to +50%.", L, VG, () => BattleHardened = true);
            Add("golden_cart", "Golden Cart", "Valuables in a cart gain 0.5% value every 10 seconds.", L, G, () => GoldenCart = true);
            Add("surge_demand", "Surge Demand", "Held valuables gain 0.5% value every 5 seconds.", L, G, () => SurgeDemand = true);
            Add("vital_haul", "Vital Haul", "The first grab of each valuable heals you 1 to 7 HP, more for bigger ones.", L, G, () => VitalHaul = true);
            Add("lightweight_tax", "Lightweight Tax", "Light valuables are worth 25% less.", L, B, () => LightweightTax = true);
            Add("misfortune", "Misfortune", "15% of valuables lose 40% of their value.", L, B, () => Misfortune = true);
            Add("worn_edges", "Worn Edges", "Valuables are worth 10% less.", L, B, () => WornEdges = true);
            Add("fading_fortune", "Fading Fortune", "Every 15 seconds valuables lose 0.5% value.", L, B, () => FadingFortune = true);
            Add("handling_fee", "Handling Fee", "The first grab of each valuable costs 10% of its value.", L, B, () => HandlingFee = true);
            Add("bruised_goods", "Bruised Goods", "Every impact outside a cart costs a valuable 1% of its value.", L, B, () => BruisedGoods = true);
            Add("brittle_handling", "Brittle Handling", "Breaks cost 50% more value.", L, B, () => BrittleHandling = true);
            Add("heavy_pockets", "Heavy Pockets", "Valuables are 80% heavier.", L, B, () => HeavyPockets = true);
            Add("bulky_cargo", "Bulky Cargo", "Tiny and small valuables grow 1.6x in a cart.", L, B, () => BulkyCargo = true);
            // Jackpot Gamble averages 0.2 × 3 + 0.8 × 0.75 = 1.2. Lucky Dip averages 0.15 × 4 +
            // 0.15 × 0.1 + 0.7 = 1.315. How often Boom or Bust goes each way is set where it is
            // read.
            Add("boom_or_bust", "Boom or Bust", "Each valuable is worth 50% more or 50% less.", L, N, () => BoomOrBust = true);
            Add("jackpot_gamble", "Jackpot Gamble", "Each valuable has a 20% chance to be worth triple; the rest lose 25%.", L, N, () => JackpotGamble = true);
            Add("counterweight", "Counterweight", "Heavy valuables are worth 40% more, light ones 40% less.", L, N, () => Counterweight = true);
            Add("risk_premium", "Risk Premium", "Valuables are worth 50% more, but every impact costs 1% of their value.", L, N, () => RiskPremium = true);
            // Opposite drifts from off-normal starting points. If each step moves by a point of
            // the base value, Slow Inflation reaches 100% after 35 steps (350 seconds), and
            // Liquidation Sale falls back to it after 60 steps (600 seconds).
            Add("slow_inflation", "Slow Inflation", "Valuables start at 65% value and gain 1% every 10 seconds.", L, N, () => SlowInflation = true);
            Add("liquidation_sale", "Liquidation Sale", "Valuables start at 130% value and lose 0.5% every 10 seconds.", L, N, () => LiquidationSale = true);
            Add("heads_or_tails", "Heads or Tails", "Each valuable either ignores breaks or loses double value from them.", L, N, () => HeadsOrTails = true);
            Add("weight_swap", "Weight Swap", "Light valuables become three times heavier, heavy ones three times lighter.", L, N, () => WeightSwap = true);
            Add("lucky_dip", "Lucky Dip", "Each valuable has a 15% chance to be worth 4x and a 15% chance to be worth a tenth.", L, N, () => LuckyDip = true);

            // Runs last, so the challenge-reward entries come after all of the modifiers above in
            // AllEvents.
            RegisterChallengeRewardEvents();
        }

        /// <summary>
        /// The size names that Patch_ValuableSpawn_Override compares against.
        /// </summary>
        private static readonly string[] SizeRestrictionTypes = { "tiny", "small", "medium", "big", "wide", "tall", "verytall" };

        /// <summary>
        /// The single path by which an entry enters AllEvents. Only the English name and
        /// description fields are set. A null onActivate is stored as it stands.
        /// </summary>
        private static void Add(string id, string name, string desc, EventCategory category, EventType type, Action onActivate)
        {
            // A new GameEvent is built on every call, and its colour is computed once here from
            // the rating, not on each display.
            AllEvents.Add(new GameEvent
            {
                id = id,
                name_en = name,
                desc_en = desc,
                category = category,
                eventType = type,
                color = GetEventColor(type),
                onActivate = onActivate
            });
        }
    }
}
