/*
 * Makes one spawned enemy immune to harm while the InvincibleHorror event flag is on during a
 * level. InvincibleHorrorManager holds the chosen enemy's GameObject instance ID, with -1 meaning
 * none is chosen. On the host or in singleplayer, an EnemyDirector Update postfix checks every two
 * seconds whether that enemy is still spawned; if not, it picks a new one from the hardest
 * difficulty tier present and tints it black. An EnemyHealth Hurt prefix zeroes damage to that
 * enemy. A HurtCollider EnemyHurt prefix replaces the death-pit handling for that enemy with a
 * stun and a launch. Reset clears the selection.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    public static class InvincibleHorrorManager
    {
        /// <summary>
        /// Instance ID of the chosen Enemy's GameObject, compared with the Enemy found in the
        /// damage and pit patches; -1 means no enemy is chosen.
        /// </summary>
        public static int EnemyID = -1;

        public static void Reset()
        {
            EnemyID = -1;
            REPOConomyPlugin.Logger.LogInfo("[InvincibleHorror] Reset selected enemy");
        }
    }

    // 1. Selection Logic: Pick an enemy ONLY when needed
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_InvincibleHorror_Selection
    {
        /// <summary>
        /// Accumulates frame time between checks; it is static, so every EnemyDirector instance
        /// shares it.
        /// </summary>
        private static float checkTimer = 0f;
        private static FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        private static FieldInfo FI_Spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");

        [HarmonyPostfix]
        private static void Postfix(EnemyDirector __instance)
        {
            if (!REPOEventManager.InvincibleHorror || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            // Check every 2 seconds
            checkTimer += Time.deltaTime;
            // At 60 fps the check runs about once every 120 frames.
            if (checkTimer < 2f) return;
            checkTimer = 0f;

            // 1. Validation: Does my current target still exist?
            bool isCurrentValid = false;
            if (InvincibleHorrorManager.EnemyID != -1)
            {
                foreach (var enemyParent in __instance.enemiesSpawned)
                {
                    if (enemyParent == null) continue;
                    
                    Enemy enemyComponent = (Enemy)FI_Enemy.GetValue(enemyParent);
                    bool isSpawned = (bool)FI_Spawned.GetValue(enemyParent);
                    
                    // The current choice stays valid only while the same enemy object is still in
                    // enemiesSpawned and flagged as spawned; once it despawns, a new enemy is
                    // selected.
                    if (enemyComponent != null && enemyComponent.gameObject.GetInstanceID() == InvincibleHorrorManager.EnemyID && isSpawned)
                    {
                        isCurrentValid = true;
                        break;
                    }
                }
            }

            // 2. Selection: If invalid, pick a new one (Prioritize High Priority)
            if (!isCurrentValid && __instance.enemiesSpawned.Count > 0)
            {
                // Only spawned parents that have an Enemy component are candidates.
                var activeEnemies = new System.Collections.Generic.List<EnemyParent>();
                foreach (var enemyParent in __instance.enemiesSpawned)
                {
                    if (enemyParent == null) continue;
                    bool isSpawned = (bool)FI_Spawned.GetValue(enemyParent);
                    Enemy enemyComponent = (Enemy)FI_Enemy.GetValue(enemyParent);
                    if (isSpawned && enemyComponent != null)
                    {
                        activeEnemies.Add(enemyParent);
                    }
                }

                // If no candidate qualifies, EnemyID keeps its old value and the check repeats two
                // seconds later.
                if (activeEnemies.Count > 0)
                {
                    // Priority Sort: High > Medium > Low
                    var highPriority = activeEnemies.Where(e => e.difficulty == EnemyParent.Difficulty.Difficulty3).ToList();
                    var mediumPriority = activeEnemies.Where(e => e.difficulty == EnemyParent.Difficulty.Difficulty2).ToList();
                    
                    EnemyParent chosen;
                    if (highPriority.Count > 0) chosen = highPriority[Random.Range(0, highPriority.Count)];
                    else if (mediumPriority.Count > 0) chosen = mediumPriority[Random.Range(0, mediumPriority.Count)];
                    else chosen = activeEnemies[Random.Range(0, activeEnemies.Count)];

                    // The ID comes from the Enemy's gameObject so it matches the comparisons in
                    // the damage and pit patches.
                    InvincibleHorrorManager.EnemyID = ((Enemy)FI_Enemy.GetValue(chosen)).gameObject.GetInstanceID();
                    
                    // Visual for it (Black Tint)
                    Renderer[] renderers = chosen.GetComponentsInChildren<Renderer>();
                    // Reading Renderer.material gives each renderer its own material instance, so
                    // only this enemy turns black; renderers without a _Color property are left
                    // unchanged.
                    foreach (var r in renderers) if (r.material.HasProperty("_Color")) r.material.color = Color.black;

                    REPOConomyPlugin.Logger.LogInfo($"[InvincibleHorror] 👹 New Horror Selected: {chosen.enemyName} (ID: {InvincibleHorrorManager.EnemyID})");
                }
            }
        }
    }

    // 2. Damage Immunity
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_InvincibleHorror_Damage
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.InvincibleHorror || !SemiFunc.RunIsLevel()) return; // Check Level ONLY

            try
            {
                // Searches upward from the EnemyHealth for the Enemy whose object ID is compared.
                Enemy enemy = __instance.GetComponentInParent<Enemy>();
                if (enemy == null) return;

                if (enemy.gameObject.GetInstanceID() == InvincibleHorrorManager.EnemyID)
                {
                    // Damage is zeroed through the ref parameter, and the original Hurt still runs
                    // with it.
                    _damage = 0;
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[InvincibleHorror] Damage Error: " + ex.Message);
            }
        }
    }

    // 3. Pit Immunity (Launch Logic - Matches Player Logic)
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    public static class Patch_InvincibleHorror_PitLogic
    {
        // Reflection for private fields
        private static FieldInfo FI_Enemy_Health = AccessTools.Field(typeof(Enemy), "Health");
        /// <summary>
        /// Private Enemy, EnemyHealth and EnemyRigidbody fields, read by reflection so the pit
        /// response can be rebuilt here.
        /// </summary>
        private static FieldInfo FI_Enemy_StateStunned = AccessTools.Field(typeof(Enemy), "StateStunned");
        private static FieldInfo FI_Enemy_HasRigidbody = AccessTools.Field(typeof(Enemy), "HasRigidbody");
        private static FieldInfo FI_Enemy_Rigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_Health_DeathPitCooldown = AccessTools.Field(typeof(EnemyHealth), "deathPitCooldown");
        private static FieldInfo FI_ERB_PhysGrabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
        
        // HurtCollider fields
        private static FieldInfo FI_applyForce = AccessTools.Field(typeof(HurtCollider), "applyForce");
        private static FieldInfo FI_applyTorque = AccessTools.Field(typeof(HurtCollider), "applyTorque");
        
        // HurtCollider Methods
        private static MethodInfo MI_PhysObjectHurt = AccessTools.Method(typeof(HurtCollider), "PhysObjectHurt", new System.Type[] { typeof(PhysGrabObject), typeof(HurtCollider.BreakImpact), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Enemy) });

        [HarmonyPrefix]
        private static bool Prefix(HurtCollider __instance, Enemy _enemy)
        {
            // Only death-pit colliders are intercepted; any other hurt collider runs normally.
            if (!REPOEventManager.InvincibleHorror || !__instance.deathPit) return true;
            if (!SemiFunc.RunIsLevel()) return true; // Check Level ONLY

            // Every enemy other than the chosen one takes the original path.
            if (_enemy == null || _enemy.gameObject.GetInstanceID() != InvincibleHorrorManager.EnemyID) return true;

            // Launch logic
            try
            {
                var health = (EnemyHealth)FI_Enemy_Health.GetValue(_enemy);
                if (health == null) return true;

                // While the pit cooldown is still running, nothing is launched, but the original
                // is still skipped so the pit does not hurt the enemy.
                float cooldown = (float)FI_Health_DeathPitCooldown.GetValue(health);
                if (cooldown <= 0f)
                {
                     // The cooldown is started first, so repeated pit contacts while it runs do
                     // nothing.
                     health.DeathPitCooldown();
                     
                    var stateStunned = (EnemyStateStunned)FI_Enemy_StateStunned.GetValue(_enemy);
                    // The enemy is stunned for 5 seconds before it is launched.
                    if (stateStunned != null) stateStunned.Set(5f);

                    bool hasRb = (bool)FI_Enemy_HasRigidbody.GetValue(_enemy);
                    if (hasRb)
                    {
                        var rb = (EnemyRigidbody)FI_Enemy_Rigidbody.GetValue(_enemy);
                        if (rb != null)
                        {
                            var phys = (PhysGrabObject)FI_ERB_PhysGrabObject.GetValue(rb);
                            if (phys != null)
                            {
                                MI_PhysObjectHurt.Invoke(__instance, new object[] { phys, HurtCollider.BreakImpact.Heavy, 0.1f, 0.1f, false, true, _enemy });
                                Vector3 applyForce = (Vector3)FI_applyForce.GetValue(__instance);
                                Vector3 applyTorque = (Vector3)FI_applyTorque.GetValue(__instance);
                                // The force and torque set on this collider are multiplied by 10
                                // for the launch.
                                rb.FreezeForces(applyForce * 10f, applyTorque * 10f);
                                _enemy.Freeze(0.2f);
                                REPOConomyPlugin.Logger.LogInfo("[InvincibleHorror] 🕳️ Enemy fell in pit! Launching out...");
                            }
                        }
                    }
                }
                // Returning false skips EnemyHurt, so the pit's own effect never reaches this
                // enemy.
                return false; // SKIP ORIGINAL
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[InvincibleHorror] Pit Logic Error: " + ex.Message);
            }
            // If a reflection read, cast or Invoke throws, the original EnemyHurt runs and the pit
            // acts normally.
            return true;
        }
    }
}
