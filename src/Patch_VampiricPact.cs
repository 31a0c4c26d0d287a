/*
 * Two patches on one flag. When a Hurt leaves an enemy at 0 or less, the player nearest it is
 * healed by 10, and an instance ID set limits this to one heal per enemy. Separately, damage to
 * players, except hurtByHeal, rises by 20% with a floor of 1.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;

namespace REPOConomyMod
{
    /// <summary>
    /// Vampiric Pact — heal 10 HP on each enemy KILL (tracked via instance id).
    /// Streamlined side effects: counted kills cleared via Reset().
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_VampiricPact_Heal
    {
        private static readonly FieldInfo FI_healthCurrent =
            AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        /// <summary>
        /// Without this set, each later Hurt on an enemy already at 0 would pay out again; Reset
        /// clears it.
        /// </summary>
        private static HashSet<int> counted = new HashSet<int>();

        public static void Reset() => counted.Clear();

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.VampiricPact || !SemiFunc.RunIsLevel()) return;
            try
            {
                int left = (int)FI_healthCurrent.GetValue(__instance);
                // Health is read after the hit, so only a hit that leaves the enemy at 0 or below
                // reaches the heal.
                if (left > 0) return;
                int id = __instance.GetInstanceID();
                if (counted.Contains(id)) return;
                counted.Add(id);
                // The player nearest the enemy is the one healed, whoever dealt the hit.
                var target = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (target != null) target.HealOther(10, true);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[VampiricPact] " + e.Message);
            }
        }
    }

    /// <summary>
    /// Vampiric Pact — incoming damage +20%.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_VampiricPact_Defense
    {
        private static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.VampiricPact || !SemiFunc.RunIsLevel() || hurtByHeal) return;
            // Example: 10 becomes 12; 1 gives 1.2, rounded to 1.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.2f));
        }
    }
}
