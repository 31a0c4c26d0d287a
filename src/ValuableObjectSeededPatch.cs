namespace REPOConomyMod;

using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Ensures each valuable gets a seeded dollar value, so host and clients roll the same price.
/// </summary>
[HarmonyPatch(typeof(ValuableObject))]
public static class ValuableObjectSeededPatch
{
    // Saved RNG states per instance so we can restore them after the value is set.
    private static readonly Dictionary<int, Random.State> PreviousRandomStates = new();

    /// <summary>
    /// Deterministic key: object name + world position rounded to 2 decimal places
    /// (e.g. "Thing_3.14_-2.50_7.00").
    /// </summary>
    internal static string GetDeterministicKey(ValuableObject obj)
    {
        Vector3 pos = obj.transform.position;
        // Stripping "(Clone)" keeps the key equal whether the name came from a prefab or an
        // instantiated copy.
        string name = obj.name.Replace("(Clone)", "");
        // F2 formatting uses the invariant culture, so peers with any regional settings
        // build the same key.
        return string.Format(CultureInfo.InvariantCulture, "{0}_{1:F2}_{2:F2}_{3:F2}", name, pos.x, pos.y, pos.z);
    }

    /// <summary>
    /// Simple djb2-style hash to produce a stable 32-bit integer from a string.
    /// Must be identical on host and clients.
    /// </summary>
    private static int GetStableHash(string str)
    {
        int hash = 5381;
        foreach (char c in str)
            hash = ((hash << 5) + hash) ^ c;
        return hash;
    }

    [HarmonyPatch("DollarValueSetLogic")]
    [HarmonyPrefix]
    public static void DollarValueSetLogicPrefix(ValuableObject __instance)
    {
        if (__instance == null) return;

        // Reflect into fields to check whether a value has already been set.
        bool dollarValueSet = (bool)HarmonyLib.AccessTools
            .Field(typeof(ValuableObject), "dollarValueSet")
            .GetValue(__instance);

        int dollarValueOverride = (int)HarmonyLib.AccessTools
            .Field(typeof(ValuableObject), "dollarValueOverride")
            .GetValue(__instance);

        // Respect explicit overrides.
        if (dollarValueOverride != 0) return;

        int instanceId = __instance.GetInstanceID();
        // The state is stored only after the override check, so an overridden item leaves no entry
        // and the postfix returns without touching Random.
        PreviousRandomStates[instanceId] = Random.state;

        int seedSource;
        if (!dollarValueSet && REPOSeedManager.ScheduledOrbSeed.HasValue)
        {
            // Orb-scheduled seed takes precedence on first spawn and is consumed once.
            seedSource = REPOSeedManager.ScheduledOrbSeed.Value;
            REPOSeedManager.ScheduledOrbSeed = null;
        }
        else
        {
            // Use combined seed + per-object key so every item is unique.
            int objHash = GetStableHash(GetDeterministicKey(__instance));
            // XOR with the session hash makes the same name and position give different prices in
            // different sessions, while every peer with the same session hash gets the same seed.
            seedSource = REPOSeedManager.GetCurrentHash() ^ objHash;
        }

        // Re-seed the global RNG so the engine's own Random.Range call yields our value.
        Random.InitState(seedSource);
    }

    /// <summary>
    /// Runs last among postfixes so any other patch that draws from Random after the value is set
    /// still sees the seeded sequence before the saved state is put back.
    /// </summary>
    [HarmonyPatch("DollarValueSetLogic")]
    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    public static void DollarValueSetLogicPostfix(ValuableObject __instance)
    {
        if (__instance == null) return;

        int instanceId = __instance.GetInstanceID();
        if (!PreviousRandomStates.TryGetValue(instanceId, out var prevState)) return;

        // Restore global RNG so we don't disrupt the rest of the game.
        Random.state = prevState;
        PreviousRandomStates.Remove(instanceId);
    }
}
