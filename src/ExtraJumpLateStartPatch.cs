using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Runs after PlayerController.LateStart and adjusts the extra jump count to the multiplied
    /// level.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "LateStart")]
    public class ExtraJumpLateStartPatch
    {
        /// <summary>
        /// Drains the original coroutine first so JumpExtra already holds the game's count.
        /// </summary>
        static IEnumerator Postfix(IEnumerator original, PlayerController __instance)
        {
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                yield break;

            string steamId = SemiFunc.PlayerGetSteamID(__instance.playerAvatarScript);
            if (StatsManager.instance.playerUpgradeExtraJump.ContainsKey(steamId))
            {
                // Get the extra jump level of the player
                int extraJumpLevel = StatsManager.instance.playerUpgradeExtraJump[steamId];
                
                // Calculate original bonus (without multiplier)
                int originalBonus = extraJumpLevel;
                
                // Jump count granted by the original level
                int originalJumpCount = originalBonus;
                
                // Calculate modified bonus (with multiplier)
                int modifiedBonus = Mathf.FloorToInt(extraJumpLevel * REPOConfig.GlobalUpgradesMultiplier.Value * (REPOEventManager.TripledUpgrades ? 3f : 1f));
                
                // Calculate the difference to apply on top of the original jump count
                int difference = modifiedBonus - originalJumpCount;
                
                Debug.Log($"[REPOConomyPlus] Extra Jump for {steamId}: upgrade level {extraJumpLevel}, original bonus +{originalBonus} jumps, modified bonus +{modifiedBonus} jumps, difference {difference} (multiplier {REPOConfig.GlobalUpgradesMultiplier.Value})");
                
                // Use reflection to modify the private JumpExtra field
                int currentJumpExtra = ReflectionH.GetJumpExtra(__instance);
                
                // Adds to the current value rather than setting it, so the game's base count is
                // kept.
                ReflectionH.SetJumpExtra(__instance, currentJumpExtra + difference);
            }
        }
    }
}
