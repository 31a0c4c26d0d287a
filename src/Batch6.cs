/*
 * Ties enemy deaths to side effects for several events: healing other enemies, extra orb drops,
 * exploding corpses and healing a player, alongside damage and health multipliers. Deaths are
 * detected in two ways. EnemyHealth.Hurt postfixes see current health at or below zero and record
 * the instance ID, so later hits on the same body trigger nothing. EnemyParent.Despawn postfixes
 * act only when EnemyUtil.EnemyDead confirms the death. Effects that change other objects run only
 * on the master client or in singleplayer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Enemy-interaction events
    //
    //  Adaptive Foes heals surviving enemies by 15% of their max HP
    //  on each kill, without raising the cap.
    // ------------------------------------------------------------

    // Adaptive Enemies: each kill heals surviving enemies 15% HP.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_AdaptiveEnemies
    {
        /// <summary>
        /// Instance IDs whose death has already triggered the heal; the set lasts until Reset.
        /// </summary>
        private static HashSet<int> counted = new HashSet<int>();
        public static void Reset() => counted.Clear();

        /// <summary>
        /// On the first Hurt that leaves this enemy at 0 health or less, every other spawned enemy
        /// still alive gains 15% of its own max. The gain is computed in integers, is at least 1
        /// and is capped at max, so a max of 120 gives 18. The dead enemy itself is skipped by the
        /// ecur check, and errors are logged rather than thrown back into the game's Hurt call.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.AdaptiveEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (cur > 0) return;
                int iid = __instance.GetInstanceID();
                if (counted.Contains(iid)) return;
                counted.Add(iid);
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
                    int ecur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(eh);
                    if (ecur <= 0) continue;
                    int gain = Mathf.Max(1, eh.health * 15 / 100);
                    EnemyUtil.FI_enemyHealthCurrent.SetValue(eh, Mathf.Min(eh.health, ecur + gain));
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[AdaptiveEnemies] " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_AdaptiveEnemies_Loot
    {
        /// <summary>
        /// Adds one orb per dead enemy on top of any other despawn drops.
        /// </summary>
        static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.AdaptiveEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;
            EnemyUtil.SpawnEnemyOrbs(__instance, 1, false);
        }
    }

    // Volatile Enemies: 1.5x damage taken; dead enemies explode for 10 dmg within 5m.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_VolatileCores_Taken
    {
        /// <summary>
        /// A 10-damage hit becomes 15.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.VolatileCores) return;
            if (!SemiFunc.RunIsLevel()) return;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
        }
    }

    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_VolatileCores_Explode
    {
        private const float RANGE_SQR = 5f * 5f;
        /// <summary>
        /// When a dead enemy despawns, each player in GameDirector.PlayerList within 5 m of its
        /// CenterTransform takes 10 through LegendaryHealthUtil.HurtOtherCapped. Distance is
        /// compared squared against 25, and nothing happens if the enemy has no center transform.
        /// </summary>
        static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.VolatileCores) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;
            try
            {
                var en = EnemyUtil.FI_Enemy.GetValue(__instance) as Enemy;
                if (en == null || en.CenterTransform == null) return;
                Vector3 center = en.CenterTransform.position;
                var gd = GameDirector.instance;
                if (gd == null || gd.PlayerList == null) return;
                foreach (var p in gd.PlayerList)
                {
                    if (p == null || p.playerHealth == null) continue;
                    if ((p.transform.position - center).sqrMagnitude > RANGE_SQR) continue;
                    LegendaryHealthUtil.HurtOtherCapped(p.playerHealth, 10);
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[VolatileCores] " + e.Message); }
        }
    }

    // Enraged On Hit: first hit lands at half, every later one at 1.5x.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_EnragedOnHit
    {
        private static Dictionary<int, int> hits = new Dictionary<int, int>();
        public static void Reset() => hits.Clear();

        /// <summary>
        /// Zero or negative hits are ignored and not counted. The first counted hit is halved and
        /// every later one is 1.5x, so 20 becomes 10 on the first hit and 30 on each hit after
        /// that.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.EnragedOnHit) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (_damage <= 0) return;
            int iid = __instance.GetInstanceID();
            int prior;
            hits.TryGetValue(iid, out prior);
            prior += 1;
            hits[iid] = prior;
            float mult = prior == 1 ? 0.5f : 1.5f;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
        }
    }

    // Scavenger-Type: enemies +50% HP, drop +1 extra orb on death.
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_ScavengerEnemies_HP
    {
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() => processed.Clear();

        /// <summary>
        /// Raises max health by half and refills current health, once per instance. Its set is
        /// separate from the one in Bulky Enemies, so with both events on an enemy is scaled twice,
        /// 100 becoming 225.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.ScavengerEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                int iid = __instance.GetInstanceID();
                if (processed.Contains(iid)) return;
                processed.Add(iid);
                __instance.health = Mathf.Max(1, Mathf.RoundToInt(__instance.health * 1.5f));
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[ScavengerEnemies] " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_ScavengerEnemies_Loot
    {
        /// <summary>
        /// Adds one extra orb for each dead enemy that despawns.
        /// </summary>
        static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.ScavengerEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (!EnemyUtil.EnemyDead(__instance)) return;
            EnemyUtil.SpawnEnemyOrbs(__instance, 1, false);
        }
    }

    // Tough Love: enemies deal 2x damage, each kill heals the nearest player 15 HP.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_ToughLove_Dmg
    {
        /// <summary>
        /// Doubled without rounding, since the product is already an integer; only enemy-attributed
        /// hits that are not hurtByHeal are affected.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.ToughLove) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, damage * 2);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ToughLove_Heal
    {
        private static HashSet<int> counted = new HashSet<int>();
        public static void Reset() => counted.Clear();

        /// <summary>
        /// Running only on the master client or in singleplayer, the first Hurt that drops this
        /// enemy to 0 or below heals the player nearest to it by 15 through HealOther. Later hits
        /// on the same body are ignored through the counted set, and no heal happens if no player
        /// is found.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.ToughLove) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                int cur = (int)EnemyUtil.FI_enemyHealthCurrent.GetValue(__instance);
                if (cur > 0) return;
                int iid = __instance.GetInstanceID();
                if (counted.Contains(iid)) return;
                counted.Add(iid);
                var ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph != null) ph.HealOther(15, true);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[ToughLove] " + e.Message); }
        }
    }
}
