/*
 * While the SuperRecoil event is on inside a level, each gun shot pushes the local player backward
 * along the gun's muzzle and shakes the camera.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
    public static class Patch_SuperRecoil
    {
        static void Postfix(ItemGun __instance)
        {
            if (!REPOEventManager.SuperRecoil || !SemiFunc.RunIsLevel()) return;
            
            PhysGrabObject po = __instance.GetComponent<PhysGrabObject>();
            if (po != null && po.playerGrabbing.Count > 0)
            {
                foreach (PhysGrabber pg in po.playerGrabbing)
                {
                    // Only a grabber marked as local leads to the push, so each client moves only
                    // its own PlayerController.
                    if (pg.isLocal)
                    {
                        Vector3 direction = -__instance.gunMuzzle.forward;
                        PlayerController.instance.rb.AddForce(direction * 25f, ForceMode.Impulse);
                        GameDirector.instance.CameraImpact.Shake(1f, 0.2f);
                    }
                }
            }
        }
    }
}
