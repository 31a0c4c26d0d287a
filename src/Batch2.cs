/*
 * Adjusts enemy damage and loot during a level while specific events are active, using Harmony
 * patches on EnemyHealth.Hurt, EnemyDirector.Update and EnemyParent.Despawn. Hurt prefixes rewrite
 * the incoming damage from per-enemy hit records, kept in static collections keyed by the health
 * component's instance ID, which persist until the matching Reset is called. Bleeding works in two
 * halves. The Hurt postfix marks an enemy as bleeding for three seconds. A director tick that runs
 * only on the master client or in singleplayer then re-hurts every marked enemy once a second,
 * raising a shared flag so those ticks do not extend the mark.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Enemy-modifier events
    // ------------------------------------------------------------

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ExposedCores
    {
        /// <summary>
        /// Number of hits each EnemyHealth instance ID has already taken; it is read before being
        /// incremented, so the first hit sees zero.
        /// </summary>
        private static Dictionary<int, int> hits = new Dictionary<int, int>();

        public static void Reset() => hits.Clear();

        /// <summary>
        /// The multiplier grows by 0.25 for each earlier hit and stops growing after four earlier
        /// hits. Hits one to five get 1.0x, 1.25x, 1.5x, 1.75x and 2.0x, so a 10-damage fifth hit
        /// becomes 20, and every result is floored at 1. Bleed ticks also pass through this prefix
        /// and count as hits.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.ExposedCores) return;
            if (!SemiFunc.RunIsLevel()) return;
            int iid = __instance.GetInstanceID();
            int prior;
            hits.TryGetValue(iid, out prior);
            float mult = 1.0f + 0.25f * Mathf.Min(prior, 4);
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
            hits[iid] = prior + 1;
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BleedingEnemies_Apply
    {
        /// <summary>
        /// Game time at which each enemy's bleed ends, keyed by EnemyHealth instance ID and read by
        /// the tick patch below.
        /// </summary>
        public static Dictionary<int, float> bleedUntil = new Dictionary<int, float>();

        // Internal flag so the periodic tick can re-Hurt enemies
        // without triggering an endless self-refresh loop.
        internal static bool applyingBleed = false;

        public static void Reset() => bleedUntil.Clear();

        /// <summary>
        /// Runs after the hit has been applied, so an enemy the hit kills (current health 0 or
        /// less) is not marked. Each qualifying hit resets the end time to three seconds from now
        /// rather than adding to it.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BleedingEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (applyingBleed) return;
            int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
            if (cur <= 0) return;
            bleedUntil[__instance.GetInstanceID()] = Time.time + 3f;
        }
    }
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_BleedingEnemies_Tick
    {
        /// <summary>
        /// Seconds accumulated since the last bleed pass.
        /// </summary>
        private static float timer = 0f;
        public static void Reset() => timer = 0f;

        static void Postfix()
        {
            if (!REPOEventManager.BleedingEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += Time.deltaTime;
            if (timer < 1f) return;
            // Subtracting one instead of zeroing keeps the remainder, so ticks average one per
            // second even when frame times are uneven.
            timer -= 1f;
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            // Loops over a copy, so the loop is not disturbed if the spawned list changes while
            // enemies are being hurt.
            var snapshot = ed.enemiesSpawned.ToArray();
            foreach (var e in snapshot)
            {
                if (e == null) continue;
                var en = EnemyUtil.FI_Enemy.GetValue(e) as Enemy;
                if (en == null) continue;
                if (!(bool)EnemyUtil.FI_Enemy_HasHealth.GetValue(en)) continue;
                var eh = EnemyUtil.FI_Enemy_Health.GetValue(en) as EnemyHealth;
                if (eh == null) continue;
                int iid = eh.GetInstanceID();
                float until;
                if (!Patch_BleedingEnemies_Apply.bleedUntil.TryGetValue(iid, out until) || Time.time > until) continue;
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(eh);
                if (cur <= 0) continue;
                // Bleed deals 2.5% of max health and at least 1: a max of 200 gives 5 per tick,
                // and a max of 30 gives 0.75, which rounds to 1.
                int dot = Mathf.Max(1, Mathf.RoundToInt(eh.health * 0.025f));
                try
                {
                    // The flag makes the Apply postfix ignore this Hurt call. It is cleared in
                    // finally, so an exception cannot leave bleeding permanently unable to
                    // refresh.
                    Patch_BleedingEnemies_Apply.applyingBleed = true;
                    eh.Hurt(dot, Vector3.zero);
                }
                catch { /* defensive */ }
                finally { Patch_BleedingEnemies_Apply.applyingBleed = false; }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_GlassJawEnemies
    {
        /// <summary>
        /// Hits per instance ID, including zero-damage hits, because nothing filters them before
        /// the increment.
        /// </summary>
        private static Dictionary<int, int> hits = new Dictionary<int, int>();

        public static void Reset() => hits.Clear();

        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.GlassJawEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            int iid = __instance.GetInstanceID();
            int prior;
            hits.TryGetValue(iid, out prior);
            // Incrementing before the modulo test makes the first hit count as 1, so hits 3, 6 and
            // 9 are the doubled ones, and a doubled zero still becomes 1 through the floor.
            prior += 1;
            hits[iid] = prior;
            // Every 3rd hit waves through doubled damage.
            if (prior % 3 == 0)
                _damage = Mathf.Max(1, _damage * 2);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ExposedWeakpoint
    {
        /// <summary>
        /// Instance IDs that have already used their weak point; only the first hit on each enemy
        /// before Reset is quadrupled, for example 10 becoming 40.
        /// </summary>
        private static HashSet<int> hit = new HashSet<int>();

        public static void Reset() => hit.Clear();

        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.ExposedWeakpoint) return;
            if (!SemiFunc.RunIsLevel()) return;
            int iid = __instance.GetInstanceID();
            if (hit.Contains(iid)) return;
            hit.Add(iid);
            _damage = Mathf.Max(1, _damage * 4);
        }
    }

    // Lootsplosion: each dead enemy spawns 4 orbs.
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_Lootsplosion
    {
        /// <summary>
        /// Runs only on the master client or in singleplayer, and only when EnemyUtil.EnemyDead
        /// reports the enemy dead, so despawns of living enemies drop nothing.
        /// </summary>
        static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.Lootsplosion) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;
            EnemyUtil.SpawnEnemyOrbs(__instance, 4, false);
        }
    }
}
