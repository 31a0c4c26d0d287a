/*
 * Implements combat and loot events as Harmony patches, each gated on its REPOEventManager flag
 * and on SemiFunc.RunIsLevel(). Prefixes on EnemyHealth.Hurt rescale the incoming damage through
 * the shared ref argument, so when several events are active their multipliers compound. Postfixes
 * then act on the result by healing the nearest player, counting kills or hitting back. State for
 * each level lives in static sets keyed by Unity instance ID, which only each class's Reset
 * empties. Most patch bodies wrap their work in try/catch and log failures instead of letting them
 * reach the game's method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using REPOConomyMod;

namespace REPOConomyMod
{
    /// <summary>
    /// Shared player-health lookups for the event patches. Both helpers return neutral values
    /// instead of throwing when game state is missing.
    /// </summary>
    internal static class PlayerHealthLookup
    {
        /// <summary>
        /// Scans GameDirector's player list linearly and compares squared distances, which rank
        /// players the same as real distances without a square root. Entries with no PlayerHealth
        /// are skipped. The result is null when the director, its list or every usable entry is
        /// missing. Ties keep the earlier player because the test is strictly less-than.
        /// </summary>
        public static PlayerHealth GetNearestPlayerHealth(Vector3 pos)
        {
            var gd = GameDirector.instance;
            if (gd == null || gd.PlayerList == null)
            {
                return null;
            }

            PlayerHealth best = null;
            var bestDist = float.MaxValue;
            foreach (var p in gd.PlayerList)
            {
                if (p == null || p.playerHealth == null)
                {
                    continue;
                }

                var d = (p.transform.position - pos).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p.playerHealth;
                }
            }

            return best;
        }

        /// <summary>
        /// Reads the private health and maxHealth fields by reflection and returns their quotient
        /// clamped to 0..1; for example, 25 of 100 gives 0.25. A null player or a non-positive
        /// maximum returns 1, the full-health value, so callers add no bonus instead of dividing by
        /// zero.
        /// </summary>
        public static float HealthRatio(PlayerHealth ph)
        {
            if (ph == null)
            {
                return 1f;
            }

            var cur = (int)FI_health.GetValue(ph);
            var max = (int)FI_maxHealth.GetValue(ph);
            if (max <= 0)
            {
                return 1f;
            }

            return Mathf.Clamp01(cur / (float)max);
        }

        /// <summary>
        /// Resolved once, when the class is first used. The int casts in HealthRatio depend on both
        /// fields being int.
        /// </summary>
        private static readonly FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo FI_maxHealth = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_WoundedFury
    {
        /// <summary>
        /// Scales damage dealt to the enemy by how hurt the player nearest to it is, using mult = 1
        /// + (1 − ratio) × 1.5. Full health gives 1 and empty gives 2.5. For example, a ratio of
        /// 0.25 gives 2.125, so 10 damage becomes RoundToInt(21.25) = 21. The nearest player need
        /// not be the one attacking.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.WoundedFury || !SemiFunc.RunIsLevel())
            {
                return;
            }

            try
            {
                var ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph == null)
                {
                    return;
                }

                var r = PlayerHealthLookup.HealthRatio(ph);
                var mult = 1f + (1f - r) * 1.5f;
                // Max(1, …) keeps a scaled hit at least 1, and it also turns a zero-damage hit
                // into 1.
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[WoundedFury] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Executioner
    {
        /// <summary>
        /// healthCurrent is private. The public health field serves as the maximum in the fraction
        /// below.
        /// </summary>
        private static readonly FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        /// <summary>
        /// Doubles hits on an enemy at or below a quarter of its health. With health 100 and
        /// healthCurrent 25, frac is 0.25 and 10 damage becomes 20; at 26, damage is unchanged.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.Executioner || !SemiFunc.RunIsLevel())
            {
                return;
            }

            try
            {
                // Guards the division below, so a zero or negative maximum leaves damage
                // untouched.
                if (__instance.health <= 0)
                {
                    return;
                }

                var cur = (int)FI_healthCurrent.GetValue(__instance);
                var frac = cur / (float)__instance.health;
                if (frac <= 0.25f)
                {
                    _damage = Mathf.Max(1, _damage * 2);
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[Executioner] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_LifestealStrikes
    {
        /// <summary>
        /// Runs after the enemy's Hurt and reads _damage as the prefixes left it. It heals the
        /// player nearest the enemy by a quarter of that damage, using integer division and a clamp
        /// to 1..5. For example, 3 damage gives 0, raised to 1, and 30 gives 7, capped at 5.
        /// </summary>
        private static void Postfix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.LifestealStrikes || !SemiFunc.RunIsLevel())
            {
                return;
            }

            try
            {
                var ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph == null)
                {
                    return;
                }

                var amt = Mathf.Clamp(_damage / 4, 1, 5);
                ph.HealOther(amt, true);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[LifestealStrikes] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_LastBreath
    {
        private static readonly FieldInfo FI_health = AccessTools.Field(typeof(PlayerHealth), "health");
        /// <summary>
        /// Instance IDs of players who have already survived a lethal hit. Each player gets the
        /// save once until Reset clears the set.
        /// </summary>
        private static HashSet<int> usedThisLevel = new HashSet<int>();

        public static void Reset()
        {
            usedThisLevel.Clear();
        }

        /// <summary>
        /// Turns the first lethal hit on each player into one that leaves exactly 1 HP; with health
        /// 12 and damage 30, damage becomes 11. Hits flagged hurtByHeal are ignored, and a player
        /// already at 0 gets no save.
        /// </summary>
        private static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.LastBreath || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }

            try
            {
                var id = __instance.GetInstanceID();
                if (usedThisLevel.Contains(id))
                {
                    return;
                }

                var cur = (int)FI_health.GetValue(__instance);
                if (cur <= 0)
                {
                    return;
                }

                // The ID is recorded only when a save actually happens, so non-lethal hits do not
                // use it up.
                if (damage >= cur)
                {
                    damage = cur - 1;
                    usedThisLevel.Add(id);
                    REPOConomyPlugin.Logger.LogInfo("[LastBreath] Lethal hit survived at 1 HP");
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[LastBreath] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Thorns
    {
        private static readonly FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo FI_Enemy_Health = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo FI_Enemy_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");

        private const int THORNS_DAMAGE = 5;
        /// <summary>
        /// 5·5·4 = 100 squared units, which is a reach of 10 units when compared against squared
        /// distances.
        /// </summary>
        private const float THORNS_RANGE_SQR = 5f * 5f * 4f; // 100 м²

        /// <summary>
        /// After the local player is hurt, deals 5 damage to the closest enemy with health if it is
        /// within 10 units, pushing along the player-to-enemy direction. That EnemyHealth.Hurt call
        /// passes through the enemy-side patches too. Active damage multipliers, Lifesteal healing
        /// and Bloodthirst kill counting therefore all apply to the thorns hit.
        /// </summary>
        private static void Postfix(PlayerHealth __instance, bool hurtByHeal = false)
        {
            if (!REPOEventManager.Thorns || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }

            try
            {
                var pc = PlayerController.instance;
                if (pc == null || pc.playerAvatarScript == null)
                {
                    return;
                }

                var localPh = pc.playerAvatarScript.GetComponent<PlayerHealth>();
                // Only the local player's own PlayerHealth triggers thorns. Hurt calls on other
                // players' health components are ignored on this client.
                if (__instance != localPh)
                {
                    return;
                }

                var ed = EnemyDirector.instance;
                if (ed == null || ed.enemiesSpawned == null)
                {
                    return;
                }

                var pos = pc.transform.position;
                Enemy best = null;
                var bestSq = float.MaxValue;

                // Keeps the enemy nearest to the player, measured by squared distance to its
                // CenterTransform. The range check comes only after the scan, so if the nearest
                // enemy is out of range there is no retaliation at all, even against a farther
                // enemy.
                foreach (var parent in ed.enemiesSpawned)
                {
                    if (parent == null)
                    {
                        continue;
                    }

                    var en = FI_Enemy.GetValue(parent) as Enemy;
                    // Enemies whose HasHealth flag is false, or whose Enemy field is not set, are
                    // left out of the search.
                    if (en == null || !(bool)FI_Enemy_HasHealth.GetValue(en))
                    {
                        continue;
                    }

                    var tr = en.CenterTransform;
                    if (tr == null)
                    {
                        continue;
                    }

                    var sq = (tr.position - pos).sqrMagnitude;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        best = en;
                    }
                }

                if (best == null || bestSq > THORNS_RANGE_SQR)
                {
                    return;
                }

                var eh = FI_Enemy_Health.GetValue(best) as EnemyHealth;
                if (eh == null)
                {
                    return;
                }

                var dir = (best.CenterTransform.position - pos).normalized;
                eh.Hurt(THORNS_DAMAGE, dir);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[Thorns] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    public static class Patch_GlassEnemies
    {
        private static readonly FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// Instance IDs already halved, so a repeated Awake on the same component does not halve it
        /// twice. Only Reset clears the set.
        /// </summary>
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset()
        {
            processed.Clear();
        }

        /// <summary>
        /// Halves an enemy's maximum health using integer division, so 7 becomes 3 and 1 becomes 0,
        /// which is raised to 1. Because the patch is on Awake, enemies created while the event
        /// flag is off keep their full health.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.GlassEnemies || !SemiFunc.RunIsLevel())
            {
                return;
            }

            try
            {
                var id = __instance.GetInstanceID();
                if (processed.Contains(id))
                {
                    return;
                }

                processed.Add(id);
                __instance.health = Mathf.Max(1, __instance.health / 2);
                // Sets current health equal to the reduced maximum, so the enemy starts at full
                // health of the new size.
                FI_healthCurrent.SetValue(__instance, __instance.health);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[GlassEnemies] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    public static class Patch_BountifulKills
    {
        private static readonly FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        private static readonly FieldInfo FI_Enemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo FI_Enemy_Health = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo FI_Enemy_HasHealth = AccessTools.Field(typeof(Enemy), "HasHealth");
        private const int EXTRA_ORBS = 2;

        /// <summary>
        /// When a dead enemy is despawned, spawns two extra valuables at its drop point, sized by
        /// the enemy's difficulty.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!REPOEventManager.BountifulKills || !SemiFunc.RunIsLevel())
            {
                return;
            }

            // Only the master client or a single-player game spawns them, so the extra valuables
            // are created once rather than once per client.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            try
            {
                var en = FI_Enemy.GetValue(__instance) as Enemy;
                if (en == null || !(bool)FI_Enemy_HasHealth.GetValue(en))
                {
                    return;
                }

                var eh = FI_Enemy_Health.GetValue(en) as EnemyHealth;
                if (eh == null)
                {
                    return;
                }

                var cur = (int)FI_healthCurrent.GetValue(eh);
                // A positive healthCurrent means the enemy despawned while alive, which earns no
                // drop.
                if (cur > 0)
                {
                    return;
                }

                // Prefers the enemy's custom valuable spawn point and falls back to its center.
                var spawn = en.CustomValuableSpawnTransform != null ? en.CustomValuableSpawnTransform : en.CenterTransform;
                if (spawn == null)
                {
                    return;
                }

                // Difficulty1, or any other value, keeps the small prefab; Difficulty2 takes the
                // medium one and Difficulty3 the big one.
                var prefab = AssetManager.instance.enemyValuableSmall;
                if (__instance.difficulty == EnemyParent.Difficulty.Difficulty2)
                {
                    prefab = AssetManager.instance.enemyValuableMedium;
                }
                else if (__instance.difficulty == EnemyParent.Difficulty.Difficulty3)
                {
                    prefab = AssetManager.instance.enemyValuableBig;
                }

                if (prefab == null)
                {
                    return;
                }

                for (var i = 0; i < EXTRA_ORBS; i++)
                {
                    if (!SemiFunc.IsMultiplayer())
                    {
                        UnityEngine.Object.Instantiate(prefab, spawn.position, Quaternion.identity);
                    }
                    else
                    {
                        // Photon creates room objects from a resource path, so the prefab must
                        // exist under Valuables/ with the same name. Room objects belong to the
                        // room rather than to this client.
                        PhotonNetwork.InstantiateRoomObject(
                            "Valuables/" + prefab.name,
                            spawn.position,
                            Quaternion.identity,
                            0,
                            null);
                    }
                }

                REPOConomyPlugin.Logger.LogInfo("[BountifulKills] Dropped " + EXTRA_ORBS + " extra orbs (" + prefab.name + ")");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[BountifulKills] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
    public static class Patch_ValueModifiers
    {
        private static readonly FieldInfo FI_dollarValueSet = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
        private static readonly FieldInfo FI_DollarValueCurrent = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo FI_DollarValueOriginal = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static HashSet<int> processed = new HashSet<int>();

        public static void Reset()
        {
            processed.Clear();
        }

        /// <summary>
        /// Low priority makes Harmony run this after normal-priority postfixes on
        /// DollarValueSetLogic, so it scales the value those produced.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ValuableObject __instance)
        {
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            // Nothing to do unless at least one of the three value events is active.
            if (!REPOEventManager.TaxSeason && !REPOEventManager.RiskReward && !REPOEventManager.Tarnish)
            {
                return;
            }

            var id = __instance.GetInstanceID();
            // Only valuables already recorded in REPOConomyPlugin.ProcessedByEconomy are touched,
            // and each one at most once, via processed.
            if (!REPOConomyPlugin.ProcessedByEconomy.Contains(id))
            {
                return;
            }

            if (processed.Contains(id))
            {
                return;
            }

            // While dollarValueSet is still false, the call is skipped without marking the
            // valuable, so a later call can still scale it.
            if (!(bool)FI_dollarValueSet.GetValue(__instance))
            {
                return;
            }

            try
            {
                // The valuable is marked before the math, so one whose scaling throws is not
                // retried.
                processed.Add(id);
                var cur = (float)FI_DollarValueCurrent.GetValue(__instance);
                var mult = 1f;
                // TaxSeason (×0.85) takes precedence: when both it and RiskReward (×1.35) are on,
                // only the tax applies.
                if (REPOEventManager.TaxSeason)
                {
                    mult *= 0.85f;
                }
                else if (REPOEventManager.RiskReward)
                {
                    mult *= 1.35f;
                }

                if (REPOEventManager.Tarnish)
                {
                    // Tarnish removes cur/150000 of the value, capped at 30%: 30000 loses 20%, and
                    // anything from 45000 up loses 30%. Combined with TaxSeason, 30000 × 0.85 ×
                    // 0.8 rounds to 20400.
                    mult = mult * (1f - Mathf.Clamp(cur / 150000f, 0f, 0.3f));
                }

                var newVal = Mathf.Round(cur * mult);
                FI_DollarValueCurrent.SetValue(__instance, newVal);
                // Current and original both receive the scaled figure, so the two fields agree
                // afterwards.
                FI_DollarValueOriginal.SetValue(__instance, newVal);
                REPOConomyPlugin.Logger.LogInfo("[ValueModifiers] " + cur.ToString("F0") + " -> " + newVal.ToString("F0")
                                                + " (x" + mult.ToString("F3") + ")");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[ValueModifiers] " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Bloodthirst
    {
        private static readonly FieldInfo FI_healthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// Kills counted across all enemies; only Reset sets it back to zero.
        /// </summary>
        private static int kills = 0;
        /// <summary>
        /// Instance IDs of enemies already counted, so further Hurt calls on a dead enemy add no
        /// kills.
        /// </summary>
        private static HashSet<int> countedDead = new HashSet<int>();
        private const int MAX_STACKS = 10;

        public static void Reset()
        {
            kills = 0;
            countedDead.Clear();
        }

        /// <summary>
        /// Raises the damage enemies take by 5% per counted kill, capped at 10 stacks (×1.5). For
        /// example, with 4 kills, 10 damage becomes 12.
        /// </summary>
        private static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Bloodthirst || !SemiFunc.RunIsLevel())
            {
                return;
            }

            var stacks = Mathf.Min(kills, MAX_STACKS);
            if (stacks <= 0)
            {
                return;
            }

            var mult = 1f + 0.05f * stacks;
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * mult));
        }

        /// <summary>
        /// Counts a kill when an enemy's Hurt leaves healthCurrent at 0 or below. The bonus applies
        /// to later hits, not the killing one, because the prefix has already run for it.
        /// </summary>
        private static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.Bloodthirst || !SemiFunc.RunIsLevel())
            {
                return;
            }

            try
            {
                var cur = (int)FI_healthCurrent.GetValue(__instance);
                if (cur > 0)
                {
                    return;
                }

                var id = __instance.GetInstanceID();
                if (countedDead.Contains(id))
                {
                    return;
                }

                countedDead.Add(id);
                kills++;
                REPOConomyPlugin.Logger.LogInfo("[Bloodthirst] Kill #" + kills + " -> +" + (Mathf.Min(kills, MAX_STACKS) * 5) + "% enemy damage");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError("[Bloodthirst] " + e.Message);
            }
        }
    }
}
