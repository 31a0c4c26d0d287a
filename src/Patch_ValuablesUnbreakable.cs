using HarmonyLib;

namespace REPOConomyMod
{
    // Card: ValuablesUnbreakable
    // Effect: Valuables cannot be broken through impacts.

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_ValuablesUnbreakable
    {
        // The Break signature: Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak)

        private static bool Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost, ref UnityEngine.Vector3 _contactPoint, ref int breakLevel, ref bool _forceBreak)
        {
            // Returning true lets Break run; outside a level nothing is blocked.
            if (!SemiFunc.RunIsLevel())
                return true;

            // ValuablesUnbreakable: never break valuables
            if ((REPOEventManager.ValuablesUnbreakable || REPOEventManager.DiamondLoot) && __instance.isValuable)
            {
                // skip break
                return false;
            }
            
            // Normal path
            return true;
        }
    }
}
