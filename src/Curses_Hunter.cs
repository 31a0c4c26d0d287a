/*
 * Hooks the game's damage, healing and update methods through Harmony patches to apply curse
 * effects, each gated on its own REPOEventManager flag and on SemiFunc.RunIsLevel(). Prefixes on
 * EnemyHealth.Hurt scale or cancel damage dealt to enemies, prefixes on PlayerHealth.Hurt scale
 * damage taken, and postfixes react after a hit has landed. Several patches share a target method,
 * so when several flags are on, their changes to the same damage value stack. Per-player and
 * per-enemy state lives in static collections keyed by Unity instance IDs and is emptied by each
 * class's Reset method. Heal blocking works by returning false from a Heal prefix, which makes
 * Harmony skip the original call.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod
{
    // T003 Brawler: +40% damage to enemies when a player is within 4m
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Brawler
    {
        /// <summary>
        /// Squared 4 m radius, compared against sqrMagnitude so no square root is taken per player.
        /// </summary>
        const float RANGE_SQR = 16f;
        /// <summary>
        /// Runs before EnemyHealth.Hurt and rewrites the damage argument in place; the boost
        /// applies once per hit no matter how many players are in range.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.Brawler || !SemiFunc.RunIsLevel())
            {
                return;
            }

            GameDirector gameDirector = GameDirector.instance;
            if (gameDirector == null || gameDirector.PlayerList == null)
            {
                return;
            }

            // Distance is measured from the hurt enemy's transform, so any player close to it
            // qualifies, not only the one attacking.
            Vector3 pos = __instance.transform.position;
            foreach (PlayerAvatar player in gameDirector.PlayerList)
            {
                if (player == null)
                {
                    continue;
                }
                if ((player.transform.position - pos).sqrMagnitude <= RANGE_SQR)
                {
                    // Example: 10 becomes 14; the floor of 1 keeps a small hit from rounding down
                    // to zero.
                    _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 1.4f));
                    // Returning on the first match stops the multiplier from being applied again
                    // for a second nearby player.
                    return;
                }
            }
        }
    }

    // T004 Toughened: -25% damage taken
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Toughened
    {
        /// <summary>
        /// The hurtByHeal default must match the original parameter so Harmony binds it; hits
        /// flagged as coming from healing are left alone.
        /// </summary>
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.Toughened || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Example: 20 becomes 15; 1 becomes 0.75, which rounds to 1 and stays 1.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 0.75f));
        }
    }

    // T005 Frailty: healing items have no effect
    [HarmonyPatch(typeof(PlayerHealth), "Heal")]
    public static class Patch_Frailty
    {
        /// <summary>
        /// Returning false makes Harmony skip PlayerHealth.Heal entirely while the curse is active,
        /// so every heal routed through that method is cancelled, whatever its source.
        /// </summary>
        static bool Prefix()
        {
            if (!REPOEventManager.Frailty || !SemiFunc.RunIsLevel())
            {
                return true;
            }
            return false;
        }
    }

    // T006 Feeble: -60% damage outgoing
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Feeble
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Feeble || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Example: 10 becomes 4; a 1-damage hit gives 0.4, rounds to 0, and is raised back to
            // 1 by the floor.
            _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.4f));
        }
    }

    // T007 Glass Jaw: every 4th hit taken doubles damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_GlassJaw
    {
        /// <summary>
        /// Hit counts keyed by PlayerHealth instance ID; they persist across hits until Reset
        /// clears them.
        /// </summary>
        static Dictionary<int, int> hits = new Dictionary<int, int>();
        public static void Reset()
        {
            hits.Clear();
        }

        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.GlassJaw || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Zero or negative damage returns before counting, so only real hits advance the
            // four-hit cycle.
            if (damage <= 0)
            {
                return;
            }
            int id = __instance.GetInstanceID();
            int n;
            // TryGetValue leaves n at 0 for an unseen player, so that player's first hit stores 1.
            hits.TryGetValue(id, out n);
            n++;
            hits[id] = n;
            // Hits 4, 8, 12 and so on are doubled; for example, a fourth hit of 7 deals 14.
            if (n % 4 == 0)
            {
                damage = Mathf.Max(1, damage * 2);
            }
        }
    }

    // T008 Pain Amplifier: every hit taken deals at least 10 damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_PainAmplifier
    {
        /// <summary>
        /// Example: a 3-damage hit becomes 10, a 25-damage hit is untouched, and 0 damage stays 0
        /// because only values from 1 to 9 are raised.
        /// </summary>
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.PainAmplifier || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            if (damage > 0 && damage < 10)
            {
                damage = 10;
            }
        }
    }

    // T009 Adrenaline Crash: kills deal 5 damage to the nearest player
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_AdrenalineCrash
    {
        /// <summary>
        /// Reflection handle for the private healthCurrent field, resolved once when the class
        /// initialises.
        /// </summary>
        static System.Reflection.FieldInfo FI_healthCurrent = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        /// <summary>
        /// IDs of enemies already treated as killed, so later Hurt calls on a dead enemy do not
        /// punish the player again.
        /// </summary>
        static HashSet<int> counted = new HashSet<int>();
        public static void Reset()
        {
            counted.Clear();
        }

        /// <summary>
        /// Runs after EnemyHealth.Hurt, so healthCurrent already reflects this hit.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.AdrenalineCrash || !SemiFunc.RunIsLevel())
            {
                return;
            }
            try
            {
                // An enemy still above zero health is not a kill.
                if ((int)FI_healthCurrent.GetValue(__instance) > 0)
                {
                    return;
                }
                int id = __instance.GetInstanceID();
                if (counted.Contains(id))
                {
                    return;
                }
                counted.Add(id);
                // The nearest player to the dead enemy takes the 5 damage, who is not necessarily
                // the one who landed the blow.
                PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph != null)
                {
                    ph.HurtOther(5, Vector3.zero, false);
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; the hit itself proceeds normally.
                REPOConomyPlugin.Logger.LogError("[AdrenalineCrash] " + ex.Message);
            }
        }
    }

    // T010 Exhausted: start with no energy (continuous zeroing)
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_Exhausted
    {
        /// <summary>
        /// Runs after every PlayerController.Update, overriding whatever energy the original update
        /// just produced, each frame.
        /// </summary>
        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.Exhausted || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Only the local player's controller is drained; other instances are skipped.
            if (__instance != PlayerController.instance)
            {
                return;
            }
            __instance.EnergyCurrent = 0f;
        }
    }

    // T011 Recoil Strikes: attacks that hit deal 5 damage to you
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_RecoilStrikes
    {
        /// <summary>
        /// Separate reflection handle for healthCurrent, the same field the kill-based patches
        /// read.
        /// </summary>
        static System.Reflection.FieldInfo FI_healthCurrent = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        static void Postfix(EnemyHealth __instance)
        {
            if (!REPOEventManager.RecoilStrikes || !SemiFunc.RunIsLevel())
            {
                return;
            }
            try
            {
                // A hit that kills leaves healthCurrent at zero or below and causes no recoil, so
                // killing blows are exempt.
                if ((int)FI_healthCurrent.GetValue(__instance) <= 0)
                {
                    return;
                }
                // Recoil lands on whoever is nearest the enemy, which may not be the attacker.
                PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
                if (ph != null)
                {
                    ph.HurtOther(5, Vector3.zero, false);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[RecoilStrikes] " + ex.Message);
            }
        }
    }

    // T012 Vulnerable: +150% damage taken
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_Vulnerable
    {
        static void Prefix(ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.Vulnerable || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Example: 10 becomes 25 and 4 becomes 10.
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * 2.5f));
        }
    }

    // T013 Soul Drain: proximity life drain
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_SoulDrain
    {
        /// <summary>
        /// Squared 5 m drain radius.
        /// </summary>
        const float RANGE_SQR = 25f;
        /// <summary>
        /// Seconds accumulated since the last drain tick, held in one static field for the whole
        /// game.
        /// </summary>
        static float timer;

        static System.Reflection.FieldInfo FI_Enemy = HarmonyLib.AccessTools.Field(typeof(EnemyParent), "Enemy");
        static System.Reflection.FieldInfo FI_Enemy_Health = HarmonyLib.AccessTools.Field(typeof(Enemy), "Health");
        static System.Reflection.FieldInfo FI_Enemy_HasHealth = HarmonyLib.AccessTools.Field(typeof(Enemy), "HasHealth");
        static System.Reflection.FieldInfo FI_enemyHealthCurrent = HarmonyLib.AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        static System.Reflection.FieldInfo FI_playerHealth = HarmonyLib.AccessTools.Field(typeof(PlayerHealth), "health");
        public static void Reset()
        {
            timer = 0f;
        }

        /// <summary>
        /// Hooked onto EnemyDirector.Update, so the drain timer advances only while that update
        /// runs.
        /// </summary>
        static void Postfix()
        {
            if (!REPOEventManager.SoulDrain || !SemiFunc.RunIsLevel())
            {
                return;
            }
            timer += Time.deltaTime;
            if (timer < 1f)
            {
                return;
            }
            // Subtracting one second instead of zeroing keeps the remainder: frames summing to
            // 1.03 s leave 0.03 s toward the next tick. The tick is used up even if the body below
            // returns early or throws.
            timer -= 1f;
            try
            {
                PlayerController localController = PlayerController.instance;
                if (localController == null || localController.playerAvatarScript == null)
                {
                    return;
                }
                // Only the local player's health is drained.
                PlayerHealth localHealth = localController.playerAvatarScript.GetComponent<PlayerHealth>();
                if (localHealth == null)
                {
                    return;
                }
                int curHealth = (int)FI_playerHealth.GetValue(localHealth);
                // At 1 HP or less no drain happens, so this curse never kills on its own.
                if (curHealth <= 1)
                {
                    return;
                }
                EnemyDirector director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null)
                {
                    return;
                }
                Vector3 pos = localController.transform.position;
                foreach (EnemyParent parent in director.enemiesSpawned)
                {
                    if (parent == null)
                    {
                        continue;
                    }
                    Enemy enemy = FI_Enemy.GetValue(parent) as Enemy;
                    if (enemy == null || enemy.CenterTransform == null)
                    {
                        continue;
                    }
                    // Enemies without health, or already dead, do not count as drainers.
                    if (!(bool)FI_Enemy_HasHealth.GetValue(enemy))
                    {
                        continue;
                    }
                    EnemyHealth eh = FI_Enemy_Health.GetValue(enemy) as EnemyHealth;
                    if (eh == null || (int)FI_enemyHealthCurrent.GetValue(eh) <= 0)
                    {
                        continue;
                    }
                    if ((enemy.CenterTransform.position - pos).sqrMagnitude <= RANGE_SQR)
                    {
                        // Health is written straight to the private field, bypassing
                        // PlayerHealth.Hurt, so none of the Hurt patches see this loss. The break
                        // limits the drain to 1 HP per tick however many enemies are in range; at
                        // 40 HP the player drops to 39.
                        FI_playerHealth.SetValue(localHealth, curHealth - 1);
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[SoulDrain] " + ex.Message);
            }
        }
    }

    // T014 Crippled: 30% miss chance vs enemies
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_Crippled
    {
        static void Prefix(ref int _damage)
        {
            if (!REPOEventManager.Crippled || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Random.value lies in the 0 to 1 range, so roughly 30% of hits are zeroed.
            if (Random.value < 0.3f)
            {
                _damage = 0;
            }
        }
    }

    // T015 Coward's Curse: -25% damage vs enemies at full health
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_CowardsCurse
    {
        /// <summary>
        /// EnemyRatio is read before the original Hurt runs, so it reflects health from before this
        /// hit.
        /// </summary>
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.CowardsCurse || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Example: an enemy with health 100 and healthCurrent 95 has a ratio of 0.95, so a
            // 20-damage hit becomes 15.
            if (LegendaryHealthUtil.EnemyRatio(__instance) >= 0.9f)
            {
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.75f));
            }
        }
    }

    // T016 Faint Heart: attacks deal 20% less damage while the nearest player is near full health
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_FaintHeart
    {
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.FaintHeart || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Checks the player nearest the enemy, not the attacker; if no player is found, the
            // damage is unchanged.
            PlayerHealth ph = PlayerHealthLookup.GetNearestPlayerHealth(__instance.transform.position);
            if (ph != null && PlayerHealthLookup.HealthRatio(ph) >= 0.9f)
            {
                // Example: 10 becomes 8.
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * 0.8f));
            }
        }
    }

    // T017 Slow Healing: all healing cut in half
    [HarmonyPatch(typeof(PlayerHealth), "Heal")]
    public static class Patch_SlowHealing
    {
        static void Prefix(ref int healAmount)
        {
            if (!REPOEventManager.SlowHealing || !SemiFunc.RunIsLevel())
            {
                return;
            }
            // Integer division: a heal of 7 gives 3 and a heal of 2 gives 1; a heal of 1 is left
            // as it is.
            if (healAmount > 1)
            {
                healAmount = Mathf.Max(1, healAmount / 2);
            }
        }
    }

    // T018 Sluggish Recovery: no healing for 15s after taking damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_SluggishRecovery_Track
    {
        /// <summary>
        /// Time.time of each player's latest non-heal hit, keyed by PlayerHealth instance ID;
        /// public because Patch_SluggishRecovery_Block reads it.
        /// </summary>
        public static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        public static void Reset()
        {
            lastHit.Clear();
        }

        /// <summary>
        /// As a postfix it records the time after Hurt has run, and it does so on every call,
        /// zero-damage ones included.
        /// </summary>
        static void Postfix(PlayerHealth __instance, bool hurtByHeal = false)
        {
            if (!REPOEventManager.SluggishRecovery || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            lastHit[__instance.GetInstanceID()] = Time.time;
        }
    }

    /// <summary>
    /// Reads Patch_SluggishRecovery_Track.lastHit to decide whether a heal may go through.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Heal")]
    public static class Patch_SluggishRecovery_Block
    {
        static bool Prefix(PlayerHealth __instance)
        {
            if (!REPOEventManager.SluggishRecovery || !SemiFunc.RunIsLevel())
            {
                return true;
            }
            float t;
            int id = __instance.GetInstanceID();
            // Example: after a hit at t=40, a heal at t=50 is skipped by returning false and a
            // heal at t=56 proceeds. A player never hit has no entry and heals normally.
            if (Patch_SluggishRecovery_Track.lastHit.TryGetValue(id, out t) && (Time.time - t) < 15f)
            {
                return false;
            }
            return true;
        }
    }

    // T019 Achilles Heel: first hit takes 2x damage
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    public static class Patch_AchillesHeel
    {
        /// <summary>
        /// Instance IDs of players whose first hit has already been doubled.
        /// </summary>
        static HashSet<int> used = new HashSet<int>();
        public static void Reset()
        {
            used.Clear();
        }

        static void Prefix(PlayerHealth __instance, ref int damage, bool hurtByHeal = false)
        {
            if (!REPOEventManager.AchillesHeel || !SemiFunc.RunIsLevel() || hurtByHeal)
            {
                return;
            }
            // Non-positive damage does not use up the doubled first hit.
            if (damage <= 0)
            {
                return;
            }
            int id = __instance.GetInstanceID();
            if (used.Contains(id))
            {
                return;
            }
            used.Add(id);
            // Example: a first hit of 12 deals 24; every later hit for that player is unchanged
            // until Reset.
            damage = Mathf.Max(1, damage * 2);
        }
    }

    // T020 Stage Fright: each extra enemy within 6m cuts damage dealt to enemies by 10%
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    public static class Patch_StageFright
    {
        /// <summary>
        /// Squared 6 m radius.
        /// </summary>
        const float RANGE_SQR = 36f;
        /// <summary>
        /// Reflection handle for the Enemy field on EnemyParent.
        /// </summary>
        static System.Reflection.FieldInfo FI_Enemy = HarmonyLib.AccessTools.Field(typeof(EnemyParent), "Enemy");
        static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            if (!REPOEventManager.StageFright || !SemiFunc.RunIsLevel())
            {
                return;
            }

            EnemyDirector director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
            {
                return;
            }

            Vector3 pos = __instance.transform.position;
            int near = 0;
            foreach (EnemyParent parent in director.enemiesSpawned)
            {
                if (parent == null)
                {
                    continue;
                }
                Enemy enemy = FI_Enemy.GetValue(parent) as Enemy;
                if (enemy == null || enemy.CenterTransform == null)
                {
                    continue;
                }
                // Distance runs from each enemy's CenterTransform to the hurt enemy's transform,
                // so the hurt enemy itself may be counted when its centre is in range.
                if ((enemy.CenterTransform.position - pos).sqrMagnitude <= RANGE_SQR)
                {
                    near++;
                }
            }

            // Subtracting one discounts one enemy from the count, and the clamp caps the penalty
            // at four extras, which is 40%. Example: 3 enemies nearby gives extra 2 and a factor
            // of 0.8, so 10 damage becomes 8; 9 enemies still give only 0.6.
            int extra = Mathf.Clamp(near - 1, 0, 4);
            if (extra > 0)
            {
                _damage = Mathf.Max(1, Mathf.RoundToInt(_damage * (1f - 0.10f * extra)));
            }
        }
    }
}
