/*
 * Lowers valuable prices and wears them down over time while the matching events run. A
 * low-priority DollarValueSetLogic postfix cuts each economy-marked valuable once and writes the
 * result to both its current and its original value. An EnemyDirector.Update postfix, used as a
 * per-frame tick on the host, walks the valuable list on timers and while items are held, and
 * passes each changed value to TickValueSync. Glass Hoard turns every completed valuable break
 * into a destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // -------------------------------------------------------------
    // APPRAISER PENALTIES (Recession, Decay, Worthless Heavies, etc.)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_LootValuePenalties
    {
        /// <summary>
        /// These are private ValuableObject fields reached by reflection: the current value, the
        /// original value, and the flag that the value has been set.
        /// </summary>
        private static readonly FieldInfo FI_val  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly FieldInfo FI_set  = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() { processed.Clear(); }

        /// <summary>
        /// Low priority makes this postfix run after the normal-priority postfixes on the same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.Bankruptcy && !REPOEventManager.DiminishingHoard && !REPOEventManager.WorthlessHeavies && 
                !REPOEventManager.Pyrite && !REPOEventManager.FoolsAbundance) return;
            int id = __instance.GetInstanceID();
            // Only valuables already recorded in ProcessedByEconomy, with the value-set flag true,
            // are changed; both checks come before the ID is stored, so an early call does not use
            // up the one-time adjustment.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return;
            if (processed.Contains(id)) return;
            if (!(bool)FI_set.GetValue(__instance)) return;
            try
            {
                processed.Add(id);
                float val = (float)FI_val.GetValue(__instance);
                
                // Penalties multiply in order: 1000 under Bankruptcy and Diminishing Hoard gives
                // 1000 × 0.5 × 0.7 = 350, and a Rigidbody mass of 4 or more under Worthless
                // Heavies halves that to 175; Pyrite and Fool's Abundance each roll separately.
                if (REPOEventManager.Bankruptcy) val *= 0.5f;
                if (REPOEventManager.DiminishingHoard) val *= 0.7f;
                if (REPOEventManager.WorthlessHeavies)
                {
                    PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
                    if (pgo != null && pgo.rb != null && pgo.rb.mass >= 4f) val *= 0.5f;
                }
                if (REPOEventManager.Pyrite && UnityEngine.Random.value < 0.30f) val *= 0.1f;
                if (REPOEventManager.FoolsAbundance && UnityEngine.Random.value < 0.40f) val *= 0.25f;
                
                // Writing the rounded result to the original value as well means later readers of
                // the original, such as the Reinforced Edges fallback, see the penalised price.
                FI_val.SetValue(__instance, Mathf.Round(val));
                FI_orig.SetValue(__instance, Mathf.Round(val));
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[LootValueB13] " + e.Message); }
        }
    }

    // -------------------------------------------------------------
    // ENGINE IMPLEMENTATIONS (Crumbling, Leaky, Spoilage, Volatile)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LootDecay
    {
        private static readonly FieldInfo FI_val  = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Each timer collects frame time for one event; subtracting the interval instead of
        /// zeroing keeps the overshoot, so 10.02 s leaves 0.02 s toward the next Crumbling tick,
        /// and at most one tick per event fires in a frame.
        /// </summary>
        private static float crumbleTimer = 0f, leakyTimer = 0f, spoilTimer = 0f, volatileTimer = 0f;
        /// <summary>
        /// These are per-valuable Spoiling Touch maps: heldTime holds the seconds held since the
        /// last drain, and spoilBase holds the first value seen, which sets both the 10% step and
        /// the 50% floor.
        /// </summary>
        private static Dictionary<int, float> heldTime = new Dictionary<int, float>();
        private static Dictionary<int, float> spoilBase = new Dictionary<int, float>();
        public static void Reset() { crumbleTimer = leakyTimer = spoilTimer = volatileTimer = 0f; heldTime.Clear(); spoilBase.Clear(); }

        private static void Postfix()
        {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.CrumblingTreasures && !REPOEventManager.LeakyValue && !REPOEventManager.Spoilage && 
                !REPOEventManager.VolatileWealth && !REPOEventManager.ValueDrainHeld) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;

            float dt = Time.deltaTime;
            bool applyCrumble = false, applyLeaky = false, applySpoil = false, applyVolatile = false;

            if (REPOEventManager.CrumblingTreasures)
            {
                crumbleTimer += dt;
                if (crumbleTimer >= 10f) { crumbleTimer -= 10f; applyCrumble = true; }
            }
            if (REPOEventManager.LeakyValue)
            {
                leakyTimer += dt;
                if (leakyTimer >= 3f) { leakyTimer -= 3f; applyLeaky = true; }
            }
            if (REPOEventManager.Spoilage)
            {
                spoilTimer += dt;
                if (spoilTimer >= 5f) { spoilTimer -= 5f; applySpoil = true; }
            }
            if (REPOEventManager.VolatileWealth)
            {
                volatileTimer += dt;
                if (volatileTimer >= 4f) { volatileTimer -= 4f; applyVolatile = true; }
            }

            bool applyDet = applyCrumble || applyLeaky || applySpoil || applyVolatile;
            // Spoiling Touch has to time held seconds every frame, so the loop runs even when no
            // timed event fired.
            if (!applyDet && !REPOEventManager.ValueDrainHeld) return;

            foreach (ValuableObject v in ValuableDirector.instance.valuableList)
            {
                if (v == null) continue;
                float val = (float)FI_val.GetValue(v);
                if (val < 1f) continue;
                PhysGrabObject pgo = v.GetComponent<PhysGrabObject>();

                // Spoiling Touch
                if (REPOEventManager.ValueDrainHeld && pgo != null)
                {
                    int id = v.GetInstanceID();
                    // The base is captured once, on the first frame the item is seen with the
                    // event on, and is never updated afterwards.
                    if (!spoilBase.TryGetValue(id, out float b)) { b = val; spoilBase[id] = b; }
                    if (pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
                    {
                        heldTime.TryGetValue(id, out float ht); ht += dt; heldTime[id] = ht;
                        // Every 6 s of continuous holding removes 10% of the base, down to half of
                        // it: a base of 1000 goes 900, 800, 700, 600, 500 and then stays; letting
                        // go resets the count to 0.
                        if (ht >= 6f)
                        {
                            heldTime[id] = ht - 6f;
                            float floor = b * 0.5f;
                            if (val > floor)
                            {
                                val = Mathf.Max(floor, val - b * 0.10f);
                                FI_val.SetValue(v, Mathf.Round(val));
                                    Patch_ChainReaction.TickValueSync.Sync(v);
                                REPOConomyPlugin.Logger.LogInfo($"[SpoilingTouch] '{v.name}' held -> -10% ({val})");
                            }
                        }
                    }
                    else heldTime[id] = 0f;
                }

                if (!applyDet) continue;
                float newVal = val;
                
                if (applyCrumble) newVal *= 0.99f;

                if (pgo != null)
                {
                    if (applyLeaky && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) newVal *= 0.975f;
                    if (applySpoil && Patch_ScaleInCart_TrackCart.IsInCart(pgo)) newVal *= 0.995f;
                }
                // Volatile Wealth rolls a factor between 0.88 and 1.06, which averages about a 3%
                // loss per tick.
                if (applyVolatile) newVal *= UnityEngine.Random.Range(0.88f, 1.06f);

                // Changes under one dollar are dropped rather than written, so Crumbling's 1%
                // leaves any value below 100 untouched.
                if (Mathf.Abs(newVal - val) >= 1f)
                {
                    FI_val.SetValue(v, Mathf.Round(newVal));
                        Patch_ChainReaction.TickValueSync.Sync(v);
                }
            }
        }
    }

    // -------------------------------------------------------------
    // DAMAGE MODIFIERS (Glass Hoard)
    // -------------------------------------------------------------
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_GlassHoard_InstantBreak
    {
         /// <summary>
         /// Harmony sets __runOriginal to false when a prefix skipped Break, as Second Chance does
         /// on a first hit, so only breaks that really ran lead to the host's DestroyObject call.
         /// </summary>
         private static void Postfix(PhysGrabObjectImpactDetector __instance, bool __runOriginal)
         {
             if (!__runOriginal || !SemiFunc.RunIsLevel() || !REPOEventManager.GlassHoard || !__instance.isValuable) return;
             if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
             __instance.DestroyObject(true, false);
         }
    }
}
