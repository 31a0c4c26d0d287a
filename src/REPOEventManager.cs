/*
 * Builds the event registry and wires mutual-exclusion rules between events. Initialize clears
 * AllEvents, registers the events, then records conflicts by event id. The conflict helpers look
 * events up case-insensitively and write each pair in both directions into conflictsWith, silently
 * skipping ids that have no registered event. A final normalization pass makes conflicts already
 * declared on events symmetric. A separate check allows multiplayer-only modifiers by the live
 * player count, reading Photon room state first and the game's player list second.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Newtonsoft.Json;
using BepInEx.Bootstrap;
using BepInEx;


namespace REPOConomyMod
{
    public static partial class REPOEventManager
    {
        /// <summary>
        /// Clearing first means repeated calls rebuild the list instead of appending duplicates.
        /// The conflict rules must run after registration, because pairs whose events cannot be
        /// found yet are dropped.
        /// </summary>
        public static void Initialize()
        {
            REPOConomyPlugin.Logger.LogInfo("[EventManager] Initializing events...");

            AllEvents.Clear();

            RegisterAllEvents();
            ConfigureConflictRules();

            REPOConomyPlugin.Logger.LogInfo($"[EventManager] Registered {AllEvents.Count} events");
        }

        private static void ConfigureConflictRules()
        {
            // An anchor rule only adds conflicts between the anchor and each listed id, not among
            // the listed ids. So this call does not make glass_cannon and toxic_air conflict with
            // each other.
            AddConflictAgainst("one_hit_kill_players",
                "glass_cannon",
                "toxic_air",
                "hot_potato",
                "dangerous_valuables",
                "cursed_valuables",
                "shared_pain",
                "double_player_damage",
                "damage_tradeoff",
                "glass_bones",
                "explosive_tumble",
                "enemy_touch_shock",
                "health_regeneration");
            AddConflictAgainst("glass_cannon",
                "toxic_air",
                "hot_potato",
                "dangerous_valuables",
                "cursed_valuables",
                "shared_pain",
                "double_player_damage",
                "damage_tradeoff",
                "glass_bones",
                "explosive_tumble",
                "enemy_touch_shock",
                "health_regeneration");
            AddConflictAgainst("one_hit_kill",
                "double_enemy_damage",
                "critical_hits",
                "damage_tradeoff",
                "double_enemy_health",
                "regenerating_enemies",
                "enemy_heal_on_damage");
            // A group makes every member conflict with every other member. With two ids it is the
            // same as a single pair.
            AddConflictGroup("enemy_horde", "enemy_multiplication");
            AddConflictAgainst("pacifist_mode",
                "enemy_heal_on_damage",
                "extraction_chaos",
                "enemy_touch_shock");
            AddConflictAgainst("no_jump", "double_jump");
            AddConflictAgainst("no_fall_damage",
                "glass_bones",
                "explosive_tumble",
                "settle_it_in_smash");
            AddConflictGroup("pit_immunity", "settle_it_in_smash");
            AddConflictGroup("sticky_feet", "slippery_floor");
            AddConflictAgainst("slippery_hands", "sticky_valuables", "stable_grip");
            AddConflictGroup("heavy_burden", "feather_weight");
            AddConflictGroup("jackpot", "empty_facility");
            AddConflictGroup("magnetic_valuables", "runaway_valuables");
            AddConflictAgainst("valuables_unbreakable", "chain_reaction", "alarm_system");
            AddConflictGroup("total_darkness", "night_vision");

            // Runs last so that conflicts declared on events during registration, as well as the
            // pairs above, end up mirrored on both events.
            NormalizeConflictRules();
        }

        /// <summary>
        /// Null or blank ids are rejected. Ids outside MultiplayerOnlyModifierIds are allowed
        /// whatever the player count.
        /// </summary>
        private static bool IsModifierAllowedForCurrentPlayerCount(GameEvent gameEvent)
        {
            if (gameEvent == null || string.IsNullOrWhiteSpace(gameEvent.id))
            {
                return false;
            }

            if (!MultiplayerOnlyModifierIds.Contains(gameEvent.id))
            {
                return true;
            }

            bool hasMultiplePlayers = HasMultiplePlayersForMultiplayerOnlyModifiers();
            if (!hasMultiplePlayers)
            {
                REPOConomyPlugin.Logger.LogInfo($"[EventManager] Skipping multiplayer-only modifier in solo: {gameEvent.id}");
            }

            return hasMultiplePlayers;
        }

        /// <summary>
        /// The Photon room count decides whenever a room is joined: a room with 2 players returns
        /// true even if PlayerList is empty. Outside a room, null entries in PlayerList are not
        /// counted.
        /// </summary>
        private static bool HasMultiplePlayersForMultiplayerOnlyModifiers()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    return PhotonNetwork.CurrentRoom.PlayerCount > 1;
                }

                if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
                {
                    return GameDirector.instance.PlayerList.Count(player => player != null) > 1;
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning($"[EventManager] Failed to read player count for multiplayer-only modifiers: {ex.Message}");
            }

            // Keep modifiers disabled unless a valid multiplayer context is observed.
            return false;
        }

        /// <summary>
        /// A null params array is ignored. Each listed id is paired with the anchor on its own, so
        /// an unknown id only loses its own pair.
        /// </summary>
        private static void AddConflictAgainst(string anchorId, params string[] conflictIds)
        {
            if (conflictIds == null) return;

            foreach (string conflictId in conflictIds)
            {
                AddConflictPair(anchorId, conflictId);
            }
        }

        private static void AddConflictGroup(params string[] ids)
        {
            // Fewer than two ids yields no pairs. For ids A, B and C, the nested loops visit A-B,
            // A-C and B-C, each exactly once.
            if (ids == null || ids.Length < 2) return;

            for (int i = 0; i < ids.Length; i++)
            {
                for (int j = i + 1; j < ids.Length; j++)
                {
                    AddConflictPair(ids[i], ids[j]);
                }
            }
        }

        private static void AddConflictPair(string firstId, string secondId)
        {
            GameEvent first = FindEvent(firstId);
            GameEvent second = FindEvent(secondId);

            // If either event is missing, the pair is dropped without a log, so a misspelled id in
            // the rules quietly produces no conflict.
            if (first == null || second == null)
            {
                return;
            }

            // Stores each event's registered id rather than the argument, so the stored casing
            // matches the event's own id.
            AddConflictId(first, second.id);
            AddConflictId(second, first.id);
        }

        private static void NormalizeConflictRules()
        {
            foreach (GameEvent gameEvent in AllEvents.ToList())
            {
                if (gameEvent?.conflictsWith == null)
                {
                    continue;
                }

                // Copies of both lists are iterated so entries can be appended during the pass.
                // Conflict ids that name unregistered events stay in the list but get no mirror
                // entry.
                foreach (string conflictId in gameEvent.conflictsWith.ToList())
                {
                    GameEvent conflicted = FindEvent(conflictId);
                    if (conflicted != null)
                    {
                        AddConflictId(conflicted, gameEvent.id);
                    }
                }
            }
        }

        private static GameEvent FindEvent(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            // The case-insensitive match returns the first event with that id. With duplicate ids,
            // only the earliest registered event receives conflicts.
            return AllEvents.FirstOrDefault(e => e != null && string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));
        }

        private static void AddConflictId(GameEvent gameEvent, string conflictId)
        {
            if (gameEvent == null || string.IsNullOrWhiteSpace(conflictId)) return;

            if (gameEvent.conflictsWith == null)
            {
                gameEvent.conflictsWith = new List<string>();
            }
            // The duplicate check is also case-insensitive, so overlapping rules and the
            // normalization pass add each id at most once.
            if (!gameEvent.conflictsWith.Any(id => string.Equals(id, conflictId, StringComparison.OrdinalIgnoreCase)))
            {
                gameEvent.conflictsWith.Add(conflictId);
            }
        }
    }
}
