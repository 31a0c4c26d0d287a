using HarmonyLib;

namespace REPOConomyMod
{
    /// <summary>
    /// Golden Enemies — each kill spawns the LARGE valuable orb at enemy position.
    /// Streamlined side effects: (none required)
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_GoldenEnemies
    {
        /// <summary>
        /// Host-only, so one networked orb is spawned per kill. Despawns of living enemies drop
        /// nothing.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.GoldenEnemies || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;
            EnemyUtil.SpawnEnemyOrbs(__instance, 1, true);
        }
    }
}
