/*
 * Level-wide tweaks to enemies, gravity, detection and visuals, each gated on a REPOEventManager
 * flag and on a level being active. Two postfixes on EnemyDirector.AmountSetup adjust the despawn
 * multiplier and the enemy count after the game has computed them. The Lunar Facility pair
 * reissues gravity overrides every frame, for the local player on each client and for physics
 * objects on the host. SetInvestigate radii are scaled before the game uses them. Crystal Air and
 * Extraction Beacons change only the local scene and keep static state that their Reset methods
 * clear.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace REPOConomyMod {

    // Fleeting Enemies / Relentless Enemies — adjust despawn timer.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class Patch_FleetingEnemies {
        private static readonly System.Reflection.FieldInfo FI = AccessTools.Field(typeof(EnemyDirector), "despawnedTimeMultiplier");
        /// <summary>
        /// Scales whatever multiplier AmountSetup left. It has no host check, so every peer runs
        /// it.
        /// </summary>
        static void Postfix(EnemyDirector __instance) {
            if (!SemiFunc.RunIsLevel()) return;
            if (!REPOEventManager.FleetingEnemies && !REPOEventManager.RelentlessEnemies) return;
            try {
                float origDespawn = (float)FI.GetValue(__instance);
                // Both flags can be on at once, giving 2.5 × 0.3 = 0.75 of the computed value.
                if (REPOEventManager.FleetingEnemies)   origDespawn *= 2.5f;  // 250% body despawn time
                if (REPOEventManager.RelentlessEnemies) origDespawn *= 0.3f;  // 30% of normal
                FI.SetValue(__instance, origDespawn);
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[Fleeting/Relentless] " + e.Message); }
        }
    }

    // Lunar Facility — part A: local player anti-gravity each Update. Local-only, no MP sync.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_LunarFloat_Player {
        static void Postfix(PlayerController __instance) {
            if (!REPOEventManager.LunarFacility) return;
            if (!SemiFunc.RunIsLevel()) return;
            // Only this client's own player controller is affected; other instances are skipped.
            if (__instance != PlayerController.instance) return;
            __instance.AntiGravity(0.1f);
        }
    }

    // Lunar Facility — part B: physics objects zero-gravity each tick (server-side).
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    public static class Patch_LunarFloat_Objects {
        static void Postfix(PhysGrabObject __instance) {
            if (!REPOEventManager.LunarFacility) return;
            if (!SemiFunc.RunIsLevel()) return;
            // Clients skip this, so only the host or single player applies the overrides, to every
            // PhysGrabObject, each frame.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            __instance.OverrideZeroGravity(0.1f);
            __instance.OverrideDrag(1f, 0.1f);
            __instance.OverrideAngularDrag(10f, 0.1f);
        }
    }

    // Sparse Enemies — host-authoritative: halve the amount after AmountSetup
    // computed it, keeping totalAmount and the enemy list in step.
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class Patch_SparseEnemies {
        private static readonly System.Reflection.FieldInfo FI_total = AccessTools.Field(typeof(EnemyDirector), "totalAmount");
        private static readonly System.Reflection.FieldInfo FI_list  = AccessTools.Field(typeof(EnemyDirector), "enemyList");

        static void Postfix(EnemyDirector __instance) {
            if (!REPOEventManager.SparseEnemies) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!SemiFunc.RunIsLevel()) return;
            try {
                int total = (int)FI_total.GetValue(__instance);
                // Integer division rounds down, so 5 enemies become 2, and the floor keeps 1 enemy
                // at 1.
                int halved = Mathf.Max(1, total / 2);
                FI_total.SetValue(__instance, halved);
                // Surplus entries are removed from the end of enemyList so its length matches the
                // new total. If the field is not an IList, nothing is trimmed.
                var list = FI_list.GetValue(__instance) as System.Collections.IList;
                if (list != null) {
                    while (list.Count > halved) list.RemoveAt(list.Count - 1);
                }
                REPOConomyPlugin.Logger.LogInfo($"[SparseEnemies] Enemies {total} -> {halved}");
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[SparseEnemies] " + e.Message); }
        }
    }

    // Quiet Facility / Echoing Halls / Creaky Floors / Muffled Halls — SetInvestigate detection radius.
    [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    public static class Patch_QuietFacility {
        /// <summary>
        /// radius is passed by ref, so SetInvestigate uses the scaled value.
        /// </summary>
        static void Prefix(ref float radius, bool pathfindOnly) {
            if (!SemiFunc.RunIsLevel()) return;
            // Only bounded radii are scaled; unlimited (float.MaxValue) stays.
            if (pathfindOnly || radius >= float.MaxValue) return;
            // Only the first active condition in this order applies, so Quiet Facility wins over
            // Echoing Halls when both are on.
            if (REPOEventManager.QuietFacility)    radius *= 0.4f;   // 40%
            else if (REPOEventManager.EchoingHalls) radius *= 2.5f;   // hyper-sensitive
            else if (REPOEventManager.CreakyFloors) radius *= 1.5f;   // 150%
            else if (REPOEventManager.MuffledHalls) radius *= 0.7f;   // 70%
        }
    }

    // Crystal Air — local cosmetic: no fog, short far clip, flat background.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_CrystalAir {
        /// <summary>
        /// Set on the first frame Crystal Air changes a camera, once its original background and
        /// far clip plane are saved.
        /// </summary>
        private static bool camCap = false;
        private static Color origBg;
        private static float origFar;
        private static Camera capCam;
        public static void Reset() {
            // Restores the saved background colour and far clip plane to the camera they were
            // taken from, if it still exists.
            if (camCap && capCam != null) { capCam.backgroundColor = origBg; capCam.farClipPlane = origFar; }
            camCap = false; capCam = null;
        }
        static void Postfix(PlayerController __instance) {
            if (!REPOEventManager.CrystalAir) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;
            RenderSettings.fog = false;
            Camera c = Camera.main;
            if (c != null) {
                // The originals are captured only once; later frames reuse the stored values.
                if (!camCap) { origBg = c.backgroundColor; origFar = c.farClipPlane; capCam = c; camCap = true; }
                // Reapplied every frame while the condition lasts, so any other change to these
                // camera settings is overwritten.
                c.farClipPlane = 50f;
                c.backgroundColor = new Color(0.42f, 0.47f, 0.55f); // desaturated overcast read
            }
        }
    }

    // Extraction Beacons — a green glow on each extraction point.
    // Cosmetic, client-side.
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    public static class Patch_ExtractionBeacons {
        /// <summary>
        /// Instance IDs of extraction points that already have a beacon, so each point gets one
        /// light.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() { processed.Clear(); }

        static void Postfix(ExtractionPoint __instance) {
            if (!REPOEventManager.ExtractionBeacons) return;
            if (!SemiFunc.RunIsLevel()) return;
            int id = __instance.GetInstanceID();
            if (processed.Contains(id)) return;
            processed.Add(id);
            try {
                var go = new GameObject("ExtractionBeacon");
                // Parented without keeping world position, so the light sits 1.5 units above the
                // point and moves with it.
                go.transform.SetParent(__instance.transform, false);
                go.transform.localPosition = Vector3.up * 1.5f;
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 18f;
                l.intensity = 5f;
                l.color = new Color(0.3f, 1f, 0.5f);
                l.shadows = LightShadows.None;
            } catch (System.Exception e) { REPOConomyPlugin.Logger.LogError("[ExtractionBeacons] " + e.Message); }
        }
    }
}
