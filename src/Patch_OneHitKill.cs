using HarmonyLib;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_OneHitKill
    {
        /// <summary>
        /// Looked up once, when the class is first used, and reused on every hit.
        /// </summary>
        private static FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static MethodInfo MI_Death = AccessTools.Method(typeof(EnemyHealth), "Death");

        // Postfix ensures damage is already processed, then we set health to 0 and call Death normally
        static void Postfix(int _damage, UnityEngine.Vector3 _hurtDirection, EnemyHealth __instance)
        {
            if (!REPOEventManager.OneHitKill || !SemiFunc.RunIsLevel()) return;

            try
            {
                // Exception: Invincible Horror
                if (REPOEventManager.InvincibleHorror)
                {
                    var enemy = __instance.GetComponentInParent<Enemy>();
                    // The protected enemy is matched by the instance ID of its Enemy's GameObject.
                    if (enemy != null && enemy.gameObject.GetInstanceID() == InvincibleHorrorManager.EnemyID)
                    {
                        return; // Don't kill the invincible horror
                    }
                }

                int health = (int)FI_healthCurrent.GetValue(__instance);
                
                // If health is still above 0, kill it
                if (health > 0)
                {
                    // Set health to 0
                    FI_healthCurrent.SetValue(__instance, 0);
                    
                    // Call Death with the hurt direction so enemy reacts naturally
                    MI_Death.Invoke(__instance, new object[] { _hurtDirection });
                    
                    REPOConomyPlugin.Logger.LogInfo($"[OneHitKill] Killed enemy with {health} HP remaining");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[OneHitKill] Error: {ex.Message}");
            }
        }
    }
}
