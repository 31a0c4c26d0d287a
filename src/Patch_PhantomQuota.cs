/*
 * Raises haul goals every 30 s on the master client or in singleplayer, driven from
 * EnemyDirector.Update. The RoundDirector's haulGoal field is written directly. The current
 * extraction point's goal goes through its HaulGoalSet method, found by reflection. Both get the
 * same rounded 2.5% growth.
 */
using System.Reflection;
using HarmonyLib;

namespace REPOConomyMod
{
    // Phantom Quota — the ledger miscalculates against the crew: every 30 s the host's
    // haul goal and the current extraction's own goal both grow 2.5%.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_PhantomQuota
    {
        private static readonly FieldInfo FI_rdHaulGoal = AccessTools.Field(typeof(RoundDirector), "haulGoal");
        private static readonly FieldInfo FI_extractionCurrent = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly MethodInfo MI_HaulGoalSet = AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet");
        private static float timer = 0f;

        public static void Reset()
        {
            timer = 0f;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.PhantomQuota) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += UnityEngine.Time.deltaTime;
            if (timer < 30f) return;
            // Subtracting instead of zeroing carries the leftover time, so the period doesn't
            // drift by part of a frame each cycle.
            timer -= 30f;

            RoundDirector rd = RoundDirector.instance;
            if (rd == null) return;

            int haul = (int)FI_rdHaulGoal.GetValue(rd);
            // Example: 1000 becomes 1025; zero or negative goals are left alone.
            if (haul > 0)
                FI_rdHaulGoal.SetValue(rd, UnityEngine.Mathf.RoundToInt(haul * 1.025f));

            ExtractionPoint cur = FI_extractionCurrent.GetValue(rd) as ExtractionPoint;
            // Skipped when no extraction point is current, its goal isn't positive, or HaulGoalSet
            // wasn't found.
            if (cur != null && cur.haulGoal > 0 && MI_HaulGoalSet != null)
                MI_HaulGoalSet.Invoke(cur, new object[] { UnityEngine.Mathf.RoundToInt(cur.haulGoal * 1.025f) });
        }
    }
}
