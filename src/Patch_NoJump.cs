/*
 * While NoJump is active in a level, the local PlayerController's private JumpImpulse flag is
 * cleared after every Update.
 */
using HarmonyLib;
using System.Reflection;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "Update")]
    public static class Patch_NoJump
    {
        private static FieldInfo FI_JumpImpulse = AccessTools.Field(typeof(PlayerController), "JumpImpulse");
        static void Postfix(PlayerController __instance)
        {
            if (!REPOEventManager.NoJump || !SemiFunc.RunIsLevel()) return;
            if (__instance != PlayerController.instance) return;

            try
            {
                // This is written every frame after Update has run, so a jump impulse set during
                // that Update does not survive the frame.
                FI_JumpImpulse.SetValue(__instance, false);
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[NoJump] Error: {e.Message}");
            }
        }
    }
}
