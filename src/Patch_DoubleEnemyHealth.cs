/*
 * While the event is on inside a level, doubles each enemy's starting health when its EnemyHealth
 * wakes.
 */
using HarmonyLib;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_DoubleEnemyHealth
    {
        /// <summary>
        /// Resolved once at class load because healthCurrent is private.
        /// </summary>
        private static FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.DoubleEnemyHealth || !SemiFunc.RunIsLevel()) return;

            // Both fields end up equal, so an enemy with 100 health starts at 200 out of 200.
            try
            {
                // Multiply initial max health
                __instance.health *= 2;
                
                // Set current health to the new maximum
                FI_healthCurrent.SetValue(__instance, __instance.health);

                REPOConomyPlugin.Logger.LogInfo($"[DoubleEnemyHealth] Enemy health doubled: {__instance.health}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[DoubleEnemyHealth] Error: {ex.Message}");
            }
        }
    }
}
