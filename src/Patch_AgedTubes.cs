using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // AgedTubes (0.2x) and SwiftTubes (3x) share ONE postfix on the extraction tube's
    // slam-down progress — two patches on the same method are legal in Harmony but
    // fragile and order-dependent, so the factor is chosen per frame instead
    // (AgedTubes wins when both are on). Progress stays clamped to [0,1].
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    public static class Patch_AgedTubes
    {
        private static readonly FieldInfo FI_eval = AccessTools.Field(typeof(ExtractionPoint), "tubeSlamDownEval");
        /// <summary>
        /// Progress seen last frame, keyed by extraction point; a rise in it gives this frame's
        /// step, which is rescaled.
        /// </summary>
        private static Dictionary<int, float> last = new Dictionary<int, float>();

        public static void Reset()
        {
            last.Clear();
        }

        private static void Postfix(ExtractionPoint __instance)
        {
            bool aged = REPOEventManager.AgedTubes;
            bool swift = REPOEventManager.SwiftTubes;
            if (!aged && !swift) return;
            if (!SemiFunc.RunIsLevel() || FI_eval == null) return;
            // Only the host rescales; it is assumed to own the tube progress.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            int id = __instance.GetInstanceID();
            float cur = (float)FI_eval.GetValue(__instance);
            // Only forward steps are scaled. The first frame just records a baseline, and going
            // back or resetting is left alone.
            if (last.TryGetValue(id, out float prev) && cur > prev)
            {
                float factor = aged ? 0.2f : 3f;
                // A step of 0.1 becomes 0.02 when aged or 0.3 when swift, starting from prev.
                cur = Mathf.Clamp01(prev + (cur - prev) * factor);
                FI_eval.SetValue(__instance, cur);
            }
            // Stores the adjusted value, so the next step is measured from what was actually
            // written.
            last[id] = cur;
        }
    }
}
