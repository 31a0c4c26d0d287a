using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Hardened Cores — first two hits on each enemy deal 0 damage.
    /// Streamlined side effects: per-enemy hit counter; cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_HardenedCores
    {
        private static Dictionary<int, int> hits = new Dictionary<int, int>();

        public static void Reset() => hits.Clear();

        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.HardenedCores || !SemiFunc.RunIsLevel()) return;
            // Hits already at zero do not use up one of the two shielded hits.
            if (_damage <= 0) return;
            int id = __instance.GetInstanceID();
            int c;
            hits.TryGetValue(id, out c);
            c++;
            hits[id] = c;
            // The third and later hits pass through. Counts last until Reset, across all enemies.
            if (c <= 2) _damage = 0;
        }
    }
}
