/*
 * Implements a set of switchable level events as Harmony patches, each gated on a flag in
 * REPOEventManager and mostly on SemiFunc.RunIsLevel. Several patches hook the same Update methods
 * (EnemyDirector and PlayerController) as independent postfixes. Enemy-to-player damage from both
 * PlayerHealth hurt paths goes through EnemyDamageMods.Handle. Both enemy speed patches take their
 * factor from EnemySpeedScale.Mul, which reuses the tier lookup in EnemyDamageMods. Magnet forces,
 * enemy speed changes, room damage and despawns are only applied on the master client or in
 * singleplayer. Timers, caches and per-agent baselines live in static fields that persist across
 * frames and are cleared through each class's Reset method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace REPOConomyMod
{
    // ---------------------------------------------------------------
    // #17 MAGNETIC CARTS — valuables within 4m drift toward a cart
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_MagneticCarts
    {
        /// <summary>
        /// Empties the cart cache and zeroes the countdown, so the first Postfix afterwards rescans
        /// carts immediately.
        /// </summary>
        public static void Reset() { carts = new PhysGrabCart[0]; scanTimer = 0f; }

        /// <summary>
        /// Carts found by the last scan, reused between scans so FindObjectsOfType runs at most
        /// once per second.
        /// </summary>
        private static PhysGrabCart[] carts = new PhysGrabCart[0];
        /// <summary>
        /// Seconds left until the next cart scan; counts down by frame time.
        /// </summary>
        private static float scanTimer;

        private static void Postfix()
        {
            if (!REPOEventManager.MagneticCarts || !SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (ValuableDirector.instance == null || ValuableDirector.instance.valuableList == null) return;
            scanTimer -= Time.deltaTime;
            // When the countdown reaches zero it restarts at 1 s and the cart list is rebuilt.
            // Carts destroyed in between stay in the array and are dropped by the null check in
            // the inner loop.
            if (scanTimer <= 0f) { scanTimer = 1f; carts = UnityEngine.Object.FindObjectsOfType<PhysGrabCart>(); }
            if (carts.Length == 0) return;
            try
            {
                foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
                {
                    if (valuable == null) continue;
                    PhysGrabObject pgo = valuable.GetComponent<PhysGrabObject>();
                    Rigidbody rb = valuable.GetComponent<Rigidbody>();
                    if (pgo == null || rb == null) continue;
                    bool grabbed = pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0;
                    // Loot that is held, in a cart or already counted in the haul is never pulled.
                    bool inCart = Patch_ScaleInCart_TrackCart.IsInCart(pgo);
                    bool hauled = RoundDirector.instance != null && RoundDirector.instance.dollarHaulList.Contains(valuable.gameObject);
                    if (grabbed || inCart || hauled) continue;   // never yank carried/hauled loot
                    Vector3 vpos = valuable.transform.position;
                    PhysGrabCart nearest = null;
                    // Only carts strictly closer than 4 m qualify; best shrinks to each closer
                    // distance found, so the loop ends holding the nearest cart.
                    float best = 4f;
                    foreach (PhysGrabCart cart in carts)
                    {
                        if (cart == null) continue;
                        float d = Vector3.Distance(vpos, cart.transform.position);
                        if (d < best) { best = d; nearest = cart; }
                    }
                    if (nearest == null) continue;
                    pgo.OverrideIndestructible(0.2f);   // keep collisions from breaking the magnetized loot
                    // The pull aims half a metre above the cart's origin instead of at the origin
                    // itself.
                    Vector3 dir = ((nearest.transform.position + Vector3.up * 0.5f) - vpos).normalized;
                    // Scaling by deltaTime*60 keeps the total push roughly even across frame
                    // rates: at 60 fps each frame adds 5 * (1/60) * 60 = 5.
                    rb.AddForce(dir * 5f * Time.deltaTime * 60f, ForceMode.Force);
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[MagneticCarts] " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // #18 TANKY BUT GENTLE + #19 TIER MERCY + #20 SUICIDAL ATTACKERS
    // applied to enemy->player damage (both Hurt paths)
    // ---------------------------------------------------------------
    internal static class EnemyDamageMods
    {
        /// <summary>
        /// If this field isn't found, GetTier treats every enemy as tier 1.
        /// </summary>
        private static readonly FieldInfo FI_difficulty = AccessTools.Field(typeof(EnemyParent), "difficulty");

        /// <summary>
        /// Derives a tier from the text of the difficulty value: any '3' gives 3, otherwise any '2'
        /// gives 2, otherwise 1. A value printing as Difficulty2 yields 2. Null input and read
        /// failures also give 1.
        /// </summary>
        public static int GetTier(EnemyParent ep)
        {
            if (FI_difficulty == null || ep == null) return 1;
            try
            {
                string diff = FI_difficulty.GetValue(ep).ToString();
                if (diff.Contains("3")) return 3;
                if (diff.Contains("2")) return 2;
            }
            catch { }
            return 1;
        }

        // Returns false = skip original (enemy dies instead of hurting)
        public static bool Handle(ref int damage, int enemyIndex)
        {
            // A negative index means the hit did not come from an enemy, so the original runs with
            // unchanged damage.
            if (enemyIndex < 0) return true;
            if (!REPOEventManager.TankyButGentle && !REPOEventManager.TierMercy && !REPOEventManager.SuicidalAttackers) return true;
            Enemy enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
            EnemyParent ep = enemy != null ? enemy.GetComponentInParent<EnemyParent>() : null;
            // Suicidal attackers overrides the other two mods: the enemy is despawned only on the
            // host, but every client cancels the hit by returning false.
            if (REPOEventManager.SuicidalAttackers)
            {
                if (ep != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    try { ep.Despawn(); }
                    catch (Exception e) { REPOConomyPlugin.Logger.LogError("[SuicidalAttackers] " + e.Message); }
                }
                return false;
            }
            // Halves damage, rounded to the nearest integer and never below 1: 20 becomes 10, 1
            // stays 1.
            if (REPOEventManager.TankyButGentle) damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.5f));
            if (REPOEventManager.TierMercy && ep != null)
            {
                int tier = GetTier(ep);
                // Applied after any halving: 20 damage from a tier 3 enemy with both mods on
                // becomes 10, then RoundToInt(3.33) = 3.
                if (tier > 1) damage = Mathf.Max(1, Mathf.RoundToInt(damage / (float)tier));
            }
            return true;
        }
    }

    /// <summary>
    /// Both hurt entry points use the same handler, so every enemy hit on a player is changed the
    /// same way; a false return skips the original method.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_EnemyDmgMods_Hurt
    {
        private static bool Prefix(ref Int32 damage, Int32 enemyIndex) { return EnemyDamageMods.Handle(ref damage, enemyIndex); }
    }

    [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
    public static class Patch_EnemyDmgMods_HurtOther
    {
        private static bool Prefix(ref Int32 damage, Int32 enemyIndex) { return EnemyDamageMods.Handle(ref damage, enemyIndex); }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_TankyHP
    {
        private static readonly FieldInfo FI_hpCur = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// Doubles max health once per enemy at Awake and copies it into the current-health field
        /// so the enemy starts full. If that field isn't found, only the max is doubled.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.TankyButGentle || !SemiFunc.RunIsLevel()) return;
            try
            {
                __instance.health *= 2;
                if (FI_hpCur != null) FI_hpCur.SetValue(__instance, __instance.health);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[TankyHP] " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // #21 DEAF TO MONSTERS — mute audio for sounds that exist on
    // enemy MonoBehaviours. Registry rebuilt at most once per second.
    // ---------------------------------------------------------------
    internal static class DeafHelper
    {
        /// <summary>
        /// Sound instances currently referenced by enemy components; Rescan rebuilds it from
        /// scratch.
        /// </summary>
        private static readonly HashSet<Sound> enemySounds = new HashSet<Sound>();
        /// <summary>
        /// Per-type arrays of Sound-typed fields, filled lazily so each type's fields are reflected
        /// over only once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> soundFieldsCache = new Dictionary<Type, FieldInfo[]>();
        private static float scanT, lastLog;
        /// <summary>
        /// Zeroing scanT makes the next TryMute rescan as soon as Time.time is past one second.
        /// </summary>
        public static void Reset() { enemySounds.Clear(); scanT = 0f; }

        private static FieldInfo[] SoundFields(Type t)
        {
            FieldInfo[] f;
            if (!soundFieldsCache.TryGetValue(t, out f))
            {
                // GetFields with these flags returns public and private instance fields declared
                // on the type, but not private fields declared on its base classes.
                FieldInfo[] all = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                List<FieldInfo> sel = new List<FieldInfo>();
                foreach (FieldInfo fi in all) if (fi.FieldType == typeof(Sound)) sel.Add(fi);
                f = sel.ToArray();
                soundFieldsCache[t] = f;
            }
            return f;
        }

        private static void Rescan()
        {
            enemySounds.Clear();
            MonoBehaviour[] all = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour mb in all)
            {
                if (mb == null) continue;
                Type t = mb.GetType();
                // A component counts as an enemy sound source only by its type name starting with
                // Enemy, not by inheritance.
                if (!t.Name.StartsWith("Enemy")) continue;
                foreach (FieldInfo fi in SoundFields(t))
                {
                    object val = fi.GetValue(mb);
                    Sound s = val as Sound;
                    if (s != null) enemySounds.Add(s);
                }
            }
        }

        public static void TryMute(Sound snd, AudioSource result)
        {
            if (!REPOEventManager.DeafToMonsters || !SemiFunc.RunIsLevel() || snd == null || result == null) return;
            // Rescans at most once per second of game time, so a sound from an enemy spawned since
            // the last scan stays audible until the next one.
            if (Time.time - scanT > 1f) { scanT = Time.time; Rescan(); }
            // Only the returned source is muted; Play itself still runs and returns it.
            if (enemySounds.Contains(snd)) result.mute = true;
        }
    }

    /// <summary>
    /// Only the Play overload taking a position and four floats is patched.
    /// </summary>
    [HarmonyPatch(typeof(Sound), "Play", new Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
    public static class Patch_DeafToMonsters
    {
        public static void Reset() { DeafHelper.Reset(); }
        private static void Postfix(Sound __instance, AudioSource __result) { DeafHelper.TryMute(__instance, __result); }
    }

    // ---------------------------------------------------------------
    // #22 SLUGGISH / ADRENALINE + #23 EnemiesFasterOnKill (combined multiplier)
    // ---------------------------------------------------------------
    internal static class EnemySpeedScale
    {
        private static readonly FieldInfo FI_VisionsTriggered = AccessTools.Field(typeof(EnemyVision), "VisionsTriggered");
        private static readonly FieldInfo FI_VisionsToTrigger = AccessTools.Field(typeof(EnemyVision), "VisionsToTrigger");

        /// <summary>
        /// An enemy counts as chasing when any int entry in its vision's VisionsTriggered
        /// dictionary has reached VisionsToTrigger, floored at 1. Non-int values are ignored, and a
        /// missing vision or any reflection failure counts as not chasing.
        /// </summary>
        public static bool Chasing(EnemyParent ep)
        {
            if (ep == null) return false;
            EnemyVision vision = ep.GetComponentInChildren<EnemyVision>();
            if (vision == null || FI_VisionsTriggered == null) return false;
            try
            {
                int need = 1;
                if (FI_VisionsToTrigger != null)
                {
                    object vt = FI_VisionsToTrigger.GetValue(vision);
                    need = Convert.ToInt32(vt);
                }
                if (need < 1) need = 1;
                System.Collections.IDictionary dict = FI_VisionsTriggered.GetValue(vision) as System.Collections.IDictionary;
                if (dict == null) return false;
                foreach (object o in dict.Values)
                {
                    if (o is int i && i >= need) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Lets both speed patches skip all work when no speed event would change anything.
        /// </summary>
        public static bool AnyActive()
        {
            return REPOEventManager.SluggishEnemies || REPOEventManager.AdrenalineHunters || REPOEventManager.EnemySpeedMultiplier != 1f || REPOEventManager.EnemiesFasterOnKillMultiplier != 1f;
        }

        /// <summary>
        /// Combines the global and kill-based multipliers, times 0.7 when sluggish and times a
        /// chase bonus. Example: multipliers of 1, sluggish and adrenaline both on, tier 2 enemy
        /// chasing: 1 * 0.7 * 1.4 = 0.98.
        /// </summary>
        public static float Mul(EnemyParent ep)
        {
            float m = REPOEventManager.EnemySpeedMultiplier * REPOEventManager.EnemiesFasterOnKillMultiplier;
            if (REPOEventManager.SluggishEnemies) m *= 0.7f;
            if (REPOEventManager.AdrenalineHunters && Chasing(ep))
            {
                int tier = EnemyDamageMods.GetTier(ep);
                // The chase bonus is larger for lower tiers: tier 3 gets +30%, tier 2 +40%,
                // anything else +50%.
                m *= tier == 3 ? 1.3f : (tier == 2 ? 1.4f : 1.5f);
            }
            return m;
        }
    }

    // ---------------------------------------------------------------
    // #22 SLUGGISH / ADRENALINE HUNTERS — enemy rigidbody position speed scaling
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyRigidbody), "Update")]
    public static class Patch_EnemyRBSpeed
    {
        private static readonly FieldInfo FI_positionSpeed = AccessTools.Field(typeof(EnemyRigidbody), "positionSpeed");
        private static float lastLog;

        public static void Reset() { }

        /// <summary>
        /// Multiplies positionSpeed by the combined factor after the original Update has run.
        /// </summary>
        private static void Postfix(EnemyRigidbody __instance)
        {
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemySpeedScale.AnyActive() || FI_positionSpeed == null) return;
            float mul = EnemySpeedScale.Mul(__instance.GetComponentInParent<EnemyParent>());
            // A factor of exactly 1 leaves the field untouched.
            if (mul == 1f) return;
            float spd = (float)FI_positionSpeed.GetValue(__instance);
            FI_positionSpeed.SetValue(__instance, spd * mul);
        }
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
    public static class Patch_EnemySpeedUniversal
    {
        private static readonly FieldInfo FI_Agent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
        private static readonly FieldInfo FI_DefaultSpeed = AccessTools.Field(typeof(EnemyNavMeshAgent), "DefaultSpeed");

        // Baseline is captured per agent. If the agent speed differs from the
        // last value applied here, the game changed the speed (new base) and the
        // baseline is re-captured from it, so the multiplier never compounds.
        private static Dictionary<int, float> baseSpeed = new Dictionary<int, float>();
        private static Dictionary<int, float> lastApplied = new Dictionary<int, float>();
        /// <summary>
        /// Same baseline scheme as the two maps above, applied to the DefaultSpeed field.
        /// </summary>
        private static Dictionary<int, float> baseDef = new Dictionary<int, float>();
        private static Dictionary<int, float> lastDef = new Dictionary<int, float>();

        /// <summary>
        /// After clearing, the next frame treats each agent's current speed as its new base.
        /// </summary>
        public static void Reset() { baseSpeed.Clear(); lastApplied.Clear(); baseDef.Clear(); lastDef.Clear(); }

        private static void Postfix(EnemyNavMeshAgent __instance)
        {
            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemySpeedScale.AnyActive()) return;
            UnityEngine.AI.NavMeshAgent agent = FI_Agent != null ? FI_Agent.GetValue(__instance) as UnityEngine.AI.NavMeshAgent : null;
            if (agent == null) return;
            // All four maps are keyed by the instance ID of the EnemyNavMeshAgent component.
            int id = __instance.GetInstanceID();
            float mul = EnemySpeedScale.Mul(__instance.GetComponentInParent<EnemyParent>());
            float curSpeed = agent.speed;
            float prevApplied;
            // Example: base 3 and factor 1.5 write 4.5 and remember it. The next frame the agent
            // still reads 4.5, within 0.05 of the remembered value, so the base stays 3 and 4.5 is
            // written again. If the game then sets 2, the gap exceeds 0.05, 2 becomes the base,
            // and 3 is written.
            if (!lastApplied.TryGetValue(id, out prevApplied) || Mathf.Abs(curSpeed - prevApplied) > 0.05f)
                baseSpeed[id] = curSpeed;   // some other source changed the speed — new baseline
            float targetSpeed = baseSpeed[id] * mul;
            agent.speed = targetSpeed;
            lastApplied[id] = targetSpeed;
            if (FI_DefaultSpeed != null)
            {
                float cur = (float)FI_DefaultSpeed.GetValue(__instance);
                float prevD;
                if (!lastDef.TryGetValue(id, out prevD) || Mathf.Abs(cur - prevD) > 0.05f) baseDef[id] = cur;
                float target = baseDef[id] * mul;
                FI_DefaultSpeed.SetValue(__instance, target);
                lastDef[id] = target;
            }
        }
    }

    // ---------------------------------------------------------------
    // #24 BLINKING HAZE — black overlay for 1s out of every 5s
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_BlinkingHaze
    {
        /// <summary>
        /// Created once and kept with DontDestroyOnLoad, so it survives scene loads and is only
        /// shown or hidden afterwards.
        /// </summary>
        private static GameObject overlayGO;
        private static UnityEngine.UI.Image overlayImg;
        private static float timer;

        public static void Reset() { timer = 0f; if (overlayImg != null) overlayImg.enabled = false; }

        /// <summary>
        /// Builds a screen-space overlay canvas with a high sorting order. It holds one black Image
        /// stretched to all four screen edges, which starts hidden.
        /// </summary>
        private static void Ensure()
        {
            if (overlayGO != null) return;
            overlayGO = new GameObject("REPOBlinkOverlay");
            UnityEngine.Object.DontDestroyOnLoad(overlayGO);
            Canvas c = overlayGO.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 30000;
            GameObject imgGO = new GameObject("Img");
            imgGO.transform.SetParent(overlayGO.transform, false);
            overlayImg = imgGO.AddComponent<UnityEngine.UI.Image>();
            overlayImg.color = Color.black;
            RectTransform rt = overlayImg.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            overlayImg.enabled = false;
        }

        private static void Postfix(PlayerController __instance)
        {
            // Only the local player's controller drives the overlay.
            if (__instance != PlayerController.instance) return;
            // Hides the overlay when the event is off or outside a level; the timer keeps its
            // value.
            if (!REPOEventManager.BlinkingHaze || !SemiFunc.RunIsLevel()) { if (overlayImg != null) overlayImg.enabled = false; return; }
            Ensure();
            timer += Time.deltaTime;
            // Black for the last second of each 5 s cycle: timer values 4.0 to 4.99 show it, and
            // 5.0 to 8.99 wrap to 0 to 3.99 and hide it.
            overlayImg.enabled = (timer % 5f) >= 4f;
        }
    }

    // ---------------------------------------------------------------
    // #25 LONE WOLF — solo speed ±25%
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_LoneWolf
    {
        private static readonly FieldInfo FI_MoveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        private static readonly FieldInfo FI_SprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        private static readonly FieldInfo FI_origMove = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        private static readonly FieldInfo FI_origSprint = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        public static void Reset() { }

        /// <summary>
        /// Sets move and sprint speed for the local player. It uses 1.25 times the stored originals
        /// when no other player shares any of its current rooms, 0.75 times when one does, and 1
        /// times when the local player is in no room.
        /// </summary>
        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.LoneWolf || !SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null) return;
            float mul = 1f;
            RoomVolumeCheck myRooms = me.GetComponentInChildren<RoomVolumeCheck>();
            if (myRooms != null && myRooms.CurrentRooms != null && myRooms.CurrentRooms.Count > 0)
            {
                bool other = false;
                if (GameDirector.instance != null)
                    foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                    {
                        if (p == null || p == me) continue;
                        RoomVolumeCheck rv = p.GetComponentInChildren<RoomVolumeCheck>();
                        if (rv == null || rv.CurrentRooms == null) continue;
                        foreach (RoomVolume r in rv.CurrentRooms) { if (r != null && myRooms.CurrentRooms.Contains(r)) { other = true; break; } }
                        if (other) break;
                    }
                mul = other ? 0.75f : 1.25f;
            }
            try
            {
                // Working from the stored originals each frame keeps the factor from stacking;
                // non-positive originals leave the speeds as they are.
                float baseM = (float)FI_origMove.GetValue(__instance);
                float baseS = (float)FI_origSprint.GetValue(__instance);
                if (baseM <= 0f || baseS <= 0f) return;
                // Patch_PlayerStatMods writes these same fields from the same originals, so with
                // Glass Runner also on, whichever postfix runs later sets the final speed.
                FI_MoveSpeed.SetValue(__instance, baseM * mul);
                FI_SprintSpeed.SetValue(__instance, baseS * mul);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[LoneWolf] " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // #26 RESTORATIVE ROOMS — +5 HP when entering a new level module
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_RestorativeRooms
    {
        /// <summary>
        /// Instance IDs of level modules the local player has already been healed in.
        /// </summary>
        private static HashSet<int> visitedModules = new HashSet<int>();
        public static void Reset() { visitedModules.Clear(); }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.RestorativeRooms || !SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;
            PlayerAvatar me = PlayerAvatar.instance;
            if (me == null || me.playerHealth == null) return;
            RoomVolumeCheck rooms = me.GetComponentInChildren<RoomVolumeCheck>();
            if (rooms == null || rooms.CurrentRooms == null) return;
            foreach (RoomVolume r in rooms.CurrentRooms)
            {
                if (r == null || r.Module == null) continue;
                int id = r.Module.GetInstanceID();
                // Add returns true only on the first insert, so each module heals once per Reset.
                // Two rooms in the same module count once, while two new modules entered together
                // heal twice.
                if (visitedModules.Add(id))
                {
                    me.playerHealth.Heal(5, true);
                    REPOConomyPlugin.Logger.LogInfo("[RestorativeRooms] New module '" + r.Module.name + "' +5 HP");
                }
            }
        }
    }

    // ---------------------------------------------------------------
    // #27 HOSTILE ROOMS — 10 DMG/s to enemies in player-occupied rooms
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_HostileRooms
    {
        private static float timer;
        public static void Reset() { timer = 0f; }

        /// <summary>
        /// Uses axis-aligned collider bounds, so a point can count as inside a rotated or irregular
        /// room, and a room with no child colliders contains nothing.
        /// </summary>
        private static bool RoomContains(RoomVolume room, Vector3 pos)
        {
            // approximate the room volume with the bounds of any child collider
            Collider[] cols = room.GetComponentsInChildren<Collider>();
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                if (c.bounds.Contains(pos)) return true;
            }
            return false;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.HostileRooms || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += Time.deltaTime;
            // Ticks once per second; resetting to zero drops any time past 1 s.
            if (timer < 1f) return;
            timer = 0f;
            if (EnemyDirector.instance == null || GameDirector.instance == null) return;
            // Union of every room any player currently occupies, including players standing in
            // several rooms at once.
            HashSet<RoomVolume> roomsInUse = new HashSet<RoomVolume>();
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null) continue;
                RoomVolumeCheck rv = p.GetComponentInChildren<RoomVolumeCheck>();
                if (rv == null || rv.CurrentRooms == null) continue;
                foreach (RoomVolume r in rv.CurrentRooms) if (r != null) roomsInUse.Add(r);
            }
            if (roomsInUse.Count == 0) return;
            try
            {
                foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
                {
                    if (ep == null) continue;
                    // Duck and Elsa are excluded
                    if (ep.GetComponentInChildren<EnemyDuck>() != null) continue;
                    if (ep.GetComponentInChildren<EnemyElsa>() != null) continue;
                    EnemyRigidbody erb = ep.GetComponentInChildren<EnemyRigidbody>();
                    // Falls back to the parent's transform when the enemy has no EnemyRigidbody.
                    Vector3 pos = erb != null ? erb.transform.position : ep.transform.position;
                    bool inside = false;
                    foreach (RoomVolume r in roomsInUse) { if (RoomContains(r, pos)) { inside = true; break; } }
                    if (!inside) continue;
                    EnemyHealth h = ep.GetComponentInChildren<EnemyHealth>();
                    // Deals 10 damage per one-second tick, with Vector3.up as the vector argument.
                    if (h != null) h.Hurt(10, Vector3.up);
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[HostileRooms] " + e.Message); }
        }
    }

    // ---------------------------------------------------------------
    // #28 MAP DISABLED
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(MapToolController), "Update")]
    public static class Patch_MapDisabled
    {
        /// <summary>
        /// Skips the map tool's whole Update while the event is on in a level; otherwise the
        /// original runs.
        /// </summary>
        private static bool Prefix() { return !REPOEventManager.MapDisabled || !SemiFunc.RunIsLevel(); }
    }

    // ---------------------------------------------------------------
    // #29 HALF STAMINA + #30 GLASS RUNNER — applied each update while
    // in a level
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_PlayerStatMods
    {
        private static readonly FieldInfo FI_MoveSpeed = AccessTools.Field(typeof(PlayerController), "MoveSpeed");
        private static readonly FieldInfo FI_SprintSpeed = AccessTools.Field(typeof(PlayerController), "SprintSpeed");
        private static readonly FieldInfo FI_origMove = AccessTools.Field(typeof(PlayerController), "playerOriginalMoveSpeed");
        private static readonly FieldInfo FI_origSprint = AccessTools.Field(typeof(PlayerController), "playerOriginalSprintSpeed");
        private static readonly FieldInfo FI_JumpForce = AccessTools.Field(typeof(PlayerController), "JumpForce");
        private static readonly FieldInfo FI_JumpExtra = AccessTools.Field(typeof(PlayerController), "JumpExtra");
        private static readonly FieldInfo FI_EnergyStart = AccessTools.Field(typeof(PlayerController), "EnergyStart");
        private static readonly FieldInfo FI_EnergyCurrent = AccessTools.Field(typeof(PlayerController), "EnergyCurrent");
        /// <summary>
        /// Keeps the jump boost to one application until Reset, since JumpForce is multiplied in
        /// place rather than recomputed from a stored original.
        /// </summary>
        private static bool appliedOnce;
        public static void Reset() { appliedOnce = false; }

        private static void Postfix(PlayerController __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            if (REPOEventManager.HalfStamina && FI_EnergyStart != null && FI_EnergyCurrent != null)
            {
                float start = (float)FI_EnergyStart.GetValue(__instance);
                float cur = (float)FI_EnergyCurrent.GetValue(__instance);
                // Caps current energy at half the start value on every frame, so with start 40
                // energy stays at or below 20; the start value itself is unchanged.
                if (cur > start * 0.5f) FI_EnergyCurrent.SetValue(__instance, start * 0.5f);
            }
            if (REPOEventManager.GlassRunner)
            {
                try
                {
                    // Recomputed from the originals each frame, so the 1.25 factor doesn't stack;
                    // any failure is silently ignored.
                    float bm = (float)FI_origMove.GetValue(__instance);
                    float bs = (float)FI_origSprint.GetValue(__instance);
                    if (bm > 0f && bs > 0f)
                    {
                        FI_MoveSpeed.SetValue(__instance, bm * 1.25f);
                        FI_SprintSpeed.SetValue(__instance, bs * 1.25f);
                    }
                }
                catch { }
            }
            if (REPOEventManager.GlassRunner && !appliedOnce)
            {
                appliedOnce = true;
                try
                {
                    // Multiplies the current JumpForce in place, so 10 becomes 12.5.
                    if (FI_JumpForce != null) FI_JumpForce.SetValue(__instance, (float)FI_JumpForce.GetValue(__instance) * 1.25f);
                }
                catch (Exception e) { REPOConomyPlugin.Logger.LogError("[GlassRunner] " + e.Message); }
            }
        }
    }

    // ---------------------------------------------------------------
    // #31 Kill Recharge — battery bars (one per enemy tier) to held guns on enemy kill
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    public static class Patch_KillRecharge
    {
        public static void Reset() { }
        /// <summary>
        /// Recharges every gun that any player is currently holding, not just one tied to the kill,
        /// by as many bars as the dead enemy's tier.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.KillRecharge || !SemiFunc.RunIsLevel()) return;
            int tier = EnemyDamageMods.GetTier(__instance.GetComponentInParent<EnemyParent>());
            if (tier < 1) tier = 1;
            try
            {
                foreach (ItemGun gun in UnityEngine.Object.FindObjectsOfType<ItemGun>())
                {
                    if (gun == null) continue;
                    PhysGrabObject pgo = gun.GetComponent<PhysGrabObject>();
                    if (pgo == null || pgo.playerGrabbing == null || pgo.playerGrabbing.Count == 0) continue;
                    ItemBattery bat = gun.GetComponent<ItemBattery>();
                    if (bat == null || bat.batteryBars <= 0) continue;
                    // Treats battery life as 0 to 100 split into equal bars. With 4 bars each bar
                    // is 25, so life 30 rounds to 1 bar; adding tier 2 gives 3 bars, or 75, capped
                    // at the bar count.
                    float barUnit = 100f / bat.batteryBars;
                    int barsPreset = Mathf.RoundToInt(bat.batteryLife / barUnit);
                    float newLife = Mathf.Min(bat.batteryBars, barsPreset + tier) * barUnit;
                    bat.batteryLife = Mathf.Max(1f, newLife);
                    // The field is written directly, then the rounded value is also passed through
                    // SetBatteryLife.
                    bat.SetBatteryLife(Mathf.RoundToInt(newLife));
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[KillRecharge] " + e.Message); }
        }
    }
}
