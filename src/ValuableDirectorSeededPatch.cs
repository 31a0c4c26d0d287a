/*
 * Replaces the host's valuable setup coroutine with a copy that reseeds Unity's global random
 * generator before each choice, so that, given the same seed sequence, loot, volumes and cosmetic
 * objects are chosen in the same order. The prefix resets both seed managers' streams and returns
 * a coroutine. That coroutine computes per-size caps from difficulty curves, scales them, fills
 * and sorts prefab pools, sorts and shuffles volumes, and spawns one volume per frame. All private
 * director state is read and written by field name through reflection helpers. In multiplayer it
 * then broadcasts target counts by RPC and waits on shared ready counters before marking setup
 * complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOConomyMod
{
    // ---- Main Patch ----
    // Loot items system is reconstructed based on SetupHost and SpawnValuable:
    // 1. 7 lists hold prefabs: tinyValuables/smallValuables/mediumValuables/bigValuables/wideValuables/tallValuables/veryTallValuables
    // 2. Each list is sorted by prefab resource path or prefab name (fix inconsistent items)
    // 3. Volumes are also sorted by position (fix inconsistent spawn positions)
    // 4. Random.InitState(REPOSeedManager.ValuableNext()) called in SpawnValuable Prefix

    [HarmonyPatch(typeof(ValuableDirector))]
    public static class ValuableDirectorSeededPatch
    {
        public static void ResetCache() { }

        // ---- Patch SetupHost: fully rewrite return IEnumerator ----
        [HarmonyPatch("SetupHost")]
        [HarmonyPrefix]
        public static bool SetupHostPrefix(ValuableDirector __instance, ref IEnumerator __result)
        {
            // Reset seeds
            REPOSeedManager.ResetValuableRandom();
            // Both resets happen before the replacement coroutine is created, so every ObjectNext,
            // ObjectRange and ValuableNext call made during this setup comes after them.
            REPOSeedManager.ResetObjectRandom();

            // Replace return IEnumerator with custom IEnumerator
            __result = SetupHostReplacement(__instance);
            // Returning false makes Harmony skip the original SetupHost, so the caller starts the
            // coroutine assigned to __result instead of the director's own.
            return false; // skip original method
        }

        // Replaced SetupHost: full logic but with assured determinism
        static IEnumerator SetupHostReplacement(ValuableDirector vd)
        {
            // --- 1. Determine total valuable amount ---
            if (SemiFunc.RunGetDifficultyMultiplier2() > 0f && !SemiFunc.RunIsArena())
            {
                // Curve set 2 is used only when its multiplier is positive and the run is not the
                // arena; otherwise curve set 1 applies.
                float mult = SemiFunc.RunGetDifficultyMultiplier2();
                // The (float) cast stores a float in totalMaxValue, matching the GetField<float>
                // read in ApplyMapValueScaling; curve outputs are rounded first, and
                // Mathf.RoundToInt sends halves to the even integer, e.g. 12.5 becomes 12.
                SetField(vd, "totalMaxValue", (float)Mathf.RoundToInt(vd.totalMaxValueCurve2.Evaluate(mult)));
                SetField(vd, "tinyMaxAmount", Mathf.RoundToInt(vd.tinyMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "smallMaxAmount", Mathf.RoundToInt(vd.smallMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "mediumMaxAmount", Mathf.RoundToInt(vd.mediumMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "bigMaxAmount", Mathf.RoundToInt(vd.bigMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "wideMaxAmount", Mathf.RoundToInt(vd.wideMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "tallMaxAmount", Mathf.RoundToInt(vd.tallMaxAmountCurve2.Evaluate(mult)));
                SetField(vd, "veryTallMaxAmount", Mathf.RoundToInt(vd.veryTallMaxAmountCurve2.Evaluate(mult)));
            }
            else
            {
                float mult = SemiFunc.RunGetDifficultyMultiplier1();
                // The arena evaluates curve set 1 at the fixed point 0.75, whatever the run
                // difficulty.
                if (SemiFunc.RunIsArena())
                    mult = 0.75f;

                SetField(vd, "totalMaxValue", (float)Mathf.RoundToInt(vd.totalMaxValueCurve1.Evaluate(mult)));
                SetField(vd, "tinyMaxAmount", Mathf.RoundToInt(vd.tinyMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "smallMaxAmount", Mathf.RoundToInt(vd.smallMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "mediumMaxAmount", Mathf.RoundToInt(vd.mediumMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "bigMaxAmount", Mathf.RoundToInt(vd.bigMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "wideMaxAmount", Mathf.RoundToInt(vd.wideMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "tallMaxAmount", Mathf.RoundToInt(vd.tallMaxAmountCurve1.Evaluate(mult)));
                SetField(vd, "veryTallMaxAmount", Mathf.RoundToInt(vd.veryTallMaxAmountCurve1.Evaluate(mult)));
            }

            // --- 2. Determine valuable presets (from level data) ---
            // Scaling the max values according to level progress and events

            ApplyMapValueScaling(vd);
            // Arena: reduce the amounts
            if (SemiFunc.RunIsArena())

            {
                // Integer division truncates, so a tiny cap of 7 becomes 2 and a total of 9
                // becomes 4; these cuts run after ApplyMapValueScaling and so divide the already
                // scaled caps.
                SetField(vd, "totalMaxAmount", GetField<int>(vd, "totalMaxAmount") / 2);
                SetField(vd, "tinyMaxAmount", GetField<int>(vd, "tinyMaxAmount") / 3);
                SetField(vd, "smallMaxAmount", GetField<int>(vd, "smallMaxAmount") / 3);
                SetField(vd, "mediumMaxAmount", GetField<int>(vd, "mediumMaxAmount") / 3);
                SetField(vd, "bigMaxAmount", GetField<int>(vd, "bigMaxAmount") / 3);
                SetField(vd, "wideMaxAmount", GetField<int>(vd, "wideMaxAmount") / 2);
                SetField(vd, "tallMaxAmount", GetField<int>(vd, "tallMaxAmount") / 2);
                SetField(vd, "veryTallMaxAmount", GetField<int>(vd, "veryTallMaxAmount") / 2);
            }

            // Clear lists
            ClearLists(vd);

            // Fill from level presets
            LevelGenerator levelGen = LevelGenerator.Instance;

            // Pools are cleared and then refilled from every preset of the current level; a prefab
            // listed by two presets appears twice and is therefore twice as likely to be picked by
            // index later.
            foreach (LevelValuables preset in levelGen.Level.ValuablePresets)
            {
                GetList<PrefabRef>(vd, "tinyValuables").AddRange(preset.tiny);
                GetList<PrefabRef>(vd, "smallValuables").AddRange(preset.small);
                GetList<PrefabRef>(vd, "mediumValuables").AddRange(preset.medium);
                GetList<PrefabRef>(vd, "bigValuables").AddRange(preset.big);
                GetList<PrefabRef>(vd, "wideValuables").AddRange(preset.wide);
                GetList<PrefabRef>(vd, "tallValuables").AddRange(preset.tall);
                GetList<PrefabRef>(vd, "veryTallValuables").AddRange(preset.veryTall);
            }

            // ---------------------------------------------------------
            //  Level Glitch Injection Logic
            // ---------------------------------------------------------
            if (REPOEventManager.LevelGlitch && SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Injection runs only on the master client or in single player, and any exception
                // is logged and swallowed, so setup continues with whatever was added before the
                // failure.
                try
                {
                    REPOConomyPlugin.Logger.LogInfo("[LevelGlitch] 👾 Initializing Glitch... Injecting ALL items into pool.");

                    // 🔴 Critical: Scan ALL LevelValuables assets in the game (including disabled maps & hidden rooms)
                    LevelValuables[] allDefinitions = Resources.FindObjectsOfTypeAll<LevelValuables>();

                    // FindObjectsOfTypeAll also returns loaded assets that are not in the scene,
                    // so presets of other levels can be merged; the array's order is not relied on
                    // because every pool is sorted by key afterwards.
                    if (allDefinitions != null && allDefinitions.Length > 0)
                    {
                        int injectedSources = 0;
                        foreach (var def in allDefinitions)
                        {
                            // Skip null or already inserted assets
                            if (def == null || levelGen.Level.ValuablePresets.Contains(def)) continue;

                            // Add items of all sizes from this map creator into the pool
                            if (def.tiny != null) GetList<PrefabRef>(vd, "tinyValuables").AddRange(def.tiny);
                            // Each size list is null-checked on its own, so a preset that lacks
                            // one size still contributes its other sizes.
                            if (def.small != null) GetList<PrefabRef>(vd, "smallValuables").AddRange(def.small);
                            if (def.medium != null) GetList<PrefabRef>(vd, "mediumValuables").AddRange(def.medium);
                            if (def.big != null) GetList<PrefabRef>(vd, "bigValuables").AddRange(def.big);
                            if (def.wide != null) GetList<PrefabRef>(vd, "wideValuables").AddRange(def.wide);
                            if (def.tall != null) GetList<PrefabRef>(vd, "tallValuables").AddRange(def.tall);
                            if (def.veryTall != null) GetList<PrefabRef>(vd, "veryTallValuables").AddRange(def.veryTall);

                            // Counts merged presets, not items; the count only feeds the log line
                            // below.
                            injectedSources++;
                        }
                        REPOConomyPlugin.Logger.LogInfo($"[LevelGlitch] 🧬 Injected presets from {injectedSources} additional sources. Loot pool is now corrupted/expanded!");
                    }
                    else
                    {
                        REPOConomyPlugin.Logger.LogWarning("[LevelGlitch] No LevelValuables found in Resources!");
                    }
                }
                catch (Exception ex)
                {
                    REPOConomyPlugin.Logger.LogError($"[LevelGlitch] Error: {ex.Message}");
                }
            }
            // ---------------------------------------------------------

            // --- 3. Sort lists (✅ Core reproducibility fix) ---
            SortPrefabsList(vd, "tinyValuables");
            SortPrefabsList(vd, "smallValuables");
            SortPrefabsList(vd, "mediumValuables");
            SortPrefabsList(vd, "bigValuables");
            SortPrefabsList(vd, "wideValuables");
            SortPrefabsList(vd, "tallValuables");
            SortPrefabsList(vd, "veryTallValuables");

            // ---- 3b. Sort volumes by position (✅ Fix spawn position inconsistency) ----
            List<ValuableVolume> allVolumes = UnityEngine.Object.FindObjectsOfType<ValuableVolume>().ToList();
            // Volumes are ordered by world x, then y, then z, and finally by name with ordinal
            // comparison, so the starting order does not depend on the order in which
            // FindObjectsOfType returns them; the seeded shuffle then permutes this fixed order.
            allVolumes.Sort((a, b) =>
            {
                int result = a.transform.position.x.CompareTo(b.transform.position.x);
                if (result != 0) return result;
                result = a.transform.position.y.CompareTo(b.transform.position.y);
                if (result != 0) return result;
                result = a.transform.position.z.CompareTo(b.transform.position.z);
                if (result != 0) return result;
                return string.Compare(a.name, b.name, StringComparison.Ordinal);
            });

            // Each size list is rebuilt from the sorted list and written back into the director,
            // replacing the list it held; Where keeps the sorted order within each size.
            SetList(vd, "tinyVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Tiny).ToList());
            SetList(vd, "smallVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Small).ToList());
            SetList(vd, "mediumVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Medium).ToList());
            SetList(vd, "bigVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Big).ToList());
            SetList(vd, "wideVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Wide).ToList());
            SetList(vd, "tallVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.Tall).ToList());
            SetList(vd, "veryTallVolumes", allVolumes.Where(x => x.VolumeType == ValuableVolume.Type.VeryTall).ToList());

            // Shuffle volumes using seeded random
            ShuffleListWithSeed<ValuableVolume>(vd, "tinyVolumes");
            // Each shuffle call draws its own seed from REPOSeedManager.ObjectRange, in this fixed
            // order of sizes; a list with one or no volume returns before drawing, so the number
            // of seed draws depends on how many sizes have two or more volumes.
            ShuffleListWithSeed<ValuableVolume>(vd, "smallVolumes");
            ShuffleListWithSeed<ValuableVolume>(vd, "mediumVolumes");
            ShuffleListWithSeed<ValuableVolume>(vd, "bigVolumes");
            ShuffleListWithSeed<ValuableVolume>(vd, "wideVolumes");
            ShuffleListWithSeed<ValuableVolume>(vd, "tallVolumes");
            ShuffleListWithSeed<ValuableVolume>(vd, "veryTallVolumes");

            // --- 4. Handle debug mode ---
            string valuableDebug = GetField<object>(vd, "valuableDebug").ToString();
            // In debug mode All, each size cap becomes the size's volume count, the total cap
            // becomes the number of volumes found, and the value cap becomes 99999.
            if (valuableDebug == "All")
            {
                SetField(vd, "totalMaxAmount", allVolumes.Count);
                SetField(vd, "totalMaxValue", 99999f);
                SetField(vd, "tinyMaxAmount", GetList<ValuableVolume>(vd, "tinyVolumes").Count);
                SetField(vd, "smallMaxAmount", GetList<ValuableVolume>(vd, "smallVolumes").Count);
                SetField(vd, "mediumMaxAmount", GetList<ValuableVolume>(vd, "mediumVolumes").Count);
                SetField(vd, "bigMaxAmount", GetList<ValuableVolume>(vd, "bigVolumes").Count);
                SetField(vd, "wideMaxAmount", GetList<ValuableVolume>(vd, "wideVolumes").Count);
                SetField(vd, "tallMaxAmount", GetList<ValuableVolume>(vd, "tallVolumes").Count);
                SetField(vd, "veryTallMaxAmount", GetList<ValuableVolume>(vd, "veryTallVolumes").Count);
            }
            // This check runs after the All branch, so a level with no presets ends with every cap
            // at zero even in debug mode All, and the spawn loop below does not iterate.
            if (valuableDebug == "None" || levelGen.Level.ValuablePresets.Count <= 0)
            {
                SetField(vd, "totalMaxAmount", 0);
                SetField(vd, "tinyMaxAmount", 0);
                SetField(vd, "smallMaxAmount", 0);
                SetField(vd, "mediumMaxAmount", 0);
                SetField(vd, "bigMaxAmount", 0);
                SetField(vd, "wideMaxAmount", 0);
                SetField(vd, "tallMaxAmount", 0);
                SetField(vd, "veryTallMaxAmount", 0);
            }

            // --- 5. Loop Spawning ---
            SetField(vd, "valuableTargetAmount", 0);

            // The seven parallel arrays below share one index per size, 0 for tiny through 6 for
            // very tall; names is read only for its length, and volumeIndex counts the volumes of
            // each size already used.
            string[] names = new string[] { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "Very Tall" };
            int[] volumeIndex = new int[7];
            // Size caps are copied once here, so field changes during the loop do not move them,
            // while the total cap is reread on every pass of the while loop.
            int[] maxAmount = new int[]
            {
            GetField<int>(vd, "tinyMaxAmount"), GetField<int>(vd, "smallMaxAmount"),
            GetField<int>(vd, "mediumMaxAmount"), GetField<int>(vd, "bigMaxAmount"),
            GetField<int>(vd, "wideMaxAmount"), GetField<int>(vd, "tallMaxAmount"),
            GetField<int>(vd, "veryTallMaxAmount")
            };

            List<ValuableVolume>[] volumes = new List<ValuableVolume>[]
            {
            GetList<ValuableVolume>(vd, "tinyVolumes"), GetList<ValuableVolume>(vd, "smallVolumes"),
            GetList<ValuableVolume>(vd, "mediumVolumes"), GetList<ValuableVolume>(vd, "bigVolumes"),
            GetList<ValuableVolume>(vd, "wideVolumes"), GetList<ValuableVolume>(vd, "tallVolumes"),
            GetList<ValuableVolume>(vd, "veryTallVolumes")
            };

            // Paths of the lists loot can spawn from
            string[] paths = new string[]
            {
            GetField<string>(vd, "tinyPath"), GetField<string>(vd, "smallPath"),
            GetField<string>(vd, "mediumPath"), GetField<string>(vd, "bigPath"),
            GetField<string>(vd, "widePath"), GetField<string>(vd, "tallPath"),
            GetField<string>(vd, "veryTallPath")
            };

            // The chances act as weights in the category draw below.
            int[] spawnChances = new int[]
            {
            vd.tinyChance, vd.smallChance, vd.mediumChance,
            vd.bigChance, vd.wideChance, vd.tallChance, vd.veryTallChance
            };
            List<PrefabRef>[] valuables = new List<PrefabRef>[]
            {
            GetList<PrefabRef>(vd, "tinyValuables"), GetList<PrefabRef>(vd, "smallValuables"),
            GetList<PrefabRef>(vd, "mediumValuables"), GetList<PrefabRef>(vd, "bigValuables"),
            GetList<PrefabRef>(vd, "wideValuables"), GetList<PrefabRef>(vd, "tallValuables"),
            GetList<PrefabRef>(vd, "veryTallValuables")
            };



            // --- 5. Loop Spawning (The Core Fix) ---
            int totalSpawned = 0;

            // Each pass uses one volume; totalSpawned grows even when the chosen pool is empty and
            // nothing spawns, so the total cap counts used volumes rather than spawned items.
            while (totalSpawned < GetField<int>(vd, "totalMaxAmount"))
            {
                // Step 1: Determine WHICH category (size) we want
                float bestScore = -1f;
                int selectedCategoryIdx = -1;

                // Reseeding before every category draw makes each pick depend on the seed it
                // receives, not on how many random values other code consumed since the previous
                // pick.
                UnityEngine.Random.InitState(REPOSeedManager.ObjectNext());

                for (int i = 0; i < names.Length; i++)
                {
                    // Check if there is capacity and volume index is valid
                    if (volumeIndex[i] < maxAmount[i] && volumeIndex[i] < volumes[i].Count)
                    {
                        // Weighted random choice preference,but purely for volume/category selection this is fine.
                        // Select Category with highest weighted score
                        int score = UnityEngine.Random.Range(0, spawnChances[i]);
                        // A size is open only while it is under its cap and has unused volumes;
                        // each open size draws a value in [0, chance) and the highest wins, and
                        // the strict > keeps the earlier size on ties. With chances 10 and 5 and
                        // draws of 3 and 4, the second size wins.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            selectedCategoryIdx = i;
                        }
                    }
                }

                // No size has both cap room and an unused volume left, so spawning stops even if
                // totalSpawned is still below the total cap.
                if (selectedCategoryIdx == -1)
                {
                    break; // No valid categories left relative to limits
                }

                // Step 2: Prepare for Spawn
                ValuableVolume selectedVolume = volumes[selectedCategoryIdx][volumeIndex[selectedCategoryIdx]];
                // poolIdx starts as the volume's own size and changes only when shuffled loot
                // picks another pool.
                int poolIdx = selectedCategoryIdx;

                // Shuffled loot logic
                // If ShuffledLoot is active, we ignore the category chosen above and pick a 
                // random item from ANY valid pool that is compatible with the volume size.
                if (REPOEventManager.ShuffledLoot)
                {
                    // This reseed adds one ObjectNext call per pass, and only while shuffled loot
                    // is active.
                    UnityEngine.Random.InitState(REPOSeedManager.ObjectNext());

                    // Find all valid pools (where list is not empty)
                    List<int> validPoolIndices = new List<int>();
                    // Only pools at or below the chosen size index are candidates, each equally
                    // likely if not empty: for Medium (index 2), those are the tiny, small and
                    // medium pools.
                    for (int i = 0; i <= selectedCategoryIdx; i++)
                    {
                        if (valuables[i].Count > 0)
                            validPoolIndices.Add(i);
                    }

                    // If every candidate pool is empty, poolIdx keeps the chosen size and the
                    // count check below skips the spawn.
                    if (validPoolIndices.Count > 0)
                    {
                        poolIdx = validPoolIndices[UnityEngine.Random.Range(0, validPoolIndices.Count)];
                    }
                }

                // Get the items from the chosen pool
                List<PrefabRef> availableItems = valuables[poolIdx];

                // An empty pool spawns nothing, but the volume is still consumed by the increment
                // below.
                if (availableItems.Count > 0)
                {
                    // Items are picked uniformly by index from the sorted pool, so the pick
                    // depends only on the seed and the pool's order and contents.
                    UnityEngine.Random.InitState(REPOSeedManager.ObjectNext());

                    // The visual range might come from the Volume, but the ITEM comes from the Pool
                    PrefabRef valuable = availableItems[UnityEngine.Random.Range(0, availableItems.Count)];

                    // Spawn
                    SpawnMethod(vd, valuable, selectedVolume);
                }

                // Advance the index for the category we checked a volume from
                volumeIndex[selectedCategoryIdx]++;

                // Yielding once per pass spreads the spawning over frames, one volume per frame.
                yield return null;
                totalSpawned++;
            }

            // Sync target amount
            if (GameManager.instance.gameMode == 1)
            {
                // The exact (string, RpcTarget, object[]) overload is invoked through reflection;
                // the inner object[] is the params argument array, carrying the target amount as
                // the single RPC argument to all clients.
                AccessTools.Method(typeof(PhotonView), "RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) })
                    .Invoke(vd.GetComponent<PhotonView>(), new object[] { "ValuablesTargetSetRPC", RpcTarget.All, new object[] { GetField<int>(vd, "valuableTargetAmount") } });
            }

            // The host adds itself to the ready counter and then polls every 0.1 seconds until the
            // counter reaches the room's player count; this method makes only the host's
            // increment.
            int valuableSpawnReady = GetField<int>(vd, "valuableSpawnPlayerReady");
            SetField(vd, "valuableSpawnPlayerReady", valuableSpawnReady + 1);
            while (GameManager.instance.gameMode == 1 && GetField<int>(vd, "valuableSpawnPlayerReady") < PhotonNetwork.CurrentRoom.PlayerCount)
            {
                yield return new WaitForSeconds(0.1f);
            }

            // --- 6. Cosmetic World Object ---
            SetField(vd, "cosmeticWorldObjectTargetAmount", 0);

            object cosmeticDebugObj = GetField<object>(vd, "cosmeticWorldObjectDebug");
            // A null debug field is treated as Normal.
            string cosmeticDebug = cosmeticDebugObj != null ? cosmeticDebugObj.ToString() : "Normal";

            if (cosmeticDebug == "Normal" && SemiFunc.RunIsLevel())
            {
                // The loop includes its upper bound, so it runs cwoLevelLoopsClamped + 1 times;
                // passes below cwoLevelLoops use t = 1, and later passes use the progress through
                // the current loop.
                int cwoLevelLoops = vd.CosmeticWorldObjectLevelLoopsGet();
                int cwoLevelLoopsClamped = vd.CosmeticWorldObjectLevelLoopsClampedGet();
                for (int loop = 0; loop <= cwoLevelLoopsClamped; loop++)
                {
                    // Example: with 7 levels completed and a loop length of 5, the integer modulo
                    // gives 2, and only then does the float division give t = 2 / 5 = 0.4.
                    float t = loop < cwoLevelLoops ? 1f : (float)(RunManager.instance.levelsCompleted % vd.cosmeticWorldObjectsLevelLoop) / vd.cosmeticWorldObjectsLevelLoop;
                    int baseChance = Mathf.RoundToInt(vd.cosmeticWorldObjectsSpawnCurve.Evaluate(t) * 100f);
                    int badLuck = GetField<int>(RunManager.instance, "cosmeticWorldObjectBadLuckCount");
                    // The curve value becomes a percentage (0.35 gives 35), and each recorded miss
                    // adds 20, so 2 misses turn 35 into 75; at 100 or more the roll below always
                    // passes, because Range(0, 100) never returns 100.
                    if (badLuck > 0)
                    {
                        baseChance += Mathf.RoundToInt(badLuck * 20f);
                    }

                    UnityEngine.Random.InitState(REPOSeedManager.ObjectNext());
                    if (UnityEngine.Random.Range(0, 100) < baseChance)
                    {
                        ValuableDirector.CosmeticWorldObjectSetup bestSetup = null;
                        float bestScore = -1f;
                        foreach (ValuableDirector.CosmeticWorldObjectSetup cwoSetup in vd.cosmeticWorldObjectSetups)
                        {
                            // Setups whose curve rounds to 0 percent are skipped; the others each
                            // draw in [0, score) from a fresh seed, and the highest draw wins,
                            // with the earlier setup kept on ties.
                            int score = Mathf.RoundToInt(cwoSetup.chanceCurve.Evaluate(t) * 100f);
                            if (score > 0)
                            {
                                UnityEngine.Random.InitState(REPOSeedManager.ObjectNext());
                                int finalChance = UnityEngine.Random.Range(0, score);
                                if (finalChance > bestScore)
                                {
                                    bestScore = finalChance;
                                    bestSetup = cwoSetup;
                                }
                            }
                        }
                        // At most one object is chosen per pass; the volumeIndex and volumes
                        // arrays left by the loot loop are handed on, so the call receives the
                        // counts of volumes already used.
                        if (bestSetup != null)
                        {
                            SpawnCosmeticWorldObject(vd, bestSetup.rarity, volumeIndex, volumes);
                            yield return null;
                        }
                    }

                }

                // If the target amount is still zero after all passes, the bad-luck counter rises
                // by one, which adds 20 points to the chance computed above on a later setup.
                if (GetField<int>(vd, "cosmeticWorldObjectTargetAmount") <= 0)
                {
                    int badLuck = GetField<int>(RunManager.instance, "cosmeticWorldObjectBadLuckCount");
                    SetField(RunManager.instance, "cosmeticWorldObjectBadLuckCount", badLuck + 1);
                }
            }
            else if (cosmeticDebug == "All")
            {
                // Debug mode All asks for one object of each rarity, yielding a frame after each,
                // and leaves the bad-luck counter untouched.
                SpawnCosmeticWorldObject(vd, SemiFunc.Rarity.Common, volumeIndex, volumes);
                yield return null;
                SpawnCosmeticWorldObject(vd, SemiFunc.Rarity.Rare, volumeIndex, volumes);
                yield return null;
                SpawnCosmeticWorldObject(vd, SemiFunc.Rarity.Epic, volumeIndex, volumes);
                yield return null;
                SpawnCosmeticWorldObject(vd, SemiFunc.Rarity.Legendary, volumeIndex, volumes);
                yield return null;
            }

            if (SemiFunc.IsMultiplayer())
            {
                AccessTools.Method(typeof(PhotonView), "RPC", new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) })
                    .Invoke(vd.GetComponent<PhotonView>(), new object[] { "CosmeticWorldObjectTargetSetRPC", RpcTarget.All, new object[] { GetField<int>(vd, "cosmeticWorldObjectTargetAmount") } });
            }

            yield return null;
            // The same ready handshake as after loot: the host counts itself, then polls every 0.1
            // seconds until all players in the room are counted.
            int cosmeticReady = GetField<int>(vd, "cosmeticWorldObjectSpawnPlayerReady");
            SetField(vd, "cosmeticWorldObjectSpawnPlayerReady", cosmeticReady + 1);
            while (SemiFunc.IsMultiplayer() && GetField<int>(vd, "cosmeticWorldObjectSpawnPlayerReady") < PhotonNetwork.CurrentRoom.PlayerCount)
            {
                yield return new WaitForSeconds(0.1f);
            }

            // --- 7. Volume/Switch setup ---
            vd.VolumesAndSwitchSetup();
            // No increment happens here; the wait ends once switchSetupPlayerReady reaches the
            // player count after VolumesAndSwitchSetup.
            while (GameManager.instance.gameMode == 1 && GetField<int>(vd, "switchSetupPlayerReady") < PhotonNetwork.CurrentRoom.PlayerCount)
            {
                yield return new WaitForSeconds(0.1f);
            }

            // Setup is marked complete only after every wait above has ended.
            ReflectionHelper.SetValuableDirectorSetupComplete(vd, true);
            REPOConomyPlugin.Logger.LogInfo("[SeedPatch] ✅ SetupHost Replacement Completed.");
        }

        // ---- Patch SpawnValuable: add Prefix ----
        [HarmonyPatch("SpawnValuable")]
        [HarmonyPrefix]
        public static void SpawnPrefix()
        {
            // Gets the seed from the sequence WITHOUT resetting the generator
            UnityEngine.Random.InitState(REPOSeedManager.ValuableNext());
        }

        // ---- Utility methods ----
        static void ClearLists(ValuableDirector vd)
        {
            // Clearing in place keeps the director's own list instances, which the refill and sort
            // steps then modify.
            GetList<PrefabRef>(vd, "tinyValuables").Clear();
            GetList<PrefabRef>(vd, "smallValuables").Clear();
            GetList<PrefabRef>(vd, "mediumValuables").Clear();
            GetList<PrefabRef>(vd, "bigValuables").Clear();
            GetList<PrefabRef>(vd, "wideValuables").Clear();
            GetList<PrefabRef>(vd, "tallValuables").Clear();
            GetList<PrefabRef>(vd, "veryTallValuables").Clear();
        }

        static T GetField<T>(object instance, string fieldName)
        {
            // The field is found by name on the instance's runtime type and unboxed to T; for
            // value types T must match exactly, so reading an int field as float throws an
            // InvalidCastException.
            return (T)AccessTools.Field(instance.GetType(), fieldName).GetValue(instance);
        }

        static void SetField(object instance, string fieldName, object value)
        {
            // The boxed value is written as given; callers pass an int for int fields and a float
            // for float fields, as the (float) casts above do.
            AccessTools.Field(instance.GetType(), fieldName).SetValue(instance, value);
        }

        static List<T> GetList<T>(object instance, string fieldName)
        {
            // For a reference-type field, GetValue returns the director's own list object, so
            // Clear and AddRange on it change the director's state.
            return GetField<List<T>>(instance, fieldName);
        }

        static void SetList<T>(object instance, string fieldName, List<T> value)
        {
            // The field is replaced with the new list, so references taken to the old list no
            // longer reach the director.
            SetField(instance, fieldName, value);
        }

        // Helper extension for unknown type listing
        static void IsListAndAdd(this object listObj, System.Collections.IEnumerable collection)
        {
            // Does nothing on null; otherwise it looks up a public AddRange on the runtime type,
            // and a type without one makes GetMethod return null and the Invoke call throw.
            if (listObj == null) return;
            // Using reflection to call AddRange on the list object
            listObj.GetType().GetMethod("AddRange").Invoke(listObj, new object[] { collection });
        }

        static void SortPrefabsList(ValuableDirector instance, string fieldName)
        {
            // A null field is left as it is.
            List<PrefabRef> list = GetList<PrefabRef>(instance, fieldName);
            if (list == null) return;
            // The (object) cast turns the null test into a plain reference check, and OrderBy is
            // stable, so entries with equal keys, such as duplicates, keep their insertion order.
            List<PrefabRef> sorted = list
                .Where(x => (object)x != null)
                .OrderBy(x => GetPrefabKey(x))
                .ToList();
            // The sorted entries are copied back into the same list instance, so the director
            // keeps its reference; null entries are dropped here.
            list.Clear(); list.AddRange(sorted);
        }

        static void ShuffleListWithSeed<T>(ValuableDirector instance, string fieldName)
        {
            List<T> list = GetList<T>(instance, fieldName);
            // Lists with zero or one entry return before a seed is drawn.
            if (list == null || list.Count <= 1) return;

            // Initialize random state from the seed sequence - same for all players
            // This ensures volumes are shuffled identically across clients
            UnityEngine.Random.InitState(REPOSeedManager.ObjectRange(0, 999999));

            // Fisher-Yates shuffle using Unity.Random (seeded)
            int n = list.Count;
            // Fisher–Yates from the end: k is drawn in [0, n], inclusive because the int Range
            // excludes its upper bound; with 4 items, n takes the values 3, 2 and 1, so three
            // draws are made.
            while (n > 1)
            {
                n--;
                int k = UnityEngine.Random.Range(0, n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        static void SpawnMethod(ValuableDirector vd, PrefabRef valuable, ValuableVolume volume)
        {
            // Call original SpawnValuable method via reflection
            MethodInfo spawnMethod = AccessTools.Method(typeof(ValuableDirector), "SpawnValuable");
            // Harmony patches SpawnValuable itself, so this reflective call still runs SpawnPrefix
            // first, which reseeds from the valuable stream before every spawn.
            spawnMethod.Invoke(vd, new object[] { valuable, volume });
        }

        static void SpawnCosmeticWorldObject(ValuableDirector vd, SemiFunc.Rarity rarity, int[] volumeIndex, List<ValuableVolume>[] volumes)
        {
            // The overload is matched by its exact parameter types; if none is found the lookup
            // yields null, ?. skips the call, and nothing spawns.
            MethodInfo spawnCwoMethod = AccessTools.Method(typeof(ValuableDirector), "SpawnCosmeticWorldObject", new Type[] { typeof(SemiFunc.Rarity), typeof(int[]), typeof(List<ValuableVolume>[]) });
            spawnCwoMethod?.Invoke(vd, new object[] { rarity, volumeIndex, volumes });
        }

        static string GetPrefabKey(PrefabRef prefabRef)
        {
            // Keys fall back in order: the resource path, then "prefab_" plus the prefab's name,
            // then "name_" plus PrefabName, and last "hash_" plus the hash code.
            if ((object)prefabRef == null) return "null";
            if (!string.IsNullOrEmpty(prefabRef.ResourcePath))
                return prefabRef.ResourcePath;
            if (prefabRef.Prefab != null)
                return "prefab_" + prefabRef.Prefab.name;
            if (!string.IsNullOrEmpty(prefabRef.PrefabName))
                return "name_" + prefabRef.PrefabName;
            return "hash_" + prefabRef.GetHashCode();
        }
        static void ApplyMapValueScaling(ValuableDirector vd)
        {
            // Scaling applies only when SemiFunc.RunIsLevel is true; otherwise the curve-based
            // caps stay unscaled.
            if (!SemiFunc.RunIsLevel()) return;

            float multiplier = GetScalingMultiplier();

            // Get current values
            float beforeTotalValue = GetField<float>(vd, "totalMaxValue");
            // The value cap is scaled without rounding, so 1000 times 1.25 stays 1250.
            float scaledTotalValue = beforeTotalValue * multiplier;
            SetField(vd, "totalMaxValue", scaledTotalValue);
            REPOConomyPlugin.Logger.LogInfo($"[MapValueScaling] totalMaxValue: {beforeTotalValue:F0} -> {scaledTotalValue:F0} (base x{multiplier:F3}, event x{REPOEventManager.ValuableCountMultiplier:F2})");

            // Apply to all item count categories
            int beforeTotalAmount = GetField<int>(vd, "totalMaxAmount");
            // Example: a total cap of 8 with multiplier 1.2 gives 9.6, which rounds to 10; with
            // size_restriction active it then becomes 200.
            int scaledTotalAmount = Mathf.RoundToInt(beforeTotalAmount * multiplier);

            // ✅ Size Restriction Modifier: Multiply item counts by 20 if active
            // E.g., 8 x 20 = 160
            if (REPOEventManager.HasEvent("size_restriction"))
            {
                int beforeScale = scaledTotalAmount;
                scaledTotalAmount = scaledTotalAmount * 20;
                REPOConomyPlugin.Logger.LogInfo($"[MapValueScaling] 🎯 Size Restriction: totalMaxAmount: {beforeTotalAmount} -> {beforeScale} (scaling x{multiplier:F3}) -> {scaledTotalAmount} (extra x20)");
            }
            else
            {
                REPOConomyPlugin.Logger.LogInfo($"[MapValueScaling] totalMaxAmount: {beforeTotalAmount} -> {scaledTotalAmount} (base x{multiplier:F3}, event x{REPOEventManager.ValuableCountMultiplier:F2})");
            }

            SetField(vd, "totalMaxAmount", scaledTotalAmount);

            // Scale individual categories
            ScaleCategory(vd, "tinyMaxAmount", multiplier);
            ScaleCategory(vd, "smallMaxAmount", multiplier);
            ScaleCategory(vd, "mediumMaxAmount", multiplier);
            ScaleCategory(vd, "bigMaxAmount", multiplier);
            ScaleCategory(vd, "wideMaxAmount", multiplier);
            ScaleCategory(vd, "tallMaxAmount", multiplier);
            ScaleCategory(vd, "veryTallMaxAmount", multiplier);
        }
        static void ScaleCategory(ValuableDirector vd, string fieldName, float multiplier)
        {
            int beforeValue = GetField<int>(vd, fieldName);
            // Each size cap is rounded on its own, so the scaled size caps need not add up to the
            // scaled total: caps 2 and 3 at x1.25 give 2.5, which rounds to 2, and 3.75, which
            // rounds to 4.
            int scaledValue = Mathf.RoundToInt(beforeValue * multiplier);

            // ✅ Size Restriction Modifier: Multiply counts by 20 if active
            if (REPOEventManager.HasEvent("size_restriction"))
            {
                int beforeScale = scaledValue;
                scaledValue = scaledValue * 20;
                REPOConomyPlugin.Logger.LogInfo($"[MapValueScaling] 🎯 Size Restriction {fieldName}: {beforeValue} -> {beforeScale} (x{multiplier:F3}) -> {scaledValue} (x20)");
            }
            else
            {
                REPOConomyPlugin.Logger.LogInfo($"[MapValueScaling] {fieldName}: {beforeValue} -> {scaledValue} (x{multiplier:F3})");
            }

            SetField(vd, fieldName, scaledValue);
        }

        static float GetScalingMultiplier()
        {
            float baseScaling = 1.0f;

            // 1. Map Value Scaling (based on level)
            // -----------------------------------------------------
            if (REPOConfig.EnableMapValueScaling.Value && RunManager.instance != null)
            {
                // With 6 levels completed, the level being set up counts as 7.
                int currentCompleted = RunManager.instance.levelsCompleted + 1; // 1-based level
                int startLevel = REPOConfig.MapValueStartLevel.Value;
                // If the cap is below the start level, effectiveLevel never reaches startLevel and
                // baseScaling stays 1.0.
                int capLevel = REPOConfig.MapValueScalingLevelCap.Value;

                // Effective level used for calculation is capped
                int effectiveLevel = Mathf.Min(currentCompleted, capLevel);

                // Only scale if we are AT or PAST the start level
                if (effectiveLevel >= startLevel)
                {
                    // The modes differ at the start level itself, where exponential already gives
                    // the multiplier and linear gives 1.0; with start 5, multiplier 1.1 and
                    // effective level 7, exponential gives 1.1^3 = 1.331 and linear gives 1 + 2 ×
                    // 0.1 = 1.2.
                    if (REPOConfig.MapValueUseExponentialScaling.Value)
                    {
                        // Exponential: Mult ^ n
                        // n = levels since start + 1 (so Level 5 with start 5 = x1)

                        baseScaling = Mathf.Pow(REPOConfig.MapValueMultiplier.Value, (effectiveLevel - startLevel) + 1);
                    }
                    else
                    {
                        // Linear: 1 + (levels_since_start * (mult - 1))
                        baseScaling = 1.0f + ((effectiveLevel - startLevel) * (REPOConfig.MapValueMultiplier.Value - 1.0f));
                    }
                }
            }

            // 2. Event Scaling (independent, multiplied in)
            // -----------------------------------------------------
            float eventScaling = REPOEventManager.ValuableCountMultiplier;

            // The event multiplier applies even when config scaling is off or the start level is
            // not yet reached: a base of 1.0 and an event multiplier of 1.5 give 1.5.
            return baseScaling * eventScaling;
        }
    }
}
