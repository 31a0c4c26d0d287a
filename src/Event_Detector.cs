/*
 * Adds five Harmony-patched level events, each gated by a REPOEventManager flag and active only
 * during a level: shadow clones of killed enemies, damage on first grab of a valuable, valuables
 * that hide when far from the local player, valuables pushed away from nearby players, and enemies
 * that teleport on a timer. The shadow-clone patch runs on death, then a coroutine spawns clones
 * after a delay. The clone classes share state through static sets and a spawning flag: the
 * spawner sets the flag, the Despawn prefix clears it, and the Spawn prefix destroys tracked
 * clones. Each event class has a Reset that clears its per-run state.
 */
using HarmonyLib;
using Photon.Pun;
using REPOConomyMod;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Postfix on EnemyHealth.DeathRPC. The static collections here are shared with
    /// Patch_ShadowClones_BlockDespawn and Patch_ShadowClones_BlockRespawn, and they persist until
    /// Reset is called.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    public static class Patch_ShadowClones
    {
        // 影分身 — 敌人死亡后，在原地生成一个同类型、血量减半的克隆体
        // 组怪（矮人、炸弹人）全部死亡后才整组生成克隆体

        private static void Postfix(EnemyHealth __instance)
        {
            // Only the master client or singleplayer goes past this point. Only one machine spawns
            // clones and changes the tracking sets.
            if (!REPOEventManager.ShadowClones || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                // The EnemyHealth instance ID is used both to detect clones and to suppress
                // duplicates. The coroutine records each clone's health ID, so a clone's death
                // ends here and no further clone is made.
                int instanceId = __instance.GetInstanceID();
                if (Patch_ShadowClones.cloneInstanceIDs.Contains(instanceId))
                {
                    // A dead clone stays in cloneParents, so Patch_ShadowClones_BlockRespawn stops
                    // its respawn.
                    REPOConomyPlugin.Logger.LogInfo("[ShadowClones] Clone died; it stays tracked so its respawn is blocked");
                    return;
                }

                // 防止同一个 EnemyHealth 触发两次
                if (Patch_ShadowClones.hasSpawnedClone.TryGetValue(instanceId, out var spawned) && spawned)
                    return;
                // The flag is set before the reflection lookups below. A death whose Enemy or
                // EnemyParent turns out null is still marked and is never retried.
                Patch_ShadowClones.hasSpawnedClone[instanceId] = true;

                // 获取敌人信息
                Enemy enemyComp = (Enemy)Patch_ShadowClones.FI_enemy.GetValue(__instance);
                if (enemyComp == null) return;

                EnemyParent enemyParent = (EnemyParent)Patch_ShadowClones.FI_EnemyParent.GetValue(enemyComp);
                if (enemyParent == null) return;

                string enemyName = enemyParent.enemyName;
                Vector3 deathPos = __instance.transform.position;
                
                // 克隆体HP = 死敌体力 × 0.5（至少保留 10 HP）
                int cloneHP = Mathf.Max(10, Mathf.RoundToInt(__instance.health * 0.5f));
                EnemyParent.Difficulty difficulty = enemyParent.difficulty;

                // 检查是否属于组怪（矮人、炸弹人等成群出现的敌人）
                if (Patch_ShadowClones.IsGroupEnemy(enemyName))
                {
                    // Group enemies do not spawn per death. Their HP and difficulty are passed on,
                    // and spawning waits until the whole group has died.
                    Patch_ShadowClones.HandleGroupEnemyDeath(enemyName, deathPos, cloneHP, difficulty);
                    return;
                }

                REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Enemy died: {enemyName} at {deathPos}, will spawn clone with {cloneHP} HP");

                // 通过 GameDirector 实例启动协程
                if (GameDirector.instance != null)
                {
                    // The coroutine runs on GameDirector so the delayed spawn continues after this
                    // postfix returns. With no GameDirector, no clone appears, yet the death stays
                    // marked in hasSpawnedClone.
                    GameDirector.instance.StartCoroutine(Patch_ShadowClones.SpawnNewEnemyCoroutine(enemyName, deathPos, cloneHP, difficulty));
                }
            }
            catch (Exception e)
            {
                // Only exceptions from the synchronous part above land here. The coroutine catches
                // its own lookup and instantiate errors.
                REPOConomyPlugin.Logger.LogError("[ShadowClones] Error: " + e.Message);
            }
        }

        // ─── 组怪识别 ──────────────────────────────
        // 这些敌人经常以集团形式出现（矮人军团、炸弹人等）
        // 死亡计数器累积到全场总数后触发一次克隆体生成
        private static bool IsGroupEnemy(string enemyName)
        {
            // Uses substring matching, so any enemy name that contains "Gnome" or "Bang" anywhere
            // is treated as a group enemy.
            foreach (string name in groupEnemyNames)
            {
                if (enemyName.Contains(name)) return true;
            }
            return false;
        }

        // ─── 组怪死亡计数逻辑 ──────────────────────────
        // 每个敌人死亡触发此函数，计数器达到全场总数时，
        // 在最后一个死亡位置生成一组同类型的克隆体
        // 例：5只矮人死5只 → 克隆5只矮人
        private static void HandleGroupEnemyDeath(string enemyName, Vector3 deathPos, int cloneHP, EnemyParent.Difficulty difficulty)
        {
            string groupKey = Patch_ShadowClones.GetGroupKey(enemyName);
            // The group size is read on every call but stored only when the key is new. After a
            // completed group the key stays with a count of 0, so the size captured at the first
            // death is reused until Reset clears the dictionaries.
            int totalCount = Patch_ShadowClones.GetGroupTotalCount(groupKey);

            if (!Patch_ShadowClones.groupDeathCounts.ContainsKey(groupKey))
            {
                Patch_ShadowClones.groupDeathCounts[groupKey] = 0;
                Patch_ShadowClones.groupTotalCounts[groupKey] = totalCount;
            }

            Patch_ShadowClones.groupDeathCounts[groupKey]++;
            // Each death overwrites the stored position, so the clones spawn where the last member
            // of the group died.
            Patch_ShadowClones.groupLastDeathPosition[groupKey] = deathPos;

            REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Group enemy '{groupKey}' died: {Patch_ShadowClones.groupDeathCounts[groupKey]}/{Patch_ShadowClones.groupTotalCounts[groupKey]}");

            // 当死亡数达到最初检测时的总数，生成克隆组
            if (Patch_ShadowClones.groupDeathCounts[groupKey] >= Patch_ShadowClones.groupTotalCounts[groupKey])
            {
                REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] All {groupKey} dead! Spawning clone group!");

                // The size and position are captured before the counter is reset, so the coroutine
                // gets the finished cycle's values.
                int cloneTotal = Patch_ShadowClones.groupTotalCounts[groupKey];
                Vector3 cloneSpawnPos = Patch_ShadowClones.groupLastDeathPosition[groupKey];

                // 重置该组状态
                Patch_ShadowClones.groupDeathCounts[groupKey] = 0;

                if (GameDirector.instance != null)
                {
                                          // Passes the group key instead of the individual name,
                                          // so FindEnemySetup searches for "Gnome" or "Bang". The
                                          // cloneHP used for every clone comes from the last enemy
                                          // to die.
                                          GameDirector.instance.StartCoroutine(Patch_ShadowClones.SpawnNewEnemyCoroutine(groupKey, cloneSpawnPos, cloneHP, difficulty, cloneTotal));
                }
            }
        }

        // 为组怪返回统一的key（Gnome 的所有变种合并为 "Gnome"）
        private static string GetGroupKey(string enemyName)
        {
            // The checks run in order, so a name containing both words maps to "Gnome". Any other
            // name is its own key.
            if (enemyName.Contains("Gnome")) return "Gnome";
            if (enemyName.Contains("Bang")) return "Bang";
            return enemyName;
        }

        // 获取某组怪物的全场总数（从 Director 读取）
        private static int GetGroupTotalCount(string groupKey)
        {
            // Counts come from the live director lists at the moment of the first death. Any other
            // key falls back to 1, which makes a single death complete the group.
            if (groupKey == "Gnome" && EnemyGnomeDirector.instance != null)
            {
                return EnemyGnomeDirector.instance.gnomes.Count;
            }
            if (groupKey == "Bang" && EnemyBangDirector.instance != null)
            {
                return EnemyBangDirector.instance.units.Count;
            }
            return 1;
        }

        // ─── 克隆体生成协程 ──────────────────────────
        // 延迟 1.5 秒后生成克隆体
        private static IEnumerator SpawnNewEnemyCoroutine(string enemyName, Vector3 spawnPos, int cloneHP, EnemyParent.Difficulty difficulty, int count = 1)
        {
            // The 1.5 s wait happens before the setup lookup, so the lookup sees the director
            // state after the death has been processed.
            yield return new WaitForSeconds(1.5f);

            EnemySetup setupToSpawn;
            try
            {
                setupToSpawn = Patch_ShadowClones.FindEnemySetup(enemyName, difficulty);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ShadowClones] FindEnemySetup error: {ex.Message}");
                yield break;
            }

            // A setup needs at least one spawn object, and only the first one, index 0, is ever
            // instantiated.
            if (setupToSpawn == null || setupToSpawn.spawnObjects == null || setupToSpawn.spawnObjects.Count == 0)
            {
                REPOConomyPlugin.Logger.LogWarning($"[ShadowClones] Could not find EnemySetup for: {enemyName}");
                yield break;
            }

            REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Spawning {count}x {enemyName}");

            // Runs once per clone. A failed iteration moves on without retrying, so fewer than
            // count clones can appear.
            for (int attempt = 0; attempt < count; attempt++)
            {
                // 位置偏移——防止克隆体重叠
                Vector3 offset = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                Vector3 spawnPointWithOffset = spawnPos + offset;

                PrefabRef prefab = setupToSpawn.spawnObjects[0];
                if (prefab == null || !prefab.IsValid()) continue;

                GameObject obj = null;

                // 标记生成中——Despawn 补丁会检查此标志
                Patch_ShadowClones.spawning = true;
                try
                {
                    // In multiplayer, a Photon room object is created from the resource path, so
                    // it exists on every client. Singleplayer instantiates the prefab directly.
                    if (SemiFunc.IsMultiplayer())
                        obj = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, spawnPointWithOffset, Quaternion.identity, 0);
                    else
                        obj = UnityEngine.Object.Instantiate(prefab.Prefab, spawnPointWithOffset, Quaternion.identity);
                }
                catch (Exception ex)
                {
                    Patch_ShadowClones.spawning = false;
                    REPOConomyPlugin.Logger.LogError($"[ShadowClones] Instantiate error: {ex.Message}");
                    continue;
                }

                if (obj == null) { Patch_ShadowClones.spawning = false; continue; }

                REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Spawned: {obj.name} ({attempt + 1}/{count})");

                EnemyParent ep = obj.GetComponent<EnemyParent>();
                // SetupDone is forced true through reflection, the enemy is teleported to the
                // offset point, and the enemy is added to the director's spawn bookkeeping. This
                // lets the director treat the clone like a normal spawned enemy.
                if (ep != null)
                {
                    // SetupDone = true → 防止敌人自行以新随机配置重新设置
                    Patch_ShadowClones.FI_SetupDone.SetValue(ep, true);

                    // 将敌人传送到生成位置
                    Enemy innerEnemy = obj.GetComponentInChildren<Enemy>();
                    if (innerEnemy != null)
                        innerEnemy.EnemyTeleported(spawnPointWithOffset);

                    // 注册到导演
                    EnemyDirector.instance.FirstSpawnPointAdd(ep);
                    // Guards against a duplicate entry in case FirstSpawnPointAdd or the enemy's
                    // own setup already added it.
                    if (!EnemyDirector.instance.enemiesSpawned.Contains(ep))
                        EnemyDirector.instance.enemiesSpawned.Add(ep);

                    // 添加当前已连接玩家——敌人需要了解有哪些玩家
                    Enemy enemy = (Enemy)Patch_ShadowClones.FI_Enemy.GetValue(ep);
                    // Registers every current player's PhotonView ID with the clone's Enemy.
                    // Players who join later are not covered by this loop.
                    if (enemy != null)
                        foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                            enemy.PlayerAdded(p.photonView.ViewID);

                    // Tracking the parent lets Patch_ShadowClones_BlockRespawn destroy the clone
                    // instead of letting it run a normal Spawn.
                    Patch_ShadowClones.cloneParents.Add(ep);

                    // 设置克隆体 HP
                    EnemyHealth health = (innerEnemy as Component)?.GetComponent<EnemyHealth>();
                    // Health is taken from the same GameObject as the inner Enemy. Both the public
                    // health and the private healthCurrent are set, so maximum and current HP
                    // match.
                    if (health != null)
                    {
                        Patch_ShadowClones.cloneInstanceIDs.Add(health.GetInstanceID());
                        health.health = cloneHP;
                        Patch_ShadowClones.FI_healthCurrent.SetValue(health, cloneHP);
                    }
                }
                // Leaves a 0.1 s gap between clones of a group; a five-clone group takes about 0.5
                // s after the initial delay.
                yield return new WaitForSeconds(0.1f);
            }

            REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] 👥 Clone spawn complete! ({count} enemies)");
        }

        // ─── 根据敌人名称查找对应的 EnemySetup ──────────────────────────
        // 这样我们就能手动生成克隆体了
        private static EnemySetup FindEnemySetup(string enemyName, EnemyParent.Difficulty difficulty)
        {
            // Looks up the cache by the searched name or group key. Only successful lookups are
            // cached.
            if (Patch_ShadowClones.enemySetupCache.TryGetValue(enemyName, out EnemySetup cached))
                return cached;

            if (EnemyDirector.instance == null) return null;

            // Searches difficulty lists 1, 2 and 3 in that order, and the first matching setup
            // wins. A name found at several tiers therefore resolves to the lowest one.
            List<EnemySetup> allSetups = new List<EnemySetup>();
            if (EnemyDirector.instance.enemiesDifficulty1 != null)
                allSetups.AddRange(EnemyDirector.instance.enemiesDifficulty1);
            if (EnemyDirector.instance.enemiesDifficulty2 != null)
                allSetups.AddRange(EnemyDirector.instance.enemiesDifficulty2);
            if (EnemyDirector.instance.enemiesDifficulty3 != null)
                allSetups.AddRange(EnemyDirector.instance.enemiesDifficulty3);

            foreach (EnemySetup setup in allSetups)
            {
                if (setup == null || setup.spawnObjects == null) continue;
                foreach (PrefabRef prefabRef in setup.spawnObjects)
                {
                    if (prefabRef == null || !prefabRef.IsValid()) continue;
                    string prefabName = prefabRef.PrefabName;
                    // Prefab refs with an empty name are skipped before the two-way Contains test
                    // below.
                    if (string.IsNullOrEmpty(prefabName)) continue;

                    // 直接名称匹配
                    // "Gnome" 可以匹配 "EnemyGnomeTall", "Bang" 可以匹配 "EnemyBang"
                    if (prefabName.Contains(enemyName) || enemyName.Contains(prefabName))
                    {
                        // Matching works in either direction, so "Gnome" matches a longer prefab
                        // name and a longer enemy name matches a shorter prefab name.
                        Patch_ShadowClones.enemySetupCache[enemyName] = setup;
                        return setup;
                    }

                    // 尝试通过 Prefab 加载获取 EnemyParent 名称比较
                    try
                    {
                        // The fallback loads the prefab and compares its EnemyParent.enemyName.
                        // Any exception while loading is ignored, and the search moves to the next
                        // ref.
                        GameObject prefabObj = prefabRef.Prefab;
                        if (prefabObj != null)
                        {
                            EnemyParent ep = prefabObj.GetComponent<EnemyParent>();
                            if (ep != null && ep.enemyName.Contains(enemyName))
                            {
                                Patch_ShadowClones.enemySetupCache[enemyName] = setup;
                                return setup;
                            }
                        }
                    }
                    catch { }
                }
            }
            // A miss is not cached, so each later call for the same name scans all three lists
            // again.
            return null;
        }



        // ─── 状态重置 — 每局开始时归零 ──────────────────────────────
        // 各死敌的计数器、防重复标记、克隆体记录全部清空
        public static void Reset()
        {
            // Clears every collection and the spawning flag, including clone tracking. Clones
            // still alive afterwards are no longer blocked from respawning.
            Patch_ShadowClones.hasSpawnedClone.Clear();
            Patch_ShadowClones.enemySetupCache.Clear();
            Patch_ShadowClones.cloneInstanceIDs.Clear();
            Patch_ShadowClones.cloneParents.Clear();
            Patch_ShadowClones.groupDeathCounts.Clear();
            Patch_ShadowClones.groupTotalCounts.Clear();
            Patch_ShadowClones.groupLastDeathPosition.Clear();
            Patch_ShadowClones.spawning = false;
            REPOConomyPlugin.Logger.LogInfo("[ShadowClones] Reset");
        }

        // ─── 缓存与状态 ──────────────────────────────
        // hasSpawnedClone: 防止 DeathRPC 同一实例触发两次
        private static Dictionary<int, bool> hasSpawnedClone = new Dictionary<int, bool>();
        /// <summary>
        /// Keyed by whatever name reached FindEnemySetup, either an individual enemy name or a
        /// group key.
        /// </summary>
        private static Dictionary<string, EnemySetup> enemySetupCache = new Dictionary<string, EnemySetup>();

        // cloneInstanceIDs: 标记哪些 EnemyHealth 实例是克隆体（防止克隆体死亡又生成克隆体）
        private static HashSet<int> cloneInstanceIDs = new HashSet<int>();
        // cloneParents: 供 Patch_ShadowClones_BlockRespawn 检查——阻止克隆体自身的 Spawn 流程
        public static HashSet<EnemyParent> cloneParents = new HashSet<EnemyParent>();
        // spawning: 跨 Harmony 补丁标志——生成期间拦截 Despawn（防止摧毁刚生成的克隆体）
        public static bool spawning = false;

        // ─── 组怪死亡计数器 ──────────────────────────────
        // 字典键名为组关键字而非单个个体名称（如 "Gnome" 统一计数）
        // groupTotalCounts: 全场该怪的总数（从 Director 读取实际数量）
        // groupDeathCounts: 已死亡个数，达到总数时触发一次克隆体
        private static Dictionary<string, int> groupDeathCounts = new Dictionary<string, int>();
        /// <summary>
        /// Holds the group size captured at the first death of a key; it is not refreshed until
        /// Reset.
        /// </summary>
        private static Dictionary<string, int> groupTotalCounts = new Dictionary<string, int>();
        /// <summary>
        /// Overwritten on every group death and read only when the group completes.
        /// </summary>
        private static Dictionary<string, Vector3> groupLastDeathPosition = new Dictionary<string, Vector3>();

        // ─── FieldInfo 缓存 ──────────────────────────────
        private static FieldInfo FI_enemy = AccessTools.Field(typeof(EnemyHealth), "enemy");
        /// <summary>
        /// Each private field is resolved once, when the type is initialized. A lookup that fails
        /// leaves null, and calling GetValue on it throws inside the postfix's try.
        /// </summary>
        private static FieldInfo FI_EnemyParent = AccessTools.Field(typeof(Enemy), "EnemyParent");
        private static FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static FieldInfo FI_SetupDone = AccessTools.Field(typeof(EnemyParent), "SetupDone");
        private static FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");

        // ─── 支持的组怪物名称集合 ──────────────────────────────
        // 只有这两种组怪按组计数
        private static readonly HashSet<string> groupEnemyNames = new HashSet<string> { "Gnome", "Bang" };

    }

    // ====================================================================
    // 🔧 影分身防重生
    // ====================================================================
    // 用 cloneParents 集合跟踪哪些 EnemyParent 是克隆体

    /// <summary>生成克隆体期间拦截 Despawn，并重新随机 SpawnedTimer</summary>
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_ShadowClones_BlockDespawn
    {
        /// <summary>
        /// Returning false skips the original Despawn. Only the first Despawn after a clone
        /// instantiation is blocked, because the flag is cleared here. SpawnedTimer is rerolled
        /// between SpawnedTimeMin and SpawnedTimeMax to give the clone a fresh active period.
        /// </summary>
        private static bool Prefix(EnemyParent __instance, ref float ___SpawnedTimer)
        {
            if (!Patch_ShadowClones.spawning) return true;
            Patch_ShadowClones.spawning = false;
            ___SpawnedTimer = UnityEngine.Random.Range(__instance.SpawnedTimeMin, __instance.SpawnedTimeMax);
            REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Blocked Despawn, SpawnedTimer = {___SpawnedTimer}");
            return false;
        }
    }

    /// <summary>阻止克隆体 SpawnedTimer 过期后通过 Director 的完整生成流程重生</summary>
    [HarmonyPatch(typeof(EnemyParent), "Spawn")]
    public static class Patch_ShadowClones_BlockRespawn
    {
        private static bool Prefix(EnemyParent __instance)
        {
            // Non-clone parents run Spawn normally.
            if (!Patch_ShadowClones.cloneParents.Contains(__instance)) return true;

            REPOConomyPlugin.Logger.LogInfo($"[ShadowClones] Blocked respawn for clone: {__instance.enemyName}");
            // Removes the clone from tracking and from the director's spawned list before
            // destroying it, so no list is left holding the destroyed parent.
            Patch_ShadowClones.cloneParents.Remove(__instance);
            EnemyDirector.instance.enemiesSpawned.Remove(__instance);
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false; // 阻止 Spawn 执行
        }
    }

    #region M - 危险贵重物
    /// <summary>
    /// Postfix on PhysGrabber.PhysGrabStarted. Only the local player's grabber is handled, so each
    /// machine damages its own player.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabStarted")]
    public static class Patch_DangerousValuables
    {
        // 危险贵重物 — 本地玩家首次抓起某件贵重物时扣 5 点血（敌人掉落的宝珠除外）
        private static void Postfix(PhysGrabber __instance)
        {
            if (!REPOEventManager.DangerousValuables || !SemiFunc.RunIsLevel()) return;
            if (!__instance.isLocal) return;

            // The grabbed object is read through reflection on every grab. It tries a field first
            // and falls back to a property with the same name.
            FieldInfo fieldInfo = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
            if (fieldInfo == null)
            {
                PropertyInfo propInfo = AccessTools.Property(typeof(PhysGrabber), "grabbedPhysGrabObject");
                if (propInfo != null)
                    ProcessValuable(propInfo.GetValue(__instance) as Component, __instance);
                return;
            }

            ProcessValuable(fieldInfo.GetValue(__instance) as Component, __instance);
        }

        private static void ProcessValuable(Component grabbed, PhysGrabber __instance)
        {
            // The grab must resolve to a component on an object that has a ValuableObject.
            // Enemy-dropped orbs are exempt.
            if (grabbed == null) return;
            ValuableObject valuable = grabbed.GetComponent<ValuableObject>();
            if (valuable == null) return;
            // 敌人掉落物(AssetManager.enemyValuable* 系列) 不算危险贵重物
            if (Patch_DangerousValuables.IsEnemyOrb(valuable)) return;

            // Uses the PhotonView ViewID when it is nonzero, so all clients share the same key.
            // Otherwise it uses the local instance ID.
            int valuableId = GetValuableNetworkId(grabbed);
            // Each valuable hurts only once, on the first qualifying grab.
            if (damagedValuables.Contains(valuableId)) return;

            // Damage applies only when the avatar and its health exist. Otherwise the valuable is
            // not marked, and a later grab can still hurt.
            if (__instance.playerAvatar != null && __instance.playerAvatar.playerHealth != null)
            {
                __instance.playerAvatar.playerHealth.Hurt(5, false, -1, false);
                MarkValuableSpent(valuableId);
                REPOConomyPlugin.Logger.LogInfo($"[DangerousValuables] Player took 5 damage from {valuable.name} ({valuableId})");
            }
        }

        private static void MarkValuableSpent(int valuableId)
        {
            damagedValuables.Add(valuableId);
            // Records the ID locally, then sends it to clients so the same valuable does not hurt
            // another player.
            REPOConomyNetworkHandler.SyncDangerousValuableSpentToClients(valuableId);
        }

        /// <summary>
        /// Adds the ID without broadcasting it again, for recording IDs that arrive from elsewhere.
        /// </summary>
        public static void RegisterSpent(int valuableId)
        {
            damagedValuables.Add(valuableId);
        }

        private static int GetValuableNetworkId(Component valuableComponent)
        {
            PhotonView view = valuableComponent.GetComponent<PhotonView>();
            if (view != null && view.ViewID != 0) return view.ViewID;
            return valuableComponent.GetInstanceID();
        }

        // 检测是不是敌人掉落物(掉落物是 AssetManager.enemyValuable{Small,Medium,Big} 生成的实例)
        // 实例名通常是 prefabName(Clone)——StartsWith 比 Equals 宽松
        private static bool IsEnemyOrb(ValuableObject valuable)
        {
            if (valuable == null) return false;
            AssetManager am = AssetManager.instance;
            if (am == null) return false;

            string instanceName = valuable.gameObject.name;
            // Matches the object's name against the three enemy valuable prefabs held by
            // AssetManager. Without an AssetManager, nothing counts as an orb.
            return NamePrefixMatches(instanceName, am.enemyValuableSmall)
                || NamePrefixMatches(instanceName, am.enemyValuableMedium)
                || NamePrefixMatches(instanceName, am.enemyValuableBig);
        }

        private static bool NamePrefixMatches(string instanceName, GameObject prefab)
        {
            // The check is a case-insensitive prefix test. An instance named after its prefab with
            // a suffix such as "(Clone)" still matches.
            if (prefab == null || string.IsNullOrEmpty(instanceName)) return false;
            // 实例名以 prefab.name 开头即匹配
            return instanceName.StartsWith(prefab.name, StringComparison.OrdinalIgnoreCase);
        }

        public static void Reset()
        {
            // Clears the spent IDs, so every valuable can hurt again.
            damagedValuables.Clear();
        }

        /// <summary>
        /// Public because RegisterSpent and the local grab path both fill it. It holds ViewIDs or
        /// instance IDs.
        /// </summary>
        public static HashSet<int> damagedValuables = new HashSet<int>();
    }
    #endregion

    #region L - 会移动的物品
    // CloakedValuables：贵重物离本地玩家超过 5 米时隐藏，靠近时显示
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    public static class Patch_CloakedValuables
    {
        // 隐身贵重物 - 贵重物远离玩家时隐形，只有靠近时才显示
        private static void Postfix(ValuableObject __instance)
        {
            // Attaches the cloaking component once for each valuable when the valuable starts,
            // whether or not the event is enabled. The component checks the flag itself.
            if (__instance.GetComponent<CloakedValuableComponent>() == null)
            {
                __instance.gameObject.AddComponent<CloakedValuableComponent>();
            }
        }

        /// <summary>
        /// Has nothing to clear, because the state lives on the components themselves.
        /// </summary>
        public static void Reset() { }
    }

    /// <summary>
    /// Per-valuable component that turns its renderers off when it is more than 5 units from the
    /// local player and back on when closer.
    /// </summary>
    public class CloakedValuableComponent : MonoBehaviour
    {
        private ValuableObject valuable;
        /// <summary>
        /// Renderers are collected once in Start, so renderers added later are never hidden.
        /// </summary>
        private Renderer[] renderers;
        /// <summary>
        /// Cached after the first successful search. The search repeats only while this is null.
        /// </summary>
        private PlayerAvatar localPlayer;
        private float checkTimer = 0f;
        private bool isHidden = false;

        private void Start()
        {
            valuable = GetComponent<ValuableObject>();
            renderers = GetComponentsInChildren<Renderer>();
        }

        private void Update()
        {
            // When the event is off or no level is running, a hidden valuable is shown again
            // immediately, without waiting for the timer.
            if (!REPOEventManager.CloakedValuables || !SemiFunc.RunIsLevel()) { if (isHidden) Show(); return; }
            checkTimer += Time.deltaTime;
            // Distance checks run at most every 0.2 s, not every frame.
            if (checkTimer < 0.2f) return;
            checkTimer = 0f;
            // 安全获取本地玩家
            if (localPlayer == null)
            {
                // Scans all avatars and reads isLocal through reflection, first as a property,
                // then as a field. The first local avatar found is cached.
                var avatars = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>();
                foreach (var a in avatars)
                {
                    PropertyInfo prop = AccessTools.Property(typeof(PlayerAvatar), "isLocal");
                    if (prop != null && (bool)prop.GetValue(a, null)) { localPlayer = a; break; }
                    FieldInfo field = AccessTools.Field(typeof(PlayerAvatar), "isLocal");
                    if (field != null && (bool)field.GetValue(a)) { localPlayer = a; break; }
                }
            }
            if (localPlayer == null) return;

            // Beyond 5 units the valuable hides, and at 5 or less it shows. The isHidden flag
            // keeps the renderers from being toggled every check.
            if (Vector3.Distance(transform.position, localPlayer.transform.position) > 5f)
            { if (!isHidden) Hide(); }
            else
            { if (isHidden) Show(); }
        }

        private void Hide()
        {
            // Skips renderers that were destroyed after Start.
            foreach (var r in renderers) if (r != null) r.enabled = false;
            isHidden = true;
        }
        private void Show()
        {
            foreach (var r in renderers) if (r != null) r.enabled = true;
            isHidden = false;
        }
    }

    /// <summary>
    /// Postfix on ValuableObject.Update. It runs only on the master client or in singleplayer,
    /// because that machine applies forces to the rigidbodies.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "Update")]
    public static class Patch_RunawayValuables
    {
        // 逃跑贵重物 — 最近的玩家进入 3 米内时，贵重物被推离该玩家
        private const float RunawayRadius = 3f;
        private const float PushForce = 5f;

        private static void Postfix(ValuableObject __instance)
        {
            if (!REPOEventManager.RunawayValuables || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            try
            {
                // Both private fields are needed. A missing grab object or rigidbody skips the
                // push.
                PhysGrabObject physGrabObject = FI_physGrabObject.GetValue(__instance) as PhysGrabObject;
                Rigidbody rb = FI_rb.GetValue(__instance) as Rigidbody;
                if (physGrabObject == null || rb == null) return;

                // ─── 被抓着、在购物车里或已计入运送的物品不逃跑 ─────────────
                bool carried = physGrabObject.playerGrabbing != null
                    && physGrabObject.playerGrabbing.Count > 0;
                // A valuable that is being held, is in a cart, or is already in the round's haul
                // list is left alone.
                bool inCart = Patch_ScaleInCart_TrackCart.IsInCart(physGrabObject);
                bool canHaulBound = RoundDirector.instance != null
                    && RoundDirector.instance.dollarHaulList.Contains(__instance.gameObject);

                if (carried || inCart || canHaulBound)
                    return;

                // ─── 找出最近的存活玩家 ─
                PlayerAvatar nearest = null;
                float nearestDist = float.MaxValue;
                // Picks the closest player whose private isDisabled field is false. Disabled
                // players cannot trigger a push.
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || (bool)FI_isDisabled.GetValue(p)) continue;
                    float d = Vector3.Distance(__instance.transform.position, p.transform.position);
                    if (d < nearestDist) { nearestDist = d; nearest = p; }
                }

                if (nearest != null && nearestDist <= 3f)
                {
                    // Kinematic bodies ignore AddForce, so the flag is cleared first.
                    if (rb.isKinematic) rb.isKinematic = false;
                    Vector3 dir = (__instance.transform.position - nearest.transform.position).normalized;
                    // The direction is normalized before y is zeroed, so the push is horizontal
                    // and its magnitude can be below 1 when the player is above or below.
                    dir.y = 0f;
                    // Strength rises as the player gets closer: 1 at 3 units, 2 at 1.5 units, 3 at
                    // 0 units.
                    float strength = Mathf.Lerp(1f, 3f, 1f - nearestDist / 3f);
                    // Multiplying by deltaTime times 60 scales the force per frame. At 60 fps the
                    // factor is about 1, giving a force of 5 to 15.
                    rb.AddForce(dir * 5f * strength * Time.deltaTime * 60f, ForceMode.Force);
                }
            }
            catch (Exception)
            {
                // 出错时静默忽略
            }
        }

        public static void Reset() { }

        // FieldInfo 缓存
        private static FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");
        /// <summary>
        /// A failed lookup here leads to an exception that the empty catch absorbs, and the
        /// valuable is never pushed.
        /// </summary>
        private static FieldInfo FI_rb = AccessTools.Field(typeof(ValuableObject), "rb");
        private static FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    }

    #endregion

    #region O - 传送敌人
    // TeleportingEnemies - 敌人瞬移
    // 开启后，每个已生成的敌人每 30 秒（首次计时随机）传送到远离玩家的安全位置
    // 安全: 目标位置需在 NavMesh 上、脚下有地面，且附近没有死亡坑
    [HarmonyPatch(typeof(EnemyParent), "Update")]
    public static class Patch_TeleportingEnemies
    {
        // 每个敌人实例的独立传送计时器
        private static readonly Dictionary<EnemyParent, float> teleportTimers = new Dictionary<EnemyParent, float>();
        /// <summary>
        /// The per-enemy timer counts up to this value, then teleports and resets to 0.
        /// </summary>
        private static readonly float TELEPORT_INTERVAL = 30f;
        /// <summary>
        /// The number of random-offset tries in the second search stage. The NavMesh stage has its
        /// own fixed five tries.
        /// </summary>
        private static readonly int MAX_TELEPORT_ATTEMPTS = 10;
        
        // FieldInfo 缓存——EnemyParent.Spawned / Enemy / HasNavMeshAgent / NavMeshAgent
        private static System.Reflection.FieldInfo spawnedField = null;
        /// <summary>
        /// Filled once by the static constructor, so every Update call reuses these lookups.
        /// </summary>
        private static System.Reflection.FieldInfo enemyField = null;
        private static System.Reflection.FieldInfo hasNavMeshAgentField = null;
        private static System.Reflection.FieldInfo navMeshAgentField = null;
        
        static Patch_TeleportingEnemies()
        {
            spawnedField = AccessTools.Field(typeof(EnemyParent), "Spawned");
            enemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
            hasNavMeshAgentField = AccessTools.Field(typeof(Enemy), "HasNavMeshAgent");
            navMeshAgentField = AccessTools.Field(typeof(Enemy), "NavMeshAgent");
            
            REPOConomyPlugin.Logger.LogInfo("[TeleportingEnemies] Patch initialized");
        }
        
        private static void Postfix(EnemyParent __instance)
        {
            // Only the master client or singleplayer teleports enemies, and only in a level.
            if (!REPOEventManager.TeleportingEnemies || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                return;
            
            // 检查敌人是否已生成
            bool spawned = false;
            if (spawnedField != null)
            {
                object spawnObj = spawnedField.GetValue(__instance);
                spawned = spawnObj is bool b && b;
            }
            // An enemy that is not spawned loses its timer. When it spawns again, a fresh random
            // start is drawn.
            if (!spawned) { teleportTimers.Remove(__instance); return; }
            
            // 获取Enemy组件
            Enemy enemy = enemyField?.GetValue(__instance) as Enemy;
            // Enemies that are despawning are also dropped from the timers.
            if (enemy == null || enemy.CurrentState == EnemyState.Despawn)
            {
                teleportTimers.Remove(__instance);
                return;
            }
            
            // 初始化每个敌人的独立计时器
            if (!teleportTimers.ContainsKey(__instance))
                teleportTimers[__instance] = UnityEngine.Random.Range(0f, TELEPORT_INTERVAL);
            
            // The timer starts at a random value in [0, 30). Example: a start of 12 gives the
            // first teleport after 18 s, and later teleports every 30 s.
            teleportTimers[__instance] += Time.deltaTime;
            
            if (teleportTimers[__instance] >= TELEPORT_INTERVAL)
            {
                teleportTimers[__instance] = 0f;
                // The timer is reset before the attempt, so a failed search waits a full interval
                // before trying again.
                TryTeleportEnemy(enemy, __instance.enemyName);
            }
        }
        
        // 获取 Enemy 上的 hasNavMeshAgent 字段
        private static bool GetHasNavMeshAgent(Enemy enemy)
        {
            // A missing field counts as having no agent, so that enemy is never teleported.
            if (hasNavMeshAgentField == null) return false;
            object obj = hasNavMeshAgentField.GetValue(enemy);
            return obj is bool b && b;
        }
        
        // 获取 Enemy 上的 navMeshAgent 字段
        private static EnemyNavMeshAgent GetNavMeshAgent(Enemy enemy)
        {
            // Returns null when the field is missing or holds a different type.
            if (navMeshAgentField == null) return null;
            return navMeshAgentField.GetValue(enemy) as EnemyNavMeshAgent;
        }
        
        private static void TryTeleportEnemy(Enemy enemy, string enemyName)
        {
            // Enemies without a NavMesh agent are skipped entirely.
            bool hasNavMesh = GetHasNavMeshAgent(enemy);
            EnemyNavMeshAgent navMesh = GetNavMeshAgent(enemy);
            if (!hasNavMesh || navMesh == null) { 
                REPOConomyPlugin.Logger.LogWarning($"[TeleportingEnemies] {enemyName} has no NavMeshAgent"); 
                return; 
            }
            
            Vector3 safePosition = FindSafeTeleportPosition(enemy);
            // Vector3.zero is the not-found result from FindSafeTeleportPosition. A real target at
            // the origin would also be treated as no position.
            if (safePosition == Vector3.zero) { 
                REPOConomyPlugin.Logger.LogWarning($"[TeleportingEnemies] No safe position for {enemyName}"); 
                return; 
            }
            
            // 先停住再 warp
            navMesh.ResetPath();
            // Clears the path and halts the agent for 0.5 s before moving it. The agent is then
            // warped and stopped again, so it does not resume its old path from the new spot.
            navMesh.Stop(0.5f);
            
            enemy.EnemyTeleported(safePosition);
            navMesh.Warp(safePosition, true);
            
            navMesh.ResetPath();
            navMesh.Stop(0f);
            
            // Chasing and spawning enemies keep their state. Every other state is switched to
            // Roaming.
            if (enemy.CurrentState != EnemyState.Chase && 
                enemy.CurrentState != EnemyState.ChaseBegin && 
                enemy.CurrentState != EnemyState.Spawn)
            {
                enemy.CurrentState = EnemyState.Roaming;
            }
            
            REPOConomyPlugin.Logger.LogInfo($"[TeleportingEnemies] {enemyName} → ({safePosition.x:F1}, {safePosition.y:F1}, {safePosition.z:F1})");
        }
        
        // 寻找安全位置
        private static Vector3 FindSafeTeleportPosition(Enemy enemy)
        {
            // Tries three sources in order and returns the first safe result: level points, then
            // random offsets, then NavMesh samples.
            List<Vector3> candidatePositions = new List<Vector3>();
            Vector3 currentPosition = enemy.transform.position;
            
            // 方法1：使用 LevelPoint (距玩家 15-50 单位)
            List<LevelPoint> nearbyPoints = SemiFunc.LevelPointsGetPlayerDistance(
                currentPosition, 15f, 50f, false);
            
            // Uses the level points SemiFunc returns for the 15 to 50 range. Every safe point is
            // collected, and one is chosen at random.
            if (nearbyPoints != null && nearbyPoints.Count > 0)
            {
                foreach (LevelPoint point in nearbyPoints)
                {
                    if (point != null && IsPositionSafe(point.transform.position, enemy))
                        candidatePositions.Add(point.transform.position);
                }
            }
            
            if (candidatePositions.Count > 0)
                return candidatePositions[UnityEngine.Random.Range(0, candidatePositions.Count)];
            
            // 方法2：随机点生成
            for (int i = 0; i < MAX_TELEPORT_ATTEMPTS; i++)
            {
                // Random horizontal offsets within 30 units of the enemy. Each is checked for
                // safety, and the first one that passes is returned.
                Vector3 randomOffset = UnityEngine.Random.insideUnitSphere * 30f;
                randomOffset.y = 0f;
                Vector3 testPos = currentPosition + randomOffset;
                if (IsPositionSafe(testPos, enemy))
                    return testPos;
            }
            
            // 方法3：NavMesh采样
            for (int i = 0; i < 5; i++)
            {
                // Snaps a random point within 25 units to the nearest NavMesh position within 15
                // units, then runs the same safety check.
                if (UnityEngine.AI.NavMesh.SamplePosition(
                    currentPosition + (UnityEngine.Random.insideUnitSphere * 25f), 
                    out UnityEngine.AI.NavMeshHit navHit, 
                    15f, 
                    UnityEngine.AI.NavMesh.AllAreas))
                {
                    if (IsPositionSafe(navHit.position, enemy))
                        return navHit.position;
                }
            }
            
            // All three stages failed, so the caller receives the not-found value.
            return Vector3.zero;
        }
        
        // 检查位置安全性
        private static bool IsPositionSafe(Vector3 position, Enemy enemy)
        {
            // The NavMesh check applies only when the enemy has an agent. The ground and death-pit
            // checks always apply.
            bool hasNavMesh = GetHasNavMeshAgent(enemy);
            var navMesh = GetNavMeshAgent(enemy);
            
            if (hasNavMesh && navMesh != null && !navMesh.OnNavmesh(position, 5f, true))
                return false;
            
            // Casts down 8 units from 2 units above the point, so there must be Default-layer
            // ground within 6 units below it.
            if (!Physics.Raycast(position + Vector3.up * 2f, Vector3.down, 8f, LayerMask.GetMask("Default")))
                return false;
            
            // Rejects the point if any collider within 3 units belongs to a HurtCollider marked as
            // a death pit.
            var overlaps = Physics.OverlapSphere(position, 3f);
            foreach (var hit in overlaps)
            {
                HurtCollider hurtCollider = hit.GetComponentInParent<HurtCollider>();
                if (hurtCollider != null && hurtCollider.deathPit)
                    return false;
            }
            return true;
        }
        
        /// <summary>
        /// Clears every timer. Enemies get new random start values on their next Update.
        /// </summary>
        public static void Reset() { teleportTimers.Clear(); }
    }
    #endregion
}
