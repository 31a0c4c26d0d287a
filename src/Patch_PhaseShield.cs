using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Phase Shield — hits within 0.5s of the last counted hit on an enemy deal 0.
    /// Streamlined side effects: per-enemy timestamp table; cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_PhaseShield
    {
        private static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        private const float IFRAME = 0.5f;

        public static void Reset() => lastHit.Clear();

        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.PhaseShield || !SemiFunc.RunIsLevel()) return;
            if (_damage <= 0) return;
            int id = __instance.GetInstanceID();
            float now = Time.time;
            float prev;
            // The window is measured from the last hit that landed. Blocked hits do not refresh
            // the timestamp, so at most one hit lands every 0.5 s.
            if (lastHit.TryGetValue(id, out prev) && now - prev < IFRAME)
            {
                _damage = 0;
                return;
            }
            lastHit[id] = now;
        }
    }
}
