/*
 * Works out module counts, extraction counts and haul goal multipliers from the number of
 * completed levels. When level scaling is off, it reproduces the vanilla formulas; when it is on,
 * it uses config values with linear or multiplicative growth. A Harmony transpiler on
 * LevelGenerator's TileGeneration coroutine inserts calls that store the computed counts, adjusted
 * by REPOEventManager event flags, into ModuleAmount and ExtractionAmount. A Harmony prefix on
 * RoundDirector.StartRoundLogic rescales the incoming haul goal by the scaled multiplier divided
 * by 0.7, and skips further scaling while the static IsHaulScaled flag is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using Photon.Realtime;
using Object = UnityEngine.Object;
using BepInEx.Logging;
using REPOConomyMod;

namespace REPOConomyPlus
{
    /// <summary>
    /// Holds the scaling formulas and the two count providers whose calls the transpiler writes
    /// into level generation.
    /// </summary>
    public static class LevelScalingImprovements
    {
        // Get vanilla module amount (before our patch)
        private static int GetVanillaModuleAmount(int levelsCompleted)
        {
            // The base is 5 plus one per completed level, capped at 10; from 10 completed levels
            // onward up to 5 more are added, so the count tops out at 15 (12 completed: 10 + 3 =
            // 13).
            int vanillaModuleCount = Mathf.Min(5 + levelsCompleted, 10);
            if (levelsCompleted >= 10)
            {
                vanillaModuleCount += Mathf.Min(levelsCompleted - 9, 5);
            }
            return vanillaModuleCount;
        }

        // Get vanilla extraction amount (before our patch)
        private static int GetVanillaExtractionAmount(int levelsCompleted)
        {
            // Thresholds on the vanilla module count: 15 gives 4, 10–14 gives 3, 8–9 gives 2, 6–7
            // gives 1, below 6 gives 0 (0 completed: 5 modules, 0 extractions; 3 completed: 8
            // modules, 2 extractions).
            int vanillaModuleCount = GetVanillaModuleAmount(levelsCompleted);
            if (vanillaModuleCount >= 15)
            {
                return 4;
            }
            else if (vanillaModuleCount >= 10)
            {
                return 3;
            }
            else if (vanillaModuleCount >= 8)
            {
                return 2;
            }
            else if (vanillaModuleCount >= 6)
            {
                return 1;
            }
            return 0;
        }

        // Get scaled module amount based on level
        public static int GetScaledModuleAmount(int levelsCompleted)
        {
            // With scaling off, the vanilla count is still returned, because the transpiled code
            // always overwrites ModuleAmount with whatever this yields.
            if (!REPOConomyMod.REPOConfig.EnableLevelScaling.Value)
            {
                return GetVanillaModuleAmount(levelsCompleted); // Vanilla module count
            }

            // Use mod settings
            int cappedLevel = Mathf.Min(levelsCompleted, REPOConomyMod.REPOConfig.LevelScalingMaxModulesLevel.Value);
            // Full intervals are counted from cappedLevel + 1, so levels beyond
            // LevelScalingMaxModulesLevel stop adding modules.
            int interval = REPOConomyMod.REPOConfig.LevelScalingModulesInterval.Value;
            float increasePerInterval = REPOConomyMod.REPOConfig.LevelScalingModulesPerInterval.Value;

            // The linear branch multiplies full intervals by the increase truncated to int, so 1.5
            // acts as 1 (cappedLevel 5, interval 2, increase 2: min + 3 × 2 = min + 6).
            if (REPOConomyMod.REPOConfig.EnableMultiplicativeScaling.Value)
            {
                // Multiplicative scaling
                int additionalIntervals = Mathf.FloorToInt((float)(cappedLevel + 1) / interval);
                // Geometric sum of increasePerInterval^i, so the first interval always adds 1
                // whatever the increase (cappedLevel 5, interval 2, increase 2: 3 intervals, 1 + 2
                // + 4 = 7).
                int scaledModuleCount = 0;

                // Each completed interval adds increasePerInterval to the power of the interval index
                for (int i = 0; i < additionalIntervals; i++)
                {
                    // Each term is truncated separately, so an increase of 1.5 over three
                    // intervals gives 1 + 1 + 2 = 4.
                    scaledModuleCount += (int)Mathf.Pow(increasePerInterval, i);
                }

                // No upper bound is applied here; only the level cap limits how many terms are
                // summed.
                return REPOConomyMod.REPOConfig.LevelScalingMinModules.Value + scaledModuleCount;
            }
            else
            {
                // Linear scaling
                return REPOConomyMod.REPOConfig.LevelScalingMinModules.Value + Mathf.FloorToInt((float)(cappedLevel + 1) / interval) * (int)increasePerInterval;
            }
        }

        // Get scaled extraction amount based on level
        public static int GetScaledExtractionAmount(int levelsCompleted)
        {
            // With scaling off, the vanilla extraction count is returned, for the same reason as
            // in GetScaledModuleAmount.
            if (!REPOConomyMod.REPOConfig.EnableLevelScaling.Value)
            {
                return GetVanillaExtractionAmount(levelsCompleted); // Vanilla extraction count
            }

            // Use mod setting
            int interval = REPOConomyMod.REPOConfig.LevelScalingExtractionsInterval.Value;
            // Unlike modules, extractions count intervals from the uncapped levelsCompleted, with
            // integer division, and are limited only by LevelScalingMaxExtractions.
            int increasePerInterval = REPOConomyMod.REPOConfig.LevelScalingExtractionsPerInterval.Value;

            if (REPOConomyMod.REPOConfig.EnableMultiplicativeScaling.Value)
            {
                // Integer division drops partial intervals: levelsCompleted 5 with interval 3
                // gives 6 / 3 = 2.
                int additionalIntervals = (levelsCompleted + 1) / interval;
                int scaledExtractionCount = 0;

                // Each completed interval adds increasePerInterval to the power of the interval index,
                // the base extraction count is only added at the end
                for (int i = 0; i < additionalIntervals; i++)
                {
                    // Same geometric sum as for modules: 2 intervals with an increase of 2 add 1 +
                    // 2 = 3 to the base.
                    scaledExtractionCount += (int)Mathf.Pow(increasePerInterval, i);
                }

                // The sum is clamped to LevelScalingMaxExtractions, so fast growth cannot exceed
                // the configured maximum.
                return Mathf.Min(REPOConomyMod.REPOConfig.LevelScalingBaseExtractions.Value + scaledExtractionCount, REPOConomyMod.REPOConfig.LevelScalingMaxExtractions.Value);
            }
            else
            {
                // Linear scaling
                return Mathf.Min(REPOConomyMod.REPOConfig.LevelScalingBaseExtractions.Value + ((levelsCompleted + 1) / interval) * increasePerInterval, REPOConomyMod.REPOConfig.LevelScalingMaxExtractions.Value);
            }
        }

        // Get scaled Haul Goal multiplier based on level
        public static float GetScaledHaulMultiplier(int levelsCompleted)
        {
            if (!REPOConomyMod.REPOConfig.EnableLevelScaling.Value)
            {
                // The haul prefix divides by this same 0.7, so the vanilla value gives a ratio of
                // 1.
                return 0.7f; // Vanilla Haul Goal multiplier
            }

            // Use mod settings
            int cappedLevel = Mathf.Min(levelsCompleted, REPOConomyMod.REPOConfig.LevelScalingMaxHaulLevel.Value);

            // Multiplicative scaling compounds per level: base 0.7 with a 0.1 increase at capped
            // level 3 gives 0.7 × 1.331 ≈ 0.93. Linear scaling gives 0.7 + 0.3 = 1.0. Both are
            // clamped to LevelScalingMaxHaulMultiplier.
            if (REPOConomyMod.REPOConfig.EnableMultiplicativeScaling.Value)
            {
                // Multiplicative scaling
                return Mathf.Min(REPOConomyMod.REPOConfig.LevelScalingBaseHaulMultiplier.Value * Mathf.Pow(1 + REPOConomyMod.REPOConfig.LevelScalingHaulIncreasePerLevel.Value, cappedLevel), REPOConomyMod.REPOConfig.LevelScalingMaxHaulMultiplier.Value);
            }
            else
            {
                // Linear scaling
                return Mathf.Min(REPOConomyMod.REPOConfig.LevelScalingBaseHaulMultiplier.Value + (cappedLevel * REPOConomyMod.REPOConfig.LevelScalingHaulIncreasePerLevel.Value), REPOConomyMod.REPOConfig.LevelScalingMaxHaulMultiplier.Value);
            }
        }

        // Calculate ModuleAmount
        private static int GetNewModuleCount()
        {
            // Called from inside level generation, so without a RunManager there is no level count
            // to scale from.
            if (RunManager.instance == null)
            {
                return 6; // Safe fallback
            }

            // Skip during special levels
            if (SemiFunc.RunIsArena() || SemiFunc.RunIsShop() || SemiFunc.MenuLevel() || SemiFunc.RunIsLobby())
            {
                // Arena, shop, menu and lobby levels get a fixed 6 modules instead of the scaled
                // value.
                return 6;
            }

            int levelsCompleted = RunManager.instance.levelsCompleted;
            int scaledCount = LevelScalingImprovements.GetScaledModuleAmount(levelsCompleted);

            // Apply event modifications
            if (REPOConomyMod.REPOEventManager.CrampedFacility)
            {
                // Both events can apply together; cramped runs first, so 10 becomes 14 (max 25)
                // and then 11 (min 2).
                scaledCount = Mathf.Min(scaledCount + 4, 25);
            }
            if (REPOConomyMod.REPOEventManager.SpaciousFacility)
            {
                scaledCount = Mathf.Max(scaledCount - 3, 2);
            }

            // levelsCompleted + 1 is the level being generated.
            REPOConomyMod.REPOConomyPlugin.Logger.LogInfo($"[LevelScaling] New ModuleCount: {scaledCount} for level {levelsCompleted + 1}");
            return scaledCount;
        }

        // Calculate ExtractionAmount
        private static int GetNewExtractionCount()
        {
            if (RunManager.instance == null)
            {
                return 1; // Safe fallback
            }

            // Skip during special levels
            if (SemiFunc.RunIsArena() || SemiFunc.RunIsShop() || SemiFunc.MenuLevel() || SemiFunc.RunIsLobby())
            {
                // Special levels get 0 extractions, unlike the null-RunManager fallback of 1.
                return 0;
            }

            int levelsCompleted = RunManager.instance.levelsCompleted;
            int scaledCount = LevelScalingImprovements.GetScaledExtractionAmount(levelsCompleted);

            // Apply event modifications
            if (REPOConomyMod.REPOEventManager.ManyExtractions)
            {
                // This overrides the scaled value outright, ignoring LevelScalingMaxExtractions.
                scaledCount = 9; // 9 extractions
            }

            REPOConomyMod.REPOConomyPlugin.Logger.LogInfo($"[LevelScaling] New ExtractionCount: {scaledCount} for level {levelsCompleted + 1}");
            return scaledCount;
        }

        /// <summary>
        /// MethodType.Enumerator makes Harmony patch the MoveNext body of the TileGeneration
        /// iterator, so the IL searched below is the coroutine's state-machine code.
        /// </summary>
        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration", MethodType.Enumerator)]
        public static class Patch_LevelGenerator_TileGeneration_Transpiler
        {
            /// <summary>
            /// Finds two IL anchors first and only then inserts code, so any failed search returns
            /// the instructions unchanged and the game runs with its own counts.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new System.Collections.Generic.List<CodeInstruction>(instructions);

                // Too short a body cannot contain both patterns, and the index arithmetic below
                // assumes room around the matches.
                if (codes.Count <= 20)
                {
                    REPOConomyPlugin.Logger.LogError("[Transpiler] Less than 20 instructions found - cannot patch!");
                    return codes;
                }

                // Find ModuleAmount insertion point
                int moduleInsertIndex = -1;
                // Looks for ldfld ModuleAmount followed by ldc.i4.3 and inserts three instructions
                // earlier, so the new value is stored before that read. Starting at 3 keeps i - 3
                // non-negative.
                for (int i = 3; i < codes.Count - 1; i++)
                {
                    if (codes[i].opcode == OpCodes.Ldfld &&
                        codes[i].operand is FieldInfo fieldInfo &&
                        fieldInfo.Name == "ModuleAmount" &&
                        i + 1 < codes.Count &&
                        codes[i + 1].opcode == OpCodes.Ldc_I4_3)
                    {
                        moduleInsertIndex = i - 3; // 3 instructions back
                        REPOConomyPlugin.Logger.LogInfo($"[Transpiler] Found ModuleAmount insert point at index {moduleInsertIndex}");
                        break;
                    }
                }

                // Find ExtractionAmount insertion point
                int extractionInsertIndex = -1;
                // Looks for ldarg.0, ldc.i4.m1, two other instructions, then ldfld
                // ExtractionAmount, and inserts just before the ldarg.0. Only the first match is
                // used.
                for (int i = 1; i < codes.Count - 4; i++)
                {
                    if (codes[i].opcode == OpCodes.Ldarg_0 &&
                        i + 1 < codes.Count && codes[i + 1].opcode == OpCodes.Ldc_I4_M1 &&
                        i + 4 < codes.Count && codes[i + 4].opcode == OpCodes.Ldfld)
                    {
                        if (codes[i + 4].operand is FieldInfo extractionField &&
                            extractionField.Name == "ExtractionAmount")
                        {
                            extractionInsertIndex = i - 1; // 1 instruction back
                            REPOConomyPlugin.Logger.LogInfo($"[Transpiler] Found ExtractionAmount insert point at index {extractionInsertIndex}");
                            break;
                        }
                    }
                }

                // Validate insertion points
                if (moduleInsertIndex == -1)
                {
                    REPOConomyPlugin.Logger.LogError("[Transpiler] Failed to find ModuleAmount insertion point!");
                    return codes;
                }

                // Both anchors must be found before anything is inserted, so finding only one
                // leaves the method untouched.
                if (extractionInsertIndex == -1)
                {
                    REPOConomyPlugin.Logger.LogError("[Transpiler] Failed to find ExtractionAmount insertion point!");
                    return codes;
                }

                // Insert ModuleAmount code
                List<CodeInstruction> moduleCode = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldloc_1),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LevelScalingImprovements), nameof(LevelScalingImprovements.GetNewModuleCount))),
                    new CodeInstruction(OpCodes.Stfld, AccessTools.Field(typeof(LevelGenerator), "ModuleAmount"))
                };

                // Ldloc_1 must hold the LevelGenerator instance, because Stfld needs that
                // reference beneath the value returned by the count method.
                codes.InsertRange(moduleInsertIndex, moduleCode);

                // Insert ExtractionAmount code
                List<CodeInstruction> extractionCode = new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldloc_1),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LevelScalingImprovements), nameof(LevelScalingImprovements.GetNewExtractionCount))),
                    new CodeInstruction(OpCodes.Stfld, AccessTools.Field(typeof(LevelGenerator), "ExtractionAmount"))
                };

                // Adjust index because we've added instructions
                int adjustedExtractionIndex = extractionInsertIndex + moduleCode.Count;
                // Adding moduleCode.Count assumes the extraction anchor lies after the module
                // anchor in the IL; otherwise the shifted index would point past the intended
                // spot.
                codes.InsertRange(adjustedExtractionIndex, extractionCode);

                REPOConomyPlugin.Logger.LogInfo("[Transpiler] Successfully patched TileGeneration!");
                return codes;
            }
        }
    }

    // Haul Scaling Patch
    [HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
    public static class Patch_RoundDirector_StartRoundLogic
    {
        /// <summary>
        /// Shared across rounds. Once set after scaling, every later call skips while it stays
        /// true, so the haul is scaled only once.
        /// </summary>
        public static bool IsHaulScaled = false;

        /// <summary>
        /// The ref parameter binds to the original method's argument named value, so assigning it
        /// changes the haul goal the original receives.
        /// </summary>
        private static void Prefix(RoundDirector __instance, ref int value)
        {
            // Only execute on the Master Client / Singleplayer (so this should only be executed once at the start of a Round)
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the master client or a single player scales the goal; other clients return
                // without changing it.
                return;
            }

            if (RunManager.instance == null || __instance == null)
            {
                return;
            }

            // Skip during special levels
            if (SemiFunc.RunIsArena() || SemiFunc.RunIsShop() || SemiFunc.MenuLevel() || SemiFunc.RunIsLobby())
            {
                // Special levels keep their unscaled haul goal.
                return;
            }

            if (Patch_RoundDirector_StartRoundLogic.IsHaulScaled)
            {
                REPOConomyMod.REPOConomyPlugin.Logger.LogInfo("[LevelScaling] Haul already scaled, skipping double apply.");
                return;
            }

            if (!REPOConomyMod.REPOConfig.EnableLevelScaling.Value)
            {
                // With scaling off the value is left as is, rather than multiplied by the vanilla
                // ratio of 1.
                return;
            }

            // Get multiplier to adjust the haul goal
            float scaledMultiplier = LevelScalingImprovements.GetScaledHaulMultiplier(RunManager.instance.levelsCompleted);

            // Get original haul goal value and calculate new one
            float originalHaulValue = value;
            // Scales the incoming value relative to the vanilla 0.7: with a multiplier of 0.91, a
            // goal of 10000 becomes 10000 × 1.3 = 13000.
            value = Mathf.RoundToInt(originalHaulValue * (scaledMultiplier / 0.7f));

            // Set flag
            Patch_RoundDirector_StartRoundLogic.IsHaulScaled = true;

            // Logs the new goal with the original value and the multiplier to two decimals.
            REPOConomyMod.REPOConomyPlugin.Logger.LogInfo($"[LevelScaling] Haul goal scaled: {value} (original: {originalHaulValue}, multiplier: {scaledMultiplier:F2})");
        }
    }
}
