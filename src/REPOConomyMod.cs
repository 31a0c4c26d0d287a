/*
 * Rescales player upgrades by a configured multiplier through Harmony patches on game methods.
 * Prefixes on the PunManager "RightAway" methods run before the game applies an upgrade of value
 * levels. Each reads the player's level from StatsManager, works out the scaled total before and
 * after, and writes the stat as its current value minus the unscaled step plus the scaled
 * difference, using ReflectionHelper for private fields. Postfixes on PhysGrabber.LateStart and
 * PlayerTumble.SetupDone instead derive grab, throw, range and tumble launch from the stored level
 * when those components start, and also triple them while REPOEventManager.TripledUpgrades is set.
 * Every patch reads REPOConfig.GlobalUpgradesMultiplier when it runs, so a changed multiplier
 * affects only later upgrades and later starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using REPOConomyMod;

namespace REPOConomyMod
{
    // ===================================================================
    // UPGRADE MULTIPLIER (applies to player upgrades)
    // ===================================================================

    // 1. Extra Jump upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateExtraJumpRightAway")]
    public class ExtraJumpPatch
    {
        /// <summary>
        /// The prefix returns void, so the game method always runs after it; value is taken by ref
        /// but never reassigned, so the game method receives the same level count it would without
        /// the patch.
        /// </summary>
        static void Prefix(string _steamID, ref int value)
        {
            // At a multiplier of exactly 1 the scaled difference equals the unscaled step, so the
            // write below would leave the field as it was; returning early skips that work. The
            // comparison is exact, so 1.0001 takes the full path.
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            // Only the local player's upgrade is adjusted, since the field written below lives on
            // PlayerController.instance, a single shared controller rather than this avatar's own
            // component.
            if (avatar == SemiFunc.PlayerAvatarLocal())
            {
                // The level is read before the game method runs, so it is the level before this
                // upgrade; a player with no entry counts as level 0.
                int currentLevel = StatsManager.instance.playerUpgradeExtraJump.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeExtraJump[_steamID] : 0;
                // Both totals are floored before subtracting, so diff follows the rounded totals:
                // with multiplier 1.5, level 1 and value 1, oldTotal is floor(1.5) = 1, newTotal
                // is floor(3.0) = 3, and diff is 2.
                int oldTotal = Mathf.FloorToInt(currentLevel * REPOConfig.GlobalUpgradesMultiplier.Value);
                int newTotal = Mathf.FloorToInt((currentLevel + value) * REPOConfig.GlobalUpgradesMultiplier.Value);
                int diff = newTotal - oldTotal;

                Debug.Log($"[REPOConomyPlus] Extra Jump upgrade for {_steamID}: current level {currentLevel}, adding {value} levels, current total {oldTotal}, new total {newTotal}, difference +{diff} jumps (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                // Continuing the example, JumpExtra becomes its current value minus 1 plus 2, one
                // above what it held before the prefix.
                int reversedOriginalDelta = value;
                int currentJump = ReflectionHelper.GetJumpExtra(PlayerController.instance);
                ReflectionHelper.SetJumpExtra(PlayerController.instance, currentJump - reversedOriginalDelta + diff);
            }
        }
    }

    // 2. Health upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateHealthRightAway")]
    public class HealthPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            // Unlike jump, stamina and speed, health is adjusted for any avatar found, because it
            // writes that avatar's own playerHealth; an unknown Steam ID skips the change.
            if (avatar != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeHealth.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeHealth[_steamID] : 0;
                // Twenty health per level, scaled without rounding: with multiplier 1.5, level 0
                // and value 1, oldHP is 0, newHP is 30 and diffHP is 30.
                float oldHP = (currentLevel * 20) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newHP = ((currentLevel + value) * 20) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diffHP = newHP - oldHP;

                Debug.Log($"[REPOConomyPlus] Health upgrade for {_steamID}: current level {currentLevel}, adding {value} levels, difference +{diffHP} HP (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                // In that example the step is 20, so maxHealth moves to ten above its pre-prefix
                // value. The int cast truncates the float sum, so with multiplier 1.33 a diffHP of
                // 26.6 on 100 gives 106.
                int reversedOriginalDelta = 20 * value;
                int currentMaxHP = ReflectionHelper.GetMaxHealth(avatar.playerHealth);
                ReflectionHelper.SetMaxHealth(avatar.playerHealth, (int)(currentMaxHP - reversedOriginalDelta + diffHP));
                // Healing happens only for the local avatar and only when levels are added, so a
                // zero or negative value never heals; the amount is the gap between scaled and
                // unscaled step, 10 in the example.
                if (avatar == SemiFunc.PlayerAvatarLocal() && value >= 0)
                {
                    avatar.playerHealth.Heal((int)(diffHP - reversedOriginalDelta), false);
                }
            }
        }
    }

    // 3. Stamina (Energy) upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateEnergyRightAway")]
    public class StaminaPunPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar == SemiFunc.PlayerAvatarLocal())
            {
                int currentLevel = StatsManager.instance.playerUpgradeStamina.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeStamina[_steamID] : 0;
                // Ten energy per level: with level 2, value 1 and multiplier 2, old is 40, new is
                // 60 and diffEnergy is 20.
                float oldEnergy = (currentLevel * 10) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newEnergy = ((currentLevel + value) * 10) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diffEnergy = newEnergy - oldEnergy;

                Debug.Log($"[REPOConomyPlus] Stamina upgrade for {_steamID}: current level {currentLevel}, adding {value} levels, current total {oldEnergy}, new total {newEnergy}, difference +{diffEnergy} energy (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                // The step is 10, so EnergyStart ends 10 above its pre-prefix value in that
                // example.
                float reversedOriginalDelta = 10 * value;
                PlayerController.instance.EnergyStart = PlayerController.instance.EnergyStart - reversedOriginalDelta + diffEnergy;
                // Current energy is set to the new maximum at once, whatever it was before, so a
                // drained player is refilled.
                PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart;
            }
        }
    }

    // 4. Speed (Sprint Speed) upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateSprintSpeedRightAway")]
    public class SpeedPunPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar == SemiFunc.PlayerAvatarLocal())
            {
                int currentLevel = StatsManager.instance.playerUpgradeSpeed.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeSpeed[_steamID] : 0;
                // One speed unit per level: with multiplier 2 and value 1, diffSpeed is 2 and the
                // step is 1.
                float oldSpeed = (currentLevel * 1) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newSpeed = ((currentLevel + value) * 1) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diffSpeed = newSpeed - oldSpeed;

                Debug.Log($"[REPOConomyPlus] Speed upgrade for {_steamID}: current level {currentLevel}, adding {value} levels, difference +{diffSpeed} speed (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                float reversedOriginalDelta = value * 1f;
                // The same net change goes into SprintSpeed, SprintSpeedUpgrades and the private
                // playerOriginalSprintSpeed so the three stay in step; in the example each rises
                // by 1.
                PlayerController.instance.SprintSpeed = PlayerController.instance.SprintSpeed - reversedOriginalDelta + diffSpeed;
                PlayerController.instance.SprintSpeedUpgrades = PlayerController.instance.SprintSpeedUpgrades - reversedOriginalDelta + diffSpeed;

                float currentOriginal = ReflectionHelper.GetPlayerOriginalSprintSpeed(PlayerController.instance);
                ReflectionHelper.SetPlayerOriginalSprintSpeed(PlayerController.instance, currentOriginal - reversedOriginalDelta + diffSpeed);
            }
        }
    }

    // 5. Grab Strength, Throw Strength and Grab Range on start
    [HarmonyPatch(typeof(PhysGrabber), "LateStart")]
    public class PhysGrabberPatch
    {
        /// <summary>
        /// A pass-through postfix: Harmony passes in the enumerator LateStart returned and uses the
        /// one returned here in its place, so the code below runs inside the same coroutine.
        /// </summary>
        static IEnumerator Postfix(IEnumerator original, PhysGrabber __instance)
        {
            // The game's coroutine is drained first, forwarding each yielded value, so the bonuses
            // are added only once its own setup has finished.
            while (original.MoveNext())
                yield return original.Current;

            // Outside a level, arena, shop or lobby the coroutine ends here with no stat changed.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                yield break;

            if (__instance.playerAvatar != null)
            {
                string steamID = SemiFunc.PlayerGetSteamID(__instance.playerAvatar);
                // Each stat is touched only if the player has an entry for it; a missing entry
                // leaves the value as the game set it.
                if (StatsManager.instance.playerUpgradeStrength.ContainsKey(steamID))
                {
                    int level = StatsManager.instance.playerUpgradeStrength[steamID];
                    float originalBonus = level * 0.2f;
                    // Unlike the real-time prefixes, there is no early exit at multiplier 1 and a
                    // factor of 3 applies under TripledUpgrades. Level 3, multiplier 2, no triple:
                    // original 0.6, modified 1.2, diff 0.6; with the triple, modified is 3.6 and
                    // diff 3.0.
                    float modifiedBonus = level * 0.2f * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                    float diff = modifiedBonus - originalBonus;

                    Debug.Log($"[REPOConomyPlus] Grab Strength for {steamID}: original bonus +{originalBonus} strength, modified bonus +{modifiedBonus} strength (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                    // Only the difference is added, so the field keeps whatever the game set and
                    // gains the extra; at multiplier 1 without the triple, diff is 0.
                    __instance.grabStrength += diff;
                }
                if (StatsManager.instance.playerUpgradeThrow.ContainsKey(steamID))
                {
                    int level = StatsManager.instance.playerUpgradeThrow[steamID];
                    // Throw uses 0.3 per level with the same scaling and triple factor.
                    float originalBonus = level * 0.3f;
                    float modifiedBonus = level * 0.3f * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                    float diff = modifiedBonus - originalBonus;

                    Debug.Log($"[REPOConomyPlus] Throw Strength for {steamID}: original bonus +{originalBonus} strength, modified bonus +{modifiedBonus} strength (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                    __instance.throwStrength += diff;
                }
                if (StatsManager.instance.playerUpgradeRange.ContainsKey(steamID))
                {
                    int level = StatsManager.instance.playerUpgradeRange[steamID];
                    // Range uses 1 per level with the same scaling and triple factor.
                    float originalBonus = level * 1.0f;
                    float modifiedBonus = level * 1.0f * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f);
                    float diff = modifiedBonus - originalBonus;

                    Debug.Log($"[REPOConomyPlus] Grab Range for {steamID}: original bonus +{originalBonus} range, modified bonus +{modifiedBonus} range (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                    __instance.grabRange += diff;
                }
            }
        }
    }

    // ===================================================================
    // REAL-TIME UPDATE PATCHES FOR GRAB STRENGTH, THROW STRENGTH, AND GRAB RANGE
    // ===================================================================

    [HarmonyPatch(typeof(PunManager), "UpdateGrabStrengthRightAway")]
    public class GrabStrengthPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            // The null-conditional skips both an unknown Steam ID and an avatar without a grabber;
            // any player qualifies, not only the local one.
            if (avatar?.physGrabber != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeStrength.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeStrength[_steamID] : 0;
                // Level 2, value 1, multiplier 2: oldBonus 0.8, newBonus 1.2, diff 0.4; the step
                // is 0.2, so grabStrength ends 0.2 above its pre-prefix value. These real-time
                // prefixes apply no triple factor.
                float oldBonus = (currentLevel * 0.2f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newBonus = ((currentLevel + value) * 0.2f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newBonus - oldBonus;

                Debug.Log($"[REPOConomyPlus] Grab Strength upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = 0.2f * value;
                avatar.physGrabber.grabStrength = avatar.physGrabber.grabStrength - reversedOriginalDelta + diff;
            }
        }
    }

    /// <summary>
    /// Throw strength repeats the grab strength prefix with 0.3 per level.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "UpdateThrowStrengthRightAway")]
    public class ThrowStrengthPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar?.physGrabber != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeThrow.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeThrow[_steamID] : 0;
                float oldBonus = (currentLevel * 0.3f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newBonus = ((currentLevel + value) * 0.3f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newBonus - oldBonus;

                Debug.Log($"[REPOConomyPlus] Throw Strength upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = 0.3f * value;
                avatar.physGrabber.throwStrength = avatar.physGrabber.throwStrength - reversedOriginalDelta + diff;
            }
        }
    }

    /// <summary>
    /// Grab range repeats the same prefix with 1 per level, so the int value itself is the step.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "UpdateGrabRangeRightAway")]
    public class GrabRangePatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar?.physGrabber != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeRange.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeRange[_steamID] : 0;
                float oldBonus = (currentLevel * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newBonus = ((currentLevel + value) * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newBonus - oldBonus;

                Debug.Log($"[REPOConomyPlus] Grab Range upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = value;
                avatar.physGrabber.grabRange = avatar.physGrabber.grabRange - reversedOriginalDelta + diff;
            }
        }
    }

    // 6. Tumble (Launch) upgrade on setup
    [HarmonyPatch(typeof(PlayerTumble), "SetupDone")]
    public class PlayerTumblePatch
    {
        static void Postfix(PlayerTumble __instance)
        {
            // The same run-state gate as the grabber postfix; elsewhere nothing is changed.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                return;

            if (__instance.playerAvatar != null)
            {
                string steamID = SemiFunc.PlayerGetSteamID(__instance.playerAvatar);
                if (StatsManager.instance.playerUpgradeLaunch.ContainsKey(steamID))
                {
                    int level = StatsManager.instance.playerUpgradeLaunch[steamID];
                    // tumbleLaunch is overwritten outright, not shifted by a difference, and
                    // floored: level 3 at multiplier 1.5 gives floor(4.5) = 4, or floor(13.5) = 13
                    // with the triple. With multiplier 1 and no triple it writes the level itself.
                    int modifiedValue = Mathf.FloorToInt(level * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f));

                    Debug.Log($"[REPOConomyPlus] Tumble Launch for {steamID}: upgrade level {level}, original value {level}, modified value {modifiedValue} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                    ReflectionHelper.SetTumbleLaunch(__instance, modifiedValue);
                }
            }
        }
    }

    // 7. Tumble Launch (real-time)
    [HarmonyPatch(typeof(PunManager), "UpdateTumbleLaunchRightAway")]
    public class TumbleLaunchPatch
    {
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            // GetPlayerTumble returns null for a null avatar, so this one check covers both an
            // unknown Steam ID and a missing tumble field value.
            var tumble = ReflectionHelper.GetPlayerTumble(avatar);
            if (tumble != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeLaunch.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeLaunch[_steamID] : 0;
                // Floored like the jump prefix: multiplier 1.5, level 2, value 1 gives floor(3.0)
                // = 3 and floor(4.5) = 4, so diff is 1 and, with a step of 1, the prefix leaves
                // tumbleLaunch where it was.
                int oldTotal = Mathf.FloorToInt(currentLevel * REPOConfig.GlobalUpgradesMultiplier.Value);
                int newTotal = Mathf.FloorToInt((currentLevel + value) * REPOConfig.GlobalUpgradesMultiplier.Value);
                int diff = newTotal - oldTotal;

                Debug.Log($"[REPOConomyPlus] Tumble Launch upgrade for {_steamID}: current level {currentLevel}, adding {value} levels, current total {oldTotal}, new total {newTotal}, difference +{diff} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");

                int reversedOriginalDelta = value;
                int currentLaunch = ReflectionHelper.GetTumbleLaunch(tumble);
                ReflectionHelper.SetTumbleLaunch(tumble, currentLaunch - reversedOriginalDelta + diff);
            }
        }
    }

    // 8. Tumble Climb upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateTumbleClimbRightAway")]
    public class TumbleClimbPatch
    {
        /// <summary>
        /// Tumble climb, wings, death head battery and crouch rest share one shape: any avatar
        /// found, one unit per level, no rounding, and a float field on PlayerAvatar read and
        /// written through ReflectionHelper.
        /// </summary>
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeTumbleClimb.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeTumbleClimb[_steamID] : 0;
                float oldVal = (currentLevel * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newVal = ((currentLevel + value) * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                // With multiplier 0.5, level 1 and value 1, oldVal is 0.5, newVal 1.0 and diff
                // 0.5; with a step of 1 the field drops by 0.5 before the game method runs.
                float diff = newVal - oldVal;

                Debug.Log($"[REPOConomyPlus] Tumble Climb upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = value * 1.0f;
                float current = ReflectionHelper.GetUpgradeTumbleClimb(avatar);
                ReflectionHelper.SetUpgradeTumbleClimb(avatar, current - reversedOriginalDelta + diff);
            }
        }
    }

    // 9. Tumble Wings upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateTumbleWingsRightAway")]
    public class TumbleWingsPatch
    {
        /// <summary>
        /// Same one-unit-per-level prefix as tumble climb, for the wings field.
        /// </summary>
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeTumbleWings.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeTumbleWings[_steamID] : 0;
                float oldVal = (currentLevel * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newVal = ((currentLevel + value) * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newVal - oldVal;

                Debug.Log($"[REPOConomyPlus] Tumble Wings upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = value * 1.0f;
                float current = ReflectionHelper.GetUpgradeTumbleWings(avatar);
                ReflectionHelper.SetUpgradeTumbleWings(avatar, current - reversedOriginalDelta + diff);
            }
        }
    }

    // 10. Death Head Battery upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateDeathHeadBatteryRightAway")]
    public class DeathHeadBatteryPatch
    {
        /// <summary>
        /// Same one-unit-per-level prefix as tumble climb, for the death head battery field.
        /// </summary>
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeDeathHeadBattery.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeDeathHeadBattery[_steamID] : 0;
                float oldVal = (currentLevel * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newVal = ((currentLevel + value) * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newVal - oldVal;

                Debug.Log($"[REPOConomyPlus] Death Head Battery upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = value * 1.0f;
                float current = ReflectionHelper.GetUpgradeDeathHeadBattery(avatar);
                ReflectionHelper.SetUpgradeDeathHeadBattery(avatar, current - reversedOriginalDelta + diff);
            }
        }
    }

    // 11. Crouch Rest upgrade
    [HarmonyPatch(typeof(PunManager), "UpdateCrouchRestRightAway")]
    public class CrouchRestPatch
    {
        /// <summary>
        /// Same one-unit-per-level prefix as tumble climb, for the crouch rest field.
        /// </summary>
        static void Prefix(string _steamID, ref int value)
        {
            if (REPOConfig.GlobalUpgradesMultiplier.Value == 1f) return;
            var avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
            if (avatar != null)
            {
                int currentLevel = StatsManager.instance.playerUpgradeCrouchRest.ContainsKey(_steamID) ? StatsManager.instance.playerUpgradeCrouchRest[_steamID] : 0;
                float oldVal = (currentLevel * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float newVal = ((currentLevel + value) * 1.0f) * REPOConfig.GlobalUpgradesMultiplier.Value;
                float diff = newVal - oldVal;

                Debug.Log($"[REPOConomyPlus] Crouch Rest upgrade for {_steamID}: difference +{diff}");
                float reversedOriginalDelta = value * 1.0f;
                float current = ReflectionHelper.GetUpgradeCrouchRest(avatar);
                // A negative value gives a negative diff, so with a multiplier above 1 the field
                // falls by more than the step.
                ReflectionHelper.SetUpgradeCrouchRest(avatar, current - reversedOriginalDelta + diff);
            }
        }
    }

}
