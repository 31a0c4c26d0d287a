/*
 * After an enemy despawns during a level, the host or single-player game checks that the enemy
 * actually died rather than merely despawning, and on a 50% roll spawns one extra enemy orb for it
 * through EnemyUtil.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Generous Kills (Orb spawn upon kill)
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_GenerousKills
    {
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.GenerousKills) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;

            if (UnityEngine.Random.value < 0.5f)
            {
                EnemyUtil.SpawnEnemyOrbs(__instance, 1, false);
            }
        }
    }
}
