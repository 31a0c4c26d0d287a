/*
 * Runs a challenge mode: a fixed catalogue of challenges, each with three level targets, whose
 * active id, target and run binding live in the persistent stats object from REPOStatsManager. A
 * run counts only if it began at level 1 with the challenge active, or if it continues a save
 * marked by a small text file under the persistent data path. Any other save sets an in-memory
 * blocked flag. When the target level is reached, the next tier is recorded in order and the
 * active challenge is cleared. The marker is then deleted, clients are synced, and after a delay
 * the vanilla save is deleted and the game returns to the main menu with a popup. Menu hooks gate
 * loading and renaming of marked saves and force a "Challenge - " team name through reflection on
 * StatsManager fields, while preset methods lock the economy, modifiers and shop economy to the
 * challenge's values.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOConomyMod.Stats;
using UnityEngine;

namespace REPOConomyMod
{
    public static class ChallengeManager
    {
        /// <summary>
        /// Held only in memory and never saved with the stats. Start, clear and completion reset
        /// it, and OnLevelStarted recomputes it, so after a restart it reads false until the next
        /// level start checks the save again.
        /// </summary>
        private static bool activeChallengeProgressBlocked;
        /// <summary>
        /// Prepended by BuildChallengeSaveName, so a save for Glass Bank shows as "Challenge -
        /// Glass Bank".
        /// </summary>
        private const string ChallengeSaveNamePrefix = "Challenge - ";

        /// <summary>
        /// Tier numbers are index plus one, so level 10 is tier 1 and level 50 is tier 3. Completed
        /// counts are clamped to 0..Length, and reward unlocks require the count to reach Length.
        /// </summary>
        public static readonly int[] Targets = { 10, 25, 50 };

        private sealed class ChallengeSaveMeta
        {
            public string challengeId;
            public int targetLevel;
            public string challengeName;
        }

        /// <summary>
        /// Ids are matched case-insensitively everywhere. The three reward fields unlock only once
        /// all tiers are done. shopEconomy is a ShopEconomyType member name parsed at apply time,
        /// and modifierIds are looked up in REPOEventManager.AllEvents, so a typo in either is only
        /// logged when the preset is applied.
        /// </summary>
        public static readonly ChallengeDefinition[] Challenges =
        {
            new ChallengeDefinition { id = "glass_bank", name = "Glass Bank", description = "High value, fragile loot, and explosive mistakes.", economy = REPOConomyPlugin.EconomyType.GoldenHour, rewardEconomy = REPOConomyPlugin.EconomyType.GlassBankDividend, rewardModifierId = "glass_dividend", rewardShopEconomy = ShopEconomyType.CollectorsVaultSale, shopEconomy = "LuxuryTax", modifierIds = new[] { "value_lottery", "valuables_fragile", "explosive_valuables" }, color = new Color(1f, 0.78f, 0.22f) },
            new ChallengeDefinition { id = "pit_contract", name = "Pit Contract", description = "Enemies survive pits while extraction becomes messy.", economy = REPOConomyPlugin.EconomyType.BlackMarketSurge, rewardEconomy = REPOConomyPlugin.EconomyType.PitContractInsurance, rewardModifierId = "pit_insurance", rewardShopEconomy = ShopEconomyType.HazardPayMarket, shopEconomy = "SupplyShortage", modifierIds = new[] { "pit_immunity", "single_extraction", "heavy_burden" }, color = new Color(0.70f, 0.45f, 1f) },
            new ChallengeDefinition { id = "storm_runner", name = "Storm Runner", description = "Fast bodies, unstable movement, constant pressure.", economy = REPOConomyPlugin.EconomyType.Turbulence, rewardEconomy = REPOConomyPlugin.EconomyType.StormRunnerSurge, rewardModifierId = "storm_surge", rewardShopEconomy = ShopEconomyType.AdrenalineClearance, shopEconomy = "EnergySurcharge", modifierIds = new[] { "speed_demons", "explosive_tumble", "slippery_hands" }, color = new Color(0.25f, 0.90f, 1f) },
            new ChallengeDefinition { id = "silent_debt", name = "Silent Debt", description = "Darkness, quiet danger, and punishing market swings.", economy = REPOConomyPlugin.EconomyType.MarketEclipse, rewardEconomy = REPOConomyPlugin.EconomyType.SilentDebtEclipse, rewardModifierId = "debt_silence", rewardShopEconomy = ShopEconomyType.BlackoutWholesale, shopEconomy = "BlackoutTariff", modifierIds = new[] { "total_darkness", "too_quiet", "player_deaf" }, color = new Color(0.35f, 0.36f, 0.46f) },
            new ChallengeDefinition { id = "clone_lottery", name = "Clone Lottery", description = "Enemies return, values swing, and greed gets loud.", economy = REPOConomyPlugin.EconomyType.JackpotMirage, rewardEconomy = REPOConomyPlugin.EconomyType.CloneLotteryJackpot, rewardModifierId = "lucky_echoes", rewardShopEconomy = ShopEconomyType.DuplicateDiscount, shopEconomy = "GamblersDream", modifierIds = new[] { "shadow_clones", "value_lottery", "found_map" }, color = new Color(0.35f, 1f, 0.55f) },
            new ChallengeDefinition { id = "magnet_shift", name = "Magnet Shift", description = "Moving loot, strange physics, and cart pressure.", economy = REPOConomyPlugin.EconomyType.ValueVortex, rewardEconomy = REPOConomyPlugin.EconomyType.MagnetShiftVortex, rewardModifierId = "magnetic_margin", rewardShopEconomy = ShopEconomyType.PolarizedPricing, shopEconomy = "SplitMarket", modifierIds = new[] { "magnetic_valuables", "runaway_valuables", "scale_in_cart" }, color = new Color(0.95f, 0.35f, 0.85f) },
            new ChallengeDefinition { id = "last_invoice", name = "Last Invoice", description = "A brutal final mix of damage, explosions, and bad prices.", economy = REPOConomyPlugin.EconomyType.MarketKraken, rewardEconomy = REPOConomyPlugin.EconomyType.LastInvoiceJudgement, rewardModifierId = "final_notice", rewardShopEconomy = ShopEconomyType.JudgementLiquidation, shopEconomy = "HyperInflation", modifierIds = new[] { "kamikaze_enemies", "double_enemy_damage", "shared_pain" }, color = new Color(1f, 0.25f, 0.18f) }
        };

        /// <summary>
        /// Checks only that the stored id is non-blank, not that it names a catalogue entry, so
        /// this can be true while ActiveChallenge is null.
        /// </summary>
        public static bool HasActiveChallenge
        {
            get
            {
                var stats = REPOStatsManager.EnsureInstance();
                return stats != null && !string.IsNullOrWhiteSpace(stats.stats.activeChallengeId);
            }
        }

        /// <summary>
        /// Null when stats are unavailable, or when the stored id is blank or matches no catalogue
        /// entry.
        /// </summary>
        public static ChallengeDefinition ActiveChallenge
        {
            get
            {
                var stats = REPOStatsManager.EnsureInstance();
                if (stats == null) return null;
                return GetChallenge(stats.stats.activeChallengeId);
            }
        }

        /// <summary>
        /// Returns the stored target as is; 0 means no target is set.
        /// </summary>
        public static int ActiveTarget
        {
            get
            {
                var stats = REPOStatsManager.EnsureInstance();
                return stats != null ? stats.stats.activeChallengeTarget : 0;
            }
        }

        /// <summary>
        /// Combining with HasActiveChallenge makes a leftover flag read as false once the active
        /// challenge id has been cleared.
        /// </summary>
        public static bool ActiveChallengeProgressBlocked
        {
            get { return HasActiveChallenge && activeChallengeProgressBlocked; }
        }

        /// <summary>
        /// Returns the catalogue instance itself, so callers get the canonical casing of id even if
        /// the input differed.
        /// </summary>
        public static ChallengeDefinition GetChallenge(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return Challenges.FirstOrDefault(c => string.Equals(c.id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clamps the stored count into 0..3, so a stored 5 reads as 3 and -1 as 0. A missing entry
        /// or blank id gives 0.
        /// </summary>
        public static int GetCompletedTierCount(string challengeId)
        {
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null || string.IsNullOrWhiteSpace(challengeId)) return 0;

            int completed;
            if (!stats.stats.challengeCompletedTiers.TryGetValue(challengeId, out completed)) return 0;
            return Mathf.Clamp(completed, 0, Targets.Length);
        }

        /// <summary>
        /// Sums every stored entry, including ids not in the catalogue. For example, {glass_bank:
        /// 3, pit_contract: 1} gives 4.
        /// </summary>
        public static int GetTotalCompletedTiers()
        {
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null) return 0;
            return stats.stats.challengeCompletedTiers.Values.Sum(v => Mathf.Clamp(v, 0, Targets.Length));
        }

        /// <summary>
        /// Counts only catalogue entries whose clamped tier count has reached Targets.Length.
        /// </summary>
        public static int GetFullyCompletedChallenges()
        {
            return Challenges.Count(c => GetCompletedTierCount(c.id) >= Targets.Length);
        }

        /// <summary>
        /// True once all seven catalogue entries are fully completed.
        /// </summary>
        public static bool AreAllChallengesCompleted()
        {
            return GetFullyCompletedChallenges() >= Challenges.Length;
        }

        /// <summary>
        /// Tells whether an economy is gated behind some challenge, as opposed to whether it is
        /// unlocked.
        /// </summary>
        public static bool IsChallengeRewardEconomy(REPOConomyPlugin.EconomyType economy)
        {
            return Challenges.Any(c => c.rewardEconomy == economy);
        }

        /// <summary>
        /// Uses the first challenge that owns the economy. An economy no challenge owns returns
        /// false here, so this alone cannot tell a locked reward from an ordinary economy.
        /// </summary>
        public static bool IsRewardEconomyUnlocked(REPOConomyPlugin.EconomyType economy)
        {
            var challenge = Challenges.FirstOrDefault(c => c.rewardEconomy == economy);
            return challenge != null && GetCompletedTierCount(challenge.id) >= Targets.Length;
        }

        /// <summary>
        /// Case-insensitive match against each challenge's reward modifier id.
        /// </summary>
        public static bool IsChallengeRewardModifier(string modifierId)
        {
            return Challenges.Any(c => string.Equals(c.rewardModifierId, modifierId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// As with economies, a modifier that is not a challenge reward returns false.
        /// </summary>
        public static bool IsRewardModifierUnlocked(string modifierId)
        {
            var challenge = Challenges.FirstOrDefault(c => string.Equals(c.rewardModifierId, modifierId, StringComparison.OrdinalIgnoreCase));
            return challenge != null && GetCompletedTierCount(challenge.id) >= Targets.Length;
        }

        /// <summary>
        /// Tells whether a shop economy is one of the challenge rewards.
        /// </summary>
        public static bool IsChallengeRewardShopEconomy(ShopEconomyType shopEconomy)
        {
            return Challenges.Any(c => c.rewardShopEconomy == shopEconomy);
        }

        /// <summary>
        /// Unlocked only when the owning challenge has every tier completed; non-reward shop
        /// economies return false.
        /// </summary>
        public static bool IsRewardShopEconomyUnlocked(ShopEconomyType shopEconomy)
        {
            var challenge = Challenges.FirstOrDefault(c => c.rewardShopEconomy == shopEconomy);
            return challenge != null && GetCompletedTierCount(challenge.id) >= Targets.Length;
        }

        /// <summary>
        /// The reward pack is the three reward fields together, unlocked as a unit at full
        /// completion.
        /// </summary>
        public static bool IsRewardPackUnlocked(ChallengeDefinition challenge)
        {
            return challenge != null && GetCompletedTierCount(challenge.id) >= Targets.Length;
        }

        /// <summary>
        /// Enum fields format as their member names. For glass_bank this yields "glass_dividend
        /// (Modifier), GlassBankDividend (Economy), CollectorsVaultSale (Shop)".
        /// </summary>
        public static string GetRewardSummary(ChallengeDefinition challenge)
        {
            if (challenge == null) return string.Empty;
            return string.Format("{0} (Modifier), {1} (Economy), {2} (Shop)",
                challenge.rewardModifierId,
                challenge.rewardEconomy,
                challenge.rewardShopEconomy);
        }

        /// <summary>
        /// Unknown ids are ignored. The stored id is the catalogue casing. The run binding is
        /// cleared so the next OnLevelStarted has to decide which save this run belongs to.
        /// </summary>
        public static void StartChallenge(string challengeId, int targetLevel)
        {
            var challenge = GetChallenge(challengeId);
            if (challenge == null) return;

            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null) return;

            stats.stats.activeChallengeId = challenge.id;
            // Clamped to 10..50 but not snapped to an entry: 5 becomes 10 and 70 becomes 50, while
            // 30 stays 30, and OnLevelStarted then finds no tier for it.
            stats.stats.activeChallengeTarget = Mathf.Clamp(targetLevel, Targets[0], Targets[Targets.Length - 1]);
            stats.stats.activeChallengeRunStarted = false;
            stats.stats.activeChallengeRunSaveKey = string.Empty;
            activeChallengeProgressBlocked = false;
            stats.SaveStats();
            REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Started {0} target {1}", challenge.id, stats.stats.activeChallengeTarget));
            // Clients are resynced because the active challenge changes what the black-market
            // state they display contains.
            REPOConomyNetworkHandler.SyncBlackMarketToClients();
        }

        /// <summary>
        /// Resets only the active-run fields; completed tiers, reward announcements and marker
        /// files on disk are left as they are.
        /// </summary>
        public static void ClearActiveChallenge()
        {
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null) return;

            stats.stats.activeChallengeId = string.Empty;
            stats.stats.activeChallengeTarget = 0;
            stats.stats.activeChallengeRunStarted = false;
            stats.stats.activeChallengeRunSaveKey = string.Empty;
            activeChallengeProgressBlocked = false;
            stats.SaveStats();
            REPOConomyNetworkHandler.SyncBlackMarketToClients();
        }

        /// <summary>
        /// Called each level start. It binds or checks the run against the current save, then
        /// records a tier when currentLevel reaches the target. Every blocked or early path returns
        /// before the tier logic.
        /// </summary>
        public static void OnLevelStarted(int currentLevel)
        {
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null) return;

            var challenge = ActiveChallenge;
            int target = ActiveTarget;
            // Needs both a resolvable challenge and a positive target, so a stored id for a
            // removed challenge is simply inert here.
            if (challenge == null || target <= 0) return;

            // Synced before any branching so clients see the current challenge state even when the
            // run turns out to be blocked.
            REPOConomyNetworkHandler.SyncBlackMarketToClients();

            string currentSaveKey = REPOBlackMarketManager.GetCurrentSaveKeyForChallenge();
            // A blank stored key never counts as a match, so a freshly started challenge always
            // goes through the binding branch below.
            bool sameMarkedRun = !string.IsNullOrWhiteSpace(stats.stats.activeChallengeRunSaveKey) &&
                                 string.Equals(stats.stats.activeChallengeRunSaveKey, currentSaveKey, StringComparison.OrdinalIgnoreCase);

            // Entered when the challenge is not yet bound to a run or is bound to a different
            // save.
            if (!stats.stats.activeChallengeRunStarted || !sameMarkedRun)
            {
                // Level 1 or below is treated as a fresh run. It is bound to this save, a marker
                // file is written and the team name is forced.
                if (currentLevel <= 1)
                {
                    activeChallengeProgressBlocked = false;
                    stats.stats.activeChallengeRunStarted = true;
                    stats.stats.activeChallengeRunSaveKey = currentSaveKey;
                    MarkCurrentSaveForChallenge(challenge, stats.stats.activeChallengeTarget);
                    stats.SaveStats();
                }
                else
                {
                    // Past level 1 the run can only continue if this save's marker names the same
                    // challenge and the exact target. A marker for glass_bank at 25 while the
                    // active target is 50 does not match.
                    ChallengeSaveMeta meta = LoadChallengeSaveMeta(currentSaveKey);
                    bool sameMarkedSave = meta != null &&
                                          string.Equals(meta.challengeId, challenge.id, StringComparison.OrdinalIgnoreCase) &&
                                          meta.targetLevel == target;

                    if (sameMarkedSave)
                    {
                        activeChallengeProgressBlocked = false;
                        stats.stats.activeChallengeRunStarted = true;
                        stats.stats.activeChallengeRunSaveKey = currentSaveKey;
                        stats.SaveStats();
                        EnforceCurrentChallengeSaveName(challenge);
                        REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Continuing marked challenge save {0} for {1} target {2}", currentSaveKey, challenge.id, target));
                        REPOConomyNetworkHandler.SyncBlackMarketToClients();
                    }
                    else
                    {
                        // Returning here skips the target check, so reaching the level on an
                        // unmarked or mismatched save never records a tier.
                        activeChallengeProgressBlocked = true;
                        REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] {0} is waiting for a fresh run before progress can count. Current level: {1}, save: {2}", challenge.id, currentLevel, currentSaveKey));
                        REPOConomyNetworkHandler.SyncBlackMarketToClients();
                        return;
                    }
                }
            }
            else if (activeChallengeProgressBlocked)
            {
                activeChallengeProgressBlocked = false;
                EnforceCurrentChallengeSaveName(challenge);
                REPOConomyNetworkHandler.SyncBlackMarketToClients();
            }
            else
            {
                EnforceCurrentChallengeSaveName(challenge);
            }

            // For example, with target 25, level 24 returns here and level 25 or later carries on.
            if (currentLevel < target) return;

            // A target outside Targets, such as 30, gives IndexOf -1 and tier 0, so nothing is
            // recorded.
            int tier = Array.IndexOf(Targets, target) + 1;
            if (tier <= 0) return;

            int existing = GetCompletedTierCount(challenge.id);
            // Tiers must be earned in order. Reaching 50 (tier 3) with only tier 1 done is
            // refused, and the challenge stays active.
            if (tier > existing + 1)
            {
                REPOConomyPlugin.Logger.LogWarning(string.Format("[Challenges] Ignored out-of-order completion for {0}: tier {1}, previous {2}", challenge.id, tier, existing));
                return;
            }

            // A tier already earned, such as replaying target 10 after tier 1, records nothing and
            // leaves the challenge active.
            if (tier > existing)
            {
                stats.stats.challengeCompletedTiers[challenge.id] = tier;
                stats.stats.totalChallengeTierCompletions++;
                stats.stats.activeChallengeId = string.Empty;
                stats.stats.activeChallengeTarget = 0;
                stats.stats.activeChallengeRunStarted = false;
                stats.stats.activeChallengeRunSaveKey = string.Empty;
                activeChallengeProgressBlocked = false;
                // The key is read again rather than reused. The marker is removed so this save no
                // longer counts as a challenge save for loading or renaming.
                DeleteChallengeSaveMeta(REPOBlackMarketManager.GetCurrentSaveKeyForChallenge());
                stats.SaveStats();
                REPOConomyNetworkHandler.SyncBlackMarketToClients();
                // Clients apply this through ApplySyncedCompletion, which raises their own tier
                // record.
                REPOConomyNetworkHandler.SyncChallengeCompletionToClients(challenge.id, tier);
                ShowCompletionMessage(challenge, tier);
                TryAnnounceChallengeReward(challenge, tier);
                // Started last because it deletes the save and leaves the level after a delay.
                ShowCompletionPopupAndReturnToMainMenu(challenge, tier);
            }
        }

        /// <summary>
        /// Applies a completion received from another machine. It only ever raises the stored tier
        /// and shows the banners, but it does not delete the marker or return to the menu.
        /// </summary>
        public static void ApplySyncedCompletion(string challengeId, int completedTier)
        {
            var challenge = GetChallenge(challengeId);
            if (challenge == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Ignored synced unknown challenge: " + challengeId);
                return;
            }

            // Out-of-range tiers are clamped, so 0 becomes 1 and 9 becomes 3.
            completedTier = Mathf.Clamp(completedTier, 1, Targets.Length);
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null) return;

            int existing = GetCompletedTierCount(challenge.id);
            if (completedTier <= existing) return;

            stats.stats.challengeCompletedTiers[challenge.id] = completedTier;
            // Adds the gap so the total stays consistent. Going from 1 synced up to 3 adds 2.
            stats.stats.totalChallengeTierCompletions += completedTier - existing;

            // Clears the active challenge only if it is the one that was completed; a different
            // active challenge is left running.
            if (string.Equals(stats.stats.activeChallengeId, challenge.id, StringComparison.OrdinalIgnoreCase))
            {
                stats.stats.activeChallengeId = string.Empty;
                stats.stats.activeChallengeTarget = 0;
                stats.stats.activeChallengeRunStarted = false;
                stats.stats.activeChallengeRunSaveKey = string.Empty;
                activeChallengeProgressBlocked = false;
            }

            stats.SaveStats();
            REPOConomyNetworkHandler.SyncBlackMarketToClients();
            REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Applied synced completion: {0} tier {1}", challenge.id, completedTier));
            ShowCompletionMessage(challenge, completedTier);
            TryAnnounceChallengeReward(challenge, completedTier);
        }

        /// <summary>
        /// Gatekeeper for the load menu. It returns false with a title and message when a load
        /// would break the marking rules.
        /// </summary>
        public static bool CanLoadSaveFromMenu(string saveFileName, out string title, out string message)
        {
            title = string.Empty;
            message = string.Empty;

            // The marker lookup here is keyed by the sanitized save file name.
            string sanitizedKey = SanitizeSaveKey(saveFileName);
            ChallengeSaveMeta meta = LoadChallengeSaveMeta(sanitizedKey);
            var activeChallenge = ActiveChallenge;

            // Unmarked saves load freely unless a challenge with a target is active, because
            // progress would be blocked on them anyway.
            if (meta == null)
            {
                if (activeChallenge != null && ActiveTarget > 0)
                {
                    title = "Challenge Save Required";
                    message = "This save was not started with the active challenge.\n\nProgress will not count here.\nCreate a new save for this challenge, or disable the challenge before loading this save.";
                    return false;
                }

                return true;
            }

            var metaChallenge = GetChallenge(meta.challengeId);
            // Requires both the id and the exact target to match. The same challenge at a
            // different target is refused.
            bool activeMatches = activeChallenge != null &&
                                 string.Equals(activeChallenge.id, meta.challengeId, StringComparison.OrdinalIgnoreCase) &&
                                 ActiveTarget == meta.targetLevel;

            if (activeMatches)
            {
                return true;
            }

            // Name fallback goes from the catalogue name to the name stored in the marker to the
            // raw id.
            string challengeName = (metaChallenge != null ? metaChallenge.name : null) ?? meta.challengeName ?? meta.challengeId;
            title = "Challenge Save";
            // A marked save is refused whenever the active challenge differs, including when no
            // challenge is active at all.
            message = string.Format("This save was started with challenge:\n{0} to level {1}\n\nEnable this exact challenge to continue this save.", challengeName, meta.targetLevel);
            return false;
        }

        /// <summary>
        /// Marks a newly created vanilla save. Without an active challenge, a positive target and a
        /// non-blank name it does nothing.
        /// </summary>
        public static void OnVanillaSaveCreated(string saveFileName)
        {
            var challenge = ActiveChallenge;
            int target = ActiveTarget;
            if (challenge == null || target <= 0 || string.IsNullOrWhiteSpace(saveFileName)) return;

            SaveChallengeSaveMeta(SanitizeSaveKey(saveFileName), challenge, target);
            // Sets the runtime team name directly rather than through ForceSaveTeamName, so it
            // applies even before saveFileCurrent points at the new file.
            SetRuntimeTeamName(BuildChallengeSaveName(challenge, null));
            REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Marked new save '{0}' for {1} target {2}", saveFileName, challenge.id, target));
        }

        /// <summary>
        /// Reapplies the prefixed name before the game writes the save. Only a marker matching the
        /// active challenge's id triggers this, and the target is not checked.
        /// </summary>
        public static void BeforeVanillaSaveFileSave()
        {
            var challenge = ActiveChallenge;
            if (challenge == null) return;

            string raw = GetCurrentRawSaveName();
            if (string.IsNullOrWhiteSpace(raw)) return;

            ChallengeSaveMeta meta = LoadChallengeSaveMeta(SanitizeSaveKey(raw));
            if (meta == null) return;
            if (string.Equals(meta.challengeId, challenge.id, StringComparison.OrdinalIgnoreCase))
            {
                SetRuntimeTeamName(BuildChallengeSaveName(challenge, meta));
            }
        }

        /// <summary>
        /// An unmarked save may be renamed. A marked one is refused, and its runtime name is
        /// restored as well if it is the loaded save.
        /// </summary>
        public static bool CanRenameSaveFromMenu(string saveFileName, out string title, out string message)
        {
            title = string.Empty;
            message = string.Empty;

            ChallengeSaveMeta meta = LoadChallengeSaveMeta(SanitizeSaveKey(saveFileName));
            if (meta == null) return true;

            // This save is challenge-controlled: put the challenge-prefixed name back.
            string forced = BuildChallengeSaveName(GetChallenge(meta.challengeId), meta);
            // ForceSaveTeamName changes the name only if this file is the one currently loaded.
            ForceSaveTeamName(saveFileName, forced);

            title = "Challenge Save";
            message = "Challenge save names are locked while the challenge run exists.";
            return false;
        }

        /// <summary>
        /// Marked saves always list under the prefixed name. If the save is also loaded, the
        /// runtime name is corrected as a side effect.
        /// </summary>
        public static string GetSaveListDisplayName(string saveFileName, string currentName)
        {
            ChallengeSaveMeta meta = LoadChallengeSaveMeta(SanitizeSaveKey(saveFileName));
            if (meta == null) return currentName;

            string forcedName = BuildChallengeSaveName(GetChallenge(meta.challengeId), meta);
            ForceSaveTeamName(saveFileName, forcedName);
            return forcedName;
        }

        /// <summary>
        /// Writes the marker under the key from GetCurrentSaveKeyForChallenge, which is the same
        /// key OnLevelStarted later reads back, then forces the name for the loaded save.
        /// </summary>
        private static void MarkCurrentSaveForChallenge(ChallengeDefinition challenge, int targetLevel)
        {
            if (challenge == null) return;
            string key = REPOBlackMarketManager.GetCurrentSaveKeyForChallenge();
            string raw = GetCurrentRawSaveName();
            SaveChallengeSaveMeta(key, challenge, targetLevel);
            ForceSaveTeamName(raw, BuildChallengeSaveName(challenge, null));
        }

        /// <summary>
        /// Does nothing when no save is loaded, since there is then no name to correct.
        /// </summary>
        private static void EnforceCurrentChallengeSaveName(ChallengeDefinition challenge)
        {
            if (challenge == null) return;
            string raw = GetCurrentRawSaveName();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                ForceSaveTeamName(raw, BuildChallengeSaveName(challenge, null));
            }
        }

        private static string BuildChallengeSaveName(ChallengeDefinition challenge, ChallengeSaveMeta meta)
        {
            // Fallback order is catalogue name, then stored name, then the literal "Challenge".
            string challengeName = (challenge != null ? challenge.name : null) ?? (meta != null ? meta.challengeName : null) ?? "Challenge";
            return ChallengeSaveNamePrefix + challengeName;
        }

        /// <summary>
        /// Overwrites any existing marker and creates the directory as needed. IO failures are
        /// logged rather than thrown, so play continues without a marker.
        /// </summary>
        private static void SaveChallengeSaveMeta(string saveKey, ChallengeDefinition challenge, int targetLevel)
        {
            try
            {
                string path = GetChallengeSaveMetaPath(saveKey);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, new[]
                {
                    challenge.id ?? string.Empty,
                    targetLevel.ToString(),
                    challenge.name ?? string.Empty
                });
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to save challenge save meta: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a missing file, fewer than two lines, a blank id or any IO error, and
        /// callers treat each of these as unmarked.
        /// </summary>
        private static ChallengeSaveMeta LoadChallengeSaveMeta(string saveKey)
        {
            try
            {
                string path = GetChallengeSaveMetaPath(saveKey);
                if (!File.Exists(path)) return null;

                string[] lines = File.ReadAllLines(path);
                if (lines.Length < 2 || string.IsNullOrWhiteSpace(lines[0])) return null;

                int target;
                // A non-numeric target leaves 0, which never equals a positive active target, so
                // such a marker never matches in OnLevelStarted or CanLoadSaveFromMenu.
                int.TryParse(lines[1], out target);
                return new ChallengeSaveMeta
                {
                    challengeId = lines[0],
                    targetLevel = target,
                    challengeName = lines.Length >= 3 ? lines[2] : string.Empty
                };
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to load challenge save meta: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A missing file is not an error. Failures are logged, and the stale marker is left in
        /// place.
        /// </summary>
        private static void DeleteChallengeSaveMeta(string saveKey)
        {
            try
            {
                string path = GetChallengeSaveMetaPath(saveKey);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to delete challenge save meta: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves to persistentDataPath/REPOConomyPlus/Challenges/&lt;key&gt;.txt. Sanitizing
        /// again is harmless because '_' is itself a valid file name character.
        /// </summary>
        private static string GetChallengeSaveMetaPath(string saveKey)
        {
            return Path.Combine(Application.persistentDataPath, "REPOConomyPlus", "Challenges", SanitizeSaveKey(saveKey) + ".txt");
        }

        /// <summary>
        /// Blank input, or input that is blank after replacement, maps to "active_run". Each
        /// invalid file-name character becomes '_', so "a/b" becomes "a_b".
        /// </summary>
        private static string SanitizeSaveKey(string saveKey)
        {
            if (string.IsNullOrWhiteSpace(saveKey)) return "active_run";
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                saveKey = saveKey.Replace(invalid, '_');
            }
            return string.IsNullOrWhiteSpace(saveKey) ? "active_run" : saveKey;
        }

        /// <summary>
        /// Reads StatsManager's saveFileCurrent field by reflection. Any exception or a blank value
        /// yields an empty string.
        /// </summary>
        private static string GetCurrentRawSaveName()
        {
            try
            {
                var field = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                if (field?.GetValue(StatsManager.instance) is string raw && !string.IsNullOrWhiteSpace(raw))
                    return raw;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Changes only the runtime StatsManager fields, and only when saveFileName is the
        /// currently loaded save (ignoring case). A list entry that is not loaded is left alone.
        /// </summary>
        private static void ForceSaveTeamName(string saveFileName, string teamName)
        {
            if (string.IsNullOrWhiteSpace(saveFileName) ||
                string.IsNullOrWhiteSpace(teamName) ||
                StatsManager.instance == null) return;

            try
            {
                if (string.Equals(GetCurrentRawSaveName(), saveFileName, StringComparison.OrdinalIgnoreCase))
                {
                    SetRuntimeTeamName(teamName);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to lock challenge save name: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets teamNameChanged together with teamName. If either field does not exist, the
        /// null-conditional call skips it silently.
        /// </summary>
        private static void SetRuntimeTeamName(string teamName)
        {
            if (StatsManager.instance == null || string.IsNullOrWhiteSpace(teamName)) return;
            AccessTools.Field(typeof(StatsManager), "teamName")?.SetValue(StatsManager.instance, teamName);
            AccessTools.Field(typeof(StatsManager), "teamNameChanged")?.SetValue(StatsManager.instance, true);
        }

        /// <summary>
        /// Returns false with no active challenge so the caller can fall back to its normal roll.
        /// Stable roll mode is set alongside the economy.
        /// </summary>
        public static bool TryApplyEconomyPreset()
        {
            var challenge = ActiveChallenge;
            if (challenge == null) return false;

            REPOConomyPlugin.ApplyChallengeEconomy(challenge.economy);
            REPOConomyPlugin.CurrentRollMode = REPOConomyPlugin.PercentRollMode.Stable;
            REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Economy locked to {0} for {1}", challenge.economy, challenge.id));
            return true;
        }

        /// <summary>
        /// Replaces rather than adds to the current modifiers. Active events and multipliers are
        /// cleared first so only the preset's modifiers are in effect.
        /// </summary>
        public static bool TryApplyModifierPreset()
        {
            var challenge = ActiveChallenge;
            if (challenge == null) return false;

            REPOEventManager.ActiveEvents.Clear();
            REPOEventManager.ResetMultipliers();
            // A null modifier list is treated as empty, so the method still clears events and
            // returns true.
            string[] presetIds = challenge.modifierIds != null ? challenge.modifierIds : Array.Empty<string>();
            foreach (var modifierId in presetIds)
            {
                // Unknown ids are logged and skipped; the remaining modifiers are still applied.
                var ev = REPOEventManager.AllEvents.FirstOrDefault(e => string.Equals(e.id, modifierId, StringComparison.OrdinalIgnoreCase));
                if (ev == null)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Challenges] Modifier '" + modifierId + "' not found for " + challenge.id);
                    continue;
                }

                REPOEventManager.ActiveEvents.Add(ev);
                // Each found event's activation callback runs in list order after it is added.
                ev.onActivate?.Invoke();
            }

            REPOEventManager.TrackActiveModifiersForStats();
            // Only the master client pushes modifiers, the shared pool and black-market state to
            // the others.
            if (PhotonNetwork.IsMasterClient)
            {
                REPOEventManager.SyncModifiersToClients();
                REPOConomyNetworkHandler.SyncSharedPoolToClients();
                REPOConomyNetworkHandler.SyncBlackMarketToClients();
            }

            REPOConomyPlugin.Logger.LogInfo("[Challenges] Applied modifier preset for " + challenge.id);
            return true;
        }

        /// <summary>
        /// Parses the catalogue's shop economy name case-insensitively, so "luxurytax" would also
        /// resolve. The rng is passed straight through to the shop manager.
        /// </summary>
        public static bool TryApplyShopEconomyPreset(System.Random rng)
        {
            var challenge = ActiveChallenge;
            if (challenge == null || string.IsNullOrWhiteSpace(challenge.shopEconomy)) return false;

            if (!Enum.TryParse(challenge.shopEconomy, true, out ShopEconomyType type))
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Shop economy '" + challenge.shopEconomy + "' not found for " + challenge.id);
                return false;
            }

            ShopEconomyManager.ApplyChallengeShopEconomy(type, rng);
            REPOConomyPlugin.Logger.LogInfo(string.Format("[Challenges] Shop economy locked to {0} for {1}", type, challenge.id));
            return true;
        }

        /// <summary>
        /// Tier maps back to a level through the clamp, so tier 2 shows level 25. Reaching the
        /// final tier adds a second MASTERED banner.
        /// </summary>
        private static void ShowCompletionMessage(ChallengeDefinition challenge, int completedTier)
        {
            int target = Targets[Mathf.Clamp(completedTier - 1, 0, Targets.Length - 1)];
            string message = string.Format("{0} completed to level {1}", challenge.name, target);
            // Banners need BigMessageUI, so in a scene without it nothing is shown and nothing is
            // queued.
            if (BigMessageUI.instance != null)
            {
                SemiFunc.UIBigMessage(message.ToUpperInvariant(), "{check}", 28f, challenge.color, Color.white);
            }

            if (completedTier >= Targets.Length && BigMessageUI.instance != null)
            {
                SemiFunc.UIBigMessage(challenge.name.ToUpperInvariant() + " MASTERED", "{star}", 30f, challenge.color, Color.white);
            }
        }

        /// <summary>
        /// Announces each reward pack once per profile, under the key "&lt;id&gt;_reward_pack".
        /// Lower tiers return early.
        /// </summary>
        private static void TryAnnounceChallengeReward(ChallengeDefinition challenge, int completedTier)
        {
            var stats = REPOStatsManager.EnsureInstance();
            if (stats == null || challenge == null || completedTier < Targets.Length) return;

            string rewardKey = challenge.id + "_reward_pack";
            bool announced;
            if (stats.stats.challengeRewardUnlockAnnouncements.TryGetValue(rewardKey, out announced) && announced) return;

            // The flag is saved before the UI check, so the announcement counts as used even if no
            // banner could be shown.
            stats.stats.challengeRewardUnlockAnnouncements[rewardKey] = true;
            stats.SaveStats();

            if (BigMessageUI.instance != null)
            {
                SemiFunc.UIBigMessage(challenge.name.ToUpperInvariant() + " REWARD PACK UNLOCKED", "{star}", 32f, challenge.color, Color.white);
            }
        }

        /// <summary>
        /// The popup text depends on the tier. Tier 1 reads "Unlocked next target: level 25" from
        /// Targets[completedTier], and the final tier lists the reward summary.
        /// </summary>
        private static void ShowCompletionPopupAndReturnToMainMenu(ChallengeDefinition challenge, int completedTier)
        {
            int target = Targets[Mathf.Clamp(completedTier - 1, 0, Targets.Length - 1)];
            string nextPart = completedTier < Targets.Length
                ? string.Format("Unlocked next target: level {0}", Targets[completedTier])
                : "Unlocked rewards: " + GetRewardSummary(challenge);
            string popupBody = string.Format("{0}\nReach level {1} completed!\n\n{2}", challenge.name, target, nextPart);

            // Needs a MonoBehaviour to host the coroutine. If neither instance exists, no popup
            // appears and no return to the menu happens.
            if (REPOConomyPlugin.Instance != null)
            {
                REPOConomyPlugin.Instance.StartCoroutine(ReturnToMainMenuAfterDelay(challenge.color, popupBody));
            }
            else if (EconomyController.Instance != null)
            {
                EconomyController.Instance.StartCoroutine(ReturnToMainMenuAfterDelay(challenge.color, popupBody));
            }
        }

        /// <summary>
        /// Real-time waits keep the delays independent of the game's time scale.
        /// </summary>
        private static IEnumerator ReturnToMainMenuAfterDelay(Color popupColor, string popupBody)
        {
            yield return new WaitForSecondsRealtime(3.5f);

            try
            {
                if (RunManager.instance == null) yield break;
                // Only the master client or a single player deletes the save and changes level.
                // Other machines leave the coroutine here.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) yield break;

                if (StatsManager.instance != null)
                {
                    var saveField = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                    string saveName = saveField?.GetValue(StatsManager.instance) as string;
                    if (!string.IsNullOrWhiteSpace(saveName))
                    {
                        // Deletes the finished run's vanilla save, then blanks saveFileCurrent so
                        // the current-save lookups afterwards read no save.
                        StatsManager.instance.SaveFileDelete(saveName);
                        saveField?.SetValue(StatsManager.instance, string.Empty);
                    }
                }

                RunManager.instance.ResetProgress();
                // Resets run progress, then loads the main menu.
                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to return to main menu: " + ex.Message);
                yield break;
            }

            // Polls for the main menu page for up to 120 × 0.1 s, about 12 seconds, and then moves
            // on whether or not it appeared.
            for (int i = 0; i < 120; i++)
            {
                if (MenuManager.instance != null && MenuManager.instance.PageCheck(MenuPageIndex.Main)) break;
                yield return new WaitForSecondsRealtime(0.1f);
            }

            // A short extra pause after the page shows, before the popup opens.
            yield return new WaitForSecondsRealtime(0.35f);

            try
            {
                if (MenuManager.instance != null)
                {
                    // Failures here are only logged, since the return to the menu has already
                    // happened.
                    MenuManager.instance.PagePopUp("Challenge Complete", popupColor, popupBody, "OK", false);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[Challenges] Failed to show completion popup: " + ex.Message);
            }
        }
    }
}
