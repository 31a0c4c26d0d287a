using HarmonyLib;
using System;

namespace REPOConomyMod
{
    // Card: ValuablesFragile
    // Effect: Valuables break at twice the speed of all other props, and their value loss is doubled upon breaking.
    
    // Hook into BreakHeavy to modify minimum value before it breaks heavy objects
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakHeavy")]
    public static class Patch_ValuablesFragile_Heavy
    {
        /// <summary>
        /// Harmony prefix on BreakHeavy; doubling minimumValue before the original runs raises the
        /// value floor it uses, for valuables only. RiskReward enables this the same as
        /// ValuablesFragile.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float minimumValue)
        {
            if (!SemiFunc.RunIsLevel() || (!REPOEventManager.ValuablesFragile && !REPOEventManager.RiskReward))
                return;
                
            // Non-valuable props keep the stock threshold, so only loot is affected.
            if (__instance.isValuable)
            {
                minimumValue *= 2f;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakMedium")]
    public static class Patch_ValuablesFragile_Medium
    {
        /// <summary>
        /// Only the event gate runs here; the original BreakMedium is always left to run unchanged.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.ValuablesFragile)
                return;
        }
    }
    
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakLight")]
    public static class Patch_ValuablesFragile_Light
    {
        /// <summary>
        /// Only the event gate runs here; the original BreakLight is always left to run unchanged.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance)
        {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.ValuablesFragile)
                return;
        }
    }

    // Hook into the main Break method to double the value loss multiplier
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_ValuablesFragile_Value
    {
        /// <summary>
        /// Runs before Break, so the doubled valueLost is what the original deducts. Example: a 100
        /// loss becomes 200.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!SemiFunc.RunIsLevel() || (!REPOEventManager.ValuablesFragile && !REPOEventManager.RiskReward))
                return;

            if (__instance.isValuable)
            {
                // Double the value loss for valuables
                valueLost *= 2f; // Double the value loss amount
                // Logs the already-doubled amount, not the original loss.
                REPOConomyPlugin.Logger.LogInfo($"[ValuablesFragile] Doubled value loss: {valueLost} for {__instance.gameObject.name}");
            }
        }
    }
}
