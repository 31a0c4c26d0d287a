/*
 * Wraps the host's valuable-setup coroutine so that extra small valuables can appear alongside the
 * ones ValuableDirector places, while the LuckyFind event is on outside the arena. A Harmony
 * postfix on an IEnumerator method can take the original enumerator and return a replacement. This
 * method does that: it steps through the original one move at a time and passes every yielded
 * value on unchanged.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    public static class Patch_LuckyFind
    {
        static IEnumerator Postfix(IEnumerator original, ValuableDirector __instance)
        {
            // Clients, the arena and runs without the event get the original coroutine as it is,
            // but it still has to be fully stepped through here, or setup would stop partway.
            if (!REPOEventManager.LuckyFind || !SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.RunIsArena())
            {
                while (original.MoveNext())
                {
                    yield return original.Current;
                }
                yield break;
            }

            while (original.MoveNext())
            {
                var current = original.Current;
                // Only null yields, which make a Unity coroutine wait one frame, get the 10% roll,
                // so the number of extra valuables depends on how many such yields the setup
                // makes.
                if (current == null && Random.value < 0.1f) // 10% chance per yield
                {
                    // Try to spawn a random Small valuable
                    try
                    {
                        var smallValuables = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "smallValuables").GetValue(__instance);
                        var smallVolumes = (List<ValuableVolume>)AccessTools.Field(typeof(ValuableDirector), "smallVolumes").GetValue(__instance);
                        
                        if (smallValuables != null && smallValuables.Count > 0 && smallVolumes != null && smallVolumes.Count > 0)
                        {
                            var valuable = smallValuables[Random.Range(0, smallValuables.Count)];
                            var volume = smallVolumes[Random.Range(0, smallVolumes.Count)];
                            
                            if (valuable != null && volume != null)
                            {
                                var method = AccessTools.Method(typeof(ValuableDirector), "SpawnValuable");
                                method.Invoke(__instance, new object[] { valuable, volume });
                                REPOConomyPlugin.Logger.LogInfo("[LuckyFind] Spawned random valuable in Small volume");
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        REPOConomyPlugin.Logger.LogError($"[LuckyFind] Error: {ex.Message}");
                    }
                }
                yield return current;
            }
        }
    }
}
