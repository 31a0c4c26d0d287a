/*
 * While the DoubleEnemyDamage event is on inside a level, every hit an enemy takes is doubled by
 * rewriting the damage argument before EnemyHealth.Hurt runs; for example, 30 becomes 60.
 */
using HarmonyLib;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_DoubleEnemyDamage
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.DoubleEnemyDamage || !SemiFunc.RunIsLevel()) return;

            try
            {
                _damage = _damage * 2;
                REPOConomyPlugin.Logger.LogInfo($"[DoubleEnemyDamage] Damage doubled: {_damage}");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[DoubleEnemyDamage] Error: {ex.Message}");
            }
        }
    }
}
