/*
 * While the PitImmunity event flag is on during a level, a HurtCollider PlayerHurt prefix replaces
 * death-pit damage to a player with a tumble and an upward launch. A per-player cooldown keyed by
 * instance ID stops one fall from launching the player again within a second, and Reset clears
 * those cooldowns.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    public static class Patch_PitImmunity_Player
    {
        /// <summary>
        /// Maps a player's instance ID to the Time.time before which pit contacts are ignored.
        /// </summary>
        private static Dictionary<int, float> playerPitCooldowns = new Dictionary<int, float>();

        public static void Reset()
        {
            playerPitCooldowns.Clear();
        }

        [HarmonyPrefix]
        private static bool Prefix(HurtCollider __instance, PlayerAvatar _player)
        {
            if (!REPOEventManager.PitImmunity || !__instance.deathPit || !_player) return true;
            if (!SemiFunc.RunIsLevel()) return true; 

            try
            {
                int playerID = _player.GetInstanceID();
                // During the one-second window the pit hit is swallowed without a second launch.
                if (playerPitCooldowns.TryGetValue(playerID, out float nextAllowed) && Time.time < nextAllowed)
                {
                    return false;
                }

                PlayerTumble tumble = ReflectionHelper.GetPlayerTumble(_player);
                if (tumble != null)
                {
                    // A player launched at Time.time 12.0 skips any further pit hits until 13.0.
                    playerPitCooldowns[playerID] = Time.time + 1.0f;

                    tumble.TumbleRequest(true, false);
                    
                    // Mostly straight up at 60, with a random offset of up to 10 in any direction.
                    Vector3 pushUp = Vector3.up * 60f + UnityEngine.Random.insideUnitSphere * 10f; 
                    
                    tumble.TumbleForce(pushUp);
                    tumble.TumbleTorque(UnityEngine.Random.insideUnitSphere * 15f);
                    
                    PhysGrabObject phys = _player.GetComponent<PhysGrabObject>();
                    if (phys != null)
                    {
                        phys.DeathPitEffectCreate();
                    }
                    REPOConomyPlugin.Logger.LogInfo("[PitImmunity] 🚀 Launched");
                }
                // The original is skipped even when no PlayerTumble was found.
                return false; 
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[PitImmunity] Error: " + ex.Message);
                // On an error the original PlayerHurt runs, so the pit acts normally.
                return true;
            }
        }
    }
}
