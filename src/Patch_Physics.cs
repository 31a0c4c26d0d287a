/*
 * Changes how valuables lose value from impacts and breaks. Postfixes on the light, medium and
 * heavy impact methods all call BruisedGoodsUtil.Bruise, which trims the current value on the host
 * and syncs it. Two prefixes on Break scale its valueLost argument. Brittle Handling always
 * multiplies it by 1.5, while Heads or Tails either skips the break or doubles the loss, using a
 * coin tossed once per object.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod {

    // Shared: Bruised Goods / Risk Premium — every valuable impact costs 1%.
    public static class BruisedGoodsUtil {
        private static readonly System.Reflection.FieldInfo FI_val = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        /// <summary>
        /// Each impact of any size multiplies the current value by 0.99 and rounds it, so 500
        /// becomes 495. A value below 1 is left as is.
        /// </summary>
        public static void Bruise(PhysGrabObjectImpactDetector det) {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.BruisedGoods && !REPOEventManager.RiskPremium) return;
            if (det == null || !det.isValuable) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Don't bruise valuables that are in a cart.
            var pgObj = det.GetComponent<PhysGrabObject>();
            if (pgObj != null && Patch_ScaleInCart_TrackCart.IsInCart(pgObj)) return;
            var v = det.GetComponent<ValuableObject>();
            if (v == null) return;
            float val = (float)FI_val.GetValue(v);
            if (val < 1f) return;
            FI_val.SetValue(v, Mathf.Round(val * 0.99f));
            // The new value is passed to TickValueSync.Sync, as in the other patches that change
            // values directly.
            Patch_ChainReaction.TickValueSync.Sync(v);
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactLight")]
    public static class Patch_BruisedGoods_Light {
        static void Postfix(PhysGrabObjectImpactDetector __instance) { BruisedGoodsUtil.Bruise(__instance); }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactMedium")]
    public static class Patch_BruisedGoods_Medium {
        static void Postfix(PhysGrabObjectImpactDetector __instance) { BruisedGoodsUtil.Bruise(__instance); }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactHeavy")]
    public static class Patch_BruisedGoods_Heavy {
        static void Postfix(PhysGrabObjectImpactDetector __instance) { BruisedGoodsUtil.Bruise(__instance); }
    }

    // Brittle Handling — break loses 150% instead of 100%.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_BrittleHandling {
        static void Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost) {
            // Runs before Break, so the original method receives the larger loss; 100 lost becomes
            // 150.
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.BrittleHandling || !__instance.isValuable) return;
            valueLost *= 1.5f;
        }
    }

    // Heads or Tails — 50% a break is skipped (no loss), else ×2 (200%).
    // The coin is tossed once per object.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    public static class Patch_HeadsOrTails {
        /// <summary>
        /// Maps each impact detector's instance ID to its coin result. The result stays fixed until
        /// Reset, so every later break of the same object gets the same outcome.
        /// </summary>
        private static Dictionary<int, bool> coin = new Dictionary<int, bool>();
        public static void Reset() { coin.Clear(); }
        static bool Prefix(PhysGrabObjectImpactDetector __instance, ref float valueLost) {
            if (!SemiFunc.RunIsLevel() || !REPOEventManager.HeadsOrTails || !__instance.isValuable) return true;
            int id = __instance.GetInstanceID();
            bool heads;
            if (!coin.TryGetValue(id, out heads)) { heads = Random.value < 0.5f; coin[id] = heads; }
            // Returning false makes Harmony skip the original Break call.
            if (heads) return false;            // heads → no value lost
            // Both Break prefixes multiply the same ref value, so with Brittle Handling also on, a
            // tails break loses 3×, turning 100 into 300.
            valueLost *= 2f;                     // tails → ×2
            return true;
        }
    }
}
