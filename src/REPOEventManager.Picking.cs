/*
 * Builds each level's set of active modifiers and holds the forced-modifier and scale-table
 * helpers it relies on. RegisterChallengeRewardEvents feeds extra entries into AllEvents.
 * PickEvents clears ActiveEvents and resets multipliers, then lets a challenge preset take over or
 * activates forced events and rolls random ones, either by category or from a weighted shared
 * pool. Forced events are rebuilt from config by InitializeForcedEvents, which also reloads the
 * scale tables, before each rolled pick. Afterwards rolled modifiers are recorded for stats, and
 * the master client pushes the result to other clients.
 */
using System.Collections.Generic;
using HarmonyLib;
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Photon.Realtime;
using BepInEx.Configuration;
using ExitGames.Client.Photon;

namespace REPOConomyMod
{
    public static partial class REPOEventManager
    {
        /// <summary>
        /// Adds eight reward modifiers to AllEvents. Activating one only sets its matching reward
        /// flag; the value bonus quoted in each description is not applied anywhere in this method.
        /// </summary>
        private static void RegisterChallengeRewardEvents()
        {
            AddChallengeRewardEvent(
                "glass_dividend",
                "Glass Dividend",
                "Challenge reward: valuables gain +12% value, or +20% while Fragile Valuables is active.",
                EventType.Good,
                new Color(1f, 0.78f, 0.22f),
                () => GlassDividendReward = true);

            AddChallengeRewardEvent(
                "pit_insurance",
                "Pit Insurance",
                "Challenge reward: valuables gain +10% value, or +18% while Pit Immunity is active.",
                EventType.Good,
                new Color(0.70f, 0.45f, 1f),
                () => PitInsuranceReward = true);

            AddChallengeRewardEvent(
                "storm_surge",
                "Storm Surge",
                "Challenge reward: valuables gain +10% value, or +18% while Speed Demons is active.",
                EventType.Good,
                new Color(0.25f, 0.90f, 1f),
                () => StormSurgeReward = true);

            AddChallengeRewardEvent(
                "debt_silence",
                "Debt Silence",
                "Challenge reward: valuables gain +10% value, or +18% during darkness or quiet danger.",
                EventType.Good,
                new Color(0.35f, 0.36f, 0.46f),
                () => DebtSilenceReward = true);

            AddChallengeRewardEvent(
                "lucky_echoes",
                "Lucky Echoes",
                "Challenge reward: valuables gain +14% value after mastering clone lottery odds.",
                EventType.Good,
                new Color(0.35f, 1f, 0.55f),
                () => LuckyEchoesReward = true);

            AddChallengeRewardEvent(
                "magnetic_margin",
                "Magnetic Margin",
                "Challenge reward: valuables gain +12% value, or +20% while Magnetic Valuables is active.",
                EventType.Good,
                new Color(0.95f, 0.35f, 0.85f),
                () => MagneticMarginReward = true);

            AddChallengeRewardEvent(
                "final_notice",
                "Final Notice",
                "Challenge reward: valuables gain +22% value after mastering Last Invoice.",
                EventType.VeryGood,
                new Color(1f, 0.25f, 0.18f),
                () => FinalNoticeReward = true);

            AddChallengeRewardEvent(
                "centurion_compound",
                "Centurion Compound",
                "Level 100 reward: valuables gain +35% value, or +50% on level 100 and beyond.",
                EventType.VeryGood,
                new Color(1f, 0.84f, 0.18f),
                () => CenturionCompoundReward = true);
        }

        /// <summary>
        /// The same text goes into all three language fields, and the category is fixed to
        /// LootModifier. The empty conflictsWith list means these events block nothing themselves,
        /// though another event's list can still name them.
        /// </summary>
        private static void AddChallengeRewardEvent(string id, string name, string description, EventType eventType, Color color, Action activate)
        {
            AllEvents.Add(new GameEvent
            {
                id = id,
                name_en = name,
                name_ru = name,
                name_ko = name,
                desc_en = description,
                desc_ru = description,
                desc_ko = description,
                category = EventCategory.LootModifier,
                eventType = eventType,
                color = color,
                conflictsWith = new List<string>(),
                onActivate = () =>
                {
                    // A null activate is tolerated, so the event still logs its activation.
                    activate?.Invoke();
                    REPOConomyPlugin.Logger.LogInfo($"[EventManager] Challenge reward modifier activated: {id}");
                }
            });
        }

        public static void PickEvents(bool allowRandom)
        {
            REPOConomyPlugin.Logger.LogInfo($"[EventManager] Picking events (Random allowed: {allowRandom})...");
            // Clearing and resetting first keeps a repeated pick from stacking onto the previous
            // level's modifiers and multipliers.
            ActiveEvents.Clear();
            ResetMultipliers();

            // When a challenge preset applies, this returns before stats tracking and the
            // master-client sync further down.
            if (ChallengeManager.TryApplyModifierPreset())
            {
                return;
            }

            // 1. СНАЧАЛА ВКЛЮЧАЕМ ТОЛЬКО ФИКСИРОВАННЫЕ
            if (allowRandom)
            {
                // The forced list is rebuilt from current config on every pick, so config changes
                // take effect at the next level.
                InitializeForcedEvents();
                foreach (var ev in ForcedEvents)
                {
                    // A blocked forced event is skipped but stays in ForcedEvents. It is therefore
                    // still kept out of the shared pool and out of the per-run stats.
                    if (REPOBlackMarketManager.TryConsumeModifierBlock(ev.id, ev.name_en))
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[EventManager] Black market blocked forced modifier: {ev.id}");
                        continue;
                    }

                    ActiveEvents.Add(ev);
                    ev.onActivate?.Invoke();
                    REPOConomyPlugin.Logger.LogInfo($"[EventManager] ✅ Forced Event Activated: {ev.id}");
                }
            }
            else
            {
                // Emptying the list here stops forced entries left from an earlier level from
                // filtering the pool or the stats.
                ForcedEvents.Clear();
                REPOConomyPlugin.Logger.LogInfo($"[EventManager] Forced modifiers skipped due to level requirement.");
            }
            
            // 2. ТЕПЕРЬ ДОБАВЛЯЕМ СЛУЧАЙНЫЕ
            if (allowRandom)
            {
                // The +1 makes the configured maximum reachable, because Range is used here with
                // an exclusive upper bound, as the Range(0, Count) index picks show. For example,
                // min 2 and max 4 gives Range(2, 5), so 2, 3 or 4. Forced events are not counted
                // against this number.
                int modifierCount = REPOSeedManager.Range(REPOConfig.MinModifierCount.Value, REPOConfig.MaxModifierCount.Value + 1);
                
                if (REPOConfig.EnableSharedPool.Value)
                {
                    PickEventsSharedPool(modifierCount);
                }
                else
                {
                    PickEventsByCategory(modifierCount);
                }
            }
            else
            {
                REPOConomyPlugin.Logger.LogInfo($"[EventManager] Random modifiers skipped due to level requirement.");
            }
            // Runs after both forced and rolled activation, so it sees the final ActiveEvents
            // list.
            TrackActiveModifiersForStats();

            // Only the master client rolls the authoritative set and pushes it, so clients do not
            // broadcast their own picks.
            if (PhotonNetwork.IsMasterClient)
            {
                SyncModifiersToClients();
                REPOConomyNetworkHandler.SyncSharedPoolToClients();
            }
        }

        /// <summary>
        /// Records each rolled modifier once per call and marks it as seen for the black market. It
        /// returns early when no stats manager is available or nothing is active.
        /// </summary>
        public static void TrackActiveModifiersForStats()
        {
            REPOConomyMod.Stats.REPOStatsManager statsManager = REPOConomyMod.Stats.REPOStatsManager.EnsureInstance();
            if (statsManager == null || ActiveEvents == null || ActiveEvents.Count == 0)
            {
                return;
            }

            int currentLevel = REPOConomyPlugin.GetCurrentLevel();
            // Both sets compare ids case-insensitively, so ids differing only by case count as one
            // modifier.
            var tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var forcedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (ForcedEvents != null)
            {
                foreach (GameEvent forcedEvent in ForcedEvents)
                {
                    if (forcedEvent == null || string.IsNullOrWhiteSpace(forcedEvent.id))
                    {
                        continue;
                    }

                    forcedIds.Add(forcedEvent.id);
                }
            }

            foreach (GameEvent ev in ActiveEvents)
            {
                if (ev == null || string.IsNullOrWhiteSpace(ev.id))
                {
                    continue;
                }

                // Per-run count must represent modifiers chosen by runtime roll,
                // not forced settings.
                if (forcedIds.Contains(ev.id))
                {
                    continue;
                }

                // Add returns false for an id already recorded, so a repeated entry is tracked
                // only once.
                if (!tracked.Add(ev.id))
                {
                    continue;
                }

                statsManager.TrackModifierOccurrence(
                    ev.id,
                    ev.name_en ?? ev.id,
                    ev.desc_en ?? string.Empty,
                    ev.color,
                    currentLevel,
                    ev.eventType);

                // Only tracked modifiers are noted; forced, null or duplicate entries are skipped
                // before reaching this line.
                REPOBlackMarketManager.NoteModifierSeen(ev.id);
            }
        }

        /// <summary>
        /// Each attempt picks an enabled category uniformly, then asks PickEventByCategory for an
        /// event in it.
        /// </summary>
        private static void PickEventsByCategory(int modifierCount)
        {
            var enabledCategories = new System.Collections.Generic.List<EventCategory>();
            
            if (REPOConfig.EnableLootModifiers.Value) enabledCategories.Add(EventCategory.LootModifier);
            if (REPOConfig.EnableEnemyModifiers.Value) enabledCategories.Add(EventCategory.EnemyModifier);
            if (REPOConfig.EnablePlayerModifiers.Value) enabledCategories.Add(EventCategory.PlayerModifier);
            if (REPOConfig.EnableEnvironmentModifiers.Value) enabledCategories.Add(EventCategory.EnvironmentModifier);
            
            if (enabledCategories.Count == 0)
            {
                 REPOConomyPlugin.Logger.LogWarning($"[EventManager] All modifier categories are disabled!");
                 return;
            }

            int activated = 0;
            // The attempt cap ends the loop when picks keep returning null or already-active
            // events. For example, 3 modifiers allow up to 30 tries. A count of 0 runs no
            // attempts.
            int maxAttempts = modifierCount * 10; 
            int attempts = 0;

            while (activated < modifierCount && attempts < maxAttempts)
            {
                attempts++;
                
                var selectedCat = enabledCategories[REPOSeedManager.Range(0, enabledCategories.Count)];
                GameEvent picked = PickEventByCategory(selectedCat);
                
                // A rejected pick still costs an attempt. The count in the log below includes
                // forced events, so it can exceed modifierCount.
                if (picked != null && !ActiveEvents.Contains(picked))
                {
                    ActiveEvents.Add(picked);
                    picked.onActivate?.Invoke();
                    REPOConomyPlugin.Logger.LogInfo($"[EventManager] ✅ Activated: {picked.id}");
                    activated++;
                }
            }

            REPOConomyPlugin.Logger.LogInfo($"[EventManager] {ActiveEvents.Count}/{modifierCount} modifiers active (attempts: {attempts})");
        }

        /// <summary>
        /// Draws rolled modifiers with a two-stage pick: a weighted roll chooses an EventType, then
        /// a uniform pick chooses an event of that type.
        /// </summary>
        private static void PickEventsSharedPool(int modifierCount)
        {
            // The candidate list must pass four filters: the event's "Enable {id}" config toggle,
            // reward-unlock status, current player count, and not being forced. Forced events are
            // excluded even when the black market blocked them this level.
            var allEnabled = AllEvents
                .Where(e => REPOConfig.ModifierEnables[$"Enable {e.id}"].Value)
                .Where(IsModifierRewardUnlockedForPool)
                .Where(IsModifierAllowedForCurrentPlayerCount)
                .Where(e => !ForcedEvents.Contains(e))
                .ToList();
            
            if (allEnabled.Count == 0)
            {
                REPOConomyPlugin.Logger.LogWarning($"[EventManager] No enabled events for shared pool!");
                return;
            }

            float totalWeight = 0f;
            var eventTypeWeights = new Dictionary<EventType, float>();
            
            // Only types with at least one candidate get a weight. This keeps the roll from
            // landing on an empty type that would waste attempts.
            foreach (EventType type in System.Enum.GetValues(typeof(EventType)))
            {
                if (allEnabled.Where(e => e.eventType == type).ToList().Count > 0)
                {
                    float weight = GetSharedPoolWeight(type);
                    eventTypeWeights[type] = weight;
                    totalWeight += weight;
                }
            }

            if (eventTypeWeights.Count == 0)
            {
                REPOConomyPlugin.Logger.LogWarning($"[EventManager] No event types available for shared pool!");
                return;
            }

            int activated = 0;
            int maxAttempts = modifierCount * 10;
            int attempts = 0;

            while (activated < modifierCount && attempts < maxAttempts)
            {
                attempts++;

                // The roll walks the cumulative weights. For example, Good 70 and VeryGood 30,
                // walked in that order, give a total of 100. A roll of 85 passes Good (70 < 85)
                // and stops at VeryGood (100 ≥ 85).
                float roll = REPOSeedManager.Range(0f, totalWeight);
                float accumulatedWeight = 0f;
                // VeryGood is the fallback type when no cumulative bucket reaches the roll.
                EventType selectedType = EventType.VeryGood;
                
                foreach (var kvp in eventTypeWeights)
                {
                    accumulatedWeight += kvp.Value;
                    if (roll <= accumulatedWeight)
                    {
                        selectedType = kvp.Key;
                        break;
                    }
                }

                // Candidates are recomputed on every attempt, so events that conflict with
                // anything activated earlier in this loop drop out. An empty result spends the
                // attempt.
                var availableOfType = allEnabled
                    .Where(e => e.eventType == selectedType && !HasConflict(e, ActiveEvents) && !ActiveEvents.Contains(e) && !IsEventRedundantOnThisLevel(e))
                    .ToList();

                if (availableOfType.Count > 0)
                {
                    var picked = availableOfType[REPOSeedManager.Range(0, availableOfType.Count)];
                    // A blocked pick costs an attempt without activating anything. The same event
                    // can still be drawn on a later attempt.
                    if (REPOBlackMarketManager.TryConsumeModifierBlock(picked.id, picked.name_en))
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[EventManager] Black market prevented shared-pool modifier: {picked.id}");
                        continue;
                    }

                    ActiveEvents.Add(picked);
                    picked.onActivate?.Invoke();
                    REPOConomyPlugin.Logger.LogInfo($"[EventManager] ✅ Activated (Shared Pool): {picked.id} ({selectedType})");
                    activated++;
                }
            }

            REPOConomyPlugin.Logger.LogInfo($"[EventManager] Shared Pool: {ActiveEvents.Count}/{modifierCount} modifiers active (attempts: {attempts})");
        }
        /// <summary>
        /// Parses a comma-separated list of "TypeName:size" pairs into a table. For example,
        /// "A:0.5, B:1.25" gives A → 0.5 and B → 1.25, where A and B are type names. An empty or
        /// blank string yields an empty table.
        /// </summary>
        public static Dictionary<ValuableVolume.Type, float> ParseScaleSettingsByType(string settings)
        {
            var table = new Dictionary<ValuableVolume.Type, float>();
            if (string.IsNullOrWhiteSpace(settings))
                return table;

            REPOConomyPlugin.Logger.LogInfo($"[ParseScaleSettings] Parsing: '{settings}'");

            // Because pairs are split on commas, a decimal comma such as "1,5" breaks the pair and
            // is dropped.
            var pairs = settings.Split(',');
            foreach (var pair in pairs)
            {
                try
                {
                    var parts = pair.Trim().Split(':');
                    if (parts.Length == 2)
                    {
                        var typeName = parts[0].Trim();
                        var sizeStr = parts[1].Trim();

                        // Type names match case-insensitively, and sizes are read with the
                        // invariant culture so a dot is the decimal separator. Pairs that fail
                        // either parse are skipped without a warning. A later pair for the same
                        // type overwrites an earlier one.
                        if (System.Enum.TryParse<ValuableVolume.Type>(typeName, true, out var type) &&
                            float.TryParse(sizeStr, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float size))
                        {
                            table[type] = size;
                            REPOConomyPlugin.Logger.LogInfo($"  ✅ {type} → {size}");
                        }
                    }
                }
                catch (System.Exception e)
                {
                    REPOConomyPlugin.Logger.LogWarning($"Error parsing scale pair '{pair}': {e.Message}");
                }
            }

            return table;
        }
        public static float GetScaleForType(ValuableVolume.Type type, Dictionary<ValuableVolume.Type, float> table)
        {
            // A type missing from the table scales by 1, meaning unchanged.
            return table.TryGetValue(type, out float scale) ? scale : 1f;
        }
        /// <summary>
        /// The dedicated Scale in Cart and Extraction Shrink toggles are processed before the
        /// general ForceModifier map. That order decides which event wins a conflict, as explained
        /// in TryAddForcedEventById.
        /// </summary>
        public static void InitializeForcedEvents()
        {
            ForcedEvents.Clear();

            // Load scale tables from config
            cartScaleTable = ParseScaleSettingsByType(REPOConfig.ScaleInCartSettings.Value);
            // Both tables are re-read from config on each call, replacing the previous ones.
            extractionScaleTable = ParseScaleSettingsByType(REPOConfig.ExtractionShrinkSettings.Value);

            if (REPOConfig.ForceScaleInCart.Value)
            {
                TryAddForcedEventById("scale_in_cart", "Scale in Cart is forced");
            }

            if (REPOConfig.ForceExtractionShrink.Value)
            {
                TryAddForcedEventById("shrink_extraction_valuables", "Extraction Shrink is forced");
            }

            AddForcedModifierEventsFromConfig();
        }

        /// <summary>
        /// Walks the ForceModifier config map and forces every entry that is switched on.
        /// </summary>
        private static void AddForcedModifierEventsFromConfig()
        {
            if (REPOConfig.ForceModifier == null || REPOConfig.ForceModifier.Count == 0)
            {
                return;
            }

            foreach (var kvp in REPOConfig.ForceModifier)
            {
                ConfigEntry<bool> enabledEntry = kvp.Value;
                if (enabledEntry == null || !enabledEntry.Value)
                {
                    continue;
                }

                string key = kvp.Key ?? string.Empty;
                string eventId = key.Trim();
                // Keys may carry the same "Enable " prefix used for the enable toggles. For
                // example, "Enable glass_dividend" becomes "glass_dividend". Keys without the
                // prefix are used as they are.
                if (eventId.StartsWith("Enable ", StringComparison.OrdinalIgnoreCase))
                {
                    eventId = eventId.Substring("Enable ".Length).Trim();
                }

                if (string.IsNullOrWhiteSpace(eventId))
                {
                    continue;
                }

                TryAddForcedEventById(eventId, $"Forced by config: {key}");
            }
        }

        /// <summary>
        /// Adds one event to ForcedEvents after a series of gates: it must exist, not be forced
        /// already, fit the player count, and, if it is a reward modifier, be unlocked.
        /// </summary>
        private static void TryAddForcedEventById(string eventId, string logReason)
        {
            if (string.IsNullOrWhiteSpace(eventId))
            {
                return;
            }

            // The id lookup is case-insensitive and takes the first match in AllEvents.
            GameEvent forcedEvent = AllEvents.FirstOrDefault(e =>
                string.Equals(e.id, eventId, StringComparison.OrdinalIgnoreCase));

            if (forcedEvent == null)
            {
                REPOConomyPlugin.Logger.LogWarning($"[ForcedEvents] Event '{eventId}' not found, skipping force.");
                return;
            }

            if (ForcedEvents.Contains(forcedEvent))
            {
                return;
            }

            // A player-count rejection returns silently, with no log line.
            if (!IsModifierAllowedForCurrentPlayerCount(forcedEvent))
            {
                return;
            }

            if (ChallengeManager.IsChallengeRewardModifier(forcedEvent.id) &&
                !ChallengeManager.IsRewardModifierUnlocked(forcedEvent.id))
            {
                REPOConomyPlugin.Logger.LogInfo($"[ForcedEvents] Challenge reward modifier '{forcedEvent.id}' is locked.");
                return;
            }
            if (LevelMilestoneRewardManager.IsRewardModifier(forcedEvent.id) && !LevelMilestoneRewardManager.IsLevel100Unlocked())
            {
                REPOConomyPlugin.Logger.LogInfo($"[ForcedEvents] Level 100 reward modifier '{forcedEvent.id}' is locked.");
                return;
            }

            // Conflicts are checked only against events already forced, so the order of calls
            // matters. In strict mode the newcomer evicts every earlier conflicting event.
            // Otherwise the earlier event stays and the newcomer is refused.
            List<GameEvent> conflicts = ForcedEvents.Where(existing => AreEventsConflicting(forcedEvent, existing)).ToList();
            if (conflicts.Count > 0)
            {
                if (REPOConfig.StrictForceMode != null && REPOConfig.StrictForceMode.Value)
                {
                    foreach (GameEvent conflict in conflicts)
                    {
                        ForcedEvents.Remove(conflict);
                        REPOConomyPlugin.Logger.LogInfo($"[ForcedEvents] Strict mode removed conflicting forced event: {conflict.id}");
                    }
                }
                else
                {
                    REPOConomyPlugin.Logger.LogWarning($"[ForcedEvents] Conflict detected, cannot force '{forcedEvent.id}'.");
                    return;
                }
            }

            ForcedEvents.Add(forcedEvent);
            REPOConomyPlugin.Logger.LogInfo($"[ForcedEvents] {logReason}");
        }

        /// <summary>
        /// The check is symmetric: either event naming the other's id case-insensitively in its
        /// conflictsWith list counts as a conflict. Null events never conflict.
        /// </summary>
        private static bool AreEventsConflicting(GameEvent a, GameEvent b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            bool aBlocksB = a.conflictsWith != null && a.conflictsWith.Any(id => string.Equals(id, b.id, StringComparison.OrdinalIgnoreCase));
            bool bBlocksA = b.conflictsWith != null && b.conflictsWith.Any(id => string.Equals(id, a.id, StringComparison.OrdinalIgnoreCase));

            return aBlocksB || bBlocksA;
        }

        /// <summary>
        /// Only the master client sends this. The payload order, kill count then multiplier, must
        /// match what receivers read.
        /// </summary>
        public static void SyncBloodlustToClients()
        {
            if (!PhotonNetwork.IsMasterClient) return;

            try
            {
                object[] data = { EnemiesFasterOnKillCount, EnemiesFasterOnKillMultiplier };
                // Only the other players receive the event, and reliable sending keeps it from
                // being dropped.
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(187, data, opts, SendOptions.SendReliable);

                REPOConomyPlugin.Logger.LogInfo($"[Bloodlust] 📤 Synced to clients: {EnemiesFasterOnKillCount} kills, x{EnemiesFasterOnKillMultiplier:F2}");
            }
            catch (System.Exception e)
            {
                // Failures are logged but not rethrown, so the caller continues even when the sync
                // fails.
                REPOConomyPlugin.Logger.LogError($"[Bloodlust] Sync error: {e.Message}");
            }
        }

    }
}
