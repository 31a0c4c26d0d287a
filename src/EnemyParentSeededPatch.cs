using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyParent))]
    public static class EnemyParentSeededPatch
    {
        // Assign a seed to each enemy instance.
        [HarmonyPatch("Awake")]
        [HarmonyPrefix]
        public static void AwakePrefix(EnemyParent __instance)
        {
            // The first seed is only drawn once per instance; a repeated Awake keeps the existing
            // seed so the valuable stream is not advanced twice.
            if (!REPOSeedManager.EnemyOrbSeeds.ContainsKey(__instance))
            {
                int orbSeed = REPOSeedManager.ValuableNext();
                REPOSeedManager.EnemyOrbSeeds.Add(__instance, orbSeed);
            }
        }

        // On despawn, schedule this enemy's orb seed,
        // then assign a fresh seed for the next instance.
        [HarmonyPatch("Despawn")]
        [HarmonyPrefix]
        public static void DespawnPrefix(EnemyParent __instance)
        {
            if (REPOSeedManager.EnemyOrbSeeds.ContainsKey(__instance))
            {
                // The seed the instance held is handed on for the orb this despawn drops, and the
                // instance gets a new one for its next life.
                REPOSeedManager.ScheduledOrbSeed = REPOSeedManager.EnemyOrbSeeds[__instance];
                REPOSeedManager.EnemyOrbSeeds[__instance] = REPOSeedManager.ValuableNext();
            }
        }
    }
}
