/*
 * Provides a helper that hides every visual part under a transform, and holds the state for a
 * Harmony postfix on EnemyNavMeshAgent.Awake. The helper searches the whole hierarchy, inactive
 * objects included. The patch keeps a static set of integer keys that Reset empties, and caches
 * reflected handles for the agent's Agent and DefaultSpeed fields.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOConomyMod;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace REPOConomyMod
{
  // ============================================
  // Helper for invisible entities
  // ============================================
  internal static class InvisibleEnemiesHelper
  {
    /// <summary>
    /// Passing true includes inactive objects and the root itself, so parts that are switched on
    /// later stay hidden.
    /// </summary>
    internal static void HideAllVisualComponents(Transform root)
    {
      // Disable all Renderers (Mesh, Sprite, etc.)
      var renderers = root.GetComponentsInChildren<Renderer>(true);
      // ParticleSystemRenderer derives from Renderer, so particle renderers are already disabled
      // before the next loop.
      foreach (var r in renderers)
      {
        if (r != null)
          r.enabled = false;
      }

      // Disable ALL ParticleSystems (sparks, glows, etc.)
      var particles = root.GetComponentsInChildren<ParticleSystem>(true);
      // Deactivating the GameObject turns off every component and child on it. If root itself
      // carries a ParticleSystem, the whole hierarchy goes inactive.
      foreach (var p in particles)
      {
        if (p != null)
          p.gameObject.SetActive(false);
      }

      // Disable Lights
      var lights = root.GetComponentsInChildren<Light>(true);
      foreach (var l in lights)
      {
        if (l != null)
          l.enabled = false;
      }
    }
  }

  // ============================================
  // PATCH ENEMIES: Speed Demons
  // ============================================
  [HarmonyPatch(typeof(EnemyNavMeshAgent), "Awake")]
  public static class Patch_EnemySpeed
  {
    /// <summary>
    /// Being static, this set persists across scenes until Reset clears it.
    /// </summary>
    static HashSet<int> processedAgents = new HashSet<int>();

    public static void Reset()
    {
      processedAgents.Clear();
      REPOConomyPlugin.Logger.LogInfo("[SpeedDemons] Reset processed agents");
    }

    static void Postfix(EnemyNavMeshAgent __instance)
    {
    }

    /// <summary>
    /// AccessTools resolves these once by name, when the class initializes, and the handles are
    /// reused afterwards.
    /// </summary>
    static FieldInfo FI_Agent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
    static FieldInfo FI_DefaultSpeed = AccessTools.Field(typeof(EnemyNavMeshAgent), "DefaultSpeed");
  }
}
