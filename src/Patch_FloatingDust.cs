/*
 * Spawns one local dust particle emitter per RoomVolume, scanning every 1.5 s from the local
 * player's controller update. Each room is sized from the combined bounds of its child colliders,
 * then capped and shrunk, and the emitter's particle budget and rate follow the resulting floor
 * area. RoomVolume instance IDs mark rooms already handled, and spawned GameObjects are kept so
 * Reset can destroy them and allow a fresh scan next level. Once a scan finds nothing new while
 * emitters exist, scanning is parked behind a long timer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Floating Dust — the facility rooms drift with dust motes: a dim slow
    // cloud fills every room. One particle emitter per RoomVolume (scan stops once none
    // are new), box-shaped to the room's collider bounds, emission scaled to floor area,
    // Sprites/Default material if the shader resolves, renderer left as-is otherwise.
    // Local, non-networked, cleaned up and reset on level change.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_FloatingDust
    {
        /// <summary>
        /// Rooms with no child colliders are never added here, so they are checked again on every
        /// scan.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();
        private static List<GameObject> emitters = new List<GameObject>();
        private static float scanTimer = 0f;

        public static void Reset()
        {
            foreach (GameObject g in emitters)
                if (g != null) UnityEngine.Object.Destroy(g);
            emitters.Clear();
            processed.Clear();
            scanTimer = 0f;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.FloatingDust) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            scanTimer = 1.5f;

            try
            {
                // Looked up once per scan; the second name is tried only when the first isn't
                // found, and a null result leaves the renderer's default material.
                Shader spriteShader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit");
                int created = 0;

                foreach (RoomVolume rv in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                {
                    if (rv == null) continue;
                    int id = rv.GetInstanceID();
                    if (processed.Contains(id)) continue;

                    Collider[] cols = rv.GetComponentsInChildren<Collider>();
                    if (cols.Length == 0) continue;

                    // Starting from the first collider and encapsulating the rest gives one box
                    // around the whole room.
                    Bounds b = cols[0].bounds;
                    for (int i = 1; i < cols.Length; i++)
                        b.Encapsulate(cols[i].bounds);

                    processed.Add(id);
                    Vector3 size = b.size;
                    size.x = Mathf.Min(size.x, 50f);
                    size.y = Mathf.Min(size.y, 22f);
                    size.z = Mathf.Min(size.z, 50f);
                    // Example: a 60×30×20 room caps to 50×22×20, then ×0.85 gives 42.5×18.7×17,
                    // for an area of 722.5.
                    size *= 0.85f;
                    float area = size.x * size.z;

                    GameObject go = new GameObject("REPOFloatingDust");
                    go.transform.position = b.center;
                    ParticleSystem ps = go.AddComponent<ParticleSystem>();

                    var main = ps.main;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.035f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.07f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(9f);
                    main.startColor = new Color(0.82f, 0.79f, 0.70f, 0.28f);
                    // For area 722.5: 0.6×722.5 = 433.5, which rounds to 434, inside the 40–500
                    // clamp.
                    main.maxParticles = Mathf.Clamp(Mathf.RoundToInt(area * 0.6f), 40, 500);
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.cullingMode = ParticleSystemCullingMode.Automatic;

                    var em = ps.emission;
                    // For the same area: 722.5×0.07 ≈ 50.6 particles per second, inside the 5–60
                    // clamp.
                    em.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(area * 0.07f, 5f, 60f));

                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.scale = size;

                    var vel = ps.velocityOverLifetime;
                    vel.enabled = true;
                    // Adds a constant small upward drift on top of the start speed.
                    vel.y = new ParticleSystem.MinMaxCurve(0.04f);

                    var rend = go.GetComponent<ParticleSystemRenderer>();
                    if (spriteShader != null)
                        rend.material = new Material(spriteShader);

                    emitters.Add(go);
                    created++;
                }

                // A scan with no new rooms but existing emitters sets the timer to 999 s, stopping
                // scans until Reset zeroes it. With no emitters at all, it keeps retrying every
                // 1.5 s.
                if (created > 0)
                    REPOConomyPlugin.Logger.LogInfo($"[FloatingDust] Spawned dust in {(int)created} new rooms (total {(int)emitters.Count})");
                else if (emitters.Count > 0)
                    scanTimer = 999f;
            }
            catch (Exception e)
            {
                // The error is only logged; since the timer was already reset, the next scan still
                // runs 1.5 s later.
                REPOConomyPlugin.Logger.LogError($"[FloatingDust] {e.Message}");
            }
        }
    }
}
