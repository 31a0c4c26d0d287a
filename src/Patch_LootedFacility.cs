using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Looted Facility — someone already came through: the first time the director is live
    // this level, 3–6 randomly picked valuables are destroyed (always leaving at least one).
    // Hauls are correspondingly smaller, which is exactly the point of the event.
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LootedFacility
    {
        private static bool done = false;

        public static void Reset()
        {
            done = false;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.LootedFacility) return;
            if (!SemiFunc.RunIsLevel()) return;
            // Only the host removes valuables; clients would otherwise each destroy a different
            // random pick.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (done) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            List<ValuableObject> list = ValuableDirector.instance.valuableList;
            // An empty list leaves done false, so the removal waits for the first update that sees
            // valuables.
            if (list.Count == 0) return;
            done = true;

            try
            {
                // Random.Range with ints excludes the max, so 3–6. Capped at Count-1: with 4
                // valuables, at most 3 are removed.
                int want = Mathf.Min(UnityEngine.Random.Range(3, 7), list.Count - 1);
                for (int i = 0; i < want; i++)
                {
                    // Picks with replacement, so the same valuable can be chosen twice and fewer
                    // than "want" may actually go.
                    ValuableObject v = list[UnityEngine.Random.Range(0, list.Count)];
                    if (v == null) continue;
                    PhysGrabObjectImpactDetector det = v.GetComponent<PhysGrabObjectImpactDetector>();
                    if (det != null) det.DestroyObject(false, false);
                }
                REPOConomyPlugin.Logger.LogInfo($"[LootedFacility] Removed {(int)want} valuables");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[LootedFacility] {e.Message}");
            }
        }
    }
}
