/*
 * Hooks player and enemy damage, healing and update methods through Harmony patches to apply
 * beneficial effects, each gated on a REPOEventManager flag and on SemiFunc.RunIsLevel().
 * LegendaryHealthUtil reads private health fields through reflection and supplies the health
 * ratios and the last-survivor test the patches rely on. Prefixes on PlayerHealth.Hurt reduce,
 * zero or clamp damage taken, prefixes on EnemyHealth.Hurt scale damage dealt, and postfixes heal
 * after a low-health hit or a kill. Per-player counters, cooldowns and timestamps live in static
 * collections keyed by Unity instance IDs and are emptied by each class's Reset. Adrenaline Surge
 * is split into a monitor that records health drops and a damage prefix that reads those
 * timestamps.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Static helpers that read private health fields through cached reflection handles and derive
    /// the ratios and survivor state used by the patches below.
    /// </summary>
    internal static class LegendaryHealthUtil
    {
        static readonly FieldInfo FI_health = HarmonyLib.AccessTools.Field(typeof(PlayerHealth), "health");
        static readonly FieldInfo FI_maxHealth = HarmonyLib.AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        static readonly FieldInfo FI_enemyHealthCurrent = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");

        public static int GetHealth(PlayerHealth ph)
        {
            return (int)FI_health.GetValue(ph);
        }

        public static int GetMaxHealth(PlayerHealth ph)
        {
            return (int)FI_maxHealth.GetValue(ph);
        }

        /// <summary>
        /// Deals damage but never takes the target below 1 HP: at health 5 an amount of 10 deals 4,
        /// and at health 1 it deals nothing. Non-positive amounts and a null target are ignored.
        /// </summary>
        public static void HurtOtherCapped(PlayerHealth ph, int amount)
        {
            if (ph == null || amount <= 0)
            {
                return;
            }
            int cap = Mathf.Min(amount, GetHealth(ph) - 1);
            if (cap > 0)
            {
                ph.HurtOther(cap, Vector3.zero, false);
            }
        }

        /// <summary>
        /// Current health over max health, clamped to the 0 to 1 range; a non-positive max counts
        /// as full health (1), which also avoids dividing by zero.
        /// </summary>
        public static float PlayerRatio(PlayerHealth ph)
        {
            int max = GetMaxHealth(ph);
            if (max <= 0)
            {
                return 1f;
            }
            return Mathf.Clamp01((float)GetHealth(ph) / max);
        }

        /// <summary>
        /// Divides the private healthCurrent by the public health field without clamping; a
        /// non-positive health field yields 0, which counts as low in the threshold checks.
        /// Example: 30 against 100 gives 0.3.
        /// </summary>
        public static float EnemyRatio(EnemyHealth eh)
        {
            if (eh.health <= 0)
            {
                return 0f;
            }
            int cur = (int)FI_enemyHealthCurrent.GetValue(eh);
            return (float)cur / eh.health;
        }

        /// <summary>
        /// Decides from GameDirector.PlayerList whether the Last Stand bonuses apply.
        /// </summary>
        public static bool LastStandActive()
        {
            GameDirector gameDirector = GameDirector.instance;
            if (gameDirector == null || gameDirector.PlayerList == null || gameDirector.PlayerList.Count == 0)
            {
                return false;
            }

            // With two or more entries it is active when exactly one player has positive health;
            // null entries are skipped, and with everyone dead it is inactive.
            if (gameDirector.PlayerList.Count >= 2)
            {
                int alive = 0;
                foreach (PlayerAvatar p in gameDirector.PlayerList)
                {
                    if (p == null || p.playerHealth == null)
                    {
                        continue;
                    }
                    if (GetHealth(p.playerHealth) > 0)
                    {
                        alive++;
                    }
                }
                return alive == 1;
            }

            // With a single entry it is active when that player is alive and below half health: 40
            // of 100 qualifies, 50 does not. A null sole entry falls through to false.
            foreach (PlayerAvatar p in gameDirector.PlayerList)
            {
                if (p == null || p.playerHealth == null)
                {
                    continue;
                }
                return GetHealth(p.playerHealth) > 0 && PlayerRatio(p.playerHealth) < 0.5f;
            }

            return false;
        }
    }

    // A007 Iron Will: -65% damage taken
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_IronWill
    {
        /// <summary>
        /// Example: 20 becomes 7; small hits are floored at 1 rather than reaching zero.
        /// </summary>
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.IronWill || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.35f));
        }
    }

    // A008 Guardian Shield: each player blocks one hit every 8 seconds
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_GuardianShield
    {
        const float COOLDOWN = 8f;
        /// <summary>
        /// Time.time at which each player's shield is ready again; a missing entry counts as ready
        /// from time zero, so each player's first positive hit is blocked.
        /// </summary>
        static Dictionary<int, float> nextReady = new Dictionary<int, float>();
        public static void Reset()
        {
            nextReady.Clear();
        }

        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.GuardianShield || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            if (damage <= 0)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            float now = Time.time;
            float ready;
            if (!nextReady.TryGetValue(id, out ready))
            {
                ready = 0f;
            }
            // Example: a hit at t=12 is blocked and re-arms the shield for t=20; hits before then
            // pass through, and the first hit at or after 20 is blocked.
            if (now >= ready)
            {
                // The prefix does not skip Hurt; the original still runs, with damage zero.
                damage = 0;
                nextReady[id] = now + COOLDOWN;
                REPOConomyPlugin.Logger.LogInfo("[GuardianShield] Hit blocked");
            }
        }
    }

    // A009 Damage Ward: first 3 hits per player deal 0 damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_DamageWard
    {
        const int FREE_HITS = 3;
        /// <summary>
        /// Number of free hits used per player, never above FREE_HITS.
        /// </summary>
        static Dictionary<int, int> used = new Dictionary<int, int>();
        public static void Reset()
        {
            used.Clear();
        }

        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.DamageWard || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Zero or negative damage does not use up a free hit.
            if (damage <= 0)
            {
                return;
            }

            int id = __instance.GetInstanceID();
            int used0;
            used.TryGetValue(id, out used0);
            // Hits one to three are zeroed and counted; from the fourth hit on, damage passes
            // unchanged until Reset.
            if (used0 < FREE_HITS)
            {
                used[id] = used0 + 1;
                damage = 0;
                REPOConomyPlugin.Logger.LogInfo(string.Format("[DamageWard] Free hit {0}/{1}", used0 + 1, FREE_HITS));
            }
        }
    }

    // A010 Titan's Vigor: dropping to 15% health heals back to 50% (30s cooldown per player)
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_TitansVigor
    {
        const float COOLDOWN = 30f;
        static Dictionary<int, float> nextReady = new Dictionary<int, float>();
        public static void Reset()
        {
            nextReady.Clear();
        }

        /// <summary>
        /// As a postfix, the health it reads already includes this hit's damage.
        /// </summary>
        static void Postfix(PlayerHealth __instance, bool hurtByHeal = false)
        {
            if (!REPOEventManager.TitansVigor || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            try
            {
                int hp = LegendaryHealthUtil.GetHealth(__instance);
                int maxHp = LegendaryHealthUtil.GetMaxHealth(__instance);
                if (hp <= 0 || maxHp <= 0)
                {
                    return;
                }
                // Triggers only at or below 15%: with a max of 100, 15 HP qualifies and 16 does
                // not.
                if ((float)hp / maxHp > 0.15f)
                {
                    return;
                }
                // Integer half of max; the check that follows keeps the heal amount positive.
                int target = maxHp / 2;
                if (hp >= target)
                {
                    return;
                }

                int id = __instance.GetInstanceID();
                float now = Time.time;
                float ready;
                if (!nextReady.TryGetValue(id, out ready))
                {
                    ready = 0f;
                }
                if (now < ready)
                {
                    return;
                }
                // The cooldown is stored before healing, so a heal that throws still starts the 30
                // s wait.
                nextReady[id] = now + COOLDOWN;

                // Heals the gap to half health: with a max of 100 at 12 HP it heals 38, landing on
                // 50.
                __instance.HealOther(target - hp, true);
                REPOConomyPlugin.Logger.LogInfo("[TitansVigor] Emergency heal to 50%");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[TitansVigor] " + ex.Message);
            }
        }
    }

    // A011 Regeneration Aura: +1 HP/sec
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_RegenerationAura
    {
        /// <summary>
        /// Seconds accumulated toward the next 1 HP tick.
        /// </summary>
        static float timer;
        public static void Reset()
        {
            timer = 0f;
        }

        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.RegenerationAura || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Only the local player's controller ticks, so each client regenerates just its own
            // player.
            if (__instance != PlayerController.instance)
            {
                return;
            }

            timer += Time.deltaTime;
            if (timer < 1f)
            {
                return;
            }
            // Keeps the fractional remainder, so the average rate stays at 1 HP per second despite
            // uneven frame times.
            timer -= 1f;

            try
            {
                PlayerHealth ph = __instance.playerAvatarScript != null ? __instance.playerAvatarScript.GetComponent<PlayerHealth>() : null;
                if (ph != null)
                {
                    // This goes through PlayerHealth.Heal, so the Heal prefixes also apply:
                    // Patch_Frailty and Patch_SluggishRecovery_Block can cancel the tick, while
                    // Patch_SlowHealing leaves a heal of 1 unchanged.
                    ph.Heal(1, false);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[RegenerationAura] " + ex.Message);
            }
        }
    }

    // A012 Bloodthirsty Healer: kills restore 20 HP
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BloodthirstyHealer
    {
        /// <summary>
        /// IDs of enemies whose death has already paid out, so repeated Hurt calls on a dead enemy
        /// heal nothing more.
        /// </summary>
        static HashSet<int> counted = new HashSet<int>();
        static System.Reflection.FieldInfo FI_healthCurrent = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        public static void Reset()
        {
            counted.Clear();
        }

        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.BloodthirstyHealer || !SemiFunc.RunIsLevel())
            {
                return;
            }
            try
            {
                // Read after Hurt has run; zero or below counts as a kill.
                int cur = (int)FI_healthCurrent.GetValue(__instance);
                if (cur > 0)
                {
                    return;
                }
                int id = __instance.GetInstanceID();
                if (counted.Contains(id))
                {
                    return;
                }
                counted.Add(id);
                // The 20 HP goes to the player nearest the dead enemy, who need not be the killer.
                PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph != null)
                {
                    ph.HealOther(20, true);
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[BloodthirstyHealer] " + ex.Message);
            }
        }
    }

    // A013 Berserker's Resolve: strong when low, weaker when healthy
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_BerserkersResolve_Defense
    {
        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.BerserkersResolve || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Uses health from before this hit: at 25 of 100 (0.25) a 10-damage hit becomes 5,
            // while at 31 of 100 it is unchanged.
            if (LegendaryHealthUtil.PlayerRatio(__instance) <= 0.3f)
            {
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.5f));
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_BerserkersResolve_Offense
    {
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.BerserkersResolve || !SemiFunc.RunIsLevel())
            {
                return;
            }
            PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
            // Offense reads PlayerHealthLookup.HealthRatio for the player nearest the enemy, which need not
            // be the attacker.
            if (ph != null && PlayerHealthLookup.HealthRatio(ph) <= 0.3f)
            {
                // Example: 10 becomes 15.
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
            }
        }
    }

    // A014 Executioner's Edge: enemies below 40% health take triple damage
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_ExecutionersEdge
    {
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.ExecutionersEdge || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // The check includes 0, which EnemyRatio returns when the health field is not
            // positive. Example: at 30 of 100, a 10-damage hit becomes 30.
            if (LegendaryHealthUtil.EnemyRatio(__instance) <= 0.4f)
            {
                _damage = Mathf.Max(1, _damage * 3);
            }
        }
    }

    // A015 Last Stand: one survivor is tougher but deals more damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_LastStand_Defense
    {
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.LastStand || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // LastStandActive is evaluated again on every hit, so the reduction starts and stops
            // as players die or their health changes.
            if (LegendaryHealthUtil.LastStandActive())
            {
                // Example: 10 becomes 5.
                damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.5f));
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_LastStand_Offense
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.LastStand || !SemiFunc.RunIsLevel())
            {
                return;
            }
            if (LegendaryHealthUtil.LastStandActive())
            {
                // Doubles every hit on an enemy while active, whichever player deals it: 10
                // becomes 20.
                _damage = Mathf.Max(1, _damage * 2);
            }
        }
    }

    // A016 Second Wind: survive lethal hit at 1 HP (2 charges per player)
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_SecondWind
    {
        const int CHARGES = 2;
        /// <summary>
        /// Charges used per player, keyed by PlayerHealth instance ID.
        /// </summary>
        static Dictionary<int, int> used = new Dictionary<int, int>();
        static System.Reflection.FieldInfo FI_health = HarmonyLib.AccessTools.Field(typeof(PlayerHealth), "health");
        public static void Reset()
        {
            used.Clear();
        }

        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.SecondWind || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            try
            {
                int id = __instance.GetInstanceID();
                int n;
                used.TryGetValue(id, out n);
                // Once both charges are spent, lethal hits pass through unchanged.
                if (n >= CHARGES)
                {
                    return;
                }

                int cur = (int)FI_health.GetValue(__instance);
                // A hit is lethal when damage is at least the current health; a player already at
                // 0 is not saved.
                if (cur > 0 && damage >= cur)
                {
                    // Leaves exactly 1 HP: at 8 HP, a 20-damage hit becomes 7.
                    damage = cur - 1;
                    used[id] = n + 1;
                    REPOConomyPlugin.Logger.LogInfo(string.Format("[SecondWind] Survived lethal hit ({0}/{1})", n + 1, CHARGES));
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[SecondWind] " + ex.Message);
            }
        }
    }

    // A017 First Strike: hits on enemies near full health deal +50%
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_FirstStrike
    {
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.FirstStrike || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Same 0.9 threshold as Coward's Curse, measured before this hit lands: at 95 of 100,
            // 10 damage becomes 15.
            if (LegendaryHealthUtil.EnemyRatio(__instance) >= 0.9f)
            {
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.5f));
            }
        }
    }

    // A018 Adrenaline Surge: within 3s of being hit, your attacks deal +30%
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_AdrenalineSurge_Monitor
    {
        /// <summary>
        /// Reflection handle for the private health field, read for every player each frame.
        /// </summary>
        static FieldInfo FI_health = HarmonyLib.AccessTools.Field(typeof(PlayerHealth), "health");
        /// <summary>
        /// Time.time of each player's most recent health drop, keyed by PlayerHealth instance ID
        /// and read by Patch_AdrenalineSurge_Damage.
        /// </summary>
        public static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        /// <summary>
        /// Health seen on the previous tick, used to detect any drop between ticks, whatever caused
        /// it.
        /// </summary>
        static Dictionary<int, int> prevHealth = new Dictionary<int, int>();
        public static void Reset()
        {
            lastHit.Clear();
            prevHealth.Clear();
        }

        static void Postfix()
        {
            if (!REPOEventManager.AdrenalineSurge || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Only the master client or a singleplayer game records drops in this method.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            GameDirector gameDirector = GameDirector.instance;
            if (gameDirector == null || gameDirector.PlayerList == null)
            {
                return;
            }

            foreach (PlayerAvatar p in gameDirector.PlayerList)
            {
                if (p == null || p.playerHealth == null)
                {
                    continue;
                }
                int id = p.playerHealth.GetInstanceID();
                int hp = (int)FI_health.GetValue(p.playerHealth);
                int prev;
                // The first sighting of a player only seeds prevHealth, so drops register from the
                // second tick on; a rise from healing updates the baseline without recording a
                // hit.
                if (prevHealth.TryGetValue(id, out prev) && hp < prev)
                {
                    lastHit[id] = Time.time;
                }
                prevHealth[id] = hp;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_AdrenalineSurge_Damage
    {
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.AdrenalineSurge || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Finds the player nearest the enemy and looks them up by the same PlayerHealth
            // instance ID the monitor stores.
            PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
            if (ph == null)
            {
                return;
            }
            float t;
            if (Patch_AdrenalineSurge_Monitor.lastHit.TryGetValue(ph.GetInstanceID(), out t))
            {
                // Within 3 s of the last recorded drop, the boundary included, damage is scaled by
                // 1.3: 10 becomes 13.
                if ((Time.time - t) <= 3f)
                {
                    _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.3f));
                }
            }
        }
    }
}
