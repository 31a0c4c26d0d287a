/*
 * Drops an explosive grenade item onto the truck when a level finishes generating and any of the
 * four explosive events is active. Only the master client or singleplayer spawns it, at a position
 * taken from TruckScreenText. Singleplayer loads the prefab from Resources; other modes create it
 * as a Photon room object.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// Спавнит гренаду над грузовиком при генерации уровня для explosive событий.
    /// Один раз за уровень.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    public static class Patch_SpawnGrenadeAboveTruck
    {
        private static void Postfix()
        {
            if (!(REPOEventManager.ExplosiveValuables || REPOEventManager.ExplosiveTumble ||
                REPOEventManager.KamikazeEnemies || REPOEventManager.ExplosiveThrowValuables)) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            try
            {
                TruckScreenText truckText = TruckScreenText.instance;
                if (truckText != null)
                {
                    Vector3 truckPos = truckText.transform.position;
                    // The grenade appears a short distance above the truck screen and falls onto the
                    // truck.
                    Vector3 spawnPos = truckPos + Vector3.up * 2f;

                    // Any gameMode other than 0 takes the Photon path below.
                    if (GameManager.instance.gameMode == 0) // Singleplayer
                    {
                        GameObject prefab = Resources.Load<GameObject>("Items/Item Grenade Explosive");
                        if (prefab != null)
                        {
                            UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                        }
                        else
                        {
                            REPOConomyPlugin.Logger.LogWarning("[SpawnGrenade] Grenade prefab not found in Resources");
                        }
                    }
                    else
                    {
                        // InstantiateRoomObject creates a room-owned object that appears on every
                        // client. Photon allows it only from the master client, which the earlier
                        // check ensures in multiplayer.
                        PhotonNetwork.InstantiateRoomObject("Items/Item Grenade Explosive", spawnPos, Quaternion.identity, 0, null);
                    }
                }
                else
                {
                    REPOConomyPlugin.Logger.LogWarning("[SpawnGrenade] TruckScreenText.instance is null");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the GenerateDone postfix does not throw.
                REPOConomyPlugin.Logger.LogError($"[SpawnGrenade] Error: {ex.Message}");
            }
        }
    }
}
