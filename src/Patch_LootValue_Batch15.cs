/*
 * Three value effects for valuables. AppraiserGlow is a light that follows a grabbable object and
 * recolours itself from the valuable's current value. Patch_LootValueTaxes applies one-time
 * multipliers just after the game sets a valuable's value, but only to valuables already listed in
 * REPOConomyPlugin.ProcessedByEconomy, and writes both the current and the original value.
 * Patch_LootFadeAndFee runs every frame on the host and lowers current values over time and on
 * first grab. It pushes each change through Patch_ChainReaction.TickValueSync.Sync.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod {

    // AppraiserGlow — visual-only beacon on each valuable, colour tracks its level.
    // No gameplay effect.
    public class AppraiserGlow : MonoBehaviour {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

        public PhysGrabObject target;
        public ValuableObject valuable;

        /// <summary>
        /// Fetched in Awake from the same GameObject. If the Light is added after this component,
        /// the field stays null and the glow never updates.
        /// </summary>
        private Light light;
        private float timer;

        void Awake() { light = GetComponent<Light>(); }

        void LateUpdate() {
            // Follows the object's midpoint every frame, even when the light or valuable is
            // missing.
            if (target != null) transform.position = target.midPoint;
            if (light == null || valuable == null) return;
            timer += Time.deltaTime;
            // Colour and strength are refreshed only every 0.5 s.
            if (timer < 0.5f) return;
            timer = 0f;
            float val = (float)FI_val.GetValue(valuable);
            // Maps the value onto a log scale from 600 to 55000: 600 or less gives 0 and 55000 or
            // more gives 1. For 5000, t = (3.70 − 2.78) / (4.74 − 2.78) ≈ 0.47.
            float t = Mathf.Clamp01(Mathf.InverseLerp(Mathf.Log10(600f), Mathf.Log10(55000f), Mathf.Log10(Mathf.Max(val, 1f))));
            // At t = 0.47, intensity is about 3.0 and range about 7.3.
            light.intensity = Mathf.Lerp(0.4f, 6f, t);
            light.range = Mathf.Lerp(4f, 11f, t);
            light.color = Color.Lerp(new Color(0.85f, 0.95f, 1f), new Color(1f, 0.8f, 0.1f), t);
        }
    }

    // Worn Edges (×0.9), Lightweight Tax (×0.75 if <2kg), Misfortune (×0.6 at 15%).
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_LootValueTaxes {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly System.Reflection.FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly System.Reflection.FieldInfo FI_set = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// Instance IDs already reduced by this patch; without the set, each later
        /// DollarValueSetLogic call would apply the multipliers again.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() { processed.Clear(); }

        /// <summary>
        /// Low priority places this postfix after normal-priority postfixes on DollarValueSetLogic.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ValuableObject __instance) {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.LightweightTax && !REPOEventManager.Misfortune && !REPOEventManager.WornEdges) return;
            int id = __instance.GetInstanceID();
            // Valuables not yet listed by the economy pass are skipped without being marked, so a
            // later call can still handle them.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return;
            if (processed.Contains(id)) return;
            if (!(bool)FI_set.GetValue(__instance)) return;
            try {
                // Marked before any change, so a valuable stays processed even if an exception
                // interrupts the scaling.
                processed.Add(id);
                float val = (float)FI_val.GetValue(__instance);
                if (REPOEventManager.WornEdges) val *= 0.90f;
                if (REPOEventManager.LightweightTax) {
                    var pg = __instance.GetComponent<PhysGrabObject>();
                    // A mass under 2 counts as light. A valuable without a PhysGrabObject or
                    // Rigidbody is exempt.
                    if (pg != null && pg.rb != null && pg.rb.mass < 2f) val *= 0.75f;
                }
                // Misfortune rolls separately for each valuable. A value of 1000 with Worn Edges,
                // a light body and a failed roll becomes 1000 × 0.9 × 0.75 × 0.6 = 405.
                if (REPOEventManager.Misfortune && Random.value < 0.15f) val *= 0.6f;
                FI_val.SetValue(__instance, Mathf.Round(val));
                FI_orig.SetValue(__instance, Mathf.Round(val));
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[LootValueB15] " + e.Message); }
        }
    }

    // Fading Fortune (−0.5% every 15s) + Handling Fee (−10% on first grab). Server-side scaling.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LootFadeAndFee {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static float fadeTimer = 0f;
        /// <summary>
        /// Instance IDs of valuables that have already paid the handling fee, so each pays it once
        /// until Reset.
        /// </summary>
        private static HashSet<int> feeApplied = new HashSet<int>();

        public static void Reset() { fadeTimer = 0f; feeApplied.Clear(); }

        static void Postfix() {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.FadingFortune && !REPOEventManager.HandlingFee) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;

            float dt = Time.deltaTime;
            bool fadeTick = false;
            // Subtracting 15 instead of zeroing keeps the leftover time, so ticks stay on a 15 s
            // cadence whatever the frame length.
            if (REPOEventManager.FadingFortune) { fadeTimer += dt; if (fadeTimer >= 15f) { fadeTimer -= 15f; fadeTick = true; } }
            bool feeCheck = REPOEventManager.HandlingFee;
            if (!fadeTick && !feeCheck) return;

            foreach (var v in ValuableDirector.instance.valuableList) {
                if (v == null) continue;
                var pg = v.GetComponent<PhysGrabObject>();
                float cur = (float)FI_val.GetValue(v);
                // Values below 1 are skipped entirely.
                if (cur < 1f) continue;
                float newVal = cur;
                if (fadeTick) newVal *= 0.995f;
                // The fee applies on the first frame any player is grabbing the valuable while
                // HandlingFee is on.
                if (feeCheck && pg != null && pg.playerGrabbing != null && pg.playerGrabbing.Count > 0) {
                    int id = v.GetInstanceID();
                    if (!feeApplied.Contains(id)) { feeApplied.Add(id); newVal *= 0.90f; }
                }
                // Only changes of at least 1 are written and synced. A valuable under 200 loses
                // less than 1 per 0.5% fade tick, so the fade leaves it unchanged.
                if (Mathf.Abs(newVal - cur) >= 1f) {
                    FI_val.SetValue(v, Mathf.Round(newVal));
                    Patch_ChainReaction.TickValueSync.Sync(v);
                }
            }
        }
    }
}
