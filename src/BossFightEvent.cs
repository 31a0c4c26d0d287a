/*
 * Runs a boss-fight event through Harmony patches that stay idle unless REPOEventManager.BossFight
 * is set. On the host or in singleplayer, the AmountSetup postfix leaves exactly one difficulty-3
 * entry in the enemy spawn list, or inserts one if none was drawn. When enemies awake, the first
 * difficulty-3 EnemyParent is recorded in BossFightManager.BossEnemy, and every later patch
 * recognises the boss only by comparing against that shared reference through IsBoss. Those
 * patches triple its health, enlarge it, cap its respawn wait, stop it being made to leave,
 * replace its death-pit reaction with a stun and shove, and drop at most one item after it dies.
 * Reset clears the shared state so a new boss can be marked.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // ============================================================
    // BOSS FIGHT EVENT
    // ============================================================
    public static class BossFightManager
    {
        /// <summary>
        /// Holds the first difficulty-3 EnemyParent that awoke while the event was on. MarkBoss
        /// only writes it while it is null, so later difficulty-3 enemies are never promoted, and
        /// it keeps pointing at the same instance until Reset.
        /// </summary>
        public static EnemyParent BossEnemy = null;
        /// <summary>
        /// One-shot latch for the boss reward. UpgradeDrop sets it before searching for an item, so
        /// a repeated DeathImpulseRPC on the same boss, for instance after a respawn, cannot drop a
        /// second item until Reset clears it.
        /// </summary>
        public static bool BossUpgradeDropped = false;

        /// <summary>
        /// Reflection handles for non-public fields, looked up on first use and then reused on
        /// every later call.
        /// </summary>
        private static FieldInfo FI_EnemyParent;
        private static FieldInfo FI_Spawned;

        /// <summary>
        /// Clears both pieces of shared state. Without it BossEnemy would keep the previous
        /// reference, and the null test in MarkBoss would stop any new boss from being marked.
        /// </summary>
        public static void Reset()
        {
            BossEnemy = null;
            BossUpgradeDropped = false;
            REPOConomyPlugin.Logger.LogInfo("[BossFight] Reset boss state");
        }

        /// <summary>
        /// Compares by reference. The null guard matters: without it, an unmarked boss and a null
        /// argument would compare equal and report true. Since EnemyParent is a Unity object, a
        /// destroyed BossEnemy also counts as null here, so IsBoss then returns false for every
        /// enemy.
        /// </summary>
        public static bool IsBoss(EnemyParent enemy)
        {
            return BossEnemy != null && enemy == BossEnemy;
        }

        /// <summary>
        /// Reads the Enemy's EnemyParent field by reflection. If the field cannot be found, the ?.
        /// yields null and the method returns null rather than throwing.
        /// </summary>
        public static EnemyParent GetEnemyParent(Enemy enemy)
        {
            if (FI_EnemyParent == null)
                FI_EnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");
            return (EnemyParent)FI_EnemyParent?.GetValue(enemy);
        }

        /// <summary>
        /// Reads the private Spawned flag. A missing field falls back to false through ??, so the
        /// enemy is then treated as not spawned.
        /// </summary>
        public static bool IsEnemySpawned(EnemyParent enemy)
        {
            if (FI_Spawned == null)
                FI_Spawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
            return (bool)(FI_Spawned?.GetValue(enemy) ?? false);
        }
    }

    // --------------------------------------------------------
    // PATCH 1: Modify enemy spawn list
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class Patch_BossFight_ModifyEnemyList
    {
        /// <summary>
        /// Host or singleplayer only, after AmountSetup has filled enemyList. The first pass counts
        /// entries that are in enemiesDifficulty3; the second keeps one of them at random and
        /// replaces the rest. Example: four entries with hard ones at indices 1 and 3 give
        /// hardCount 2. Range(0, 2) returns 0 or 1, and if it returns 1, the entry at index 1 is
        /// replaced and the one at index 3 stays as the boss.
        /// </summary>
        private static void Postfix(EnemyDirector __instance)
        {
            if (!REPOEventManager.BossFight || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                // The list is edited in place, so the director spawns from the changed list
                // without any write-back.
                var fi = AccessTools.Field(typeof(EnemyDirector), "enemyList");
                List<EnemySetup> enemyList = (List<EnemySetup>)fi.GetValue(__instance);

                int hardCount = 0;
                for (int i = 0; i < enemyList.Count; i++)
                {
                    if (enemyList[i] != null && __instance.enemiesDifficulty3.Contains(enemyList[i]))
                        hardCount++;
                }

                REPOConomyPlugin.Logger.LogInfo($"[BossFight] Found {hardCount} level 3 enemies in spawn list (total {enemyList.Count})");

                if (hardCount > 0)
                {
                    // Integer Range excludes its upper bound, so winnerIndex lies in
                    // 0..hardCount-1 and matches exactly one hard entry.
                    int winnerIndex = UnityEngine.Random.Range(0, hardCount);
                    int currentHardIndex = 0;

                    for (int i = 0; i < enemyList.Count; i++)
                    {
                        if (enemyList[i] != null && __instance.enemiesDifficulty3.Contains(enemyList[i]))
                        {
                            if (currentHardIndex != winnerIndex)
                            {
                                EnemySetup replacement;
                                // A coin flip picks difficulty 1 when that pool is non-empty.
                                // Otherwise difficulty 2 is used if it has entries, with
                                // difficulty 1 as the last choice.
                                if (UnityEngine.Random.value < 0.5f && __instance.enemiesDifficulty1.Count > 0)
                                    replacement = __instance.enemiesDifficulty1[UnityEngine.Random.Range(0, __instance.enemiesDifficulty1.Count)];
                                else if (__instance.enemiesDifficulty2.Count > 0)
                                    replacement = __instance.enemiesDifficulty2[UnityEngine.Random.Range(0, __instance.enemiesDifficulty2.Count)];
                                else
                                    replacement = __instance.enemiesDifficulty1[UnityEngine.Random.Range(0, __instance.enemiesDifficulty1.Count)];

                                // Replacing keeps the list length unchanged, so totalAmount needs
                                // no adjustment on this path, unlike the insert path below.
                                enemyList[i] = replacement;
                                REPOConomyPlugin.Logger.LogInfo($"[BossFight] Replaced level 3 enemy at index {i}");
                            }
                            else
                            {
                                REPOConomyPlugin.Logger.LogInfo($"[BossFight] Kept boss at index {i}");
                            }
                            // Counted for kept and replaced entries alike, so positions follow the
                            // same order as the counting pass.
                            currentHardIndex++;
                        }
                    }
                }
                else
                {
                    // No hard enemy was drawn. A random difficulty-3 setup is put at the front of
                    // the list, and the private totalAmount is raised by one to cover the extra
                    // entry, e.g. 6 becomes 7 as the list grows by one.
                    if (__instance.enemiesDifficulty3.Count > 0)
                    {
                        EnemySetup bossSetup = __instance.enemiesDifficulty3[UnityEngine.Random.Range(0, __instance.enemiesDifficulty3.Count)];
                        enemyList.Insert(0, bossSetup);
                        var fieldTotal = AccessTools.Field(typeof(EnemyDirector), "totalAmount");
                        int currentTotal = (int)fieldTotal.GetValue(__instance);
                        fieldTotal.SetValue(__instance, currentTotal + 1);
                        REPOConomyPlugin.Logger.LogInfo($"[BossFight] Added boss to spawn list: {bossSetup.name}");
                    }
                    else
                    {
                        REPOConomyPlugin.Logger.LogWarning("[BossFight] No difficulty 3 enemies available!");
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Modify enemy list error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }

    // --------------------------------------------------------
    // PATCH 2: Mark boss on spawn
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyParent), "Awake")]
    public static class Patch_BossFight_MarkBoss
    {
        /// <summary>
        /// Runs on every client with no host check, so each machine marks its boss locally. The
        /// first Difficulty3 EnemyParent to awake while BossEnemy is empty becomes the boss; later
        /// ones are ignored.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.BossFight) return;

            if (__instance.difficulty == EnemyParent.Difficulty.Difficulty3 && BossFightManager.BossEnemy == null)
            {
                BossFightManager.BossEnemy = __instance;
                REPOConomyPlugin.Logger.LogInfo("[BossFight] в\u00ADђ Boss marked EARLY: " + __instance.enemyName);
            }
        }
    }

    // --------------------------------------------------------
    // PATCH 3: Triple boss health
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_BossFight_TripleHealth
    {
        /// <summary>
        /// Looks up the EnemyParent above the health component. If BossEnemy has not been set by
        /// the time this Awake runs, the boss keeps normal health. Both health and healthCurrent
        /// are set so the boss starts full, e.g. 200 becomes 600, with 600 current.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BossFight) return;

            try
            {
                EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
                if (parent && BossFightManager.IsBoss(parent))
                {
                    __instance.health *= 3;
                    var fieldCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
                    fieldCurrent.SetValue(__instance, __instance.health);
                    REPOConomyPlugin.Logger.LogInfo($"[BossFight] рџ’Є Boss health set to {__instance.health}");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Triple health error: " + ex.Message);
            }
        }
    }

    // --------------------------------------------------------
    // PATCH 4: Boss bigger size
    // --------------------------------------------------------
    [HarmonyPatch(typeof(Enemy), "Start")]
    public static class Patch_BossFight_BossSize
    {
        /// <summary>
        /// Only in levels. The parent's scale is set to a fixed 1.3 on every axis rather than
        /// multiplied, so any earlier scale on that transform is replaced.
        /// </summary>
        private static void Postfix(Enemy __instance)
        {
            if (!REPOEventManager.BossFight || !SemiFunc.RunIsLevel()) return;

            try
            {
                EnemyParent parent = BossFightManager.GetEnemyParent(__instance);
                if (parent && BossFightManager.IsBoss(parent))
                {
                    parent.transform.localScale = Vector3.one * 1.3f;
                    REPOConomyPlugin.Logger.LogInfo("[BossFight] рџ‘№ Boss scaled to 1.3x");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Boss size error: " + ex.Message);
            }
        }
    }

    // --------------------------------------------------------
    // PATCH 5: Boss fast respawn - after death, timer set to 60s
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyParent), "Update")]
    public static class Patch_BossFight_FastRespawn
    {
        /// <summary>
        /// While the boss is despawned, its respawn countdown is held to at most 60 seconds each
        /// frame, e.g. 200 is cut to 60 while 45 is left alone. This runs on every client, unlike
        /// the host-only patches.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.BossFight || !SemiFunc.RunIsLevel()) return;

            try
            {
                if (BossFightManager.IsBoss(__instance) && !BossFightManager.IsEnemySpawned(__instance))
                {
                    if (__instance.DespawnedTimer > 60f)
                        __instance.DespawnedTimerSet(60f, false);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Fast respawn error: " + ex.Message);
            }
        }
    }

    // --------------------------------------------------------
    // PATCH: Boss Forced Leave Prevention
    // Prevents the boss from ever being forced to leave by externalities.
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyParent), "Update")]
    public static class Patch_BossFight_KeepAlive
    {
        /// <summary>
        /// Host or singleplayer only, checked every frame for the boss. Any exception is caught and
        /// ignored.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.BossFight || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (BossFightManager.IsBoss(__instance))
            {
                try
                {
                    // Prolong the boss's life if it has been in the level for a long time
                    if (__instance.SpawnedTimer < 1000f)
                    {
                        // E.g. 999 becomes 3600, while 1500 is left as is.
                        __instance.SpawnedTimer = 3600f; 
                    }

                    // Check if the game has flagged it to leave
                    if ((bool)FI_forceLeave.GetValue(__instance))
                    {
                        // Cleared on every frame it is found set, so the flag does not stay true
                        // after this postfix.
                        FI_forceLeave.SetValue(__instance, false);
                        REPOConomyPlugin.Logger.LogInfo($"[BossFight] Prevented boss {__instance.enemyName} from being forced to leave.");
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Resolved once when the class is first initialised and shared by all calls.
        /// </summary>
        private static System.Reflection.FieldInfo FI_forceLeave = AccessTools.Field(typeof(EnemyParent), "forceLeave");
    }

    // --------------------------------------------------------
    // PATCH 6: Boss death pit - real enemy logic with push
    // --------------------------------------------------------
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    public static class Patch_BossFight_PitExactLogic
    {
        /// <summary>
        /// Reflection handles for non-public members, resolved once at class initialisation.
        /// </summary>
        private static FieldInfo FI_applyForce = AccessTools.Field(typeof(HurtCollider), "applyForce");
        private static FieldInfo FI_applyTorque = AccessTools.Field(typeof(HurtCollider), "applyTorque");
        private static FieldInfo FI_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        private static FieldInfo FI_Health = AccessTools.Field(typeof(Enemy), "Health");
        private static FieldInfo FI_HasRigidbody = AccessTools.Field(typeof(Enemy), "HasRigidbody");
        private static FieldInfo FI_Rigidbody = AccessTools.Field(typeof(Enemy), "Rigidbody");
        private static FieldInfo FI_StateStunned = AccessTools.Field(typeof(Enemy), "StateStunned");
        private static FieldInfo FI_deathPitCooldown = AccessTools.Field(typeof(EnemyHealth), "deathPitCooldown");
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");

        // Method to call private PhysObjectHurt - needs explicit params to avoid overload confusion
        private static MethodInfo MI_PhysObjectHurt = AccessTools.Method(
            typeof(HurtCollider), 
            "PhysObjectHurt", 
            new Type[] { typeof(PhysGrabObject), typeof(HurtCollider.BreakImpact), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Enemy) }
        );

        /// <summary>
        /// Returning false skips the game's EnemyHurt. Non-pit colliders, an inactive event or a
        /// non-boss enemy fall through with true, and any exception also returns true so the game's
        /// handling runs. For the boss on a pit, the method returns false whatever happens inside,
        /// so the game's own handling never runs for it. When the cooldown is at zero, it starts
        /// the cooldown, stuns the boss for 3, hurts its grab object, pushes it and freezes it for
        /// 0.2.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, Enemy _enemy)
        {
            if (!__instance.deathPit) return true;
            if (!REPOEventManager.BossFight) return true;

            try
            {
                // An enemy whose parent cannot be read is passed to the game's own handling.
                EnemyParent parentCheck = BossFightManager.GetEnemyParent(_enemy);
                if (parentCheck == null || !BossFightManager.IsBoss(parentCheck)) return true;

                REPOConomyPlugin.Logger.LogInfo("[BossFight] рџ›ЎпёЏ Boss hit");

                // Replicate game logic for death pit:
                if ((bool)FI_HasHealth.GetValue(_enemy))
                {
                    EnemyHealth enemyHealth = FI_Health.GetValue(_enemy) as EnemyHealth;
                    if (enemyHealth != null)
                    {
                        // Hits that arrive while this cooldown is above zero only log, so repeated
                        // contact with the pit does nothing until it runs out.
                        if ((float)FI_deathPitCooldown.GetValue(enemyHealth) <= 0f)
                        {
                            // 1. Set deathpit cooldown
                            enemyHealth.DeathPitCooldown();
                            
                            // 2. Stun the boss so gravity takes over and it acts like a real enemy
                            object stunObj = FI_StateStunned.GetValue(_enemy);
                            if (stunObj != null)
                            {
                                // StateStunned's Set is found by name on its runtime type and
                                // called with 3.
                                stunObj.GetType().GetMethod("Set").Invoke(stunObj, new object[] { 3f });
                            }

                            // 3. Push it like HurtCollider.EnemyHurt for death pit
                            if ((bool)FI_HasRigidbody.GetValue(_enemy))
                            {
                                EnemyRigidbody enemyRigidbody = FI_Rigidbody.GetValue(_enemy) as EnemyRigidbody;
                                if (enemyRigidbody != null)
                                {
                                    PhysGrabObject physGrabObject = FI_physGrabObject.GetValue(enemyRigidbody) as PhysGrabObject;
                                    if (physGrabObject != null)
                                    {
                                        // Heavy impact, 0.1f, 0.1f, false, true, enemy
                                        MI_PhysObjectHurt.Invoke(__instance, new object[] { physGrabObject, HurtCollider.BreakImpact.Heavy, 0.1f, 0.1f, false, true, _enemy });
                                        // The collider's force and torque are scaled tenfold, e.g.
                                        // an applyForce of (0, 5, 0) is passed on as (0, 50, 0).
                                        Vector3 applyForceVal = (Vector3)FI_applyForce.GetValue(__instance);
                                        Vector3 applyTorqueVal = (Vector3)FI_applyTorque.GetValue(__instance);
                                        enemyRigidbody.FreezeForces(applyForceVal * 10f, applyTorqueVal * 10f);
                                        _enemy.Freeze(0.2f);
                                        REPOConomyPlugin.Logger.LogInfo("[BossFight] Boss pushed");
                                    }
                                }
                            }
                        }
                        else
                        {
                            REPOConomyPlugin.Logger.LogInfo("[BossFight] вЏ±пёЏ Boss on death pit cooldown, skipping");
                        }
                    }
                }

                // Also reached when the boss has no health, no rigidbody or an active cooldown; in
                // each such case the original method is still skipped.
                return false;
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Pit exact logic error: " + ex.Message + "\n" + ex.StackTrace);
                return true;
            }
        }
    }

    // --------------------------------------------------------
    // PATCH 7: Boss death - drop a single upgrade
    // --------------------------------------------------------
    [HarmonyPatch(typeof(EnemyHealth), "DeathImpulseRPC")]
    public static class Patch_BossFight_UpgradeDrop
    {
        /// <summary>
        /// Host or singleplayer only, for the boss's first DeathImpulseRPC after Reset. It searches
        /// itemDictionary in three tiers and drops one chosen item one unit above the body.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BossFight || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
                if (parent && BossFightManager.IsBoss(parent) && !BossFightManager.BossUpgradeDropped)
                {
                    // Set before the search, so even if nothing is found or spawning fails, there
                    // is no second attempt for this boss.
                    BossFightManager.BossUpgradeDropped = true;
                    Vector3 dropPos = __instance.transform.position + Vector3.up * 1f;
                    
                    REPOConomyPlugin.Logger.LogInfo("[BossFight] рџЋЇ Boss defeated! Searching for upgrade...");
                    REPOConomyPlugin.Logger.LogInfo($"[BossFight] itemDictionary total items: {StatsManager.instance.itemDictionary.Count}");

                    // Search for enabled player upgrades directly from itemDictionary
                    List<Item> availableUpgrades = new List<Item>();
                    
                    // Tier one collects every enabled player_upgrade. Tier two, all enabled
                    // item_upgrade entries, runs only if tier one found none. Tier three takes
                    // just the first enabled power_crystal met in dictionary order.
                    foreach (var kvp in StatsManager.instance.itemDictionary)
                    {
                        Item item = kvp.Value;
                        if (item.itemType == SemiFunc.itemType.player_upgrade)
                        {
                            REPOConomyPlugin.Logger.LogInfo($"[BossFight] Found player_upgrade: '{kvp.Key}', disabled={item.disabled}, itemName='{item.itemName}', prefab={(item.prefab != null ? "exists" : "NULL")}");
                            if (!item.disabled)
                            {
                                availableUpgrades.Add(item);
                            }
                        }
                    }
                    
                    REPOConomyPlugin.Logger.LogInfo($"[BossFight] Found {availableUpgrades.Count} enabled player upgrades");

                    // If no player_upgrade, try item_upgrade
                    if (availableUpgrades.Count == 0)
                    {
                        REPOConomyPlugin.Logger.LogWarning("[BossFight] No player_upgrade found! Trying item_upgrade...");
                        foreach (var kvp in StatsManager.instance.itemDictionary)
                        {
                            Item item = kvp.Value;
                            if (item.itemType == SemiFunc.itemType.item_upgrade && !item.disabled)
                            {
                                REPOConomyPlugin.Logger.LogInfo($"[BossFight] Found item_upgrade: '{kvp.Key}'");
                                availableUpgrades.Add(item);
                            }
                        }
                    }

                    // If still no upgrades, fall back to a power crystal
                    if (availableUpgrades.Count == 0)
                    {
                        REPOConomyPlugin.Logger.LogWarning("[BossFight] Still no upgrades! Dropping power crystal instead...");
                        foreach (var kvp in StatsManager.instance.itemDictionary)
                        {
                            Item item = kvp.Value;
                            if (item.itemType == SemiFunc.itemType.power_crystal && !item.disabled)
                            {
                                availableUpgrades.Add(item);
                                break;
                            }
                        }
                    }

                    if (availableUpgrades.Count == 0)
                    {
                        REPOConomyPlugin.Logger.LogError("[BossFight] вќЊ Could not find ANY suitable item to drop!");
                        return;
                    }

                    // Uniform pick, e.g. with five candidates Range(0, 5) gives an index from 0 to
                    // 4.
                    Item selectedUpgrade = availableUpgrades[UnityEngine.Random.Range(0, availableUpgrades.Count)];
                    REPOConomyPlugin.Logger.LogInfo($"[BossFight] Selected upgrade: '{selectedUpgrade.name}' ({selectedUpgrade.itemName})");
                    
                    // With gameMode 0, the prefab is instantiated locally and registered with
                    // StatsManager. Any other mode spawns it through Photon, which needs the
                    // item's resource path instead of the prefab reference.
                    if (GameManager.instance.gameMode == 0)
                    {
                        GameObject prefab = selectedUpgrade.prefab.Prefab;
                        if (prefab != null)
                        {
                            GameObject obj = UnityEngine.Object.Instantiate(prefab, dropPos, Quaternion.identity);
                            var attrs = obj.GetComponent<ItemAttributes>();
                            if (attrs != null)
                            {
                                StatsManager.instance.ItemAdd(selectedUpgrade.name, attrs, -1);
                                REPOConomyPlugin.Logger.LogInfo($"[BossFight] рџЋЃ Boss dropped upgrade: {selectedUpgrade.itemName}");
                            }
                            else
                            {
                                REPOConomyPlugin.Logger.LogError($"[BossFight] Spawned object has no ItemAttributes!");
                            }
                        }
                        else
                        {
                            REPOConomyPlugin.Logger.LogError($"[BossFight] Prefab is NULL for {selectedUpgrade.name}");
                        }
                    }
                    else
                    {
                        string path = selectedUpgrade.prefab.ResourcePath;
                        if (!string.IsNullOrEmpty(path))
                        {
                            // A room object belongs to the room rather than to a player; group 0
                            // and no instantiation data are passed.
                            PhotonNetwork.InstantiateRoomObject(path, dropPos, Quaternion.identity, 0, null);
                            REPOConomyPlugin.Logger.LogInfo($"[BossFight] рџЋЃ Boss dropped upgrade: {selectedUpgrade.itemName}");
                        }
                        else
                        {
                            REPOConomyPlugin.Logger.LogError($"[BossFight] ResourcePath is empty for {selectedUpgrade.name}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BossFight] Upgrade drop error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
