using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Prepends deterministic RNG via procedural seed. Shop: reuse per save+level so revisit stays deterministic.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator))]
    public static class LevelGeneratorSeededPatch
    {
        [HarmonyPatch("Generate")]
        [HarmonyPrefix]
        public static void GeneratePrefix()
        {
            // Only the host with persistence on pins the shop seed; clients and other levels keep
            // the current seed.
            if (SemiFunc.RunIsShop() &&
                REPOSeedManager.SeedPersistenceEnabled() &&
                REPOSeedManager.IsMasterClientOrSingleplayerForSeeds() &&
                RunManager.instance != null)
            {
                string saveKey = REPOSeedManager.CurrentSaveKeyForSeeds();
                int levelsCompleted = RunManager.instance.levelsCompleted;
                if (!string.IsNullOrWhiteSpace(saveKey))
                {
                    // Shop levels reuse the cached seed keyed by (save key + level) across revisits.
                    if (REPOSeedManager.TryGetShopSeed(saveKey, levelsCompleted, out string shopSeed)
                        && !string.IsNullOrWhiteSpace(shopSeed))
                    {
                        REPOSeedManager.ApplySeed(shopSeed);
                    }
                    else if (REPOSeedManager.TryMintFreshShopSeed())
                    {
                        // A freshly minted seed is stored under this save and level so a revisit
                        // reuses it.
                        REPOSeedManager.RememberShopSeed(saveKey, levelsCompleted, REPOSeedManager.CurrentSeed);
                    }
                }
            }

            // Reset level-gen stream and truck stream for a clean sequential draw.
            REPOSeedManager.ResetLevelRandom();
            // Both streams are reset after any seed change so the draws below start from the
            // applied seed.
            REPOSeedManager.ResetTruckRandom();
        }

        // Each sub-generator reseeds from the level stream → deterministic room/tile/module layout.
        [HarmonyPatch("StartRoomGeneration")]
        [HarmonyPrefix]
        public static void StartRoomGenerationPrefix()
        {
            // These prefixes run once when the coroutine object is created; the order of these
            // calls fixes which stream value each step gets.
            Random.InitState(REPOSeedManager.LevelNext());
        }

        [HarmonyPatch("TileGeneration")]
        [HarmonyPrefix]
        public static void TileGenerationPrefix()
        {
            Random.InitState(REPOSeedManager.LevelNext());
        }

        [HarmonyPatch("ModuleGeneration")]
        [HarmonyPrefix]
        public static void ModuleGenerationPrefix()
        {
            Random.InitState(REPOSeedManager.LevelNext());
        }

        [HarmonyPatch("PlayerSpawn")]
        [HarmonyPrefix]
        public static void PlayerSpawnPrefix()
        {
            Random.InitState(REPOSeedManager.LevelNext());
        }

        // EnemySetup reseeds from the enemy stream.
        [HarmonyPatch("EnemySetup")]
        [HarmonyPrefix]
        public static void EnemySetupPrefix()
        {
            // Uses the enemy stream so enemy setup does not shift the layout draws.
            Random.InitState(REPOSeedManager.EnemyNext());
        }
    }
}
