/*
 * When ExtractionRush is active in a level, after each StateWarning call the extraction point's
 * stateTimer is clamped to at most 1.5, which shortens the warning phase.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ExtractionPoint), "StateWarning")]
    public static class Patch_ExtractionRush
    {
        private static void Postfix(ExtractionPoint __instance)
        {
            if (!REPOEventManager.ExtractionRush || !SemiFunc.RunIsLevel())
                return;

            try
            {
                // Access the stateTimer field
                var fieldInfo = AccessTools.Field(typeof(ExtractionPoint), "stateTimer");
                float stateTimer = (float)fieldInfo.GetValue(__instance);

                // Reduce warning time to 1.5 seconds
                if (stateTimer > 1.5f)
                {
                    // Only larger values are changed: 4.0 becomes 1.5, while 0.8 is left as it is.
                    fieldInfo.SetValue(__instance, 1.5f);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExtractionRush] Error: {ex.Message}");
            }
        }
    }
}
