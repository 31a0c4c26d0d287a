/*
 * Applies enemy-modifier events that change damage taken by enemies, damage dealt to players,
 * enemy max health and enemy regeneration. Each patch is gated by its REPOEventManager flag and
 * acts only while SemiFunc.RunIsLevel is true. EnemyHealth.Hurt prefixes rewrite the damage
 * argument, PlayerHealth.Hurt prefixes scale hits that carry a non-negative enemy index, and an
 * EnemyHealth.Awake postfix raises max health once per instance. Quick Recovery pairs a Hurt
 * postfix that stamps the time of each hit with a director tick, running only on the master client
 * or in singleplayer, that heals enemies left unhurt for five seconds. Several patches keep
 * per-instance sets that last until their Reset is called.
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

    // Tough Skin: enemies take 0.75x damage.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ToughSkin
    {
        /// <summary>
        /// A 20-damage hit becomes 15, and small hits never drop below 1, so a 1-damage hit stays
        /// 1.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.ToughSkin) return;
            if (!SemiFunc.RunIsLevel()) return;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.75f));
        }
    }

    // Bulky Enemies: HP boost.
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_BulkyEnemies
    {
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset() => processed.Clear();

        /// <summary>
        /// The processed set keeps a repeated Awake on the same instance from compounding the
        /// boost. Max health is scaled by 1.5 (100 becomes 150), and current health is set to the
        /// new max so the enemy starts full. Any exception is logged, and the enemy keeps whatever
        /// values were already written.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BulkyEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                int iid = __instance.GetInstanceID();
                if (processed.Contains(iid)) return;
                processed.Add(iid);
                __instance.health = Mathf.Max(1, Mathf.RoundToInt(__instance.health * 1.5f));
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[BulkyEnemies] " + e.Message); }
        }
    }

    // Aggressive Enemies: enemy-attack damage boost.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_AggressiveEnemies
    {
        /// <summary>
        /// Hits flagged hurtByHeal and hits with a negative enemyIndex are left alone, so only hits
        /// attributed to an enemy grow; 20 becomes 26.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.AggressiveEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.3f));
        }
    }

    // Resilient Cores: flat damage shave.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ResilientCores
    {
        /// <summary>
        /// Takes 10 off every positive hit but never goes below 1: 25 becomes 15 and 8 becomes 1.
        /// Zero or negative damage passes through unchanged.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.ResilientCores) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (_damage > 0) _damage = Mathf.Max(1, _damage - 10);
        }
    }

    // Quick Recovery: 10% HP regen per second, capped at health.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_QuickRecovery_Track
    {
        /// <summary>
        /// Time.time of the latest Hurt on each EnemyHealth instance ID, written after every hit
        /// while the event is on and read by the tick below.
        /// </summary>
        public static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        public static void Reset() => lastHit.Clear();

        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.QuickRecovery) return;
            if (!SemiFunc.RunIsLevel()) return;
            lastHit[__instance.GetInstanceID()] = Time.time;
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_QuickRecovery_Tick
    {
        private static float timer = 0f;
        public static void Reset() => timer = 0f;

        /// <summary>
        /// Once a second, each living enemy below max health that has gone five seconds without a
        /// hit regains a tenth of its max health. The amount uses integer division, is at least 1
        /// and is capped at max: a max of 95 gives 9 per tick, so 90 rises to 95 rather than 99. An
        /// enemy with no recorded hit counts as unhurt.
        /// </summary>
        static void Postfix()
        {
            if (!REPOEventManager.QuickRecovery) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += Time.deltaTime;
            if (timer < 1f) return;
            // Keeping the remainder holds the one-second rate when frame times are uneven.
            timer -= 1f;
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            var snapshot = ed.enemiesSpawned.ToArray();
            foreach (var e in snapshot)
            {
                if (e == null) continue;
                var en = EnemyUtil.FI_Enemy.GetValue(e) as Enemy;
                if (en == null) continue;
                if (!(bool)EnemyUtil.FI_Enemy_HasHealth.GetValue(en)) continue;
                var eh = EnemyUtil.FI_Enemy_Health.GetValue(en) as EnemyHealth;
                if (eh == null) continue;
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(eh);
                if (cur <= 0 || cur >= eh.health) continue;
                int iid = eh.GetInstanceID();
                float last;
                if (Patch_QuickRecovery_Track.lastHit.TryGetValue(iid, out last) && Time.time - last < 5f) continue;
                int regen = Mathf.Max(1, eh.health / 10);
                int newCur = Mathf.Min(eh.health, cur + regen);
                EnemyUtil.FI_enemyHealthCurrent.SetValue(eh, newCur);
            }
        }
    }

    // Hardy Enemies: every enemy negates its first hit per level.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_HardyEnemies
    {
        private static HashSet<int> used = new HashSet<int>();
        public static void Reset() => used.Clear();

        /// <summary>
        /// The first positive hit on each instance before Reset is reduced to 0. Zero or negative
        /// damage, which another prefix may already have set, does not spend the charge.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.HardyEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (_damage <= 0) return;
            int iid = __instance.GetInstanceID();
            if (used.Contains(iid)) return;
            used.Add(iid);
            _damage = 0;
        }
    }

    // Second Skin: each enemy's first hit takes half damage.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_SecondSkin
    {
        private static HashSet<int> used = new HashSet<int>();
        public static void Reset() => used.Clear();

        /// <summary>
        /// Follows the same first-hit rule as Hardy Enemies with its own set, but halves the hit
        /// instead: 20 becomes 10, and 1 becomes 0.5, which rounds to 0 and is floored back to 1.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.SecondSkin) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (_damage <= 0) return;
            int iid = __instance.GetInstanceID();
            if (used.Contains(iid)) return;
            used.Add(iid);
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.5f));
        }
    }

    // Vengeful Sparks: 25% chance of 5 dmg on alive enemy hit.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_VengefulSparks
    {
        /// <summary>
        /// Runs after the hit, so a killing blow never sparks. The roll passes when Random.value is
        /// below 0.25, about one hit in four, and the player nearest the enemy then takes 5 through
        /// LegendaryHealthUtil.HurtOtherCapped.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.VengefulSparks) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (cur <= 0) return;
                if (UnityEngine.Random.value >= 0.25f) return;
                var ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                LegendaryHealthUtil.HurtOtherCapped(ph, 5);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[VengefulSparks] " + e.Message); }
        }
    }

    // Pack Instinct: scaled-by-proximity enemy damage boost.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_PackInstinct
    {
        /// <summary>
        /// Squared radius of 6 m, compared against squared distances so no square root is needed.
        /// </summary>
        private const float RANGE_SQR = 6f * 6f;
        /// <summary>
        /// Counts every spawned enemy whose CenterTransform lies within 6 m of
        /// PlayerController.instance, without checking whether it is alive, and caps the count at
        /// 3. Each counted enemy adds 10%: with 2 nearby, 20 damage becomes 24, and with 3 or more
        /// the factor is 1.3x. With no nearby enemy the damage is untouched.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.PackInstinct) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            var pc = PlayerController.instance;
            var ed = EnemyDirector.instance;
            if (pc == null || ed == null || ed.enemiesSpawned == null) return;
            Vector3 playerPos = pc.transform.position;
            int allies = 0;
            foreach (var eo in ed.enemiesSpawned)
            {
                if (eo == null) continue;
                var e = EnemyUtil.FI_Enemy.GetValue(eo) as Enemy;
                if (e == null || e.CenterTransform == null) continue;
                if ((e.CenterTransform.position - playerPos).sqrMagnitude > RANGE_SQR) continue;
                allies++;
            }
            int capped = Mathf.Clamp(allies, 0, 3);
            if (capped > 0) damage = Mathf.Max(1, Mathf.RoundToInt(damage * (1f + 0.10f * capped)));
        }
    }
}
