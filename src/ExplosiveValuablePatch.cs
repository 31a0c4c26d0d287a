/*
 * Turns a valuable's destruction into an explosion while the explosive-valuables event is on. A
 * Harmony postfix on the impact detector's DestroyObject reads the private valuable reference
 * through reflection. It skips valuables already counted at a completed extraction point, then
 * fetches damage and severity from Patch_ExplosiveValuables_Setup by the valuable's instance ID.
 * In singleplayer it spawns the blast directly. In multiplayer it sends a Photon RPC that each
 * client runs on ValuableExplosionHelper, a component added to every valuable by a
 * ValuableObject.Start postfix. Both paths pass severity to ParticleScriptExplosion.Spawn as the
 * radius, and damage as both damage arguments.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    public static class Patch_ExplosiveValuables_Explode
    {
        /// <summary>
        /// Reflection handles to private game fields, resolved once when the class initializes and
        /// reused on every destruction.
        /// </summary>
        private static FieldInfo FI_ValuableObject = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "valuableObject");
        private static FieldInfo FI_ExtractionPointCurrent = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static FieldInfo FI_ExtractionPointState = AccessTools.Field(typeof(ExtractionPoint), "currentState");

        private static void Postfix(bool effects, PhysGrabObjectImpactDetector __instance)
        {
            // effects is the flag DestroyObject itself was called with, so destructions without
            // effects never produce an explosion.
            if (!REPOEventManager.ExplosiveValuables || !SemiFunc.RunIsLevel() || !effects) return;
            if (!__instance.isValuable) return;

            ValuableObject vo = (ValuableObject)FI_ValuableObject.GetValue(__instance);
            if (vo == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[ExplosiveValuables] ValuableObject is null");
                return;
            }


            // Проверяем, что ценность находится на грузовике (собирается/собрана) и не взорвана при этом
            if (RoundDirector.instance != null)
            {
                ExtractionPoint current = (ExtractionPoint)FI_ExtractionPointCurrent.GetValue(RoundDirector.instance);
                // The skip needs both conditions: the current extraction point must be Complete
                // and the valuable must be in dollarHaulList. A hauled valuable at a point in any
                // other state still explodes, as does any valuable when RoundDirector.instance is
                // null.
                if (current != null && (ExtractionPoint.State)FI_ExtractionPointState.GetValue(current) == ExtractionPoint.State.Complete)
                {
                    if (RoundDirector.instance.dollarHaulList.Contains(vo.gameObject))
                    {
                        REPOConomyPlugin.Logger.LogInfo($"[ExplosiveValuables] Skipping explosion for valuable being extracted: {vo.gameObject.name}");
                        return;
                    }
                }
            }

            // The lookup key is the ValuableObject component's instance ID, not its GameObject's,
            // so only parameters registered under that same component ID are found.
            int instanceID = vo.GetInstanceID();
            var paramsOpt = Patch_ExplosiveValuables_Setup.GetExplosionParams(instanceID);
            if (paramsOpt == null)
            {
                REPOConomyPlugin.Logger.LogWarning($"[ExplosiveValuables] No explosion params for valuable {instanceID}");
                return;
            }

            var (damage, severity) = paramsOpt.Value;
            Vector3 pos = __instance.transform.position;

            if (SemiFunc.IsMultiplayer())
            {
                // The PhotonView is taken from the valuable's GameObject. That is where the Start
                // postfix below attaches ValuableExplosionHelper, so Photon can resolve the RPC by
                // method name there.
                var pv = vo.GetComponent<Photon.Pun.PhotonView>();
                if (pv != null)
                {
                    // RpcTarget.All includes the sender, so the sending client also gets its
                    // explosion through the RPC rather than through SpawnExplosion.
                    pv.RPC("ExplosiveValuableExplodeRPC", Photon.Pun.RpcTarget.All, pos, severity, damage);
                }
                else
                {
                    REPOConomyPlugin.Logger.LogError("[ExplosiveValuables] No PhotonView found!");
                }
            }
            else
            {
                SpawnExplosion(pos, severity, damage);
            }
        }

        private static void SpawnExplosion(Vector3 pos, float radius, int damage)
        {
            try
            {
                // Any ParticleScriptExplosion in the scene serves as the spawner; the explosion is
                // skipped with a warning when none exists.
                var particleExplosion = UnityEngine.Object.FindObjectOfType<ParticleScriptExplosion>();
                if (particleExplosion != null)
                {
                    particleExplosion.Spawn(pos, radius, damage, damage, 1f, false, false, 1f, 0f);
                    REPOConomyPlugin.Logger.LogInfo($"[ExplosiveValuables] Spawned explosion at {pos}, damage={damage}, radius={radius:F2}");
                }
                else
                {
                    REPOConomyPlugin.Logger.LogWarning("[ExplosiveValuables] No ParticleScriptExplosion found in scene");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failed spawn does not leave the
                // DestroyObject postfix by throwing.
                REPOConomyPlugin.Logger.LogError($"[ExplosiveValuables] Spawn error: {ex.Message}");
            }
        }

        public static void Reset() { }
    }

    // RPC-хелпер на ValuableObject.
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    public static class Patch_ValuableObject_AddExplosionRPC
    {
        /// <summary>
        /// Adds the RPC receiver once per valuable; the GetComponent check keeps a repeated Start
        /// from adding a second copy.
        /// </summary>
        private static void Postfix(ValuableObject __instance)
        {
            if (__instance.GetComponent<ValuableExplosionHelper>() == null)
            {
                __instance.gameObject.AddComponent<ValuableExplosionHelper>();
            }
        }
    }

    /// <summary>
    /// RPC-компонент для explosive valuables в мультиплеере.
    /// Спавнит взрыв через ParticleScriptExplosion.Spawn.
    /// </summary>
    public class ValuableExplosionHelper : Photon.Pun.MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// PunRPC makes this callable by name through PhotonView.RPC, so the name and parameter
        /// order (position, radius, damage) must match the call in the DestroyObject postfix.
        /// </summary>
        [Photon.Pun.PunRPC]
        public void ExplosiveValuableExplodeRPC(Vector3 pos, float radius, int damage)
        {
            try
            {
                // Same lookup and Spawn call as SpawnExplosion, run on each client that receives
                // the RPC. Unlike that method, it logs nothing when no spawner exists.
                var particleExplosion = UnityEngine.Object.FindObjectOfType<ParticleScriptExplosion>();
                if (particleExplosion != null)
                {
                    particleExplosion.Spawn(pos, radius, damage, damage, 1f, false, false, 1f, 0f);
                    REPOConomyPlugin.Logger.LogInfo($"[ExplosiveValuables] RPC explosion at {pos}");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExplosiveValuables] RPC error: {ex.Message}");
            }
        }
    }
}
