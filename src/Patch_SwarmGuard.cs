/*
 * Scales enemy numbers and per-enemy health from three event flags. Patch_SwarmGuard_Count runs
 * after AmountSetup on the master client or in singleplayer. It multiplies the combined factor
 * into totalAmount and pads or trims enemyList by the same difference. Patch_SwarmGuard_HP scales
 * health in each EnemyHealth.Awake while WeakSwarm or EliteGuard is set.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // SwarmGuard — resize the level's enemy total (weak → ×1.5, elite → ×0.6, thinned → ×0.7,
    // product clamped ≥1) after EnemyDirector.AmountSetup, and grow or shrink the
    // director's enemyList to match.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class Patch_SwarmGuard_Count
    {
        private static readonly FieldInfo FI_total = AccessTools.Field(typeof(EnemyDirector), "totalAmount");
        private static readonly FieldInfo FI_list = AccessTools.Field(typeof(EnemyDirector), "enemyList");

        private static void Postfix(EnemyDirector __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!SemiFunc.RunIsLevel()) return;

            // Factors multiply: weak and elite together give 0.9 and all three give 0.63, so a
            // total of 10 becomes 9 or 6.
            float scale = 1f;
            if (REPOEventManager.WeakSwarm) scale *= 1.5f;
            if (REPOEventManager.EliteGuard) scale *= 0.6f;
            if (REPOEventManager.ThinnedPatrols) scale *= 0.7f;
            if (scale == 1f) return;

            try
            {
                int total = (int)FI_total.GetValue(__instance);
                // Never below 1; for example, total 1 at scale 0.6 gives 1.
                int target = Mathf.Max(1, Mathf.RoundToInt(total * scale));
                FI_total.SetValue(__instance, target);

                // enemyList is the director's work queue — the spawn loop drains it to emptiness
                var list = (List<EnemySetup>)FI_list.GetValue(__instance);
                int n = list.Count;
                if (n > 0)
                {
                    if (target > total)
                    {
                        // Added entries repeat the first n setups in order. For example, n 3
                        // adding 5 appends entries 0, 1, 2, 0, 1.
                        for (int i = 0; i < target - total; i++)
                            list.Add(list[i % n]);
                    }
                    else
                    {
                        // Removes total minus target entries from the end but always leaves one.
                        // The difference is taken from totalAmount, not from the list length.
                        for (int i = 0; i < total - target && list.Count > 1; i++)
                            list.RemoveAt(list.Count - 1);
                    }
                }

                REPOConomyPlugin.Logger.LogInfo($"[SwarmGuard] count x{(float)scale}: {(int)total} -> {(int)target} (list {(int)n} -> {(int)list.Count})");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[SwarmGuard] {e.Message}");
            }
        }
    }

    // per-enemy HP for enemies spawned while the event is on: weak → ×0.6, elite → ×1.6.
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_SwarmGuard_HP
    {
        private static readonly FieldInfo FI_hpCur = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        private static void Postfix(EnemyHealth __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;

            // WeakSwarm takes precedence over EliteGuard; for example, 100 health becomes 60 when
            // weak or 160 when elite.
            float scale = REPOEventManager.WeakSwarm ? 0.6f : (REPOEventManager.EliteGuard ? 1.6f : 1f);
            if (scale == 1f) return;

            try
            {
                // healthCurrent gets the same scaled value, and Max keeps it at least 1.
                __instance.health = Mathf.Max(1, Mathf.RoundToInt(__instance.health * scale));
                FI_hpCur.SetValue(__instance, __instance.health);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[SwarmGuardHP] {e.Message}");
            }
        }
    }
}
