/*
 * While the JammingGuns event is on inside a level, each gun shot has a 25% chance to jam.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ItemGun), "Shoot")]
    public static class Patch_GunJam
    {
        static bool Prefix(ItemGun __instance)
        {
            if (!REPOEventManager.JammingGuns || !SemiFunc.RunIsLevel()) return true;
            
            if (Random.value < 0.25f)
            {
                if (__instance.soundNoAmmoClick != null)
                {
                    __instance.soundNoAmmoClick.Play(__instance.transform.position, 1f, 1f, 1f, 1f);
                }
                SemiFunc.CameraShakeImpact(0.5f, 0.1f);
                // When a Harmony prefix returns false, ItemGun.Shoot is skipped, so no shot is
                // fired and only the click and the camera shake play.
                return false; // Jam! Cancel shot.
            }
            return true;
        }
    }
}
