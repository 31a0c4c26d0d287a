/*
 * Scales damage on both sides of the fight and adjusts enemy health for the offensive chaos
 * events; each patch does nothing unless its REPOEventManager flag is set during a level.
 * EnemyHealth.Hurt prefixes change what enemies take, and PlayerHealth.Hurt prefixes change what
 * enemy-attributed hits deal to players. An EnemyHealth.Awake postfix cuts max health once per
 * instance, and an EnemyDirector.Update postfix, running only on the master client or in
 * singleplayer, regenerates enemies every three seconds. Several events pair two patches, one for
 * each side.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ------------------------------------------------------------
    //  Offensive chaos events
    //
    //  Every event here triggers immediate gameplay effects when
    //  active.
    // ------------------------------------------------------------

    // Evasive Enemies: 20% chance any hit is fully negated.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_EvasiveEnemies
    {
        /// <summary>
        /// When Random.value is under 0.2 the hit is zeroed, so about one hit in five does nothing.
        /// No floor of 1 applies here, unlike the multipliers.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.EvasiveEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (UnityEngine.Random.value < 0.2f) _damage = 0;
        }
    }

    // Berserker Enemies: enemies take 1.4x and deal 1.4x damage.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BerserkerEnemies_Taken
    {
        /// <summary>
        /// A 10-damage hit becomes 14; the player-side half below applies the same factor to enemy
        /// attacks.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.BerserkerEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.4f));
        }
    }
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_BerserkerEnemies_Dealt
    {
        /// <summary>
        /// Only hits with a non-negative enemyIndex that are not hurtByHeal are scaled, so 20
        /// becomes 28.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.BerserkerEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.4f));
        }
    }

    // Glass Cannon Enemies: enemy HP /4, attacks 1.75x.
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_GlassCannonEnemies_HP
    {
        private static HashSet<int> processed = new HashSet<int>();
        public static void Reset() => processed.Clear();

        /// <summary>
        /// Integer division quarters max health: 100 becomes 25, and 3 becomes 0, which is floored
        /// to 1. Current health is then reset to the new max, and the processed set stops a
        /// repeated Awake from quartering it again.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.GlassCannonEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                int iid = __instance.GetInstanceID();
                if (processed.Contains(iid)) return;
                processed.Add(iid);
                __instance.health = Mathf.Max(1, __instance.health / 4);
                EnemyUtil.FI_enemyHealthCurrent.SetValue(__instance, __instance.health);
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[GlassCannonEnemies] " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_GlassCannonEnemies_Dmg
    {
        /// <summary>
        /// Enemy-attributed hits are scaled by 1.75, so 20 becomes 35.
        /// </summary>
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.GlassCannonEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 1.75f));
        }
    }

    // Erratic Enemies: per-hit RNG multiplier.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ErraticEnemies
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.ErraticEnemies) return;
            if (!SemiFunc.RunIsLevel()) return;
            // A fair coin picks half or double damage: 10 becomes 5 or 20, and a halved 1 stays 1
            // through the floor.
            float mult = UnityEngine.Random.value < 0.5f ? 0.5f : 2.0f;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
        }
    }

    // Gambling Foes: per-hit RNG multiplier on enemy attacks.
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_GamblingFoes
    {
        static void Prefix(ref int damage, int enemyIndex, bool hurtByHeal = false)
        {
            if (!REPOEventManager.GamblingFoes) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (hurtByHeal) return;
            if (enemyIndex < 0) return;
            // Uses the same coin on the player side, for enemy-attributed hits only.
            float mult = UnityEngine.Random.value < 0.5f ? 0.5f : 2.0f;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * mult));
        }
    }

    // Vampiric Foes: 3s 10% HP regen tick, plus 1.3x taken.
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_VampiricVitality_Taken
    {
        /// <summary>
        /// A 10-damage hit becomes 13; the regeneration below adds sustain on top of this.
        /// </summary>
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.VampiricFoes) return;
            if (!SemiFunc.RunIsLevel()) return;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.3f));
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_VampiricVitality_Regen
    {
        private static float timer = 0f;
        public static void Reset() => timer = 0f;

        /// <summary>
        /// Every three seconds, each living enemy below max health regains a tenth of its max,
        /// computed with integer division, at least 1 and capped at max; a max of 40 adds 4 per
        /// tick. Unlike Quick Recovery, there is no wait after the enemy is hit.
        /// </summary>
        static void Postfix()
        {
            if (!REPOEventManager.VampiricFoes) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            timer += Time.deltaTime;
            if (timer < 3f) return;
            // Keeping the remainder holds the three-second rate when frame times are uneven.
            timer -= 3f;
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
                int regen = Mathf.Max(1, eh.health / 10);
                EnemyUtil.FI_enemyHealthCurrent.SetValue(eh, Mathf.Min(eh.health, cur + regen));
            }
        }
    }
}
