/*
 * Keeps one string seed and derives eight System.Random streams from its hash: a general stream
 * plus one each for shop, level, map, enemy, valuable, truck and object rolls, each seeded with
 * the hash plus a fixed offset. The seed comes from the config, a fresh eight-character GUID
 * prefix, a remote host, or a per-save file. That file lets each level index and shop index keep
 * its seed across visits, and only the master client or single player takes those persistence
 * paths. A stream that is still unset triggers Initialize on first use, and each Reset method
 * rebuilds one stream from the current hash. A Harmony prefix replaces RunManager.SetRunLevel: it
 * resolves the level seed first, then picks the level with Unity's global random seeded from the
 * same hash.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Reflection;
using ExitGames.Client.Photon;

namespace REPOConomyMod
{
    /// <summary>
    /// CORE 3: Unified Deterministic Seed Manager
    /// Handles seed generation, storage, and synchronization across all game systems
    /// </summary>
    public static class REPOSeedManager
    {
        // Current seed (local or synced)
        public static string CurrentSeed { get; private set; } = "N/A";
        
        // Per-system random instances (initialized from master seed)
        private static System.Random _random;           // Master random (for general use)
        private static System.Random _shopRandom;       // Shop system
        private static System.Random _levelRandom;      // Level/Truck system
        private static System.Random _mapRandom;       // Map/Room system
        private static System.Random _enemyRandom;     // Enemy spawning
        private static System.Random _valuableRandom;  // Valuable/Cart system
        private static System.Random _truckRandom;     // Truck position
        private static System.Random _objectRandom;    // Objects (chairs, etc.)
        
        // Item seed sync (MasterClient generates, all clients use)
        public static Dictionary<ValuableObject, int> ItemSeeds = new Dictionary<ValuableObject, int>();
        /// <summary>
        /// Per-level tables of item and enemy-orb seeds, plus one scheduled orb seed.
        /// ResetValuableRandom clears all three when it rebuilds the valuable stream.
        /// </summary>
        public static Dictionary<EnemyParent, int> EnemyOrbSeeds = new Dictionary<EnemyParent, int>();
        public static int? ScheduledOrbSeed = null;
        
        // Deterministic hash function (consistent across all platforms)
        private static int GetDeterministicHashCode(string str)
        {
            // Two chains run over the string: hash1 takes the characters at even indexes and hash2
            // those at odd indexes. Each step multiplies by 33 through the shift-and-add, then
            // XORs in the character. The loop ends at the end of the string or at the first '\0'.
            // unchecked lets the arithmetic wrap instead of throwing, so the result depends only
            // on the characters.
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;

                int length = str.Length;
                for (int i = 0; i < length && str[i] != 0; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    if (i == length - 1 || str[i + 1] == 0)
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }

                // The odd-index chain is scaled by a fixed multiplier and added to the even-index
                // chain, again wrapping on overflow.
                return hash1 + hash2 * 1566083941;
            }
        }

        public static int GetCurrentHash()
        {
            // With level-based seeding, the hash covers the seed plus "_Lvl_" plus
            // levelsCompleted. For example, seed AB12CD34 after 2 completed levels hashes
            // "AB12CD34_Lvl_2", so one base seed gives each level its own streams. Without
            // level-based seeding, every level reuses the hash of the bare seed.
            if (REPOConfig.UseLevelBasedSeed.Value && RunManager.instance != null)
            {
                // In Shop, levelsCompleted is NOT incremented yet.
                // So we want the seed for the NEXT level.
                return GetDeterministicHashCode(CurrentSeed + "_Lvl_" + (RunManager.instance.levelsCompleted).ToString());
            }
            return GetDeterministicHashCode(CurrentSeed);
        }

        /// <summary>
        /// Initialize all random instances from master seed
        /// </summary>
        public static void Initialize()
        {
            // The seed is chosen in priority order: a fresh one when RandomizeSeedEachLevel is on;
            // otherwise the custom config seed when enabled and non-empty; otherwise a fresh
            // temporary one. Every stream is then rebuilt from it.
            string newSeed;
            
            // Check Toggle
            if (REPOConfig.RandomizeSeedEachLevel.Value)
            {
                // MODE: TRUE RANDOM (Level-to-Level/Level-to-Shop)
                // Generate NEW seed and store it in the config
                newSeed = Guid.NewGuid().ToString().Substring(0, 8).ToUpper();
                // In this mode the config always holds the last generated seed, overwriting any
                // custom value there.
                REPOConfig.CustomSeedValue.Value = newSeed;
                
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Generated NEW random seed: {newSeed}");
            }
            else
            {
                // MODE: USE CUSTOM OR PERSISTENT RANDOM
                if (REPOConfig.UseCustomSeed.Value && !string.IsNullOrEmpty(REPOConfig.CustomSeedValue.Value))
                {
                    newSeed = REPOConfig.CustomSeedValue.Value;
                    REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Using custom seed: {newSeed}");
                }
                else
                {
                    // Fallback or Startup
                    newSeed = Guid.NewGuid().ToString().Substring(0, 8).ToUpper();
                    // The temporary seed stays out of the config, so the next Initialize without a
                    // custom seed rolls again.
                    REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Generated temporary seed: {newSeed}");
                }
            }
            
            CurrentSeed = newSeed;
            int baseHash = GetCurrentHash();

            REPOConomyPlugin.Logger.LogInfo($"[SeedManager] ✅ Initialized all randoms with hash: {baseHash}");
            
            // Initialize all per-system randoms
            InitChannels(baseHash);
        }

        /// <summary>
        /// Every stream takes the same hash plus its own offset, so the streams differ from one
        /// another yet all reproduce from one seed. The Reset methods below repeat these exact
        /// offsets, so an offset changed here must also change there.
        /// </summary>
        private static void InitChannels(int seedHash)
        {
            _random = new System.Random(seedHash);
            _shopRandom = new System.Random(seedHash + 999);
            _levelRandom = new System.Random(seedHash + 1337);
            _mapRandom = new System.Random(seedHash + 777);
            _enemyRandom = new System.Random(seedHash + 666);
            _valuableRandom = new System.Random(seedHash + 555);
            _truckRandom = new System.Random(seedHash + 444);
            _objectRandom = new System.Random(seedHash + 333);
        }
        
        /// <summary>
        /// Apply a remembered seed and re-init all channels from it
        /// </summary>
        public static void ApplySeed(string seedValue)
        {
            // A blank or whitespace seed is ignored, and the current seed and streams stay as they
            // were.
            if (string.IsNullOrWhiteSpace(seedValue)) return;
            
            CurrentSeed = seedValue;
            
            InitChannels(GetCurrentHash());
            REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 📌 Applied remembered seed: {seedValue}");
        }

        // Mints a fresh random base seed and re-inits all the channels deterministically.
        // This is the single manually seeded source every run keys off.
        public static string MintRandomBase()
        {
            try
            {
                // The note about an ignored custom seed is logged at most once, because nothing
                // resets the flag after it is set.
                if (!customOverrideWarned)
                {
                    customOverrideWarned = true;
                    try 
                    { 
                        if (REPOConfig.UseCustomSeed.Value && !string.IsNullOrEmpty(REPOConfig.CustomSeedValue.Value))
                            REPOConomyPlugin.Logger.LogInfo("[SeedManager] ℹ️ Custom seed ignored while SeedPersistence is on (turn it off for fixed seeds).");
                    } 
                    catch { }
                }
                // Unlike the random-each-level path of Initialize, this seed is not written to the
                // config.
                string seed = Guid.NewGuid().ToString().Substring(0, 8).ToUpper();
                CurrentSeed = seed;
                InitChannels(GetCurrentHash());
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Minted fresh persistent seed: {seed}");
                return seed;
            }
            catch
            {
                // On any failure the seed falls back to the config rules of Initialize.
                Initialize();
                return CurrentSeed;
            }
        }
        
        // ==========================================
        // NETWORKING: REMOTE SEED SYNC
        // ==========================================
        public static void SetRemoteSeed(string seed)
        {
            CurrentSeed = seed;
            // As ApplySeed does: the hash includes the level suffix when level-based seeding is on,
            // so a received seed produces the same streams as when applied locally.
            InitChannels(GetCurrentHash());
            
            REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 📡 Received remote seed: {CurrentSeed}");
        }


        
        /// <summary>
        /// Load seed from config
        /// </summary>
        public static void LoadSeedFromConfig()
        {
            // Just set CurrentSeed without applying
            if (!string.IsNullOrEmpty(REPOConfig.CustomSeedValue.Value))
            {
                // Only CurrentSeed changes here. The streams keep their old state until
                // Initialize, ApplySeed or a Reset method rebuilds them.
                CurrentSeed = REPOConfig.CustomSeedValue.Value;
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 📖 Loaded seed from config: {CurrentSeed}");
            }
            else
            {
                CurrentSeed = "N/A";
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] ℹ️ No seed in config, using N/A");
            }
        }
        
        /// <summary>
        /// Check if seed should be reloaded from config (called before each game start)
        /// </summary>
        public static void ReloadFromConfigIfNeeded()
        {
            // Check if config seed is different from current seed
            string configSeed = REPOConfig.UseCustomSeed.Value ? REPOConfig.CustomSeedValue.Value : null;
            // Reinitializes only when custom seeding is on with a non-empty seed that differs from
            // the current one. Initialize still rolls a fresh seed instead if
            // RandomizeSeedEachLevel is on.
            if (REPOConfig.UseCustomSeed.Value && !string.IsNullOrEmpty(configSeed) && configSeed != CurrentSeed)
            {
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🔄 Seed changed in config: {CurrentSeed} -> {configSeed}, reinitializing...");
                Initialize();
            }
            // Also check if config was disabled
            else if (!REPOConfig.UseCustomSeed.Value && CurrentSeed != "N/A" && _random != null)
            {
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🔄 Use custom seed disabled, will regenerate on next init");
            }
        }
        
        // ==========================================
        // SYSTEM-SPECIFIC RANDOMS
        // ==========================================
        
        public static int TruckNext()
        {
            // The first call on an unset stream initializes every stream, not just this one.
            if (_truckRandom == null)
            {
                Initialize();
            }
            return _truckRandom.Next();
        }
        
        // Reset truck random to CurrentSeed's original state
        public static void ResetTruckRandom()
        {
            // With no real seed yet, Initialize picks one and rebuilds every stream. Otherwise
            // only this stream restarts, from hash plus 444 as in InitChannels, so it replays from
            // the start of the sequence for the current seed and level count.
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                _truckRandom = new System.Random(GetCurrentHash() + 444);
            }
        }
        
        public static int ShopNext()
        {
            if (_shopRandom == null)
            {
                Initialize();
            }
            return _shopRandom.Next();
        }
        
        // Reset shop random to CurrentSeed's original state
        public static void ResetShopRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The shop stream restarts from hash plus 999, matching its offset in
                // InitChannels.
                _shopRandom = new System.Random(GetCurrentHash() + 999);
            }
        }
        
        public static int LevelNext()
        {
            if (_levelRandom == null)
            {
                Initialize();
            }
            return _levelRandom.Next();
        }
        
        public static void ResetLevelRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The level stream restarts from hash plus 1337, matching its offset in
                // InitChannels.
                _levelRandom = new System.Random(GetCurrentHash() + 1337);
            }
        }
        
        public static int MapNext()
        {
            if (_mapRandom == null)
            {
                Initialize();
            }
            return _mapRandom.Next();
        }
        
        public static void ResetMapRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The map stream restarts from hash plus 777. SetRunLevel seeds Unity's random
                // with the same value.
                _mapRandom = new System.Random(GetCurrentHash() + 777);
            }
        }
        
        public static int EnemyNext()
        {
            if (_enemyRandom == null)
            {
                Initialize();
            }
            return _enemyRandom.Next();
        }
        
        public static void ResetEnemyRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The enemy stream restarts from hash plus 666, matching its offset in
                // InitChannels.
                _enemyRandom = new System.Random(GetCurrentHash() + 666);
            }
        }
        
        public static int ValuableNext()
        {
            if (_valuableRandom == null)
            {
                Initialize();
            }
            return _valuableRandom.Next();
        }
        
        public static void ResetValuableRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The valuable stream restarts from hash plus 555. The item and orb tables are
                // cleared only on this branch; the Initialize branch leaves them in place.
                _valuableRandom = new System.Random(GetCurrentHash() + 555);
                // Also clear item/orb seeds for new level
                ItemSeeds.Clear();
                EnemyOrbSeeds.Clear();
                ScheduledOrbSeed = null;
            }
        }
        
        public static void ResetObjectRandom()
        {
            if (string.IsNullOrEmpty(CurrentSeed) || CurrentSeed == "N/A")
            {
                Initialize();
            }
            else
            {
                // The object stream restarts from hash plus 333, matching its offset in
                // InitChannels.
                _objectRandom = new System.Random(GetCurrentHash() + 333);
            }
        }
        
        // ==========================================
        // GLOBAL RANDOM HELPERS
        // ==========================================
        
        public static int Range(int min, int max)
        {
            if (_random == null)
            {
                Initialize();
            }
            // An empty or reversed range returns min. Otherwise Next excludes max, so Range(0, 3)
            // yields 0, 1 or 2.
            if (min >= max) return min;
            return _random.Next(min, max);
        }
        
        public static float Range(float min, float max)
        {
            if (_random == null)
            {
                Initialize();
            }
            // NextDouble lies in [0, 1), so the result runs from min toward max. For example,
            // Range(2f, 4f) with a draw of 0.5 gives 3. This overload has no ordering guard like
            // the int one.
            return (float)(_random.NextDouble() * (max - min) + min);
        }
        
        public static float Value()
        {
            if (_random == null)
            {
                Initialize();
            }
            return (float)_random.NextDouble();
        }
        
        public static int ObjectRange(int min, int max)
        {
            if (_objectRandom == null)
            {
                Initialize();
            }
            // Same rule as the int Range, but drawn from the object stream.
            if (min >= max) return min;
            return _objectRandom.Next(min, max);
        }
        
        public static float ObjectRange(float min, float max)
        {
            if (_objectRandom == null)
            {
                Initialize();
            }
            return (float)(_objectRandom.NextDouble() * (max - min) + min);
        }
        
        public static int ObjectNext()
        {
            if (_objectRandom == null)
            {
                Initialize();
            }
            return _objectRandom.Next();
        }
        
        // ==========================================
        // PER-LEVEL / PER-SHOP SEED PERSISTENCE
        // ==========================================
        // Revisiting a ladder level or shop reuses its last saved seed instead of
        // rerolling. Entries allow different seeds per level, per shop, and per save.
        // Every roll decision lives on the MasterClient only.

        // Lobby host's startSeed for the next run (applied once at run start)
        public static string PendingLobbySeed { get; private set; } = null;
        /// <summary>
        /// Set by MintRandomBase after its one-time custom seed note.
        /// </summary>
        private static bool customOverrideWarned = false;

        private static bool SeedPersistenceOn()
        {
            // A failed config read counts as persistence being on.
            try { return REPOConfig.SeedPersistence.Value; } catch { return true; }
        }

        public static bool SeedPersistenceEnabled() { return SeedPersistenceOn(); }

        public static bool IsMasterClientOrSingleplayerForSeeds()
        {
            // Any failure counts as not being the host, which turns the persistence paths off.
            try { return SemiFunc.IsMasterClientOrSingleplayer(); } catch { return false; }
        }

        // Key for the CURRENT save file, made safe for use as a file name.
        private static string GetCurrentSaveKey()
        {
            try
            {
                // Reads StatsManager's non-public saveFileCurrent by reflection. A missing field,
                // a failed read, a non-string value or a blank name all give null.
                var fi = typeof(StatsManager).GetField("saveFileCurrent",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object v = fi == null ? null : fi.GetValue(StatsManager.instance);
                string current = v as string;
                if (!string.IsNullOrWhiteSpace(current))
                {
                    // Each character that is not allowed in file names becomes '_', so the key can
                    // name the seed file.
                    foreach (char c in System.IO.Path.GetInvalidFileNameChars()) current = current.Replace(c, '_');
                    if (!string.IsNullOrWhiteSpace(current)) return current;
                }
            }
            catch { }
            return null;
        }

        private static Dictionary<string, string> LoadSeedFile(string saveKey)
        {
            // Lines are kind|index|seed, and keys ignore case. For example, L|3|AB12CD34 loads as
            // key L|3 with seed AB12CD34. Lines with fewer than three parts or a blank seed are
            // skipped, extra '|' parts are dropped, and a later duplicate key overwrites an
            // earlier one.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = GetSeedsPath(saveKey);
                if (!System.IO.File.Exists(path)) return dict;
                string[] lines = System.IO.File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('|');
                    if (parts.Length < 3) continue;
                    if (string.IsNullOrWhiteSpace(parts[2])) continue;
                    dict[parts[0] + "|" + parts[1]] = parts[2];
                }
            }
            catch (Exception e)
            {
                // A read error logs a warning and returns the entries parsed before it failed.
                REPOConomyPlugin.Logger.LogWarning("[SeedManager] Failed to load seeds: " + e.Message);
            }
            return dict;
        }

        private static void SaveSeedDict(string saveKey, Dictionary<string, string> dict)
        {
            try
            {
                string path = GetSeedsPath(saveKey);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var lines = new List<string>();
                foreach (var kv in dict)
                {
                    // Blank seeds and keys without '|' are skipped, so every line written splits
                    // back into at least three parts on load.
                    if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                    string[] parts = kv.Key.Split('|');
                    if (parts.Length < 2) continue;
                    lines.Add(parts[0] + "|" + parts[1] + "|" + kv.Value);
                }
                // With no entries left, the file is deleted rather than left empty.
                if (lines.Count == 0)
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    return;
                }
                // The whole file is rewritten from the dictionary on each save.
                System.IO.File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning("[SeedManager] Failed to save seeds: " + e.Message);
            }
        }

        private static string GetSeedsPath(string saveKey)
        {
            // For example, save key Save1 maps to
            // persistentDataPath/REPOConomyPlus/Seeds/Save1.txt.
            return System.IO.Path.Combine(Application.persistentDataPath, "REPOConomyPlus", "Seeds", saveKey + ".txt");
        }

        // Seeds of the save key loaded last; switching saves reloads from that save's file.
        private static readonly Dictionary<string, string> rememberedSeeds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string rememberedSaveKey = null;

        private static Dictionary<string, string> GetSaveSeeds(string saveKey)
        {
            // A different save key, compared ignoring case, replaces the cache with that save's
            // file contents. The same key returns the cache without reading the disk.
            if (!string.Equals(rememberedSaveKey, saveKey, StringComparison.OrdinalIgnoreCase))
            {
                rememberedSaveKey = saveKey;
                rememberedSeeds.Clear();
                try
                {
                    foreach (var kv in LoadSeedFile(saveKey)) rememberedSeeds[kv.Key] = kv.Value;
                }
                catch (Exception e)
                {
                    REPOConomyPlugin.Logger.LogWarning("[SeedManager] Failed to load seeds: " + e.Message);
                }
            }
            return rememberedSeeds;
        }

        private static void SaveSeeds(string saveKey) { SaveSeedDict(saveKey, rememberedSeeds); }

        public static bool TryGetLevelSeed(string saveKey, int levelIndex, out string seed)
        {
            seed = null;
            try { return GetSaveSeeds(saveKey).TryGetValue("L|" + levelIndex, out seed) && !string.IsNullOrWhiteSpace(seed); }
            catch { return false; }
        }

        public static bool RememberLevelSeed(string saveKey, int levelIndex, string seed)
        {
            // A blank save key or seed stores nothing and returns false.
            if (string.IsNullOrWhiteSpace(saveKey) || string.IsNullOrWhiteSpace(seed)) return false;
            try
            {
                var dict = GetSaveSeeds(saveKey);
                string key = "L|" + levelIndex;
                string old;
                // A seed equal to the stored one, ignoring case, returns false and skips the
                // write. Otherwise the entry is set and the save's whole file is rewritten.
                if (dict.TryGetValue(key, out old) && string.Equals(old, seed, StringComparison.OrdinalIgnoreCase)) return false;
                dict[key] = seed;
                SaveSeeds(saveKey);
                return true;
            }
            catch { return false; }
        }

        public static bool TryGetShopSeed(string saveKey, int shopIndex, out string seed)
        {
            seed = null;
            try { return GetSaveSeeds(saveKey).TryGetValue("S|" + shopIndex, out seed) && !string.IsNullOrWhiteSpace(seed); }
            catch { return false; }
        }

        public static bool RememberShopSeed(string saveKey, int shopIndex, string seed)
        {
            if (string.IsNullOrWhiteSpace(saveKey) || string.IsNullOrWhiteSpace(seed)) return false;
            try
            {
                var dict = GetSaveSeeds(saveKey);
                string key = "S|" + shopIndex;
                string old;
                // Same unchanged-seed check as for levels, under the "S|" prefix.
                if (dict.TryGetValue(key, out old) && string.Equals(old, seed, StringComparison.OrdinalIgnoreCase)) return false;
                dict[key] = seed;
                SaveSeeds(saveKey);
                return true;
            }
            catch { return false; }
        }

        // Fresh shop roll: mints a new base seed.
        public static bool TryMintFreshShopSeed()
        {
            // Minting happens only on the host or in single player with persistence on. In every
            // other case it returns false and the seed stays as it was.
            if (!SeedPersistenceOn() || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            try
            {
                MintRandomBase();
                REPOConomyPlugin.Logger.LogInfo("[SeedManager] 🎲 Shop mints fresh base seed '" + CurrentSeed + "'");
                return true;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[SeedManager] Fresh shop seed failed: " + ex.Message);
                return false;
            }
        }

        // Called on the lobby host. Mints a seed and writes it to the config,
        // which makes it the host's default.
        public static void GenerateLobbySeed()
        {
            if (!SeedPersistenceOn() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                // The seed becomes the current seed, the config default, and the pending lobby
                // seed. ResolveLevelSeed uses that pending seed for the first level index that has
                // no remembered seed.
                PendingLobbySeed = Guid.NewGuid().ToString().Substring(0, 8).ToUpper();
                CurrentSeed = PendingLobbySeed;
                REPOConfig.CustomSeedValue.Value = PendingLobbySeed;
                InitChannels(GetCurrentHash());
                REPOConomyPlugin.Logger.LogInfo("[SeedManager] 🏟️ Lobby generated new seed: " + PendingLobbySeed);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[SeedManager] Lobby seed failed: " + ex.Message);
            }
        }

        // Called when a level is chosen.
        // Resolution order: remembered per-level seed -> pending lobby seed -> fresh roll.
        public static void ResolveLevelSeed()
        {
            // Without persistence or the host role, the seed falls back to the config rules of
            // Initialize. The same happens when no save key is found.
            if (!SeedPersistenceOn() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                Initialize();
                return;
            }
            string saveKey = GetCurrentSaveKey();
            if (string.IsNullOrWhiteSpace(saveKey))
            {
                Initialize();
                return;
            }
            // The level index is levelsCompleted, so each stage of a save's run gets its own
            // entry. If reading it fails, 0 is used.
            int levelIndex = 0;
            try { levelIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0; } catch { }

            string remembered;
            // A remembered seed wins. For example, level 2 stored as AB12CD34 is applied again,
            // and with level-based seeding it hashes "AB12CD34_Lvl_2" as before.
            if (TryGetLevelSeed(saveKey, levelIndex, out remembered) && !string.IsNullOrWhiteSpace(remembered))
            {
                ApplySeed(remembered);
                PendingLobbySeed = null; // remembered level seed takes priority; drop the unconsumed first-run seed
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 📌 Level {levelIndex} takes remembered seed '{remembered}' (save '{saveKey}')");
                return;
            }

            if (!string.IsNullOrWhiteSpace(PendingLobbySeed))
            {
                string lobby = PendingLobbySeed;
                PendingLobbySeed = null;
                ApplySeed(lobby);
                // The lobby seed is stored for this level, so a later visit to the same index
                // reuses it.
                RememberLevelSeed(saveKey, levelIndex, lobby);
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🏟️ Level {levelIndex} takes lobby seed '{lobby}' (save '{saveKey}')");
                return;
            }

            MintRandomBase();
            // A freshly minted seed is stored as well, so this level index repeats it on return.
            try { RememberLevelSeed(saveKey, levelIndex, CurrentSeed); } catch { }
            REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Level {levelIndex} fresh seed '{CurrentSeed}' remembered (save '{saveKey}')");
        }

        // Returns true if a remembered shop seed was applied.
        public static bool ResolveShopSeed()
        {
            // Returns false and leaves the seed alone when persistence is off, this is not the
            // host, no save key exists, or no shop seed is stored.
            if (!SeedPersistenceOn() || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            string saveKey = GetCurrentSaveKey();
            if (string.IsNullOrWhiteSpace(saveKey)) return false;
            int levelIndex = 0;
            try { levelIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0; } catch { }
            string remembered;
            // Shops use the same levelsCompleted index as levels but keep separate entries under
            // the "S|" prefix.
            if (TryGetShopSeed(saveKey, levelIndex, out remembered) && !string.IsNullOrWhiteSpace(remembered))
            {
                CurrentSeed = remembered; // no Initialize() — UseCustomSeed stays off, so a later level still rerolls
                // Only the shop stream is rebuilt from the remembered seed. The other streams keep
                // draws from the earlier seed until they are reset or reinitialized.
                ResetShopRandom();
                REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 📌 Shop {levelIndex} takes remembered seed '{remembered}' (save '{saveKey}')");
                return true;
            }
            return false;
        }

        public static void RememberCurrentShopSeed()
        {
            if (!SeedPersistenceOn() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                string saveKey = GetCurrentSaveKey();
                if (string.IsNullOrWhiteSpace(saveKey)) return;
                int levelIndex = 0;
                try { levelIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0; } catch { }
                // A log line appears only when a new or changed seed was actually written.
                if (RememberShopSeed(saveKey, levelIndex, CurrentSeed))
                    REPOConomyPlugin.Logger.LogInfo($"[SeedManager] 🎲 Shop {levelIndex} fresh seed '{CurrentSeed}' remembered (save '{saveKey}')");
            }
            catch { }
        }

        public static string CurrentSaveKeyForSeeds() { return GetCurrentSaveKey(); }
    }

    // ==========================================
    // RUNMANAGER PATCHES - Use deterministic level selection
    // ==========================================
    [HarmonyPatch(typeof(RunManager))]
    public static class RunManagerSeededPatch
    {
        /// <summary>
        /// The prefix replaces SetRunLevel entirely, choosing the next level from the resolved
        /// seed.
        /// </summary>
        [HarmonyPatch("SetRunLevel")]
        [HarmonyPrefix]
        public static bool SetRunLevelPrefix(RunManager __instance)
        {
            // In a shop the seed is left alone. Elsewhere the level seed is resolved first, so the
            // hash below already reflects it.
            if (!SemiFunc.RunIsShop())
                REPOSeedManager.ResolveLevelSeed();

            ValuableDirectorSeededPatch.ResetCache();

            // Do NOT re-initialize seed here; trust ApplySeed/Initialize results.
            int baseHash = REPOSeedManager.GetCurrentHash() + 777;
            // Unity's global random is seeded with the hash plus 777, the map stream's offset. The
            // level pick and any later UnityEngine.Random draws therefore follow from the seed.
            UnityEngine.Random.InitState(baseHash);

            System.Collections.Generic.List<Level> levels = GetField<System.Collections.Generic.List<Level>>(__instance, "levels");
            Level previousLevel = GetField<Level>(__instance, "previousRunLevel");

            // With an empty list, levelCurrent stays as it was.
            if (levels.Count > 0)
            {
                bool randomizeLevel = REPOConfig.RandomizeSeedEachLevel.Value;
                if (randomizeLevel)
                {
                    // MODE: RANDOM (New Seed Each Level)
                    // Retry until we find a level != previous
                    Level nextLevel = previousLevel;
                    // Up to 50 draws are made to avoid the previous level. If every draw matches,
                    // as with a single-level list equal to the previous level, that level is kept.
                    for (int i = 0; nextLevel == previousLevel && i < 50; i++)
                    {
                        int randomIndex = UnityEngine.Random.Range(0, levels.Count);
                        nextLevel = levels[randomIndex];
                    }
                    __instance.levelCurrent = nextLevel;
                }
                else
                {
                    // MODE: DETERMINISTIC (Fixed Seed per Run)
                    // Ignore previous level check.
                    // If seed is same, result is same. If seed changes, result changes.
                    int levelIndex = UnityEngine.Random.Range(0, levels.Count);
                    // A single draw from the freshly seeded generator, so the same hash and list
                    // always give the same level, even a repeat of the previous one.
                    __instance.levelCurrent = levels[levelIndex];
                    REPOConomyPlugin.Logger.LogInfo("[SetRunLevel] Deterministic mode: Ignoring previousRunLevel check.");
                }
                
                REPOConomyPlugin.Logger.LogInfo($"[SetRunLevel] Selected level: {__instance.levelCurrent.name} " +
                    $"(Seed logic: {(randomizeLevel ? "Random (Avoid Previous)" : "Deterministic (Ignore Previous)")}, Seed: {baseHash})");
            }

            // Returning false stops the original SetRunLevel from running.
            return false;
        }

        /// <summary>
        /// Looks the field up by name on the object's runtime type through AccessTools, then casts
        /// its value to T.
        /// </summary>
        private static T GetField<T>(object instance, string fieldName)
        {
            var field = AccessTools.Field(instance.GetType(), fieldName);
            return (T)field.GetValue(instance);
        }
    }

}
