/*
 * Raises valuable prices and softens breakage while the matching events run. A low-priority
 * DollarValueSetLogic postfix raises each economy-marked valuable once and writes the result to
 * both current and original value, while a host-only EnemyDirector.Update tick grows values in
 * carts or in hands. The break patches act together on PhysGrabObjectImpactDetector: Padded
 * Valuables halves the loss, Second Chance skips a valuable's first break, and Reinforced Edges
 * caps the loss against the highest value recorded each frame and blocks DestroyObject. The static
 * sets and maps persist until each Reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // -------------------------------------------------------------
    // LOOT VALUE ADJUSTERS (Windfall, Lightweight Premium, Hidden Gems)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_LootValueWindfalls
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
            if (!REPOEventManager.Windfall && !REPOEventManager.LightweightPremium && !REPOEventManager.HiddenGems && 
                !REPOEventManager.TreasureTrove && !REPOEventManager.OffGrid) return;
            int id = __instance.GetInstanceID();
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return;
            if (processed.Contains(id)) return;
            // The ID is stored only after the economy and value-set checks pass, so an early call
            // does not use up the one-time bonus.
            if (!(bool)FI_set.GetValue(__instance)) return;
            try
            {
                processed.Add(id);
                float val = (float)FI_val.GetValue(__instance);
                
                // Bonuses multiply in order: 1000 under Windfall, Lightweight Premium (mass under
                // 2) and Off Grid gives 1000 × 1.2 × 1.4 × 1.1 = 1848, while Hidden Gems (20%) and
                // Treasure Trove (10%) roll independently.
                if (REPOEventManager.Windfall) val *= 1.20f;
                if (REPOEventManager.LightweightPremium)
                {
                    PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
                    if (pgo != null && pgo.rb != null && pgo.rb.mass < 2f) val *= 1.40f;
                }
                if (REPOEventManager.HiddenGems && UnityEngine.Random.value < 0.20f) val *= 1.50f;
                if (REPOEventManager.TreasureTrove && UnityEngine.Random.value < 0.10f) val *= 2.50f;
                if (REPOEventManager.OffGrid) val *= 1.10f;
                
                // The three DollarValueSetLogic postfixes in these files share Priority.Low and
                // each rounds its own write, so penalties, bonuses and Value Floor combine in
                // whatever order Harmony runs them.
                FI_val.SetValue(__instance, Mathf.Round(val));
                FI_orig.SetValue(__instance, Mathf.Round(val));
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[LootValueB14] " + e.Message); }
        }
    }

    // -------------------------------------------------------------
    // CONTINUOUS GAINS (Golden Cart, Surge Demand)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LootGain
    {
        private static readonly FieldInfo FI_val  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// As in the decay patch, each timer keeps its overshoot after a tick and fires at most
        /// once per frame.
        /// </summary>
        private static float cartTimer = 0f, heldTimer = 0f;
        public static void Reset() { cartTimer = heldTimer = 0f; }

        private static void Postfix()
        {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.GoldenCart && !REPOEventManager.SurgeDemand) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;

            float dt = Time.deltaTime;
            bool applyCart = false, applyHeld = false;

            if (REPOEventManager.GoldenCart)
            {
                cartTimer += dt;
                if (cartTimer >= 10f) { cartTimer -= 10f; applyCart = true; }
            }
            if (REPOEventManager.SurgeDemand)
            {
                heldTimer += dt;
                if (heldTimer >= 5f) { heldTimer -= 5f; applyHeld = true; }
            }

            if (!applyCart && !applyHeld) return;

            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                if (v == null) continue;
                PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();
                if (pgo == null) continue; // items must be in-game
                
                float val = (float)FI_val.GetValue(v);
                if (val < 1f) continue;
                
                float newVal = val;
                // Golden Cart and Surge Demand each add 0.5%, so an item that is both in a cart
                // and held gains about 1%; with one effect, 1000 becomes 1005.
                if (applyCart && Patch_ScaleInCart_TrackCart.IsInCart(pgo)) newVal *= 1.005f;
                if (applyHeld && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) newVal *= 1.005f;
                
                // The comparison is made before rounding, so 50 × 1.005 = 50.25 passes it yet
                // writes 50 back; because Mathf.Round sends halves to even, values of 100 or less
                // never actually grow.
                if (newVal > val)
                {
                    FI_val.SetValue(v, Mathf.Round(newVal));
                        Patch_ChainReaction.TickValueSync.Sync(v);
                }
            }
        }
    }

    // -------------------------------------------------------------
    // BREAK MODIFIERS (Padded Valuables, Second Chance, Reinforced Edges)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_PaddedValuables
    {
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.PaddedValuables || !__instance.isValuable) return;
            // This halving happens before the original Break deducts valueLost; when Reinforced
            // Edges is also on, its cap and this halving combine in Harmony's prefix order.
            valueLost = valueLost * 0.50f;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_SecondChance
    {
        /// <summary>
        /// Holds instance IDs of impact detectors whose one free break has been spent; the key is
        /// the detector, not the ValuableObject.
        /// </summary>
        private static HashSet<int> saved = new HashSet<int>();
        public static void Reset() { saved.Clear(); }

        // Prevent the break entirely once per detector (Prefix returns false to skip original break)
        private static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            // With the event off, or for non-valuables, Break runs normally and no chance is used
            // up.
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.SecondChance || !__instance.isValuable) return true;
            int id = __instance.GetInstanceID();
            if (saved.Contains(id)) return true; // Allow break on second hit!
            
            // First hit ignores the break AND consumes their "second chance"
            saved.Add(id);
            return false; // Skip original break!
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_ReinforcedBaseline
    {
        private static readonly FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Holds the highest dollarValueCurrent seen for each valuable, recorded every frame on
        /// every client and read by the Reinforced Edges break prefix.
        /// </summary>
        public static Dictionary<int, float> MaxValue = new Dictionary<int, float>();
        public static void Reset() { MaxValue.Clear(); }

        private static void Postfix()
        {
            if (!REPOEventManager.ReinforcedEdges || !SemiFunc.RunIsLevel()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                if (v == null) continue;
                int id = v.GetInstanceID();
                float val = (float)FI_val.GetValue(v);
                // A missing entry or a higher value replaces the stored maximum, so drains never
                // lower it.
                if (!MaxValue.TryGetValue(id, out float max) || val > max)
                    MaxValue[id] = val;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_ReinforcedEdges_Break
    {
        private static readonly FieldInfo FI_cur  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");

        // Guarantee at least 25% residual value, using value current BEFORE break hits the stock logic
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost)
        {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.ReinforcedEdges || !__instance.isValuable) return;
            ValuableObject val = __instance.GetComponent<ValuableObject>();
            if (val == null) return;
            float curVal = (float)FI_cur.GetValue(val);
            
            // Use the historical maximum as baseline to counteract themed Drains
            float maxVal;
            // When no maximum is recorded, or the recorded one is 0 or less, dollarValueOriginal
            // is used instead.
            if (!Patch_ReinforcedBaseline.MaxValue.TryGetValue(val.GetInstanceID(), out maxVal) || maxVal <= 0)
            {
                maxVal = (float)FI_orig.GetValue(val);
            }
            
            // The loss is capped so that a quarter of the maximum remains: a maximum of 1000 and a
            // current value of 400 give a residual of 250 and an allowed loss of 150, so a loss of
            // 300 becomes 150; at a current value of 200 the cap is 0 and nothing is lost.
            float residual = maxVal * 0.25f;
            float maxAllowedLoss = Mathf.Max(0f, curVal - residual);
            if (valueLost > maxAllowedLoss) valueLost = maxAllowedLoss;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    public static class Patch_ReinforcedEdges_Destroy
    {
        /// <summary>
        /// Returning false skips DestroyObject for every valuable while the event is on, which also
        /// covers Glass Hoard's destroy call; Harmony still runs DestroyObject postfixes such as
        /// Salvage's.
        /// </summary>
        private static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.ReinforcedEdges || !__instance.isValuable) return true;
            // Valuables under Reinforced Edges CANNOT be destroyed
            return false; // skip destroy entirely
        }
    }
}
