/*
 * Plain serializable record of lifetime statistics: the discovered economies, modifiers and shop
 * economies with their counts, first-seen levels and display text, running totals, and the state
 * of the active challenge. Every collection starts empty rather than null, and both string fields
 * start as string.Empty, so code reading a newly created instance can index or add to it without
 * null checks.
 */
using System;
using System.Collections.Generic;

namespace REPOConomyMod.Stats
{
    /// <summary>
    /// Lifetime statistics saved by REPOStatsManager; also holds the challenge progress and the
    /// unlocked rewards.
    /// </summary>
    [Serializable]
    public class PlayerStatistics
    {
        /// <summary>
        /// Set to 2 in a new object; it is a plain public field, so loaded data can replace it.
        /// </summary>
        public int version = 2;

        /// <summary>
        /// These are Lists, not sets, so nothing here stops the same key from being added twice;
        /// callers must check Contains before adding.
        /// </summary>
        public List<string> discoveredEconomies = new List<string>();
        public List<string> discoveredModifiers = new List<string>();
        public List<string> discoveredShopEconomies = new List<string>();

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for a key that is absent, so reads of
        /// these maps need TryGetValue or ContainsKey first.
        /// </summary>
        public Dictionary<string, int> economyOccurrences = new Dictionary<string, int>();
        public Dictionary<string, int> modifierOccurrences = new Dictionary<string, int>();
        public Dictionary<string, int> shopEconomyOccurrences = new Dictionary<string, int>();

        public Dictionary<string, int> economyFirstSeenLevel = new Dictionary<string, int>();
        public Dictionary<string, int> modifierFirstSeenLevel = new Dictionary<string, int>();
        public Dictionary<string, int> shopEconomyFirstSeenLevel = new Dictionary<string, int>();

        public Dictionary<string, string> economyNames = new Dictionary<string, string>();
        public Dictionary<string, string> economyDescriptions = new Dictionary<string, string>();
        public Dictionary<string, string> economyColors = new Dictionary<string, string>();

        public Dictionary<string, string> modifierNames = new Dictionary<string, string>();
        public Dictionary<string, string> modifierDescriptions = new Dictionary<string, string>();
        public Dictionary<string, string> modifierColors = new Dictionary<string, string>();
        public Dictionary<string, int> modifierTypes = new Dictionary<string, int>();

        public Dictionary<string, string> shopEconomyNames = new Dictionary<string, string>();
        public Dictionary<string, string> shopEconomyDescriptions = new Dictionary<string, string>();
        public Dictionary<string, string> shopEconomyColors = new Dictionary<string, string>();

        public int totalLevelsPlayed;
        public int maxLevelReached;
        /// <summary>
        /// This is a long while maxSingleHaul is an int, so summing many int hauls cannot wrap past
        /// int.MaxValue (about 2.1 billion).
        /// </summary>
        public long totalHaulCollected;
        public int maxSingleHaul;
        public int totalEconomiesTriggered;
        public int totalModifiersTriggered;
        public int totalShopEconomiesTriggered;

        /// <summary>
        /// An empty string, not null, marks that no challenge is active.
        /// </summary>
        public string activeChallengeId = string.Empty;
        public string activeChallengeRunSaveKey = string.Empty;
        public int activeChallengeTarget;
        public bool activeChallengeRunStarted;
        public Dictionary<string, int> challengeCompletedTiers = new Dictionary<string, int>();
        public int totalChallengeTierCompletions;
        public Dictionary<string, bool> challengeRewardUnlockAnnouncements = new Dictionary<string, bool>();
    }
}
