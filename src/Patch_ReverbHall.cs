using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    // Reverb Hall — the facility takes on a hallway acoustic. One AudioReverbZone
    // (Hallway preset) follows the local player; minDistance 35, maxDistance 70.
    // The GameObject is destroyed when the event is off, outside levels, or on level change.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_ReverbHall
    {
        private static GameObject zone;

        public static void Reset()
        {
            if (zone != null) UnityEngine.Object.Destroy(zone);
            zone = null;
        }

        private static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.ReverbHall || !SemiFunc.RunIsLevel())
            {
                // Runs before the local-player check, so the zone goes away as soon as the event
                // ends.
                if (zone != null) { UnityEngine.Object.Destroy(zone); zone = null; }
                return;
            }
            if (__instance != PlayerController.instance) return;

            if (zone != null)
            {
                // Follows the player every frame. With a 35 m minDistance the listener stays in
                // the full-reverb part of the zone.
                zone.transform.position = __instance.transform.position;
                return;
            }

            try
            {
                zone = new GameObject("REPOReverbHall");
                AudioReverbZone arz = zone.AddComponent<AudioReverbZone>();
                arz.minDistance = 35f;
                arz.maxDistance = 70f;
                arz.reverbPreset = AudioReverbPreset.Hallway;
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[ReverbHall] {e.Message}");
                // Clearing the reference means the next frame tries to build the zone again.
                zone = null;
            }
        }
    }
}
