/*
 * Harmony patches that change player movement, health, visibility, flashlight and input, and that
 * change how valuables spawn, what they are worth and how they move. Almost every patch first
 * checks a flag or event on REPOEventManager and, most of the time, SemiFunc.RunIsLevel, and
 * leaves the game's behaviour alone when these checks fail. The patches that keep state hold it in
 * static caches or ID sets, and each such class has a Reset method that empties them so the next
 * level starts fresh. The lottery and golden-touch postfixes both patch DollarValueSetLogic at low
 * priority, and each acts only on valuables already in REPOConomyPlugin.ProcessedByEconomy. The
 * magnetic pull asks Patch_ScaleInCart_TrackCart whether an object is in the cart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using REPOConomyMod;

namespace REPOConomyMod {

    /// <summary>
    /// A prefix runs before each FixedUpdate body, so the friction written here is already in place
    /// when the original physics step runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class Patch_SlipperyFloor_Movement {
        private static System.Reflection.FieldInfo FI_VelocityRelative = AccessTools.Field(typeof(PlayerController), "VelocityRelative");
        private static System.Reflection.FieldInfo FI_VelocityRelativeNew = AccessTools.Field(typeof(PlayerController), "VelocityRelativeNew");
        private static System.Reflection.FieldInfo FI_MoveFriction = AccessTools.Field(typeof(PlayerController), "MoveFriction");

        static void Prefix(PlayerController __instance) {
            if (!REPOEventManager.HasEvent("slippery_floor") || !SemiFunc.RunIsLevel()) return;
            
            try {
                // Override MoveFriction every frame to emulate a slippery floor.
                var frictionBefore = __instance.MoveFriction;
                _ = frictionBefore;
                // The fixed value is written on every physics step, so any other change to
                // MoveFriction is overwritten on the next step while the event is active.
                __instance.MoveFriction = 2.5f;
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError($"[SlipperyFloor] Error: {ex.Message}");
            }
        }
    }

    // --- HEALTH POINTS: Reapply max HP bonus after Fetch ---
    // The vanilla game gives +20 HP per point.
    // The multiplier must only modify the BONUS above 100, not the entire HP.
    // Formula: totalHP = 100 + (upgradeCount * 20) * mult
    [HarmonyPatch(typeof(PlayerHealth), "Fetch")]
    public class PlayerHealthPatch {
        /// <summary>
        /// Harmony passes the original coroutine as an enumerator postfix. Stepping through it and
        /// yielding each value lets Fetch finish with its own waits intact, and the health change
        /// below runs only after it has finished.
        /// </summary>
        static System.Collections.IEnumerator Postfix(System.Collections.IEnumerator original, PlayerHealth __instance) {
            while (original.MoveNext()) {
                yield return original.Current;
            }

            // The change applies only in a level, the arena, the shop or the lobby. Anywhere else
            // the coroutine ends right after the original one.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) {
                yield break;
            }

            // Without a PlayerAvatar on the same GameObject there is no Steam ID to look up, so
            // health is left as Fetch set it.
            PlayerAvatar avatar = __instance.GetComponent<PlayerAvatar>();
            if (avatar != null) {
                string steamId = SemiFunc.PlayerGetSteamID(avatar);
                // Players with no health-upgrade entry get no change at all.
                if (StatsManager.instance.playerUpgradeHealth.ContainsKey(steamId)) {
                    int upgradeCount = StatsManager.instance.playerUpgradeHealth[steamId];
                    // The original game gives upgradeCount * 20 bonus
                    int originalBonus = upgradeCount * 20;
                    // With the multiplier only the bonus changes, not the flat 100
                    int modifiedBonus = Mathf.RoundToInt(upgradeCount * 20 * REPOConfig.GlobalUpgradesMultiplier.Value
                        * (REPOEventManager.TripledUpgrades ? 3f : 1f));
                    // Example: 3 upgrades with multiplier 1.5 give an original bonus of 60 and a
                    // modified bonus of 90, a difference of +30. With tripled upgrades the
                    // modified bonus is 270, a difference of +210. A multiplier of 1 without
                    // tripling gives 0.
                    int difference = modifiedBonus - originalBonus;
                    Debug.Log($"[REPOConomyPlus] Health for {steamId}: original bonus +{originalBonus} HP, modified bonus +{modifiedBonus} HP (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                    // Only the difference is added to the max health Fetch left. If that value
                    // already holds the vanilla bonus, the result is 100 plus the modified bonus.
                    // Example: 160 + 30 = 190.
                    int currentMaxHealth = ReflectionH.GetMaxHealth(__instance);
                    ReflectionH.SetMaxHealth(__instance, currentMaxHealth + difference);
                    // When the difference is negative (multiplier below 1), current health is cut
                    // down to the new cap. Example: 150/160 with a difference of -30 becomes
                    // 130/130.
                    if (ReflectionH.GetHealth(__instance) > currentMaxHealth + difference) {
                        ReflectionH.SetHealth(__instance, currentMaxHealth + difference);
                    }
                }
            }
        }
    }

    // --- HEALTH MODIFIERS (GLASS CANNON & TANK MODE & GLASS RUNNER) ---
    [HarmonyPatch(typeof(PlayerHealth), "Awake")]
    public static class Patch_PlayerHealth {
        /// <summary>
        /// Reflection handles for private fields are looked up once, when the class is first used.
        /// FI_isLocal reads from PlayerAvatar, not from PlayerHealth.
        /// </summary>
        private static System.Reflection.FieldInfo FI_playerAvatar = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        private static System.Reflection.FieldInfo FI_maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static System.Reflection.FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static System.Reflection.FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Postfix(PlayerHealth __instance) {
            // Awake runs before the level exists, so the work is deferred to a coroutine on the
            // same component. Unity stops that coroutine if the component's object is destroyed or
            // disabled.
            __instance.StartCoroutine(ApplyHealthModifiersDelayed(__instance));
        }

        static System.Collections.IEnumerator ApplyHealthModifiersDelayed(PlayerHealth healthInstance) {
            // Wait for level to generate and player to be fully initialized
            while (!LevelGenerator.Instance.Generated) {
                // Polls every 0.1 s until LevelGenerator reports the level as generated.
                yield return new WaitForSeconds(0.1f);
            }
            
            // Additional wait to ensure player is spawned
            yield return new WaitForSeconds(0.5f);

            // The avatar is read only after both waits have passed.
            PlayerAvatar playerAvatar = FI_playerAvatar.GetValue(healthInstance) as PlayerAvatar;
            if (playerAvatar == null) {
                REPOConomyPlugin.Logger.LogWarning("[HealthModifiers] PlayerAvatar is null!");
                yield break;
            }
            
            // Each client changes only its own local player's health. Remote avatars are skipped
            // here.
            bool isLocal = (bool)FI_isLocal.GetValue(playerAvatar);
            if (!isLocal) {
                REPOConomyPlugin.Logger.LogInfo("[HealthModifiers] Not local player, skipping");
                yield break;
            }

            // This try block has no yield return, which C# does not allow in a try that has a
            // catch. All waiting happens above it.
            try {
                if (!SemiFunc.RunIsLevel()) {
                    REPOConomyPlugin.Logger.LogInfo("[HealthModifiers] Not on level, skipping");
                    yield break;
                }

                int currentHealth = (int)FI_health.GetValue(healthInstance);
                int currentMaxHealth = (int)FI_maxHealth.GetValue(healthInstance);
                
                REPOConomyPlugin.Logger.LogInfo($"[HealthModifiers] Current state: {currentHealth}/{currentMaxHealth}");

                // Glass cannon and tank mode are exclusive, and glass cannon wins if both events
                // are active.
                if (REPOEventManager.HasEvent("glass_cannon")) {
                    FI_maxHealth.SetValue(healthInstance, 1);
                    FI_health.SetValue(healthInstance, 1);
                    REPOConomyPlugin.Logger.LogInfo($"[GlassCannon] Set health to 1/1 (was {currentHealth}/{currentMaxHealth})");
                }
                else if (REPOEventManager.HasEvent("tank_mode")) {
                    // Example: 80/100 becomes 180/200. Current health is capped at the new max, so
                    // 150/200 becomes 250/300.
                    int newMaxHealth = currentMaxHealth + 100;
                    int newCurrentHealth = Mathf.Min(currentHealth + 100, newMaxHealth);
                    FI_maxHealth.SetValue(healthInstance, newMaxHealth);
                    FI_health.SetValue(healthInstance, newCurrentHealth);
                    REPOConomyPlugin.Logger.LogInfo($"[TankMode] Successfully applied! {currentHealth}/{currentMaxHealth} -> {newCurrentHealth}/{newMaxHealth}");
                }

                // Glass runner is applied after either event above and rereads the live fields, so
                // it stacks on them. Examples: a tank max of 200 becomes 150. A max of 100 becomes
                // 50. Under glass cannon, a max of 1 gives Max(10, -49) = 10, so health becomes
                // 1/10.
                if (REPOEventManager.GlassRunner) {
                    int liveMaxHealth = (int)FI_maxHealth.GetValue(healthInstance);
                    int liveCurrentHealth = (int)FI_health.GetValue(healthInstance);
                    int newMaxHealth = Math.Max(10, liveMaxHealth - 50);
                    FI_maxHealth.SetValue(healthInstance, newMaxHealth);
                    FI_health.SetValue(healthInstance, Math.Min(liveCurrentHealth, newMaxHealth));
                    REPOConomyPlugin.Logger.LogInfo($"[GlassRunner] -50 max HP: {liveMaxHealth} -> {newMaxHealth}");
                }
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError("[HealthModifiers] Error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }

    // --- INFINITE STAMINA ---
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_InfiniteStamina {
        static void Postfix(PlayerController __instance) {
            // Only the PlayerController.instance singleton is affected. Any other controller
            // instance is ignored.
            if (__instance != PlayerController.instance) return;
            if (REPOEventManager.HasEvent("infinite_stamina") && SemiFunc.RunIsLevel()) {
                // Runs after each Update, so any stamina drained in that frame is refilled to
                // EnergyStart before the frame ends.
                __instance.EnergyCurrent = __instance.EnergyStart;
            }
        }
    }

    // --- INVISIBLE PLAYERS ---
    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Start")]
    public static class Patch_InvisiblePlayers_Start {
        private static System.Reflection.FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Postfix(PlayerAvatarVisuals __instance) {
            // Unlike the Update patch, this one and the Revive patch do not check RunIsLevel.
            if (!REPOEventManager.PlayersInvisible) return;
            try {
                // Only remote avatars are hidden. Unity's implicit bool checks skip destroyed or
                // unassigned avatars and meshes.
                if (__instance.playerAvatar && !(bool)FI_isLocal.GetValue(__instance.playerAvatar) && __instance.meshParent) {
                    __instance.meshParent.SetActive(false);
                    REPOConomyPlugin.Logger.LogInfo("[InvisiblePlayers] Hidden player on Start");
                }
            } catch (Exception ex) { REPOConomyPlugin.Logger.LogError($"[InvisiblePlayers] Start Error: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Runs every frame, so a mesh or renderer that other code turns back on is hidden again on the
    /// next frame.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Update")]
    public static class Patch_InvisiblePlayers {
        private static System.Reflection.FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Postfix(PlayerAvatarVisuals __instance) {
            if (!REPOEventManager.PlayersInvisible || !SemiFunc.RunIsLevel()) return;
            try {
                // Menu avatars are never hidden.
                if (__instance.isMenuAvatar) return;
                if (!__instance.playerAvatar) return;
                
                bool isLocal = (bool)FI_isLocal.GetValue(__instance.playerAvatar);
                if (isLocal) return; // Never hide local player in gameplay visuals

                // Hide the body mesh.
                if (__instance.meshParent && __instance.meshParent.activeSelf) {
                    __instance.meshParent.SetActive(false);
                }

                // Disable all remaining renderers, except particle systems.
                Renderer[] renderers = __instance.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderers) {
                    // A renderer on the same GameObject as a ParticleSystem is left enabled, so
                    // effects stay visible while bodies do not.
                    if (r.GetComponent<ParticleSystem>()) continue; // Keep particle effects visible
                    r.enabled = false;
                }
            } catch (Exception ex) { REPOConomyPlugin.Logger.LogError($"[InvisiblePlayers] Error: {ex.Message}"); }
        }
    }

    /// <summary>
    /// A Revive postfix turns the body mesh off again right after revive code has run, before the
    /// next Update pass.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Revive")]
    public static class Patch_InvisiblePlayers_BlockRevive {
        private static System.Reflection.FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Postfix(PlayerAvatarVisuals __instance) {
            if (!REPOEventManager.PlayersInvisible) return;
            try {
                if (__instance.playerAvatar && !(bool)FI_isLocal.GetValue(__instance.playerAvatar) && __instance.meshParent) {
                    __instance.meshParent.SetActive(false); // Keep body mesh off so they don't become visible again on revive
                    REPOConomyPlugin.Logger.LogInfo("[InvisiblePlayers] Kept player hidden after Revive");
                }
            } catch (Exception ex) { REPOConomyPlugin.Logger.LogError($"[InvisiblePlayers] Revive Error: {ex.Message}"); }
        }
    }

    // --- FLASHLIGHT FAILURE ---
    [HarmonyPatch(typeof(FlashlightController), "Update")]
    public static class Patch_FlashlightFail {
        private static System.Reflection.FieldInfo FI_spotlight = AccessTools.Field(typeof(FlashlightController), "spotlight");

        static void Postfix(FlashlightController __instance) {
            // Runs after each Update, so the spotlight is turned off again every frame even if
            // Update enabled it.
            if (REPOEventManager.HasEvent("flashlight_fail") && SemiFunc.RunIsLevel()) {
                var spotlight = FI_spotlight.GetValue(__instance) as Light;
                if (spotlight != null) {
                    spotlight.enabled = false;
                }
            }
        }
    }

    // --- INVERTED CONTROLS ---
    [HarmonyPatch(typeof(InputManager), "GetMovementX")]
    public static class Patch_InvertedControls_X {
        /// <summary>
        /// Negates the axis value after the original method returns. Example: 0.7 becomes -0.7, and
        /// 0 stays 0.
        /// </summary>
        static void Postfix(ref float __result) {
            if (!REPOEventManager.InvertedControls || !SemiFunc.RunIsLevel()) return;
            __result = -__result;
        }
    }

    [HarmonyPatch(typeof(InputManager), "GetMovementY")]
    public static class Patch_InvertedControls_Y {
        static void Postfix(ref float __result) {
            if (!REPOEventManager.InvertedControls || !SemiFunc.RunIsLevel()) return;
            __result = -__result;
        }
    }

    // --- SIZE RESTRICTION ---
    [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
    public static class Patch_ValuableSpawn_Override {
        /// <summary>
        /// Maps a size key such as "tall" to a copy of the director's prefab list for that size.
        /// </summary>
        private static Dictionary<string, List<PrefabRef>> replacementCache = new Dictionary<string, List<PrefabRef>>();
        /// <summary>
        /// Maps a size key to the director's non-null spawn volumes of that size.
        /// </summary>
        private static Dictionary<string, List<ValuableVolume>> volumeCache = new Dictionary<string, List<ValuableVolume>>();
        /// <summary>
        /// Maps a size key to the instance IDs of volumes already used for a replacement, so
        /// replacements spread over different volumes.
        /// </summary>
        private static Dictionary<string, HashSet<int>> usedVolumeIds = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Set after the first spawn that gets past the checks below. It stays set until Reset, so
        /// the caches come from the first director seen after a reset.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// The parameters are passed by ref, so reassigning them makes the original SpawnValuable
        /// spawn the replacement. Returning false skips the original spawn entirely.
        /// </summary>
        static bool Prefix(ref PrefabRef _valuable, ref ValuableVolume _volume, ValuableDirector __instance) {
            // Only the host or a single player decides what spawns. Other clients leave the spawn
            // alone.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
            if (SemiFunc.RunIsArena()) return true;
            if (_valuable == null || _valuable.Prefab == null || _volume == null) return true;

            ValuableObject valuableObject = _valuable.Prefab.GetComponent<ValuableObject>();
            if (valuableObject == null) return true; // Нет ValuableObject — не наш случай

            if (__instance == null) return true;

            if (!initialized) {
                InitializeReplacements(__instance);
                initialized = true;
            }

            // Returns null when size_restriction is inactive, which leaves every spawn untouched.
            string requiredType = GetRequiredType();
            if (requiredType == null) return true; // Ивент не активен

            // Enum values with no case map to "unknown", which matches no size key loaded here.
            string actualType = GetTypeFromVolumeEnum(valuableObject.volumeType);
            
            // Если тип совпадает - ничего не делаем
            if (actualType == requiredType) return true;

            // Подменяем ОБА - и префаб, и объём!
            if (TryGetReplacementAndVolume(requiredType, out PrefabRef newPrefab, out ValuableVolume newVolume)) {
                _valuable = newPrefab;
                _volume = newVolume;
                return true; // Возвращаем true чтобы оригинальный код работал
            }

            // With no usable prefab or volume of the required size, the valuable is not spawned at
            // all, so the level can end up with fewer valuables.
            return false; // Не нашли замену - не спавним
        }

        /// <summary>
        /// Picks a random prefab of the required size and a random volume of that size that has not
        /// been used since the last clear.
        /// </summary>
        static bool TryGetReplacementAndVolume(string requiredType, out PrefabRef valuable, out ValuableVolume volume) {
            valuable = null;
            volume = null;

            if (!replacementCache.ContainsKey(requiredType) || replacementCache[requiredType].Count == 0) {
                return false;
            }

            if (!volumeCache.ContainsKey(requiredType) || volumeCache[requiredType].Count == 0) {
                return false;
            }

            // The used-ID set for a size is created the first time that size is requested.
            if (!usedVolumeIds.ContainsKey(requiredType)) {
                usedVolumeIds[requiredType] = new HashSet<int>();
            }

            // Drops volumes that are null or destroyed (Unity's null check) and volumes already
            // used.
            var availableVolumes = volumeCache[requiredType]
                .Where(v => v != null && !usedVolumeIds[requiredType].Contains(v.GetInstanceID()))
                .ToList();
            
            // Once every volume has been used, the set is cleared and all live volumes become
            // available again. Example: with 3 tall volumes, the 4th replacement clears the set
            // and may land in any of the three.
            if (availableVolumes.Count == 0) {
                usedVolumeIds[requiredType].Clear();
                availableVolumes = volumeCache[requiredType].Where(v => v != null).ToList();
            }

            if (availableVolumes.Count == 0) return false;

            // The int overload of Random.Range excludes its upper bound, so the index is always
            // inside the list.
            valuable = replacementCache[requiredType][UnityEngine.Random.Range(0, replacementCache[requiredType].Count)];
            volume = availableVolumes[UnityEngine.Random.Range(0, availableVolumes.Count)];
            
            // The chosen volume is recorded only on success.
            usedVolumeIds[requiredType].Add(volume.GetInstanceID());
            return true;
        }

        static string GetRequiredType() {
            if (REPOEventManager.HasEvent("size_restriction")) {
                // The selected size string must equal one of the seven keys used in the cache. Any
                // other value fails the lookup, so every spawn whose type differs is dropped.
                return REPOEventManager.SelectedSizeRestriction;
            }
            return null;
        }

        static string GetTypeFromVolumeEnum(ValuableVolume.Type volumeType) {
            switch (volumeType) {
                case ValuableVolume.Type.Tiny: return "tiny";
                case ValuableVolume.Type.Small: return "small";
                case ValuableVolume.Type.Medium: return "medium";
                case ValuableVolume.Type.Big: return "big";
                case ValuableVolume.Type.Wide: return "wide";
                case ValuableVolume.Type.Tall: return "tall";
                case ValuableVolume.Type.VeryTall: return "verytall";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Empties all three caches, then loads the seven prefab lists and then the volumes. An
        /// exception is logged and leaves whatever had been loaded up to that point.
        /// </summary>
        static void InitializeReplacements(ValuableDirector instance) {
            replacementCache.Clear();
            volumeCache.Clear();
            usedVolumeIds.Clear();
            
            try {
                LoadReplacementType(instance, "tiny", "tinyValuables");
                LoadReplacementType(instance, "small", "smallValuables");
                LoadReplacementType(instance, "medium", "mediumValuables");
                LoadReplacementType(instance, "big", "bigValuables");
                LoadReplacementType(instance, "wide", "wideValuables");
                LoadReplacementType(instance, "tall", "tallValuables");
                LoadReplacementType(instance, "verytall", "veryTallValuables");

                LoadVolumes(instance);
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError($"[ValuableSpawn] Init error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Reads a private list from the director by field name. A missing field, a value of the
        /// wrong type or an exception each store an empty list, so that size can never be used as a
        /// replacement.
        /// </summary>
        static void LoadReplacementType(ValuableDirector instance, string key, string fieldName) {
            try {
                var field = AccessTools.Field(typeof(ValuableDirector), fieldName);
                if (field == null) { 
                    replacementCache[key] = new List<PrefabRef>(); 
                    return; 
                }
                
                var list = field.GetValue(instance) as List<PrefabRef>;
                if (list == null) { 
                    replacementCache[key] = new List<PrefabRef>(); 
                    return; 
                }

                // Stores a new list, so later changes to the director's list do not change the
                // cache.
                replacementCache[key] = new List<PrefabRef>(list);
            }
            catch (Exception) { 
                replacementCache[key] = new List<PrefabRef>(); 
            }
        }

        static void LoadVolumes(ValuableDirector instance) {
            try {
                LoadVolumeType(instance, "tiny", "tinyVolumes");
                LoadVolumeType(instance, "small", "smallVolumes");
                LoadVolumeType(instance, "medium", "mediumVolumes");
                LoadVolumeType(instance, "big", "bigVolumes");
                LoadVolumeType(instance, "wide", "wideVolumes");
                LoadVolumeType(instance, "tall", "tallVolumes");
                LoadVolumeType(instance, "verytall", "veryTallVolumes");
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError($"[ValuableSpawn] Failed to load volumes: {ex.Message}\n{ex.StackTrace}");
            }
        }

        static void LoadVolumeType(ValuableDirector instance, string key, string fieldName) {
            try {
                var field = AccessTools.Field(typeof(ValuableDirector), fieldName);
                if (field == null) { 
                    volumeCache[key] = new List<ValuableVolume>(); 
                    return; 
                }
                
                var list = field.GetValue(instance) as List<ValuableVolume>;
                if (list == null) { 
                    volumeCache[key] = new List<ValuableVolume>(); 
                    return; 
                }

                // Null entries are removed at load time. Volumes destroyed later are removed again
                // when a volume is picked.
                volumeCache[key] = list.Where(v => v != null).ToList();
            }
            catch (Exception) { 
                volumeCache[key] = new List<ValuableVolume>(); 
            }
        }

        /// <summary>
        /// Clearing the flag makes the next spawn rebuild every cache from the director that is
        /// current at that point.
        /// </summary>
        public static void Reset() {
            initialized = false;
            replacementCache.Clear();
            volumeCache.Clear();
            usedVolumeIds.Clear();
        }
    }

    // --- VALUE LOTTERY ---
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_ValueLottery_Fixed {
        private static System.Reflection.FieldInfo FI_dollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static System.Reflection.FieldInfo FI_dollarValueSet = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// Instance IDs already rolled. DollarValueSetLogic can run more than once for the same
        /// object, and this set keeps the lottery from being applied twice.
        /// </summary>
        private static HashSet<int> processedByLottery = new HashSet<int>();
        /// <summary>
        /// Instance IDs chosen as winners. All other processed valuables lose.
        /// </summary>
        private static HashSet<int> jackpotValuables = new HashSet<int>();
        /// <summary>
        /// The winners are chosen once per Reset, not once per valuable.
        /// </summary>
        private static bool lotterySelectionInitialized = false;
        
        private const float JackpotChance = 0.1f; // 10%
        /// <summary>
        /// XORed with the seed hash, so this random stream differs from one seeded with the bare
        /// hash.
        /// </summary>
        private const int LotterySeedSalt = 334462;
        
        /// <summary>
        /// Low priority makes this postfix run after normal-priority postfixes on the same method.
        /// Together with the ProcessedByEconomy check, this puts the lottery after the economy
        /// adjustment.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ValuableObject __instance) {
            if (!REPOEventManager.HasEvent("value_lottery") || !SemiFunc.RunIsLevel()) return;

            int id = __instance.GetInstanceID();
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return; // Value modifiers run before lottery.
            if (processedByLottery.Contains(id)) return; // Уже обработан

            bool valueSet = (bool)FI_dollarValueSet.GetValue(__instance);
            // Skips objects whose value the game has not set yet. They are picked up on a later
            // call.
            if (!valueSet) return;

            try {
                // Winners are chosen from the valuables that exist when the first valuable
                // qualifies. A valuable created after that can only lose.
                EnsureLotterySelection();

                // The ID is marked before the value changes, so a valuable that throws below is
                // not retried.
                processedByLottery.Add(id);
                
                float originalValue = (float)FI_dollarValueCurrent.GetValue(__instance);
                float rawLotteryValue;
                
                if (jackpotValuables.Contains(id)) {
                    // ДЖЕКПОТ - x10
                    rawLotteryValue = originalValue * 10f;
                    REPOConomyPlugin.Logger.LogInfo($"[ValueLottery] 🎰 JACKPOT! {__instance.gameObject.name}: {originalValue:F0} -> {rawLotteryValue:F0}");
                } else {
                    // ЛУЗ - x0.5
                    rawLotteryValue = originalValue * 0.5f;
                    REPOConomyPlugin.Logger.LogInfo($"[ValueLottery] 💸 Loss. {__instance.gameObject.name}: {originalValue:F0} -> {rawLotteryValue:F0}");
                }
                
                // Round the lottery value to a whole number
                rawLotteryValue = Mathf.Round(rawLotteryValue);

                FI_dollarValueCurrent.SetValue(__instance, rawLotteryValue);
                
                // Обновляем кэш
                REPOConomyPlugin.EconomyAdjustedValues[id] = rawLotteryValue;
                
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError($"[ValueLottery] Error: {ex.Message}");
            }
        }

        static void EnsureLotterySelection() {
            if (lotterySelectionInitialized) return;
            lotterySelectionInitialized = true;
            jackpotValuables.Clear();

            var levelValuables = GetLevelValuables();
            if (levelValuables.Count == 0) return;

            // The winner count is 10% of the valuables, rounded and clamped to at least 1.
            // Examples: 23 valuables give 2.3 and then 2. 4 valuables give 0.4 and then 0, which
            // the clamp raises to 1.
            int jackpotCount = Mathf.Clamp(Mathf.RoundToInt(levelValuables.Count * JackpotChance), 1, levelValuables.Count);
            // Every peer that has the same seed hash gets the same random sequence.
            System.Random rng = new System.Random(REPOSeedManager.GetCurrentHash() ^ LotterySeedSalt);

            // Sorting by a key built from name and position gives every peer the same starting
            // order. Instance IDs cannot do this because they are local to each process. OrderBy
            // is stable, so equal keys keep their list order.
            List<ValuableObject> candidates = levelValuables
                .OrderBy(v => GetStableLotteryKey(v))
                .ToList();

            // Seeded Fisher-Yates, deterministic for all peers.
            for (int i = candidates.Count - 1; i > 0; i--) {
                int swapIndex = rng.Next(i + 1);
                ValuableObject tmp = candidates[i];
                candidates[i] = candidates[swapIndex];
                candidates[swapIndex] = tmp;
            }

            // The first jackpotCount entries of the shuffled list win. The clamp keeps this count
            // no larger than the list.
            for (int i = 0; i < jackpotCount; i++) {
                jackpotValuables.Add(candidates[i].GetInstanceID());
            }

            REPOConomyPlugin.Logger.LogInfo($"[ValueLottery] Selected {jackpotCount}/{levelValuables.Count} jackpot valuables ({(float)jackpotCount / levelValuables.Count * 100f:F1}%)");
        }

        /// <summary>
        /// Prefers the director's valuable list and falls back to a scene-wide search when the
        /// director or its list is missing.
        /// </summary>
        static List<ValuableObject> GetLevelValuables() {
            if (ValuableDirector.instance != null && ValuableDirector.instance.valuableList != null) {
                return ValuableDirector.instance.valuableList.Where(v => v != null).ToList();
            }
            return UnityEngine.Object.FindObjectsOfType<ValuableObject>().Where(v => v != null).ToList();
        }

        // The same name-and-position key that seeds a valuable's price, so it matches across
        // peers. Two identical valuables at the same rounded position produce the same key.
        static string GetStableLotteryKey(ValuableObject valuable) => ValuableObjectSeededPatch.GetDeterministicKey(valuable);
        
        public static void Reset() {
            processedByLottery.Clear();
            jackpotValuables.Clear();
            lotterySelectionInitialized = false;
            REPOConomyPlugin.Logger.LogInfo("[ValueLottery] Reset processed valuables");
        }
    }

    // --- MAGNETIC VALUABLES ---
    [HarmonyPatch(typeof(ValuableObject), "Update")]
    public static class Patch_MagneticValuables {
        private static System.Reflection.FieldInfo FI_physGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");
        private static System.Reflection.FieldInfo FI_rb = AccessTools.Field(typeof(ValuableObject), "rb");
        private static System.Reflection.FieldInfo FI_isDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");

        /// <summary>
        /// IDs of valuables that a player has grabbed at least once. These valuables no longer get
        /// the indestructible override.
        /// </summary>
        private static HashSet<int> touchedValuables = new HashSet<int>();
        private const float MagnetRadius = 9f;
        private const float PullForce = 7f;

        static void Postfix(ValuableObject __instance) {
            // Only the host or a single player applies the pull forces.
            if (!REPOEventManager.MagneticValuables || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            try {
                PhysGrabObject physGrabObject = FI_physGrabObject.GetValue(__instance) as PhysGrabObject;
                Rigidbody rb = FI_rb.GetValue(__instance) as Rigidbody;

                if (physGrabObject == null || rb == null) return;

                int id = __instance.GetInstanceID();
                // Counts as grabbed while any player is grabbing the object.
                bool isGrabbed = physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0;
                bool isInCart = Patch_ScaleInCart_TrackCart.IsInCart(physGrabObject);
                bool isInHaul = RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(__instance.gameObject);

                // The first grab marks the valuable and calls ResetIndestructible once, ending the
                // protection the pull had applied.
                if (isGrabbed && !touchedValuables.Contains(id)) {
                    touchedValuables.Add(id);
                    physGrabObject.ResetIndestructible(); // Drop the indestructible override once grabbed
                }

                // Valuables that are held, in the cart or in the haul list are never pulled.
                if (isGrabbed || isInCart || isInHaul) return;

                // Find closest player
                PlayerAvatar closestPlayer = null;
                float minDist = float.MaxValue;

                // The search covers every player that is not disabled, at any distance. The radius
                // is checked afterwards.
                foreach (var player in GameDirector.instance.PlayerList) {
                    if (player && !(bool)FI_isDisabled.GetValue(player)) {
                        float dist = Vector3.Distance(__instance.transform.position, player.transform.position);
                        if (dist < minDist) {
                            minDist = dist;
                            closestPlayer = player;
                        }
                    }
                }

                // The pull applies only within 9 units of the nearest player.
                if (closestPlayer && minDist <= MagnetRadius) {
                    // Keep untouched valuables indestructible while they are pulled
                    if (!touchedValuables.Contains(id)) {
                        // A 0.2 s override renewed every frame keeps an untouched valuable
                        // indestructible for as long as it is being pulled.
                        physGrabObject.OverrideIndestructible(0.2f);
                    }

                    // Pull it
                    Vector3 dir = (closestPlayer.transform.position - __instance.transform.position).normalized;
                    // The lift is added after normalising, so the direction is slightly longer
                    // than 1 and tilted upward.
                    dir.y += 0.2f; // Slight lift so it doesn't get stuck on floor
                    
                    // Smoother pull based on distance (stronger when far)
                    float mod = Mathf.Lerp(1f, 3f, minDist / MagnetRadius);
                    // Scaling by deltaTime × 60 keeps the push per second roughly the same at any
                    // frame rate. At 60 fps the force is about 7 × factor per frame.
                    rb.AddForce(dir * PullForce * mod * Time.deltaTime * 60f, ForceMode.Force);
                }
            } catch (Exception) {
                // Ignore errors
            }
        }
        
        public static void Reset() {
            touchedValuables.Clear();
            REPOConomyPlugin.Logger.LogInfo("[MagneticValuables] Reset touched list");
        }
    }

    // --- GOLDEN TOUCH (ЗОЛОТОЕ ПРИКОСНОВЕНИЕ) ---
    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_GoldenTouch {
        private static System.Reflection.FieldInfo FI_dollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static System.Reflection.FieldInfo FI_dollarValueOriginal = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static System.Reflection.FieldInfo FI_dollarValueSet = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        /// <summary>
        /// IDs already doubled, so repeated DollarValueSetLogic calls do not double a valuable
        /// again.
        /// </summary>
        private static HashSet<int> processedByGoldenTouch = new HashSet<int>();

        /// <summary>
        /// This postfix has the same low priority as the lottery on the same method, so priority
        /// alone does not decide which of the two runs first.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ValuableObject __instance) {
            if (!REPOEventManager.GoldenTouch || !SemiFunc.RunIsLevel()) return;
            
            int id = __instance.GetInstanceID();
            // Only valuables that the economy pass has already processed are doubled, so the
            // doubling applies to the economy value.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id)) return; // Golden Touch multiplies the final economy value.
            
            if (processedByGoldenTouch.Contains(id)) return; // Уже обработан

            // Skips objects whose value has not been set yet. They are handled on a later call.
            bool valueSet = (bool)FI_dollarValueSet.GetValue(__instance);
            if (!valueSet) return;

            try {
                // The ID is marked before the value changes, so a failure below is not retried.
                processedByGoldenTouch.Add(id);
                
                float originalValue = (float)FI_dollarValueCurrent.GetValue(__instance);
                float newValue = originalValue * 2f; // 200% value
                
                // Both fields get the same rounded value. Example: 150 becomes 300 in current and
                // in original.
                FI_dollarValueCurrent.SetValue(__instance, Mathf.Round(newValue));
                
                // Store the doubled value as the original value too
                FI_dollarValueOriginal.SetValue(__instance, Mathf.Round(newValue));
                REPOConomyPlugin.Logger.LogInfo($"[GoldenTouch] {__instance.gameObject.name}: {originalValue:F0} -> {newValue:F0}");
            } catch (Exception ex) {
                REPOConomyPlugin.Logger.LogError($"[GoldenTouch] Error: {ex.Message}");
            }
        }
        
        public static void Reset() {
            processedByGoldenTouch.Clear();
            REPOConomyPlugin.Logger.LogInfo("[GoldenTouch] Reset processed valuables");
        }
    }
}
