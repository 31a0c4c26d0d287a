/*
 * Gamble-style value changes in two stages. Patch_LootValueGambles multiplies a valuable's value
 * once when the game sets it. It requires the valuable to be listed in
 * REPOConomyPlugin.ProcessedByEconomy and the game's dollarValueSet flag to be true, and it writes
 * both the current and the original value. Patch_LootTrade drifts every valuable's current value
 * on the host every ten seconds. It writes only changes of at least 1 and syncs each one through
 * Patch_ChainReaction.TickValueSync.Sync.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod {

    // Composition gambles applied at DollarValueSetLogic.
    // Boom/Bust (±50%), Counterweight (heavy×1.4/light×0.6), Jackpot Gamble (20% ×3/else×0.75),
    // Risk Premium (×1.5), Slow Inflation baseline (×0.65), Liquidation Sale baseline (×1.3),
    // Lucky Dip (15% ×4/15% ×0.1).
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_LootValueGambles {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly System.Reflection.FieldInfo FI_orig = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly System.Reflection.FieldInfo FI_set = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// Kept separate from Patch_LootValueTaxes' set so both passes can scale the same valuable
        /// once each.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() { processed.Clear(); }

        /// <summary>
        /// Has the same priority as Patch_LootValueTaxes, so priority alone does not fix which runs
        /// first. Both only multiply, so the order changes the result only through their separate
        /// rounding.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ValuableObject __instance) {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.BoomOrBust && !REPOEventManager.JackpotGamble && !REPOEventManager.Counterweight
                && !REPOEventManager.RiskPremium && !REPOEventManager.SlowInflation && !REPOEventManager.LiquidationSale && !REPOEventManager.LuckyDip) return;
            int id = __instance.GetInstanceID();
            // Unlisted valuables are skipped without being marked and may be handled on a later
            // call.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return;
            if (processed.Contains(id)) return;
            if (!(bool)FI_set.GetValue(__instance)) return;
            try {
                // Marked before scaling, so a valuable still counts as processed if an exception
                // interrupts the scaling.
                processed.Add(id);
                float val = (float)FI_val.GetValue(__instance);
                if (REPOEventManager.RiskPremium) val *= 1.5f;
                if (REPOEventManager.LiquidationSale) val *= 1.3f;
                // Slow Inflation starts at ×0.65 and Liquidation Sale at ×1.3 because the
                // ten-second ticks in Patch_LootTrade later push the values the other way.
                if (REPOEventManager.SlowInflation) val *= 0.65f;
                // Mass 4 or more counts as heavy and mass under 2 as light; from 2 up to 4 the
                // value is unchanged.
                if (REPOEventManager.Counterweight) {
                    var pg = __instance.GetComponent<PhysGrabObject>();
                    if (pg != null && pg.rb != null) {
                        if (pg.rb.mass >= 4f) val *= 1.4f;
                        else if (pg.rb.mass < 2f) val *= 0.6f;
                    }
                }
                // Each gamble draws its own Random.value, so the outcomes combine independently.
                if (REPOEventManager.BoomOrBust) val *= (Random.value < 0.5f ? 1.5f : 0.5f);
                if (REPOEventManager.JackpotGamble) val *= (Random.value < 0.20f ? 3f : 0.75f);
                // An r below 0.15 quadruples the value, above 0.85 cuts it to a tenth, and the 70%
                // in between keeps it. A value of 500 with Risk Premium and a low Lucky Dip roll
                // becomes 500 × 1.5 × 4 = 3000.
                if (REPOEventManager.LuckyDip) { float r = Random.value; if (r < 0.15f) val *= 4f; else if (r > 0.85f) val *= 0.1f; }
                FI_val.SetValue(__instance, Mathf.Round(val));
                FI_orig.SetValue(__instance, Mathf.Round(val));
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[LootValueB16] " + e.Message); }
        }
    }

    // Slow Inflation (+1%) / Liquidation Sale (−0.5%) — server-side scaling every 10s.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LootTrade {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Separate timers let each condition keep its own 10 s cadence.
        /// </summary>
        private static float inflTimer = 0f, liqTimer = 0f;

        public static void Reset() { inflTimer = liqTimer = 0f; }

        static void Postfix() {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.SlowInflation && !REPOEventManager.LiquidationSale) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            float dt = Time.deltaTime; bool inflTick = false, liqTick = false;
            // Subtracting 10 keeps the remainder, and one frame gives at most one tick per timer.
            if (REPOEventManager.SlowInflation) { inflTimer += dt; if (inflTimer >= 10f) { inflTimer -= 10f; inflTick = true; } }
            if (REPOEventManager.LiquidationSale) { liqTimer += dt; if (liqTimer >= 10f) { liqTimer -= 10f; liqTick = true; } }
            if (!inflTick && !liqTick) return;
            foreach (var v in ValuableDirector.instance.valuableList) {
                if (v == null) continue;
                float cur = (float)FI_val.GetValue(v);
                if (cur < 1f) continue;
                float newVal = cur;
                if (inflTick) newVal *= 1.01f;
                // When both tick together, the value is multiplied by 1.01 × 0.995 ≈ 1.005.
                if (liqTick) newVal *= 0.995f;
                // A valuable below 100 gains less than 1 from an inflation tick, so it is never
                // written and stays unchanged.
                if (Mathf.Abs(newVal - cur) >= 1f) {
                    FI_val.SetValue(v, Mathf.Round(newVal));
                    Patch_ChainReaction.TickValueSync.Sync(v);
                }
            }
        }
    }
}
