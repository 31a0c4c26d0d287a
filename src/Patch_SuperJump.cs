/*
 * While SuperJump is active in a level, this sets the player controller's jump force to 60 and its
 * custom gravity to 10 before every FixedUpdate.
 */
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    public static class Patch_SuperJump
    {
        private static void Prefix(PlayerController __instance)
        {
            if (!REPOEventManager.SuperJump || !SemiFunc.RunIsLevel())
                return;
                
            try
            {
                // The values are rewritten before each physics step, so any change made to these
                // fields in between is overwritten.
                __instance.JumpForce = 60f;
                __instance.CustomGravity = 10f;
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[SuperJump] Error: {ex.Message}");
            }
        }
    }
}
