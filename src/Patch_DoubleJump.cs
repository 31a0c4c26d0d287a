/*
 * During the DoubleJump event, gives PlayerController.instance one extra jump when its LateStart
 * coroutine finishes, by adding 1 to its private JumpExtra counter.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerController), "LateStart", MethodType.Enumerator)]
    [HarmonyPriority(Priority.Last)]
    public static class Patch_DoubleJump
    {
        private static readonly FieldInfo FI_JumpExtra = AccessTools.Field(typeof(PlayerController), "JumpExtra");

        /// <summary>
        /// With MethodType.Enumerator, Harmony patches the coroutine's MoveNext. A false __result
        /// means the coroutine has ended, so the bonus is added once at the end rather than on
        /// every step.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (!REPOEventManager.DoubleJump)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (PlayerController.instance == null)
            {
                return;
            }

            var currentExtra = (int)(FI_JumpExtra?.GetValue(PlayerController.instance) ?? 0);
            FI_JumpExtra?.SetValue(PlayerController.instance, currentExtra + 1);

            REPOConomyPlugin.Logger.LogInfo($"[DoubleJump] ✅ +1 extra jump! Total: {currentExtra + 1}");
        }

        public static void Reset()
        {
            REPOConomyPlugin.Logger.LogInfo("[DoubleJump] Reset");
        }
    }
}
