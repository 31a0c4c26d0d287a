/*
 * When ExtractionChaos is active in a level, this runs after each StateExtracting call. While the
 * extraction point's state field reads 5, it issues an investigate call at the point's position
 * once for every enemy that is not stunned.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ExtractionPoint), "StateExtracting")]
    public static class Patch_ExtractionChaos
    {
        private static void Postfix(ExtractionPoint __instance)
        {
            if (!REPOEventManager.ExtractionChaos || !SemiFunc.RunIsLevel())
                return;

            try
            {
                // Access current state field
                var fieldInfo = AccessTools.Field(typeof(ExtractionPoint), "currentState");
                // The field is cast straight to int. A failed read or cast lands in the catch and
                // is logged.
                int currentState = (int)fieldInfo.GetValue(__instance);

                if (currentState == 5)
                {
                    var enemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
                    foreach (var enemy in enemies)
                    {
                        if (enemy != null && !enemy.IsStunned())
                        {
                             // Only the position is passed, not the enemy. With three unstunned
                             // enemies, the same call is made three times with the same arguments.
                             SemiFunc.EnemyInvestigate(__instance.transform.position, float.MaxValue, false);
                        }
                    }
                    REPOConomyPlugin.Logger.LogInfo("[ExtractionChaos] Enemies activated during extraction");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExtractionChaos] Error: {ex.Message}");
            }
        }
    }
}
