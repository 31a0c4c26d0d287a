/*
 * While the PlayerRevival event is on inside a level, each player can revive once after dying. The
 * death postfix records the player's Steam ID in a static dictionary. The death head's Update
 * postfix watches for the local player's hotkey: in singleplayer it revives directly, and in
 * multiplayer it sends an RPC to the host. A helper component added to every PlayerAvatar receives
 * that RPC on the host, checks the host's own record and revives the avatar. Reset clears every
 * record.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Death")]
    public static class Patch_PlayerRevival_Death
    {
        /// <summary>
        /// A missing key means no death has been recorded and no revival is allowed; false means a
        /// revival is available; true means it has been used, and it stays true through later
        /// deaths.
        /// </summary>
        private static Dictionary<string, bool> playerHasRevived = new Dictionary<string, bool>();

        static void Postfix(PlayerHealth __instance)
        {
            if (!REPOEventManager.PlayerRevival || !SemiFunc.RunIsLevel()) return;

            try
            {
                var avatar = __instance.GetComponentInParent<PlayerAvatar>();
                if (avatar == null)
                {
                    REPOConomyPlugin.Logger.LogWarning("[PlayerRevival] PlayerAvatar not found");
                    return;
                }

                string steamID = (string)AccessTools.Field(typeof(PlayerAvatar), "steamID").GetValue(avatar);
                if (string.IsNullOrEmpty(steamID))
                {
                    REPOConomyPlugin.Logger.LogWarning("[PlayerRevival] SteamID is null");
                    return;
                }

                if (playerHasRevived.ContainsKey(steamID) && playerHasRevived[steamID])
                {
                    // Player already used revival
                    return;
                }

                // Recording false on a first death is what makes CanPlayerRevive return true for
                // this ID.
                playerHasRevived[steamID] = false;
                REPOConomyPlugin.Logger.LogInfo($"[PlayerRevival] Player {steamID} died, can revive once with hotkey");
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerRevival] Death Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public static void Reset()
        {
            playerHasRevived.Clear();
            REPOConomyPlugin.Logger.LogInfo("[PlayerRevival] Reset revival tracking");
        }

        /// <summary>
        /// Returns true only for an ID that a death recorded and that has not yet been marked; an
        /// empty ID, or one never seen dead, gets false.
        /// </summary>
        public static bool CanPlayerRevive(string steamID)
        {
            if (string.IsNullOrEmpty(steamID)) return false;
            return playerHasRevived.ContainsKey(steamID) && !playerHasRevived[steamID];
        }

        public static void MarkPlayerRevived(string steamID)
        {
            // Only IDs that are already recorded get marked; an unknown ID is ignored rather than
            // added.
            if (playerHasRevived.ContainsKey(steamID))
            {
                playerHasRevived[steamID] = true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerDeathHead), "Update")]
    public static class Patch_PlayerRevival_Input
    {
        static void Postfix(PlayerDeathHead __instance)
        {
            if (!REPOEventManager.PlayerRevival || !SemiFunc.RunIsLevel()) return;

            try
            {
                if (__instance.playerAvatar == null) return;
                
                bool isLocal = (bool)AccessTools.Field(typeof(PlayerAvatar), "isLocal").GetValue(__instance.playerAvatar);
                if (!isLocal) return;

                // The hotkey is read only after the death head's private triggered flag is set.
                bool triggered = (bool)AccessTools.Field(typeof(PlayerDeathHead), "triggered").GetValue(__instance);
                if (!triggered) return;

                string steamID = (string)AccessTools.Field(typeof(PlayerAvatar), "steamID").GetValue(__instance.playerAvatar);
                if (string.IsNullOrEmpty(steamID)) return;

                if (!Patch_PlayerRevival_Death.CanPlayerRevive(steamID)) return;

                // Check for hotkey
                if (Input.GetKeyDown(REPOConfig.PlayerRevivalHotkey.Value))
                {
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerRevival] ========== HOTKEY {REPOConfig.PlayerRevivalHotkey.Value} PRESSED ==========");
                    
                    if (SemiFunc.IsMultiplayer())
                    {
                        // CLIENT MODE: Request revival from host
                        var photonView = __instance.playerAvatar.GetComponent<PhotonView>();
                        // The request goes through the avatar's own PhotonView, so Photon calls
                        // PlayerRevivalRequestRPC on the host's copy of this same avatar, where
                        // the helper component lives. PUN fills in the PhotonMessageInfo parameter
                        // itself, so only the Steam ID is sent.
                        photonView.RPC("PlayerRevivalRequestRPC", RpcTarget.MasterClient, steamID);
                    }
                    else
                    {
                        // SINGLEPLAYER: Directly revive
                        __instance.playerAvatar.Revive(false);
                        Patch_PlayerRevival_Death.MarkPlayerRevived(steamID);
                    }
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerRevival] Revival requested for {steamID}");
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerRevival] Input Error: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }

    // Add RPC handler to PlayerAvatar
    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    public static class Patch_PlayerAvatar_AddRevivalRPC
    {
        static void Postfix(PlayerAvatar __instance)
        {
            // The check avoids adding a second helper when one is already present.
            var comp = __instance.GetComponent<PlayerRevivalHelper>();
            if (comp == null)
            {
                __instance.gameObject.AddComponent<PlayerRevivalHelper>();
            }
        }
    }

    // Helper component to handle RPC
    public class PlayerRevivalHelper : MonoBehaviourPunCallbacks
    {
        private PlayerAvatar playerAvatar;

        void Awake()
        {
            // The avatar is taken from the same GameObject, which the Start patch makes sure also
            // carries this helper.
            playerAvatar = GetComponent<PlayerAvatar>();
        }

        [PunRPC]
        public void PlayerRevivalRequestRPC(string steamID, PhotonMessageInfo info)
        {
            // Only the master client acts on the request; on any other receiver the call returns
            // at once.
            if (!SemiFunc.IsMasterClient()) return;

            REPOConomyPlugin.Logger.LogInfo($"[PlayerRevival] 📥 Host received revival request for {steamID} from {info.Sender.NickName}");

            if (!Patch_PlayerRevival_Death.CanPlayerRevive(steamID))
            {
                REPOConomyPlugin.Logger.LogWarning($"[PlayerRevival] Player {steamID} already used revival!");
                return;
            }

            string avatarSteamID = (string)AccessTools.Field(typeof(PlayerAvatar), "steamID").GetValue(playerAvatar);
            // The revival goes ahead only when the requested ID matches the avatar whose view
            // received the RPC, so a request cannot revive a different player.
            if (avatarSteamID != steamID)
            {
                REPOConomyPlugin.Logger.LogWarning($"[PlayerRevival] SteamID mismatch: {avatarSteamID} != {steamID}");
                return;
            }

            // Host revives the player
            playerAvatar.Revive(false);
            // The mark is written to the host's dictionary, which is the same one the host's check
            // at the top reads, so a second request for the same ID is refused there.
            Patch_PlayerRevival_Death.MarkPlayerRevived(steamID);
            REPOConomyPlugin.Logger.LogInfo($"[PlayerRevival] Host successfully revived player {steamID}");
        }
    }
}
