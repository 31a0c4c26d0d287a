/*
 * When an enemy's death impulse RPC runs during the KamikazeEnemies event, the host or single
 * player picks a position on the dead enemy and explodes it there. The explosion is spawned
 * locally and then sent to clients through the network handler. Clients return early, so each
 * explosion comes from one machine only. The position is found by falling back through several
 * privately held fields read by reflection.
 */
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(EnemyHealth), "DeathImpulseRPC")]
    public static class Patch_KamikazeEnemies
    {
        /// <summary>
        /// AccessTools.Field gives null when a field is not found; the ?. calls below then yield
        /// null, and the lookup falls through to the next option.
        /// </summary>
        private static readonly FieldInfo FI_enemy = AccessTools.Field(typeof(EnemyHealth), "enemy");
        private static readonly FieldInfo FI_enemyRigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static readonly FieldInfo FI_physGrabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        private static readonly FieldInfo FI_rb = AccessTools.Field(typeof(EnemyRigidbody), "rb");

        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.KamikazeEnemies || !SemiFunc.RunIsLevel()) return;
            // Only the authority creates the explosion; everyone else receives it through the sync
            // call.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                Vector3 explosionPosition = ResolveEnemyExplosionPosition(__instance);

                // Host spawns locally immediately, then syncs to clients
                REPOConomyNetworkHandler.SpawnExplosionLocal(explosionPosition, 0.9f, 50, 50, 2f);
                // The arguments match the local call so host and clients see the same explosion.
                REPOConomyNetworkHandler.SyncExplosionToClients(explosionPosition, 0.9f, 50, 50, 2f);

                REPOConomyPlugin.Logger.LogInfo($"[KamikazeEnemies] Enemy exploded at {explosionPosition}!");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[KamikazeEnemies] Error: {e.Message}");
            }
        }

        /// <summary>
        /// The order of preference is: the grab object's centerPoint (a zero vector is treated as
        /// unset), then the rigidbody position, then the enemy's CenterTransform, then the
        /// EnemyHealth transform. If enemyHealth is null, the result is Vector3.zero.
        /// </summary>
        private static Vector3 ResolveEnemyExplosionPosition(EnemyHealth enemyHealth)
        {
            Vector3 fallback = enemyHealth != null ? enemyHealth.transform.position : Vector3.zero;

            Enemy enemyScript = FI_enemy?.GetValue(enemyHealth) as Enemy;
            if (enemyScript == null)
                return fallback;

            EnemyRigidbody enemyRb = FI_enemyRigidbody?.GetValue(enemyScript) as EnemyRigidbody;
            if (enemyRb != null)
            {
                PhysGrabObject enemyGrabObject = FI_physGrabObject?.GetValue(enemyRb) as PhysGrabObject;
                if (enemyGrabObject != null && enemyGrabObject.centerPoint != Vector3.zero)
                    return enemyGrabObject.centerPoint;

                Rigidbody rb = FI_rb?.GetValue(enemyRb) as Rigidbody;
                if (rb != null)
                    return rb.position;
            }

            if (enemyScript.CenterTransform != null)
                return enemyScript.CenterTransform.position;

            return fallback;
        }
    }
}
