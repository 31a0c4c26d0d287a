using System;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Lucky Scraps — a few bonus orbs, only where something already exists to find.
    // One shot per level on the first director update that finds ValuableVolume markers:
    // 2–3 enemyValuableSmall spawns on randomly chosen markers, host-side instantiation
    // (a room object through Photon in multiplayer).
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    public static class Patch_LuckyScraps
    {
        private static bool done = false;

        public static void Reset()
        {
            done = false;
        }

        private static void Postfix()
        {
            if (!REPOEventManager.LuckyScraps) return;
            if (!SemiFunc.RunIsLevel()) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The latch is set only after markers are found, so a level with no markers yet is
            // checked again on later updates.
            if (done) return;

            ValuableVolume[] vols = UnityEngine.Object.FindObjectsOfType<ValuableVolume>();
            if (vols == null || vols.Length == 0) return;
            done = true;

            try
            {
                AssetManager am = AssetManager.instance;
                // Missing assets end the attempt, and since done is already set, this level gets
                // no retry.
                if (am == null || am.enemyValuableSmall == null) return;

                // The integer range gives 2–3 orbs, capped by the marker count; markers can
                // repeat.
                int count = Mathf.Min(UnityEngine.Random.Range(2, 4), vols.Length);
                for (int i = 0; i < count; i++)
                {
                    ValuableVolume v = vols[UnityEngine.Random.Range(0, vols.Length)];
                    if (v == null) continue;
                    // Raised 0.3 above the marker.
                    Vector3 pos = v.transform.position + Vector3.up * 0.3f;
                    if (!SemiFunc.IsMultiplayer())
                        UnityEngine.Object.Instantiate(am.enemyValuableSmall, pos, Quaternion.identity);
                    else
                        Photon.Pun.PhotonNetwork.InstantiateRoomObject("Valuables/" + am.enemyValuableSmall.name, pos, Quaternion.identity, 0, null);
                }
                REPOConomyPlugin.Logger.LogInfo($"[LuckyScraps] Spawned {(int)count} bonus orbs");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[LuckyScraps] {e.Message}");
            }
        }
    }
}
