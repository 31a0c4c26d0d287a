/*
 * While the boss_rush event is active, replaces whatever enemy EnemyDirector.GetEnemy picked with
 * a random entry from its difficulty-3 list, keeping the original pick when that list is null or
 * empty.
 */
using HarmonyLib;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyDirector), "GetEnemy")]
    public static class Patch_BossRush
    {
        private static void Postfix(ref EnemySetup __result, EnemyDirector __instance)
        {
            if (!REPOEventManager.HasEvent("boss_rush")) return;

            var diff3List = __instance.enemiesDifficulty3;
            if (diff3List != null && diff3List.Count > 0)
            {
                __result = diff3List[UnityEngine.Random.Range(0, diff3List.Count)];
                REPOConomyPlugin.Logger.LogInfo($"[BossRush] Forced boss: {__result.name}");
            }
        }
    }
}
