/*
 * While the ExplosiveTumble event is on, spawns an explosion where the local player's tumble hits
 * something. The same spawn arguments are then forwarded to the other clients through
 * REPOConomyNetworkHandler.
 */
using HarmonyLib;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerTumble), "BreakImpact")]
    public static class Patch_ExplosiveTumble
    {
        private static FieldInfo FI_impactHurtTimer = AccessTools.Field(typeof(PlayerTumble), "impactHurtTimer");
        private static FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Prefix(PlayerTumble __instance)
        {
            if (!REPOEventManager.ExplosiveTumble || __instance.playerAvatar == null) return;
            // Only the local player's tumble can trigger it, and only while the private
            // impactHurtTimer is above zero.
            if (!(bool)FI_isLocal.GetValue(__instance.playerAvatar)) return;
            if ((float)FI_impactHurtTimer.GetValue(__instance) > 0f)
            {
                try
                {
                    // Whatever ParticleScriptExplosion instance is found in the scene acts as the
                    // spawner; if there is none, nothing spawns and nothing is sent.
                    var pse = UnityEngine.Object.FindObjectOfType<ParticleScriptExplosion>();
                    if (pse != null)
                    {
                        pse.Spawn(__instance.transform.position, 3f, 15, 15, 1f, false, false, 1f, 0f);
                        
                        // Sync to all clients
                        REPOConomyNetworkHandler.SyncExplosionToClients(__instance.transform.position, 3f, 15, 15, 1f, false, false, 1f);
                        
                        REPOConomyPlugin.Logger.LogInfo($"[ExplosiveTumble] Impact BOOM!");
                    }
                }
                catch { }
            }
        }
    }
}
