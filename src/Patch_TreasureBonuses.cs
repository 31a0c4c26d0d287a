/*
 * Applies price bonuses and a treasure glow while the matching events run. A low-priority
 * DollarValueSetLogic postfix multiplies each economy-marked valuable once and stores the result
 * as both current and original value. A host-only EnemyDirector.Update tick compounds every
 * valuable every 5 seconds. Treasure Sense hangs a gold point light on each valuable, and
 * TreasureSenseFollow moves it every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // -------------------------------------------------------------
    // LOOT VALUE ADJUSTERS (Bonanza, Pristine, Lucky Strike, etc.)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_LootValueBonuses
    {
        private static readonly FieldInfo FI_val  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly FieldInfo FI_set  = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() { processed.Clear(); }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.Bonanza && !REPOEventManager.PristineValuables && !REPOEventManager.LuckyStrike && 
                !REPOEventManager.LuckyLottery && !REPOEventManager.ValueFloor && !REPOEventManager.HeavyweightBonus && !REPOEventManager.DiamondLoot) return;
            int id = __instance.GetInstanceID();
            // Only valuables marked in ProcessedByEconomy with dollarValueSet true are changed,
            // and the ID is stored only after those checks pass.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return;
            if (processed.Contains(id)) return;
            if (!(bool)FI_set.GetValue(__instance)) return;
            try
            {
                processed.Add(id);
                float val = (float)FI_val.GetValue(__instance);
                
                // The fixed bonuses multiply first: 1000 becomes 2000, 3000 and then 3750 under
                // Bonanza, Pristine and Diamond Loot, and 5625 if Heavyweight Bonus finds a mass
                // of 4 or more; Lucky Strike (20%, ×3) and Lucky Lottery (15%, ×5) roll
                // independently.
                if (REPOEventManager.Bonanza) val *= 2.0f;
                if (REPOEventManager.PristineValuables) val *= 1.5f;
                if (REPOEventManager.DiamondLoot) val *= 1.25f;
                if (REPOEventManager.HeavyweightBonus)
                {
                    PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
                    if (pgo != null && pgo.rb != null && pgo.rb.mass >= 4f) val *= 1.5f;
                }
                if (REPOEventManager.LuckyStrike && UnityEngine.Random.value < 0.20f) val *= 3f;
                if (REPOEventManager.LuckyLottery && UnityEngine.Random.value < 0.15f) val *= 5f;
                // Value Floor comes last so that it holds against this postfix's own multipliers:
                // 400 under Bonanza becomes 800 and is then raised to 1500.
                if (REPOEventManager.ValueFloor) val = Mathf.Max(val, 1500f);
                
                FI_val.SetValue(__instance, Mathf.Round(val));
                FI_orig.SetValue(__instance, Mathf.Round(val));
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[LootValueB12] " + e.Message); }
        }
    }

    // -------------------------------------------------------------
    // CONTINUOUS GAINS (Compound Interest, Treasure Sense)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_CompoundInterest
    {
        private static readonly FieldInfo FI_val  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// The timer collects frame time, and subtracting 5 keeps the overshoot; it advances even
        /// when the valuable list is unavailable.
        /// </summary>
        private static float timer = 0f;
        public static void Reset() { timer = 0f; }

        private static void Postfix()
        {
            if (!REPOEventManager.CompoundInterest || !SemiFunc.RunIsLevel()) return;
            
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            timer += Time.deltaTime;
            if (timer < 5f) return;
            timer -= 5f;

            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                if (v == null) continue;
                float val = (float)FI_val.GetValue(v);
                if (val < 1f) continue;
                // Every 5 s each valuable gains 0.5% and is synced even when rounding leaves it
                // unchanged: 1000 becomes 1005, while 60 × 1.005 = 60.3 rounds back to 60.
                FI_val.SetValue(v, Mathf.Round(val * 1.005f));
                    Patch_ChainReaction.TickValueSync.Sync(v);
            }
        }
    }

    [HarmonyPatch(typeof(ValuableObject), "Start")]
    public static class Patch_TreasureSense
    {
        /// <summary>
        /// Holds instance IDs of valuables that already carry a Treasure Sense light, so a repeat
        /// call adds none until Reset.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() { processed.Clear(); }

        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.TreasureSense || !SemiFunc.RunIsLevel()) return;
            try
            {
                int id = __instance.GetInstanceID();
                if (processed.Contains(id)) return;
                processed.Add(id);
                
                // The light is parented at the valuable's origin; if there is no PhysGrabObject,
                // no follower is added and the light stays there.
                GameObject gm = new GameObject("TreasureSenseGlow");
                gm.transform.SetParent(__instance.transform, false);
                gm.transform.localPosition = Vector3.zero;
                Light l = gm.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 7f;
                l.intensity = 3f;
                l.color = new Color(1f, 0.82f, 0.15f); // Gold
                l.shadows = LightShadows.None;
                
                PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
                if (pgo != null)
                {
                    TreasureSenseFollow sf = gm.AddComponent<TreasureSenseFollow>();
                    sf.target = pgo;
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[TreasureSense] " + e.Message); }
        }
    }
    
    /// <summary>
    /// Moves its object to the target's midPoint in LateUpdate, after the frame's Update calls, and
    /// does nothing once the target is unset or destroyed.
    /// </summary>
    public class TreasureSenseFollow : MonoBehaviour
    {
        public PhysGrabObject target;
        private void LateUpdate()
        {
            if (target == null) return;
            this.transform.position = target.midPoint;
        }
    }
}
