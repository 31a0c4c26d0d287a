/*
 * Keeps enemy spawning from idling while a level generates under the fast_spawn event. The postfix
 * wraps the Generate coroutine and passes each of its steps through unchanged. After every step it
 * zeroes EnemyDirector's private spawnIdlePauseTimer if that timer is above zero. Once the wrapped
 * coroutine finishes, the timer is no longer touched.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(LevelGenerator), "Generate")]
    public static class Patch_FastSpawn
    {
        private static FieldInfo FI_spawnIdlePauseTimer = AccessTools.Field(typeof(EnemyDirector), "spawnIdlePauseTimer");

        private static IEnumerator Postfix(IEnumerator original, LevelGenerator __instance)
        {
            while (original.MoveNext())
            {
                yield return original.Current;

                if (REPOEventManager.HasEvent("fast_spawn") && EnemyDirector.instance != null)
                {
                    try
                    {
                        float pauseTimer = (float)FI_spawnIdlePauseTimer.GetValue(EnemyDirector.instance);
                        if (pauseTimer > 0f)
                        {
                            FI_spawnIdlePauseTimer.SetValue(EnemyDirector.instance, 0f);
                            REPOConomyPlugin.Logger.LogInfo("[FastSpawn] Forced instant spawn");
                        }
                    }
                    catch (Exception ex)
                    {
                        REPOConomyPlugin.Logger.LogError($"[FastSpawn] Error: {ex.Message}");
                    }
                }
            }
        }
    }
}
