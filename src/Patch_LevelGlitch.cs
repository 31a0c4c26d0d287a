/*
 * Harmony prefix on ValuableDirector.SetupHost for the LevelGlitch event, active only on the
 * master client or in singleplayer during a level. Before spawning runs, it appends each size list
 * from every LevelValuables asset Unity has loaded onto the director's seven private valuable
 * pools. The existing list objects are extended in place, so the original SetupHost sees the
 * combined pools, and the level's own entries are kept. An entry that appears in several assets is
 * appended once per asset.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace REPOConomyMod
{
    // ==================== LEVEL GLITCH ====================
    // Замість заміни пулів ми перед спавном у SetupHost
    // підмішуємо в поточні пули предмети всіх локацій.
    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    public static class Patch_LevelGlitch
    {
        static void Prefix(ValuableDirector __instance)
        {
            // Only the host builds the pools, so clients are left untouched.
            if (!REPOEventManager.LevelGlitch || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            // Тільки на рівнях.
            if (!SemiFunc.RunIsLevel())
                return;

            try
            {
                REPOConomyPlugin.Logger.LogInfo("[LevelGlitch] 👾 Initializing Glitch... Injecting ALL items into pool.");
                
                // Знаходимо всі унікальні ScriptableObject (локації)
                LevelValuables[] allLocations = Resources.FindObjectsOfTypeAll<LevelValuables>();
                if (allLocations == null || allLocations.Length == 0)
                {
                    REPOConomyPlugin.Logger.LogWarning("[LevelGlitch] No LevelValuables found in Resources!");
                    return;
                }

                // Fields are looked up again on each call. A missing field or a null list makes
                // the cast or the AddRange below throw. The catch only logs, and any lists
                // extended before the failure stay extended.
                var tiny = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "tinyValuables").GetValue(__instance);
                var small = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "smallValuables").GetValue(__instance);
                var medium = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "mediumValuables").GetValue(__instance);
                var big = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "bigValuables").GetValue(__instance);
                var wide = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "wideValuables").GetValue(__instance);
                var tall = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "tallValuables").GetValue(__instance);
                var veryTall = (List<PrefabRef>)AccessTools.Field(typeof(ValuableDirector), "veryTallValuables").GetValue(__instance);

                // Counts every non-null asset, including one whose lists are all null.
                int sourcesCount = 0;

                // Проходимо по всіх збережених локаціях і закидаємо всі їх налаштування в НАШ поточний пул
                foreach (var loc in allLocations)
                {
                    if (loc == null) continue;
                    
                    // Each pool only receives the matching size category from each asset, so tiny
                    // entries never land in the big pool.
                    if (loc.tiny != null) tiny.AddRange(loc.tiny);
                    if (loc.small != null) small.AddRange(loc.small);
                    if (loc.medium != null) medium.AddRange(loc.medium);
                    if (loc.big != null) big.AddRange(loc.big);
                    if (loc.wide != null) wide.AddRange(loc.wide);
                    if (loc.tall != null) tall.AddRange(loc.tall);
                    if (loc.veryTall != null) veryTall.AddRange(loc.veryTall);
                    
                    sourcesCount++;
                }

                // The count covers assets read, not the number of prefabs added.
                REPOConomyPlugin.Logger.LogInfo($"[LevelGlitch] 🧬 Injected presets from {sourcesCount} sources. Loot pool is now corrupted/expanded!");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[LevelGlitch] Error: {ex.Message}");
            }
        }
    }
}
