/*
 * Sets spawnValuableMax to 999 on every EnemyHealth as it wakes. It checks no event flag and no
 * level state, so it applies to every enemy that wakes in any scene.
 */
using HarmonyLib;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_RemoveSpawnValuableLimit
    {
        static void Postfix(EnemyHealth __instance)
        {
            try
            {
                // Modify spawnValuableMax to allow unlimited spawning
                __instance.spawnValuableMax = 999;
                
                // Debug log to verify it's applied
                REPOConomyPlugin.Logger.LogInfo($"[RemoveSpawnValuableLimit] Set spawnValuableMax to 999 for {__instance.gameObject.name}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[RemoveSpawnValuableLimit] Error: {ex.Message}");
            }
        }
    }
}
