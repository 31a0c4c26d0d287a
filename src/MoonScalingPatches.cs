/*
 * Replaces RunManager's moon level calculation with a configurable phase formula when moon scaling
 * is enabled; otherwise the original runs. The phase is levels completed plus one, divided by
 * levels per phase and floored, then capped at MoonMaxLevel divided by levels per phase. The
 * helpers compute the current phase and the levels left to the next one with that same formula.
 * They also read or write RunManager's moonLevel and moonLevelChanged fields, which the static
 * constructor looks up once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(RunManager))]
    public static class MoonScalingPatches
    {
        private static FieldInfo _moonLevelField;
        private static FieldInfo _moonLevelChangedField;
        
        static MoonScalingPatches()
        {
            // Either lookup can give null, and each accessor below then returns its default
            // instead of reading the field.
            _moonLevelField = typeof(RunManager).GetField("moonLevel", 
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            _moonLevelChangedField = typeof(RunManager).GetField("moonLevelChanged", 
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        }
        
        /// <summary>
        /// CalculateMoonLevel override để cho phép tăng vượt quá 5
        /// Phase = floor(levels_completed / levels_per_phase)
        /// </summary>
        [HarmonyPatch("CalculateMoonLevel")]
        [HarmonyPrefix]
        public static bool CalculateMoonLevelPrefix(int _levelsCompleted, ref int __result)
        {
            if (!REPOConfig.EnableMoonScaling.Value)
            {
                return true; // Chạy vanilla logic
            }
            
            try
            {
                // The 0.1 floor keeps the divisions below from dividing by zero or by a negative
                // value.
                float levelsPerPhase = Mathf.Max(0.1f, REPOConfig.MoonLevelsPerPhase.Value);
                int maxPhase = Mathf.FloorToInt(REPOConfig.MoonMaxLevel.Value / levelsPerPhase);
                
                // For example, 5 levels per phase with 9 levels completed gives floor(10/5)=2;
                // with MoonMaxLevel 20 the cap is 4.
                int phase = Mathf.FloorToInt((_levelsCompleted + 1.0f) / levelsPerPhase);

                __result = Math.Min(phase, maxPhase);
                
                return false; // Skip vanilla method
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[MoonScaling] Error in CalculateMoonLevel: {e.Message}");
                // If anything here throws, returning true lets the original method compute the
                // moon level.
                return true;
            }
        }
        
        /// <summary>
        /// Lấy moon level hiện tại
        /// </summary>
        public static int GetCurrentMoonPhase()
        {
            if (RunManager.instance == null)
                return 0;
            
            int levelsCompleted = RunManager.instance.levelsCompleted;
            
            if (!REPOConfig.EnableMoonScaling.Value)
            {
                // For example, 4 levels completed gives (4+1)/5=1; integer division and the cap of
                // 4 stand in for the configurable formula.
                return Math.Min((levelsCompleted + 1) / 5, 4); // Default: 5 levels per moon, max 4
            }
            
            float levelsPerPhase = Mathf.Max(0.1f, REPOConfig.MoonLevelsPerPhase.Value);
            int maxPhases = Mathf.FloorToInt(REPOConfig.MoonMaxLevel.Value / levelsPerPhase);
            int phase = Mathf.FloorToInt((levelsCompleted + 1.0f) / levelsPerPhase);
            
            return Math.Min(phase, maxPhases);
        }
        
        /// <summary>
        /// Lấy số levels còn lại đến moon + 1
        /// </summary>
        public static int GetLevelsToNextPhase()
        {
            if (RunManager.instance == null)
                return 0;
            
            int levelsCompleted = RunManager.instance.levelsCompleted;
            int currentPhase = GetCurrentMoonPhase();
            
            if (!REPOConfig.EnableMoonScaling.Value)
            {
                int maxPhases = 4; // Default max
                if (currentPhase >= maxPhases) return -1;
                // The next phase starts when levels completed reaches (phase+1)*5-1; for example,
                // phase 1 with 5 completed gives 10-1-5=4, and at 9 completed (9+1)/5=2.
                return (currentPhase + 1) * 5 - 1 - levelsCompleted;
            }
            
            float levelsPerPhase = Mathf.Max(0.1f, REPOConfig.MoonLevelsPerPhase.Value);
            int configMoonMax = Mathf.FloorToInt(REPOConfig.MoonMaxLevel.Value / levelsPerPhase);
            
            // -1 means the phase is already at its cap, so there is no next phase.
            if (currentPhase >= configMoonMax) return -1; // Đã max
            
            // For example, 2.5 levels per phase with 3 completed is phase floor(4/2.5)=1;
            // ceil(2*2.5-1)=4, minus 3 gives 1, and at 4 completed floor(5/2.5)=2.
            return Mathf.CeilToInt((currentPhase + 1) * levelsPerPhase - 1.0f) - levelsCompleted;
        }
        
        /// <summary>
        /// Get moon level changed flag (dùng để trigger UI update)
        /// </summary>
        public static bool GetMoonLevelChanged()
        {
            if (RunManager.instance == null || _moonLevelChangedField == null)
                return false;
            
            return (bool)_moonLevelChangedField.GetValue(RunManager.instance);
        }
        
        /// <summary>
        /// Set moon level changed flag
        /// </summary>
        public static void SetMoonLevelChanged(bool value)
        {
            if (RunManager.instance != null && _moonLevelChangedField != null)
            {
                _moonLevelChangedField.SetValue(RunManager.instance, value);
            }
        }
        
        /// <summary>
        /// Lấy moon level từ RunManager
        /// </summary>
        public static int GetMoonLevel()
        {
            if (RunManager.instance == null || _moonLevelField == null)
                return 0;
            
            return (int)_moonLevelField.GetValue(RunManager.instance);
        }
    }
}
