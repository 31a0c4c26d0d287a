/*
 * Turns hard breaks of valuables into explosions. A Harmony postfix on
 * PhysGrabObjectImpactDetector.BreakRPC sends heavy and medium breaks that lost value to
 * TryExplode. TryExplode applies the event and host gates and a one-second cooldown per object,
 * then CreateExplosion spawns the game's explosion through a cached ParticleScriptExplosion and
 * mirrors it to clients. When no explosion script is found or spawning throws, FallbackExplosion
 * only shakes cameras, plays an impact effect and pushes nearby rigidbodies. The cooldown table
 * and the script cache are shared static state that Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch]
    public static class Patch_ExplosiveThrowValuables
    {
        /// <summary>
        /// These are compared against the breakLevel argument of BreakRPC. Only heavy and medium
        /// lead to an explosion; any other value does nothing.
        /// </summary>
        private const int BREAK_LEVEL_HEAVY = 0;
        private const int BREAK_LEVEL_MEDIUM = 1;
        private const int BREAK_LEVEL_LIGHT = 2;

        /// <summary>
        /// The heavy and medium presets are passed together to TryExplode as size, player damage
        /// and enemy damage. Size also scales the fallback's shake range and push force.
        /// </summary>
        private static readonly float EXPLOSION_SIZE_HEAVY = 0.5f;
        private static readonly float EXPLOSION_SIZE_MEDIUM = 0.3f;
        private static readonly int EXPLOSION_DAMAGE_HEAVY = 40;
        private static readonly int EXPLOSION_DAMAGE_MEDIUM = 20;
        private static readonly int EXPLOSION_ENEMY_DAMAGE_HEAVY = 80;
        private static readonly int EXPLOSION_ENEMY_DAMAGE_MEDIUM = 40;

        /// <summary>
        /// Holds the last explosion time for each detector instance. Entries stay until Reset.
        /// </summary>
        private static readonly Dictionary<PhysGrabObjectImpactDetector, float> explosionCooldown = new Dictionary<PhysGrabObjectImpactDetector, float>();

        /// <summary>
        /// Found once by GetExplosionScript and then reused. Unity's overloaded null check makes a
        /// destroyed cached object read as null, so the lookup runs again in that case.
        /// </summary>
        private static ParticleScriptExplosion cachedExplosionScript = null;

        /// <summary>
        /// Read by reflection in TryExplode. If the field is not found, the value counts as false
        /// and no explosion happens.
        /// </summary>
        private static readonly FieldInfo FI_isValuable = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isValuable");

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
        [HarmonyPostfix]
        private static void BreakRPC_Postfix(
            PhysGrabObjectImpactDetector __instance,
            float valueLost,
            Vector3 _contactPoint,
            int breakLevel,
            bool _loseValue)
        {
            // A break that did not lose value, or lost nothing, never explodes.
            if (!_loseValue || valueLost <= 0f) return;

            if (breakLevel == BREAK_LEVEL_HEAVY)
            {
                TryExplode(__instance, _contactPoint, EXPLOSION_SIZE_HEAVY, EXPLOSION_DAMAGE_HEAVY, EXPLOSION_ENEMY_DAMAGE_HEAVY, "Heavy");
            }
            else if (breakLevel == BREAK_LEVEL_MEDIUM)
            {
                TryExplode(__instance, _contactPoint, EXPLOSION_SIZE_MEDIUM, EXPLOSION_DAMAGE_MEDIUM, EXPLOSION_ENEMY_DAMAGE_MEDIUM, "Medium");
            }
        }

        private static void TryExplode(PhysGrabObjectImpactDetector instance, Vector3 contactPoint, float explosionSize, int damage, int enemyDamage, string impactType)
        {
            try
            {
                // Each gate returns silently. The event must be on, SemiFunc.RunIsLevel and
                // SemiFunc.IsMasterClientOrSingleplayer must both hold, the object must be a
                // valuable, and objects in a cart are exempt.
                if (instance == null) return;
                if (!REPOEventManager.ExplosiveThrowValuables) return;
                if (!SemiFunc.RunIsLevel()) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (!(bool)(FI_isValuable?.GetValue(instance) ?? false)) return;
                if (instance.inCart) return;

                // Prevent multiple explosions from same object
                float lastExplosionTime;
                if (explosionCooldown.TryGetValue(instance, out lastExplosionTime))
                {
                    // Example: an explosion at time 10.0 blocks a break at 10.6, and a break at
                    // 11.0 goes through. A skipped break does not refresh the timestamp, because
                    // it returns before the write below.
                    if (Time.time - lastExplosionTime < 1f) return;
                }
                explosionCooldown[instance] = Time.time;

                REPOConomyPlugin.Logger.LogInfo($"[ExplosiveThrowValuables] {impactType} break triggered explosion!");
                // A zero contact point is treated as missing, and the object's own position is
                // used instead.
                CreateExplosion(contactPoint != Vector3.zero ? contactPoint : instance.transform.position, explosionSize, damage, enemyDamage);
            }
            catch (Exception ex)
            {
                // Failures in the gates are logged and swallowed, so the game's BreakRPC continues
                // normally.
                REPOConomyPlugin.Logger.LogError($"[ExplosiveThrowValuables] Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Searches in three steps: an active ParticleScriptExplosion in the scene, then one on an
        /// ItemGrenadeExplosive, then any loaded instance through Resources, which also returns
        /// inactive objects and assets. A null result is not cached, so the search runs again on
        /// the next explosion.
        /// </summary>
        private static ParticleScriptExplosion GetExplosionScript()
        {
            if (cachedExplosionScript != null) return cachedExplosionScript;

            cachedExplosionScript = UnityEngine.Object.FindObjectOfType<ParticleScriptExplosion>();
            if (cachedExplosionScript != null)
            {
                REPOConomyPlugin.Logger.LogInfo("[ExplosiveThrowValuables] Found ParticleScriptExplosion in scene");
                return cachedExplosionScript;
            }

            var grenade = UnityEngine.Object.FindObjectOfType<ItemGrenadeExplosive>();
            if (grenade != null)
            {
                cachedExplosionScript = grenade.GetComponent<ParticleScriptExplosion>();
                if (cachedExplosionScript != null)
                {
                    REPOConomyPlugin.Logger.LogInfo("[ExplosiveThrowValuables] Found ParticleScriptExplosion on grenade");
                    return cachedExplosionScript;
                }
            }

            var all = Resources.FindObjectsOfTypeAll<ParticleScriptExplosion>();
            if (all.Length > 0)
            {
                // Whichever instance comes first in the array is used.
                cachedExplosionScript = all[0];
                REPOConomyPlugin.Logger.LogInfo("[ExplosiveThrowValuables] Found ParticleScriptExplosion via Resources");
                return cachedExplosionScript;
            }

            REPOConomyPlugin.Logger.LogWarning("[ExplosiveThrowValuables] Could not find ParticleScriptExplosion!");
            return null;
        }

        private static void CreateExplosion(Vector3 explosionPos, float size, int damage, int enemyDamage)
        {
            try
            {
                var explosionScript = GetExplosionScript();

                if (explosionScript != null)
                {
                    // The same position, size, damages and the next four arguments are also sent
                    // to SyncExplosionToClients below, so a change to one call must be made to the
                    // other. The final 0f goes only to the local Spawn.
                    explosionScript.Spawn(
                        explosionPos,
                        size,
                        damage,
                        enemyDamage,
                        1.5f,
                        false,
                        false,
                        1f,
                        0f
                    );

                    REPOConomyNetworkHandler.SyncExplosionToClients(
                        explosionPos,
                        size,
                        damage,
                        enemyDamage,
                        1.5f,
                        false,
                        false,
                        1f
                    );

                    REPOConomyPlugin.Logger.LogInfo($"[ExplosiveThrowValuables] Explosion spawned at {explosionPos}");
                }
                else
                {
                    // With no explosion source, only effects and knockback happen, and no damage
                    // is dealt.
                    FallbackExplosion(explosionPos, size);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExplosiveThrowValuables] Explosion error: {ex.Message}");
                // A throw from the lookup, Spawn or the sync also ends in the fallback, so the
                // break still has a visible effect.
                FallbackExplosion(explosionPos, size);
            }
        }

        private static void FallbackExplosion(Vector3 explosionPos, float size)
        {
            if (GameDirector.instance != null)
            {
                // The shake range is ten times the size: 5 for heavy and 3 for medium.
                float range = size * 10f;
                GameDirector.instance.CameraImpact.ShakeDistance(range, 4f, 8f, explosionPos, 0.2f);
                GameDirector.instance.CameraShake.ShakeDistance(range, 4f, 8f, explosionPos, 0.4f);
            }

            if (AssetManager.instance != null)
            {
                AssetManager.instance.PhysImpactEffect(explosionPos);
            }

            // Pushes the rigidbody above each collider within 3 units, so a body with several
            // colliders is pushed once per collider. Example for heavy (size 0.5) at distance 1.5:
            // Lerp(8, 1, 0.5) = 4.5, and 4.5 × 0.5 × 2 gives an impulse of 4.5. Lerp clamps its
            // factor, so a collider whose transform lies beyond 3 units still gets the minimum of
            // 1 before scaling.
            Collider[] hitColliders = Physics.OverlapSphere(explosionPos, 3f);
            foreach (Collider collider in hitColliders)
            {
                Rigidbody rb = collider.GetComponentInParent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 dir = (collider.transform.position - explosionPos).normalized;
                    float dist = Vector3.Distance(collider.transform.position, explosionPos);
                    float forceAmount = Mathf.Lerp(8f, 1f, dist / 3f) * size * 2f;
                    // A small upward component is added to the outward direction before scaling.
                    rb.AddForce((dir + Vector3.up * 0.2f) * forceAmount, ForceMode.Impulse);
                }
            }
        }

        /// <summary>
        /// Clears the cooldowns and forgets the cached script, so the next explosion searches the
        /// scene again.
        /// </summary>
        public static void Reset()
        {
            explosionCooldown.Clear();
            cachedExplosionScript = null;
            REPOConomyPlugin.Logger.LogInfo("[ExplosiveThrowValuables] Reset");
        }
    }
}
