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

            // === Environment ===
            Add("toxic_air", "Toxic Air", "Every 10 seconds every player loses 1 HP, never below 1.", V, B, () => ToxicAir = true);
            Add("low_gravity", "Low Gravity", "Low gravity and much higher jumps.", V, N, null);
            Add("heavy_gravity", "Heavy Gravity", "Heavy gravity and low jumps.", V, B, null);
            Add("energized_atmosphere", "Energized Atmosphere", "Stamina recharges much faster.", V, VG, () => EnergizedAtmosphere = true);
            Add("exhausting_air", "Exhausting Air", "Sprinting drains 60% more stamina and it recharges much slower.", V, B, () => ExhaustingAir = true);
            Add("stuffy_air", "Stuffy Air", "Stamina recharges slower.", V, B, () => StuffyAir = true);
            Add("fresh_air", "Fresh Air", "Stamina recharges faster.", V, G, () => FreshAir = true);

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
