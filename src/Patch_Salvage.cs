/*
 * When a valuable is destroyed during a level with Salvage on, the host or single-player game
 * spawns a small enemy orb 0.4 units above where it was, unless the destroyed object is itself an
 * orb. IsEnemyOrb compares the object's name against the three orb prefab names from AssetManager.
 * The spawn uses plain Instantiate in single-player and a Photon room object in multiplayer.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    // Salvage (spawns a small enemy orb when a valuable is destroyed)
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    public static class Patch_Salvage
    {

        private static bool IsEnemyOrb(string objName)
        {
            AssetManager am = AssetManager.instance;
            if (am == null || string.IsNullOrEmpty(objName)) return false;

            // StartsWith rather than equality lets names carrying Unity's "(Clone)" suffix still
            // match, and the comparison ignores case.
            if (am.enemyValuableSmall != null && objName.StartsWith(am.enemyValuableSmall.name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (am.enemyValuableMedium != null && objName.StartsWith(am.enemyValuableMedium.name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return am.enemyValuableBig != null && objName.StartsWith(am.enemyValuableBig.name, StringComparison.OrdinalIgnoreCase);
        }

        private static void Postfix(PhysGrabObjectImpactDetector __instance)
        {
            if (!REPOEventManager.Salvage || !SemiFunc.RunIsLevel() || !__instance.isValuable) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            try
            {
                // Never salvage an orb into another orb.
                if (IsEnemyOrb(__instance.gameObject.name)) return;
                GameObject orb = AssetManager.instance != null ? AssetManager.instance.enemyValuableSmall : null;
                if (orb == null) return;
                PhysGrabObject pgo = __instance.GetComponent<PhysGrabObject>();
                Vector3 pos = (pgo != null ? pgo.midPoint : __instance.transform.position) + Vector3.up * 0.4f;
                if (!SemiFunc.IsMultiplayer())
                {
                    UnityEngine.Object.Instantiate(orb, pos, Quaternion.identity);
                }
                else
                {
                    // Photon loads the prefab by this path name, so the orb must be reachable as
                    // Valuables/ followed by its prefab name; a room object belongs to the room
                    // rather than to the host's player.
                    PhotonNetwork.InstantiateRoomObject("Valuables/" + orb.name, pos, Quaternion.identity, 0);
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogError("[Salvage] " + e.Message); }
        }
    }
}
