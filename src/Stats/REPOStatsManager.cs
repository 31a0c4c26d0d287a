/*
 * Keeps lifetime player statistics in one PlayerStatistics object held by a single persistent
 * Unity component. The object holds counts, first-seen levels and display metadata for economies,
 * modifiers and shop economies, plus level and haul totals. Each Track method updates that object
 * and then calls SaveStats, so every recorded event is written to disk at once. Saving and loading
 * try the ES3 save API first, found at run time through reflection without a compile-time
 * reference, and fall back to a JSON file under the BepInEx config folder. NormalizeStats runs
 * around each load and save so callers never meet null collections, and lastObservedRunTotalHaul
 * ties direct haul reports to polling of the game's own run stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.StructWrapping;
using Photon.Realtime;
using Newtonsoft.Json;
using BepInEx;
using REPOConomyMod;

namespace REPOConomyMod.Stats
{
    /// <summary>
    /// Manages persistent global player statistics and discovered events.
    /// Uses ES3-first persistence with JSON fallback.
    /// </summary>
    public class REPOStatsManager : MonoBehaviour
    {
        /// <summary>
        /// Shared instance, set by Awake or EnsureInstance; any later duplicate component destroys
        /// its own GameObject in Awake.
        /// </summary>
        public static REPOStatsManager instance;

        /// <summary>
        /// Target file for ES3 saves under Unity's persistent data folder; TryLoadFromEs3 only
        /// attempts an ES3 load when this file already exists.
        /// </summary>
        private static readonly string StatsEs3Path = Path.Combine(
            Application.persistentDataPath,
            "saves",
            "REPOConomyPlus",
            "statistics.es3"
        );

        /// <summary>
        /// JSON file written when no ES3 save succeeds, and read at load only when nothing could be
        /// loaded through ES3.
        /// </summary>
        private static readonly string LegacyStatsPath = Path.Combine(
            Paths.ConfigPath,
            "REPOConomyPlus",
            "statistics.json"
        );

        /// <summary>
        /// Key under which the whole PlayerStatistics object is stored inside the ES3 file.
        /// </summary>
        private const string StatsEs3Key = "REPOConomyPlusStats";

        /// <summary>
        /// Reflection handles for the ES3 types, filled once by EnsureEs3Reflection; each stays
        /// null when no loaded assembly has that type, and the ES3 paths then report failure.
        /// </summary>
        private static Type es3Type;
        private static Type es3SettingsType;
        private static Type es3LocationType;
        /// <summary>
        /// Set before the lookup runs, so a search that finds nothing is never repeated during the
        /// session.
        /// </summary>
        private static bool es3ReflectionInitialized;

        /// <summary>
        /// In-memory reference to the player statistics.
        /// </summary>
        public PlayerStatistics stats = new PlayerStatistics();
        /// <summary>
        /// Last run total haul seen from the game, or -1 before the first observation; it is not
        /// persisted, so each session starts by taking the game's current total as a baseline
        /// instead of counting it as new haul.
        /// </summary>
        private int lastObservedRunTotalHaul = -1;

        /// <summary>
        /// Returns the existing manager, otherwise one found in the scene, otherwise the component
        /// on a GameObject named REPOStatsManager, creating the object and component as needed.
        /// </summary>
        public static REPOStatsManager EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            // Covers a component that exists in a scene but is not yet stored in instance.
            instance = FindObjectOfType<REPOStatsManager>();
            if (instance != null)
            {
                return instance;
            }

            GameObject managerGo = GameObject.Find("REPOStatsManager");
            if (managerGo == null)
            {
                managerGo = new GameObject("REPOStatsManager");
            }

            // Reuses a component already attached to that object before adding a new one.
            instance = managerGo.GetComponent<REPOStatsManager>();
            if (instance == null)
            {
                // AddComponent runs Awake at once; instance is null at that point, so Awake stores
                // this component and loads stats, and the assignment stores the same reference.
                instance = managerGo.AddComponent<REPOStatsManager>();
            }

            // Applied whether the component was found or created, so the manager survives scene
            // loads either way.
            DontDestroyOnLoad(managerGo);
            return instance;
        }

        /// <summary>
        /// The first copy claims the shared instance and loads stats from disk; any other copy
        /// removes its whole GameObject so only one set of stats lives in memory.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                LoadStats();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Tracks a specific event occurrence.
        /// </summary>
        public void TrackEconomyOccurrence(string economyId, string economyName, string economyDescription = null, Color? economyColor = null, int? level = null)
        {
            // Blank ids are ignored entirely: nothing is counted, logged or saved.
            if (string.IsNullOrWhiteSpace(economyId))
                return;

            // EnsureDiscovered returns true only the first time an id is seen, so the discovery
            // log and first-seen level are written once per id.
            if (EnsureDiscovered(stats.discoveredEconomies, economyId))
            {
                REPOConomyPlugin.Logger.LogInfo($"[Stats] New economy discovered: {economyName}");
                // An explicit level wins over the game's current level;
                // ResolveDiscoveryProgressionLevel then raises it to at least 1 and at least the
                // number of levels played.
                int discoveredAtLevel = ResolveDiscoveryProgressionLevel(level ?? REPOConomyPlugin.GetCurrentLevel());
                SetFirstSeenLevel(stats.economyFirstSeenLevel, economyId, discoveredAtLevel);
            }

            // The per-id count and the overall total grow on every call, including the discovering
            // one.
            Increment(stats.economyOccurrences, economyId);
            stats.totalEconomiesTriggered++;
            // Metadata is overwritten with the latest values each call, but SetMeta skips blank
            // strings, so a null description keeps whatever was stored before.
            SetMeta(stats.economyNames, economyId, economyName);
            SetMeta(stats.economyDescriptions, economyId, economyDescription);
            // A missing color is stored as white, so it replaces any earlier stored color.
            SetMeta(stats.economyColors, economyId, SerializeColor(economyColor ?? Color.white));

            // Every occurrence triggers a full save.
            SaveStats();
        }

        /// <summary>
        /// Tracks a specific modifier occurrence.
        /// </summary>
        public void TrackModifierOccurrence(
            string modifierId,
            string modifierName,
            string modifierDescription = null,
            Color? modifierColor = null,
            int? level = null,
            EventType? modifierType = null)
        {
            // Same flow as TrackEconomyOccurrence, with the modifier type stored as an extra
            // field.
            if (string.IsNullOrWhiteSpace(modifierId))
                return;

            if (EnsureDiscovered(stats.discoveredModifiers, modifierId))
            {
                REPOConomyPlugin.Logger.LogInfo($"[Stats] New modifier discovered: {modifierName}");
                int discoveredAtLevel = ResolveDiscoveryProgressionLevel(level ?? REPOConomyPlugin.GetCurrentLevel());
                SetFirstSeenLevel(stats.modifierFirstSeenLevel, modifierId, discoveredAtLevel);
            }

            Increment(stats.modifierOccurrences, modifierId);
            stats.totalModifiersTriggered++;
            SetMeta(stats.modifierNames, modifierId, modifierName);
            SetMeta(stats.modifierDescriptions, modifierId, modifierDescription);
            SetMeta(stats.modifierColors, modifierId, SerializeColor(modifierColor ?? Color.white));

            // The type is stored as its int value and only when given, so a call without it keeps
            // the earlier recorded type.
            if (modifierType.HasValue)
            {
                stats.modifierTypes[modifierId] = (int)modifierType.Value;
            }

            SaveStats();
        }

        /// <summary>
        /// Tracks a specific shop economy occurrence.
        /// </summary>
        public void TrackShopEconomyOccurrence(
            string shopEconomyId,
            string shopEconomyName,
            string shopEconomyDescription = null,
            Color? shopEconomyColor = null,
            int? level = null)
        {
            // Same flow as TrackEconomyOccurrence, using the shop economy collections and total.
            if (string.IsNullOrWhiteSpace(shopEconomyId))
                return;

            if (EnsureDiscovered(stats.discoveredShopEconomies, shopEconomyId))
            {
                REPOConomyPlugin.Logger.LogInfo($"[Stats] New shop economy discovered: {shopEconomyName}");
                int discoveredAtLevel = ResolveDiscoveryProgressionLevel(level ?? REPOConomyPlugin.GetCurrentLevel());
                SetFirstSeenLevel(stats.shopEconomyFirstSeenLevel, shopEconomyId, discoveredAtLevel);
            }

            Increment(stats.shopEconomyOccurrences, shopEconomyId);
            stats.totalShopEconomiesTriggered++;
            SetMeta(stats.shopEconomyNames, shopEconomyId, shopEconomyName);
            SetMeta(stats.shopEconomyDescriptions, shopEconomyId, shopEconomyDescription);
            SetMeta(stats.shopEconomyColors, shopEconomyId, SerializeColor(shopEconomyColor ?? Color.white));

            SaveStats();
        }

        /// <summary>
        /// Updates global level progression metrics.
        /// </summary>
        public void TrackLevelCompleted(int level)
        {
            // Every call counts as one more played level, even for a level already played, while
            // maxLevelReached only ever rises; the played count also sets the floor for first-seen
            // levels.
            stats.totalLevelsPlayed++;
            if (level > stats.maxLevelReached)
            {
                stats.maxLevelReached = level;
            }

            SaveStats();
        }

        /// <summary>
        /// Updates global haul metrics.
        /// </summary>
        public void TrackHaulCollected(int haul)
        {
            // The run's total before this haul is observed first and this haul added to it, so a
            // later sync counts only growth that no extraction counted; Best Haul is the run total.
            SyncRunTotalHaulFromGame();
            // Example: last observed total 500 and haul 200 add 200 to the lifetime total and make
            // runTotal 700, which replaces maxSingleHaul if larger.
            stats.totalHaulCollected += haul;
            // With no run total observed yet, this haul alone counts as the run total and
            // lastObservedRunTotalHaul stays at -1; otherwise the field itself is advanced by the
            // haul.
            int runTotal = lastObservedRunTotalHaul < 0 ? haul : (lastObservedRunTotalHaul += haul);
            if (runTotal > stats.maxSingleHaul)
            {
                stats.maxSingleHaul = runTotal;
            }

            SaveStats();
        }

        /// <summary>
        /// Synchronizes the current run total haul and adds only the
        /// positive delta since last observation.
        /// Negative values are ignored; a value lower than the last one indicates a new run.
        /// </summary>
        public void SyncRunTotalHaul(int currentRunTotalHaul)
        {
            // Negative totals change nothing and cause no save.
            if (currentRunTotalHaul < 0)
                return;

            // First observation in this process/session.
            if (lastObservedRunTotalHaul < 0)
            {
                // The first total seen becomes the baseline without being added to
                // totalHaulCollected; for example a first reading of 900 only raises maxSingleHaul
                // if 900 is larger.
                lastObservedRunTotalHaul = currentRunTotalHaul;
                if (currentRunTotalHaul > stats.maxSingleHaul)
                {
                    stats.maxSingleHaul = currentRunTotalHaul;
                    SaveStats();
                }
                return;
            }

            // Run reset / new game starts at zero.
            if (currentRunTotalHaul < lastObservedRunTotalHaul)
            {
                // A drop, for example from 1200 to 0, resets the baseline and subtracts nothing
                // from the lifetime total.
                lastObservedRunTotalHaul = currentRunTotalHaul;
                if (currentRunTotalHaul > stats.maxSingleHaul)
                {
                    stats.maxSingleHaul = currentRunTotalHaul;
                    SaveStats();
                }
                return;
            }

            // Example: baseline 300 and current 450 add a gain of 150; equal values give 0 and add
            // nothing.
            int runGain = currentRunTotalHaul - lastObservedRunTotalHaul;
            bool changed = false;
            if (runGain > 0)
            {
                stats.totalHaulCollected += runGain;
                changed = true;
            }

            // maxSingleHaul holds the largest run total seen, here and in TrackHaulCollected.
            if (currentRunTotalHaul > stats.maxSingleHaul)
            {
                stats.maxSingleHaul = currentRunTotalHaul;
                changed = true;
            }

            // The baseline always moves to the current total, so the same growth is never counted
            // twice by later calls.
            lastObservedRunTotalHaul = currentRunTotalHaul;
            // Saves only when a value changed, since this method may be polled many times with the
            // same total.
            if (changed)
            {
                SaveStats();
            }
        }

        /// <summary>
        /// Convenience poller to sync values already exposed by the game's own run stats.
        /// </summary>
        public void SyncRunTotalHaulFromGame()
        {
            try
            {
                // Reads the game's StatsManager run stats; a missing manager, dictionary or
                // totalHaul entry leaves everything unchanged.
                if (StatsManager.instance?.runStats == null)
                    return;

                if (!StatsManager.instance.runStats.TryGetValue("totalHaul", out int totalHaul))
                    return;

                SyncRunTotalHaul(totalHaul);
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and not rethrown, so a failed poll never stops
                // TrackHaulCollected from recording its haul.
                REPOConomyPlugin.Logger.LogWarning($"[Stats] Failed to sync run total haul: {ex.Message}");
            }
        }

        /// <summary>
        /// Lookups read the in-memory stats and never reload from disk.
        /// </summary>
        public bool IsEconomyDiscovered(string economyId) => stats.discoveredEconomies.Contains(economyId);
        public bool IsModifierDiscovered(string modifierId) => stats.discoveredModifiers.Contains(modifierId);
        public bool IsShopEconomyDiscovered(string shopEconomyId) => stats.discoveredShopEconomies.Contains(shopEconomyId);

        /// <summary>
        /// Unknown ids give 0 for counts and first-seen levels; stored first-seen levels are at
        /// least 1, so 0 means the id was never discovered.
        /// </summary>
        public int GetEconomyOccurrences(string economyId) => stats.economyOccurrences.TryGetValue(economyId, out int count) ? count : 0;
        public int GetModifierOccurrences(string modifierId) => stats.modifierOccurrences.TryGetValue(modifierId, out int count) ? count : 0;
        public int GetShopEconomyOccurrences(string shopEconomyId) => stats.shopEconomyOccurrences.TryGetValue(shopEconomyId, out int count) ? count : 0;
        public int GetEconomyFirstSeenLevel(string economyId) => stats.economyFirstSeenLevel.TryGetValue(economyId, out int level) ? level : 0;
        public int GetModifierFirstSeenLevel(string modifierId) => stats.modifierFirstSeenLevel.TryGetValue(modifierId, out int level) ? level : 0;
        public int GetShopEconomyFirstSeenLevel(string shopEconomyId) => stats.shopEconomyFirstSeenLevel.TryGetValue(shopEconomyId, out int level) ? level : 0;

        /// <summary>
        /// GetMeta returns an empty string for unknown or blank ids, never null.
        /// </summary>
        public string GetEconomyName(string economyId) => GetMeta(stats.economyNames, economyId);
        public string GetModifierName(string modifierId) => GetMeta(stats.modifierNames, modifierId);
        public string GetShopEconomyName(string shopEconomyId) => GetMeta(stats.shopEconomyNames, shopEconomyId);

        public string GetEconomyDescription(string economyId) => GetMeta(stats.economyDescriptions, economyId);
        public string GetModifierDescription(string modifierId) => GetMeta(stats.modifierDescriptions, modifierId);
        public string GetShopEconomyDescription(string shopEconomyId) => GetMeta(stats.shopEconomyDescriptions, shopEconomyId);

        /// <summary>
        /// The stored string is parsed back into a Color; a missing or malformed entry yields the
        /// caller's fallback.
        /// </summary>
        public Color GetEconomyColor(string economyId, Color fallback) => DeserializeColor(GetMeta(stats.economyColors, economyId), fallback);
        public Color GetModifierColor(string modifierId, Color fallback) => DeserializeColor(GetMeta(stats.modifierColors, modifierId), fallback);
        public Color GetShopEconomyColor(string shopEconomyId, Color fallback) => DeserializeColor(GetMeta(stats.shopEconomyColors, shopEconomyId), fallback);

        /// <summary>
        /// Null means no type was ever recorded for this id.
        /// </summary>
        public EventType? GetModifierType(string modifierId) => stats.modifierTypes.TryGetValue(modifierId, out int type) ? (EventType?)type : null;

        public int GetDiscoveredEconomiesCount() => stats.discoveredEconomies.Count;
        public int GetDiscoveredModifiersCount() => stats.discoveredModifiers.Count;
        public int GetDiscoveredShopEconomiesCount() => stats.discoveredShopEconomies.Count;
        public int GetMaxLevelReached() => stats.maxLevelReached;
        public int GetTotalLevelsPlayed() => stats.totalLevelsPlayed;
        /// <summary>
        /// The lifetime haul total is a long, while the best run total stays an int.
        /// </summary>
        public long GetTotalHaulCollected() => stats.totalHaulCollected;
        public int GetMaxSingleHaul() => stats.maxSingleHaul;
        public int GetTotalEconomiesTriggered() => stats.totalEconomiesTriggered;
        public int GetTotalModifiersTriggered() => stats.totalModifiersTriggered;
        public int GetTotalShopEconomiesTriggered() => stats.totalShopEconomiesTriggered;
        public int GetTotalChallengeTierCompletions() => stats.totalChallengeTierCompletions;

        public void LoadStats()
        {
            try
            {
                // ES3 data takes precedence over the JSON file.
                if (TryLoadFromEs3(out PlayerStatistics loaded))
                {
                    stats = loaded ?? new PlayerStatistics();
                    NormalizeStats();
                    REPOConomyPlugin.Logger.LogInfo("[Stats] Loaded statistics via ES3");
                    return;
                }

                // Reached when ES3 is not present, its file does not exist, or its load failed.
                if (File.Exists(LegacyStatsPath))
                {
                    string json = File.ReadAllText(LegacyStatsPath);
                    // A JSON document that deserializes to null is replaced by empty stats.
                    stats = JsonConvert.DeserializeObject<PlayerStatistics>(json) ?? new PlayerStatistics();
                    NormalizeStats();
                    REPOConomyPlugin.Logger.LogInfo("[Stats] Loaded legacy JSON statistics");

                    // Best-effort migration to ES3.
                    SaveStats();
                }
                else
                {
                    // No file at all starts from empty stats without writing anything until the
                    // next save.
                    stats = new PlayerStatistics();
                    NormalizeStats();
                    REPOConomyPlugin.Logger.LogInfo("[Stats] No statistics file found, starting fresh");
                }
            }
            catch (Exception e)
            {
                // Any read or parse error leaves empty stats in memory; the file is not touched
                // here, and the next save overwrites it.
                REPOConomyPlugin.Logger.LogError($"[Stats] Failed to load statistics: {e.Message}");
                stats = new PlayerStatistics();
                NormalizeStats();
            }
        }

        public void SaveStats()
        {
            try
            {
                // Normalizing first keeps null collections away from the serializer.
                NormalizeStats();

                // When ES3 succeeds the JSON file is not written, so it keeps its last content.
                if (TrySaveToEs3())
                {
                    return;
                }

                // Reached when ES3 is not present or both ES3 save attempts failed.
                string dir = Path.GetDirectoryName(LegacyStatsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string json = JsonConvert.SerializeObject(stats, Formatting.Indented);
                File.WriteAllText(LegacyStatsPath, json);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so tracking continues with the in-memory stats
                // intact.
                REPOConomyPlugin.Logger.LogError($"[Stats] Failed to save statistics: {e.Message}");
            }
        }

        public void ResetStats()
        {
            // Replaces every statistic, challenge fields included, and writes the empty state at
            // once; lastObservedRunTotalHaul is kept, so the next sync still measures growth from
            // the current baseline.
            stats = new PlayerStatistics();
            NormalizeStats();
            SaveStats();
            REPOConomyPlugin.Logger.LogInfo("[Stats] Statistics reset");
        }

        /// <summary>
        /// Returns true only when the id was newly added; a null list or an id already present
        /// returns false and changes nothing.
        /// </summary>
        private static bool EnsureDiscovered(List<string> discoveredList, string id)
        {
            if (discoveredList == null)
                return false;

            if (discoveredList.Contains(id))
                return false;

            discoveredList.Add(id);
            return true;
        }

        /// <summary>
        /// Adds one to the count, starting new ids at 1; a null dictionary is skipped.
        /// </summary>
        private static void Increment(Dictionary<string, int> dictionary, string id)
        {
            if (dictionary == null)
                return;

            if (dictionary.TryGetValue(id, out int current))
            {
                dictionary[id] = current + 1;
            }
            else
            {
                dictionary[id] = 1;
            }
        }

        /// <summary>
        /// Writes only the first level recorded for an id, clamped to at least 1; later calls never
        /// move it.
        /// </summary>
        private static void SetFirstSeenLevel(Dictionary<string, int> dictionary, string id, int level)
        {
            if (dictionary == null || string.IsNullOrWhiteSpace(id))
                return;

            if (!dictionary.ContainsKey(id))
                dictionary[id] = Mathf.Max(1, level);
        }

        /// <summary>
        /// Blank values are skipped so a missing name or description never erases a stored one.
        /// </summary>
        private static void SetMeta(Dictionary<string, string> dictionary, string id, string value)
        {
            if (dictionary == null || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(value))
                return;

            dictionary[id] = value;
        }

        private static string GetMeta(Dictionary<string, string> dictionary, string id)
        {
            if (dictionary == null || string.IsNullOrWhiteSpace(id))
                return string.Empty;

            return dictionary.TryGetValue(id, out string val) ? (val ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Writes four components with four decimals in the invariant culture, so white becomes
        /// 1.0000,1.0000,1.0000,1.0000 and a comma never serves as a decimal separator.
        /// </summary>
        private static string SerializeColor(Color color)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:F4},{1:F4},{2:F4},{3:F4}",
                color.r,
                color.g,
                color.b,
                color.a);
        }

        /// <summary>
        /// Requires exactly four comma-separated parts that all parse as invariant-culture floats;
        /// anything else returns the fallback.
        /// </summary>
        private static Color DeserializeColor(string raw, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            var parts = raw.Split(',');
            if (parts.Length != 4)
                return fallback;

            if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float b) &&
                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float a))
            {
                return new Color(r, g, b, a);
            }

            return fallback;
        }

        /// <summary>
        /// Replaces every null collection and challenge string with an empty value so the rest of
        /// the class can index them without null checks; it runs after each load and before each
        /// save.
        /// </summary>
        private void NormalizeStats()
        {
            if (stats == null)
            {
                stats = new PlayerStatistics();
            }

            // Raises the version to at least 2 and never lowers a higher stored value.
            stats.version = Mathf.Max(stats.version, 2);

            stats.discoveredEconomies ??= new List<string>();
            stats.discoveredModifiers ??= new List<string>();
            stats.discoveredShopEconomies ??= new List<string>();

            stats.economyOccurrences ??= new Dictionary<string, int>();
            stats.modifierOccurrences ??= new Dictionary<string, int>();
            stats.shopEconomyOccurrences ??= new Dictionary<string, int>();

            stats.economyFirstSeenLevel ??= new Dictionary<string, int>();
            stats.modifierFirstSeenLevel ??= new Dictionary<string, int>();
            stats.shopEconomyFirstSeenLevel ??= new Dictionary<string, int>();

            stats.economyNames ??= new Dictionary<string, string>();
            stats.economyDescriptions ??= new Dictionary<string, string>();
            stats.economyColors ??= new Dictionary<string, string>();

            stats.modifierNames ??= new Dictionary<string, string>();
            stats.modifierDescriptions ??= new Dictionary<string, string>();
            stats.modifierColors ??= new Dictionary<string, string>();
            stats.modifierTypes ??= new Dictionary<string, int>();

            stats.shopEconomyNames ??= new Dictionary<string, string>();
            stats.shopEconomyDescriptions ??= new Dictionary<string, string>();
            stats.shopEconomyColors ??= new Dictionary<string, string>();
            stats.challengeCompletedTiers ??= new Dictionary<string, int>();
            stats.challengeRewardUnlockAnnouncements ??= new Dictionary<string, bool>();
            stats.activeChallengeId ??= string.Empty;
            stats.activeChallengeRunSaveKey ??= string.Empty;
        }

        /// <summary>
        /// Example: a provided level of 3 with 7 levels played gives 7, while a provided 0 with
        /// none played gives 1.
        /// </summary>
        private int ResolveDiscoveryProgressionLevel(int providedLevel)
        {
            int normalized = Mathf.Max(1, providedLevel);
            // A missing stats object or negative played count is treated as 0 levels played.
            int playedLevels = Mathf.Max(0, stats?.totalLevelsPlayed ?? 0);

            if (playedLevels <= 0)
            {
                return normalized;
            }

            // Keep discovery tier aligned with overall level progression.
            // If events were recorded before TrackLevelCompleted(), preserve at least played-level floor.
            return Mathf.Max(playedLevels, normalized);
        }

        /// <summary>
        /// Searches every loaded assembly for types named ES3 and ES3Settings, taking the first
        /// match of each, plus a nested Location type inside ES3.
        /// </summary>
        private static void EnsureEs3Reflection()
        {
            if (es3ReflectionInitialized)
            {
                return;
            }

            es3ReflectionInitialized = true;
            es3Type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ES3")).FirstOrDefault(t => t != null);
            es3SettingsType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ES3Settings")).FirstOrDefault(t => t != null);
            es3LocationType = es3Type?.GetNestedType("Location", BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Builds settings pointing at StatsEs3Path, preferring a constructor taking the path and
        /// an Enum array of locations set to File, then a path-only constructor; returns null if
        /// neither exists or construction throws.
        /// </summary>
        private static object CreateEs3Settings()
        {
            EnsureEs3Reflection();
            if (es3SettingsType == null)
            {
                return null;
            }

            try
            {
                if (es3LocationType != null)
                {
                    ConstructorInfo ctorWithLocationsEnum = es3SettingsType.GetConstructor(new[] { typeof(string), typeof(Enum[]) });
                    if (ctorWithLocationsEnum != null)
                    {
                        // Enum.Parse throws if Location has no File member, and the catch then
                        // returns null without trying the path-only constructor.
                        object fileValue = Enum.Parse(es3LocationType, "File");
                        Enum[] locations = new[] { (Enum)fileValue };
                        return ctorWithLocationsEnum.Invoke(new object[] { StatsEs3Path, locations });
                    }
                }

                ConstructorInfo ctorWithPath = es3SettingsType.GetConstructor(new[] { typeof(string) });
                if (ctorWithPath != null)
                {
                    return ctorWithPath.Invoke(new object[] { StatsEs3Path });
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Stats] ES3 settings creation failed: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Returns true only when an ES3 Save overload ran without throwing; false sends SaveStats
        /// to the JSON fallback.
        /// </summary>
        private bool TrySaveToEs3()
        {
            EnsureEs3Reflection();
            if (es3Type == null)
            {
                return false;
            }

            try
            {
                // Creates the saves folder before ES3 writes into it.
                string dir = Path.GetDirectoryName(StatsEs3Path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // May be null; the settings-based Save can still accept it because CanInvoke
                // allows null for reference parameters.
                object settings = CreateEs3Settings();

                // First tries a three-argument Save whose first parameter is a string and whose
                // third parameter's name contains ES3Settings, passing key, stats and settings.
                bool saved = InvokeGeneric(
                    es3Type,
                    "Save",
                    typeof(PlayerStatistics),
                    new object[] { StatsEs3Key, stats, settings },
                    p => p.Length == 3 && p[0].ParameterType == typeof(string) && p[2].Name.Contains("ES3Settings")
                );

                if (saved)
                {
                    // After a settings-based save, StoreCachedFile is also invoked with the same
                    // settings when ES3 exposes it.
                    InvokeStoreCachedFile(settings);
                    return true;
                }

                // Otherwise tries the overload whose third parameter is a string, passing the file
                // path directly.
                bool savedPath = InvokeGeneric(
                    es3Type,
                    "Save",
                    typeof(PlayerStatistics),
                    new object[] { StatsEs3Key, stats, StatsEs3Path },
                    p => p.Length == 3 && p[0].ParameterType == typeof(string) && p[2].ParameterType == typeof(string)
                );

                return savedPath;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Stats] ES3 save failed: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Tries three Load shapes in turn: key with settings, key with path, then key, null, a new
        /// default PlayerStatistics and settings; the first overload that runs without throwing
        /// decides the outcome, and a null or non-PlayerStatistics result ends the load as false
        /// without trying the next shape.
        /// </summary>
        private bool TryLoadFromEs3(out PlayerStatistics loaded)
        {
            loaded = null;
            EnsureEs3Reflection();
            if (es3Type == null)
            {
                return false;
            }

            // Without the ES3 file no load is attempted, so LoadStats moves on to the JSON file.
            if (!File.Exists(StatsEs3Path))
            {
                return false;
            }

            try
            {
                object settings = CreateEs3Settings();

                if (TryInvokeGenericWithResult(
                    es3Type,
                    "Load",
                    typeof(PlayerStatistics),
                    new object[] { StatsEs3Key, settings },
                    p => p.Length == 2 && p[0].ParameterType == typeof(string) && p[1].Name.Contains("ES3Settings"),
                    out object result))
                {
                    loaded = result as PlayerStatistics;
                    return loaded != null;
                }

                if (TryInvokeGenericWithResult(
                    es3Type,
                    "Load",
                    typeof(PlayerStatistics),
                    new object[] { StatsEs3Key, StatsEs3Path },
                    p => p.Length == 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(string),
                    out result))
                {
                    loaded = result as PlayerStatistics;
                    return loaded != null;
                }

                if (TryInvokeGenericWithResult(
                    es3Type,
                    "Load",
                    typeof(PlayerStatistics),
                    new object[] { StatsEs3Key, null, new PlayerStatistics(), settings },
                    p => p.Length == 4 && p[0].ParameterType == typeof(string) && p[3].Name.Contains("ES3Settings"),
                    out result))
                {
                    loaded = result as PlayerStatistics;
                    return loaded != null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and reported as false, so LoadStats falls back to
                // JSON.
                REPOConomyPlugin.Logger.LogWarning($"[Stats] ES3 load failed: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Looks up a public static StoreCachedFile with one parameter whose name contains
        /// settings, ignoring case, and invokes it if found; any exception is swallowed, so the
        /// save already reported as done still counts.
        /// </summary>
        private static void InvokeStoreCachedFile(object settings)
        {
            if (settings == null || es3Type == null)
            {
                return;
            }

            try
            {
                MethodInfo m = es3Type.GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .FirstOrDefault(mi => mi.Name == "StoreCachedFile"
                        && mi.GetParameters().Length == 1
                        && (mi.GetParameters()[0].Name ?? string.Empty).IndexOf("settings", StringComparison.OrdinalIgnoreCase) >= 0);
                m?.Invoke(null, new object[] { settings });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks the public static generic methods named methodName, skips those the filter or
        /// CanInvoke rejects, closes each candidate over genericArg and invokes it; an overload
        /// that throws, including from inside its own body, is skipped for the next, and false
        /// means none succeeded.
        /// </summary>
        private static bool InvokeGeneric(Type staticType, string methodName, Type genericArg, object[] args, Func<ParameterInfo[], bool> parameterFilter)
        {
            if (staticType == null)
            {
                return false;
            }

            MethodInfo[] methods = staticType.GetMethods(BindingFlags.Static | BindingFlags.Public);
            foreach (MethodInfo method in methods)
            {
                if (!method.IsGenericMethodDefinition || method.Name != methodName)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (!parameterFilter(parameters) || !CanInvoke(parameters, args))
                {
                    continue;
                }

                try
                {
                    MethodInfo generic = method.MakeGenericMethod(genericArg);
                    generic.Invoke(null, args);
                    return true;
                }
                catch
                {
                    // Try next overload.
                }
            }

            return false;
        }

        /// <summary>
        /// Same search as InvokeGeneric, but hands back the invoked method's return value through
        /// result, which stays null when false is returned.
        /// </summary>
        private static bool TryInvokeGenericWithResult(Type staticType, string methodName, Type genericArg, object[] args, Func<ParameterInfo[], bool> parameterFilter, out object result)
        {
            result = null;
            if (staticType == null)
            {
                return false;
            }

            MethodInfo[] methods = staticType.GetMethods(BindingFlags.Static | BindingFlags.Public);
            foreach (MethodInfo method in methods)
            {
                if (!method.IsGenericMethodDefinition || method.Name != methodName)
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (!parameterFilter(parameters) || !CanInvoke(parameters, args))
                {
                    continue;
                }

                try
                {
                    MethodInfo generic = method.MakeGenericMethod(genericArg);
                    result = generic.Invoke(null, args);
                    return true;
                }
                catch
                {
                    // Try next overload.
                }
            }

            return false;
        }

        /// <summary>
        /// Counts must match, null is accepted only for reference or Nullable parameter types, and
        /// every other argument must be an instance of its parameter type.
        /// </summary>
        private static bool CanInvoke(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
            {
                return false;
            }

            for (int i = 0; i < parameters.Length; i++)
            {
                object value = args[i];
                Type paramType = parameters[i].ParameterType;
                if (value == null)
                {
                    // For example a null passed where an int is expected rejects the overload,
                    // while a null for a string or object parameter passes.
                    if (paramType.IsValueType && Nullable.GetUnderlyingType(paramType) == null)
                    {
                        return false;
                    }

                    continue;
                }

                if (!paramType.IsInstanceOfType(value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
