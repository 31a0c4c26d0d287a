/*
 * Applies round conditions to extraction points and level loot. Patch_EnvExtraction runs after
 * every ExtractionPoint.Update: it scales the round's haul goal at most once and lengthens a
 * positive extraction state timer. Two payout patches scale the money from a completed extraction.
 * They share RichPoorShared, whose set of instance IDs keeps each point from being scaled twice,
 * whether it pays through StateTaxReturn or StateComplete. Patch_ScatteredRiches uses
 * EnemyDirector.Update as a per-frame hook to spawn extra valuables once, on the host. All flags
 * and sets are static and persist until the matching Reset methods clear them.
 */
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;

namespace REPOConomyMod {

    // Quota-multiplier conditions scale the round's haul goal. The combined
    // multiplier is applied once (guard prevents stacking across extraction points).
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    public static class Patch_EnvExtraction {
        /// <summary>
        /// stateTimer and haulGoal are not public, so they are read and written through reflection
        /// handles resolved once when the class loads.
        /// </summary>
        private static readonly System.Reflection.FieldInfo FI_stateTimer   = AccessTools.Field(typeof(ExtractionPoint), "stateTimer");
        private static readonly System.Reflection.FieldInfo FI_rdHaulGoal   = AccessTools.Field(typeof(RoundDirector),    "haulGoal");
        /// <summary>
        /// Shared by every extraction point. Only the first point whose postfix finds a positive
        /// goal applies the multiplier, and the rest skip it until Reset.
        /// </summary>
        private static bool globalQuotaDone = false;

        public static void Reset() { globalQuotaDone = false; }

        static void Postfix(ExtractionPoint __instance) {
            if (!SemiFunc.RunIsLevel()) return;
            // Active multipliers compound. With HeavyQuota and HighStakes on, 1.35 × 1.2 = 1.62,
            // so a goal of 100 becomes 162.
            float globalMul = 1f;
            if (REPOEventManager.LightQuota)     globalMul *= 0.65f;
            if (REPOEventManager.HeavyQuota)     globalMul *= 1.35f;
            if (REPOEventManager.ModestQuota)    globalMul *= 1.15f;
            if (REPOEventManager.LowStakes)      globalMul *= 0.8f;
            if (REPOEventManager.HighStakes)     globalMul *= 1.2f;
            if (REPOEventManager.ReducedQuota)   globalMul *= 0.85f;

            // When no condition is active, globalMul stays 1, so the goal is left alone and the
            // flag is not set.
            if (globalMul != 1f && !globalQuotaDone && RoundDirector.instance != null) {
                int gq = (int)FI_rdHaulGoal.GetValue(RoundDirector.instance);
                // A non-positive goal is not touched and the flag stays clear, so later frames try
                // again.
                if (gq > 0) {
                    globalQuotaDone = true;
                    // The floor of 1 keeps small goals above zero. A goal of 1 with LightQuota,
                    // LowStakes and ReducedQuota gives 0.442, which rounds to 0 and is raised to
                    // 1.
                    FI_rdHaulGoal.SetValue(RoundDirector.instance, Mathf.Max(1, Mathf.RoundToInt(gq * globalMul)));
                }
            }

            // Extend the extraction state timer per condition.
            if (REPOEventManager.GenerousExtraction) {
                // Each frame adds half of deltaTime to a timer that is still positive, about
                // 0.0083 s per frame at 60 fps. GenerousExtraction takes precedence, so the two
                // conditions never stack.
                float t = (float)FI_stateTimer.GetValue(__instance);
                if (t > 0f) FI_stateTimer.SetValue(__instance, t + Time.deltaTime * 0.5f);
            } else if (REPOEventManager.RoomyExtractions) {
                float t = (float)FI_stateTimer.GetValue(__instance);
                // A quarter of the frame time, half the extension that GenerousExtraction gives.
                if (t > 0f) FI_stateTimer.SetValue(__instance, t + Time.deltaTime * 0.25f);
            }
        }
    }

    // Shared state of the payout-multiplier conditions; done holds the
    // extraction points whose payout was already scaled.
    internal static class RichPoorShared {
        /// <summary>
        /// Keys are Unity instance IDs of ExtractionPoint objects. The set is cleared only by
        /// Reset, which Patch_RichFacility_Bonus.Reset also calls.
        /// </summary>
        public static HashSet<int> done = new HashSet<int>();
        public static void Reset() { done.Clear(); }

        /// <summary>
        /// True when any condition that changes PayMul is on. Both payout patches use it as an
        /// early exit before any reflection.
        /// </summary>
        public static bool Active() {
            return REPOEventManager.RichFacility || REPOEventManager.PoorFacility
                || REPOEventManager.TightBudget || REPOEventManager.LowStakes
                || REPOEventManager.HighStakes || REPOEventManager.FairBonus;
        }
        /// <summary>
        /// Product of the active payout factors; RichFacility with TightBudget gives 1.5 × 0.85 =
        /// 1.275. LowStakes and HighStakes also appear in the quota multiplier, so they scale both
        /// the goal and the payout.
        /// </summary>
        public static float PayMul() {
            float m = 1f;
            if (REPOEventManager.RichFacility) m *= 1.5f;
            if (REPOEventManager.PoorFacility) m *= 0.7f;
            if (REPOEventManager.TightBudget)  m *= 0.85f;
            if (REPOEventManager.LowStakes)    m *= 0.8f;
            if (REPOEventManager.HighStakes)   m *= 1.2f;
            if (REPOEventManager.FairBonus)    m *= 1.15f;
            return m;
        }
    }

    // Adjust tax-return values: scale extractionHaul by payMul before the payout happens.
    [HarmonyPatch(typeof(ExtractionPoint), "StateTaxReturn")]
    public static class Patch_RichFacility_BonusTax {
        private static readonly System.Reflection.FieldInfo FI_stateStart    = AccessTools.Field(typeof(ExtractionPoint), "stateStart");
        private static readonly System.Reflection.FieldInfo FI_isShop        = AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly System.Reflection.FieldInfo FI_extractionHaul = AccessTools.Field(typeof(ExtractionPoint), "extractionHaul");

        /// <summary>
        /// Acts only on the state's first frame, when stateStart is true, and never on shop
        /// extraction points.
        /// </summary>
        static void Prefix(ExtractionPoint __instance) {
            if (!RichPoorShared.Active()) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!(bool)FI_stateStart.GetValue(__instance)) return;
            if ((bool)FI_isShop.GetValue(__instance)) return;
            int id = __instance.GetInstanceID();
            // This check is shared with the StateComplete patch, so a point already scaled by
            // either path is not scaled again.
            if (RichPoorShared.done.Contains(id)) return;
            int orig = (int)FI_extractionHaul.GetValue(__instance);
            // An empty haul is not marked, so a later call with a positive haul can still be
            // scaled.
            if (orig <= 0) return;
            RichPoorShared.done.Add(id);
            float mul = RichPoorShared.PayMul();
            // A haul of 1000 with PoorFacility becomes RoundToInt(700) = 700. Max keeps the result
            // non-negative.
            int scaled = Mathf.Max(0, Mathf.RoundToInt(orig * mul));
            FI_extractionHaul.SetValue(__instance, scaled);
            REPOConomyPlugin.Logger.LogInfo($"[RichPoor] (tax) extractionHaul {orig} -> {scaled} (x{mul:F2})");
        }
    }

    // In-game payout adjust.
    [HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
    public static class Patch_RichFacility_Bonus {
        private static readonly System.Reflection.FieldInfo FI_stateStart    = AccessTools.Field(typeof(ExtractionPoint), "stateStart");
        private static readonly System.Reflection.FieldInfo FI_isShop        = AccessTools.Field(typeof(ExtractionPoint), "isShop");
        private static readonly System.Reflection.FieldInfo FI_taxReturn     = AccessTools.Field(typeof(ExtractionPoint), "taxReturn");
        private static readonly System.Reflection.FieldInfo FI_extractionHaul = AccessTools.Field(typeof(ExtractionPoint), "extractionHaul");
        /// <summary>
        /// IDs of points whose StateComplete call passed every check in Prefix. Postfix pays only
        /// for these, so an entry lasts for a single call.
        /// </summary>
        private static HashSet<int> payFrame = new HashSet<int>();

        /// <summary>
        /// Also clears RichPoorShared, so this one call resets both payout patches.
        /// </summary>
        public static void Reset() { payFrame.Clear(); RichPoorShared.Reset(); }

        static void Prefix(ExtractionPoint __instance) {
            int id = __instance.GetInstanceID();
            // Removed first, so an entry left from an earlier call cannot trigger a payout when
            // this call fails a check.
            payFrame.Remove(id);
            if (!RichPoorShared.Active()) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!(bool)FI_stateStart.GetValue(__instance)) return;
            if ((bool)FI_isShop.GetValue(__instance)) return;
            // The regular-tax-return branch pays inside StateTaxReturn (hooked above);
            // running both would double the haul.
            if ((bool)FI_taxReturn.GetValue(__instance)) return;
            payFrame.Add(id);
        }

        /// <summary>
        /// Instead of changing the haul, pays the difference straight into run currency after
        /// StateComplete has run.
        /// </summary>
        static void Postfix(ExtractionPoint __instance) {
            int id = __instance.GetInstanceID();
            if (!payFrame.Contains(id)) return;
            payFrame.Remove(id);
            if (!RichPoorShared.Active()) return;
            if (RichPoorShared.done.Contains(id)) return;
            int haul = (int)FI_extractionHaul.GetValue(__instance);
            if (haul <= 0) return;
            RichPoorShared.done.Add(id);
            int currency = SemiFunc.StatGetRunCurrency();
            // Adds only haul × (PayMul − 1) and treats the unscaled haul as already counted. A
            // haul of 200 with PoorFacility gives RoundToInt(200 × −0.3) = −60.
            int delta = Mathf.RoundToInt(haul * (RichPoorShared.PayMul() - 1f));
            // A penalty larger than the balance leaves run currency at 0.
            SemiFunc.StatSetRunCurrency(Mathf.Max(0, currency + delta));
            REPOConomyPlugin.Logger.LogInfo($"[RichPoor] {(delta>=0?"+":"")}{delta}K (haul {haul}K)");
        }
    }

    // Scattered Riches — at round start, spawn 3–9 random valuables across valuable volumes.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_ScatteredRiches {
        /// <summary>
        /// Set once the spawn has been attempted, so it happens at most once until Reset.
        /// </summary>
        private static bool done = false;
        public static void Reset() { done = false; }

        static void Postfix() {
            if (!REPOEventManager.ScatteredRiches) return;
            if (!SemiFunc.RunIsLevel()) return;
            // Only the host or single player spawns, so clients do not create duplicates.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (done) return;
            var volumes = Object.FindObjectsOfType<ValuableVolume>();
            // Until valuable volumes exist, it returns without setting done and retries next
            // frame.
            if (volumes == null || volumes.Length == 0) return;
            // Set before the try block, so a missing AssetManager or a thrown exception is not
            // retried every frame.
            done = true;

            try {
                var assets = AssetManager.instance;
                if (assets == null) return;
                // The integer Random.Range excludes its upper bound, so 3 to 9 picks are made,
                // capped at the number of volumes. Volumes are chosen with replacement, so one
                // volume can receive several valuables.
                int count = Mathf.Min(Random.Range(3, 10), volumes.Length);
                for (int i = 0; i < count; i++) {
                    var vol = volumes[Random.Range(0, volumes.Length)];
                    if (vol == null) continue;
                    float roll = Random.value;
                    // The roll thresholds give about 60% small, 30% medium and 10% big.
                    GameObject prefab = roll < 0.6f ? assets.enemyValuableSmall
                                       : roll < 0.9f ? assets.enemyValuableMedium
                                       : assets.enemyValuableBig;
                    // If the chosen size is unassigned, the small prefab is used instead; if that
                    // is missing too, this pick is skipped.
                    if (prefab == null) prefab = assets.enemyValuableSmall;
                    if (prefab == null) continue;
                    Vector3 pos = vol.transform.position + Vector3.up * 0.3f;
                    if (!SemiFunc.IsMultiplayer()) {
                        Object.Instantiate(prefab, pos, Quaternion.identity);
                    } else {
                        // In multiplayer the valuable is created as a Photon room object from the
                        // "Valuables/" resource path plus the prefab name, so every client gets it
                        // and it belongs to the room.
                        PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, pos, Quaternion.identity, 0);
                    }
                }
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[ScatteredRiches] " + e.Message); }
        }
    }
}
