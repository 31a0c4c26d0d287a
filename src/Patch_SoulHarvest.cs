/*
 * After each hit on an enemy while Soul Harvest is on, reads the enemy's current health by
 * reflection and, once it is 0 or below, heals the player nearest the enemy by 5 through
 * HealOther. The counted set lets each enemy instance heal only once until Reset, however many
 * hits land after death. No host check is made here.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Soul Harvest (each enemy kill heals the nearest player 5 HP)
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_SoulHarvest
    {
        public static void Reset() { counted.Clear(); }
        private static HashSet<int> counted = new HashSet<int>();

        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.SoulHarvest) return;
            if (!SemiFunc.RunIsLevel()) return;

            try
            {
                int hp = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (hp > 0) return;

                int id = __instance.GetInstanceID();
                if (counted.Contains(id)) return;
                counted.Add(id);

                PlayerHealth player = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (player != null)
                {
                    player.HealOther(5, true);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[SoulHarvest] " + ex.Message);
            }
        }
    }
}
