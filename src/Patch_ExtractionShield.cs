/*
 * While ExtractionShield is active in a level, each PlayerHealth update reads the round's current
 * extraction point. When that point's state field reads 4 or 6, it calls InvincibleSet(1f) on that
 * player's health, renewing the call every frame the state holds.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerHealth), "Update")]
    public static class Patch_ExtractionShield
    {
        /// <summary>
        /// Field handles are resolved once, when the class is first used, and reused every frame.
        /// </summary>
        private static FieldInfo FI_playerAvatar = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        private static FieldInfo FI_extractionPointCurrent = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static FieldInfo FI_currentState = AccessTools.Field(typeof(ExtractionPoint), "currentState");

        private static void Postfix(PlayerHealth __instance)
        {
            if (!REPOEventManager.ExtractionShield || !SemiFunc.RunIsLevel())
                return;

            try
            {
                var playerAvatar = FI_playerAvatar.GetValue(__instance) as PlayerAvatar;
                // The avatar is only checked for presence; the health instance is what receives
                // the invincibility.
                if (!playerAvatar || !RoundDirector.instance) return;

                var activeExtraction = FI_extractionPointCurrent.GetValue(RoundDirector.instance) as ExtractionPoint;
                if (activeExtraction == null) return;

                int currentState = (int)FI_currentState.GetValue(activeExtraction);
                if (currentState == 4 || currentState == 6)
                {
                    __instance.InvincibleSet(1f);
                }
            }
            catch (System.Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[ExtractionShield] Error: {ex.Message}");
            }
        }
    }
}
