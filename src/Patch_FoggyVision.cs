/*
 * Thickens Unity fog during a level while the FoggyVision event flag is on, by scaling the scene's
 * fog start and end distances to 30% and widening the camera's far clip so the fog end stays
 * visible. The EnvironmentDirector Setup and Update postfixes both call Apply. Apply captures the
 * original fog and clip values once, then either compresses the fog or, when the local player is
 * dead or spectating, turns fog off. Because Apply runs every frame, it remembers the base range
 * it last scaled and the values it last wrote, so it never scales its own output again. A
 * SpectateCamera LateUpdate postfix keeps fog off while spectating, and Reset restores the
 * captured values and clears all state.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace REPOConomyMod
{
    /// Simulate low visibility by compressing Unity fog around the current camera.
    /// It uses the game's fog settings instead of drawing a UI overlay, so dead/spectating players are not filtered.
    [HarmonyPatch(typeof(EnvironmentDirector), "Setup")]
    public static class Patch_FoggyVision
    {
        /// <summary>
        /// Fog distances are multiplied by this, so a base range of 20-100 becomes 6-30.
        /// </summary>
        private const float FogMultiplier = 0.30f;
        /// <summary>
        /// The unscaled fog range that Apply last scaled; -1 means none has been recorded yet.
        /// </summary>
        private static float lastBaseStartDistance = -1f;
        private static float lastBaseEndDistance = -1f;
        /// <summary>
        /// The distances last written into RenderSettings by Apply or DisableForSpectate, used to
        /// recognize that output on the next call.
        /// </summary>
        private static float lastAppliedStartDistance = -1f;
        private static float lastAppliedEndDistance = -1f;
        /// <summary>
        /// Limits the info log to the first Apply after Setup or Reset.
        /// </summary>
        private static bool loggedThisLevel = false;
        /// <summary>
        /// Set by CaptureOriginal so the values from before the fog are captured only once, until
        /// Reset clears it.
        /// </summary>
        private static bool originalCaptured = false;
        private static bool originalFog;
        private static float originalFogStartDistance;
        private static float originalFogEndDistance;
        private static float originalFarClipPlane;

        /// <summary>
        /// Private PlayerAvatar flags read by reflection; IsLocalPlayerSpectatingOrDead treats a
        /// missing field as false.
        /// </summary>
        private static readonly FieldInfo FI_playerDeadSet = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo FI_playerSpectating = AccessTools.Field(typeof(PlayerAvatar), "spectating");

        [HarmonyPostfix]
        private static void SetupP(ref Camera ___MainCamera)
        {
            if (!REPOEventManager.FoggyVision || !SemiFunc.RunIsLevel()) return;

            try
            {
                // Clearing the flag here lets the first Apply of a new level log its fog change.
                loggedThisLevel = false;
                Apply(___MainCamera);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[FoggyVision] Error: " + ex.Message);
            }
        }

        public static void Apply(Camera mainCamera)
        {
            CaptureOriginal(mainCamera);

            if (IsLocalPlayerSpectatingOrDead())
            {
                DisableForSpectate(mainCamera);
                return;
            }

            float fogStart = RenderSettings.fogStartDistance;
            float fogEnd = RenderSettings.fogEndDistance;

            // If the scene still holds what Apply last wrote, the game has not replaced the fog,
            // so the stored base is reused; without this, 6-30 would be rescaled to 1.8-9 and the
            // fog would shrink every frame.
            bool looksLikeOurLastApply =
                Mathf.Approximately(fogStart, lastAppliedStartDistance) &&
                Mathf.Approximately(fogEnd, lastAppliedEndDistance);

            // A positive base end shows that a base was actually recorded, not just the -1
            // starting value.
            if (looksLikeOurLastApply && lastBaseEndDistance > 0f)
            {
                fogStart = lastBaseStartDistance;
                fogEnd = lastBaseEndDistance;
            }

            lastBaseStartDistance = fogStart;
            lastBaseEndDistance = fogEnd;

            // With base 20-100 the start is 6 and the end is max(7, 30) = 30; the +1 keeps the end
            // past the start, so a base of 0-0 gives 0-1.
            float foggyStart = Mathf.Max(0f, fogStart * FogMultiplier);
            float foggyEnd = Mathf.Max(foggyStart + 1f, fogEnd * FogMultiplier);

            RenderSettings.fog = true;
            RenderSettings.fogStartDistance = foggyStart;
            RenderSettings.fogEndDistance = foggyEnd;

            lastAppliedStartDistance = foggyStart;
            lastAppliedEndDistance = foggyEnd;

            if (mainCamera != null)
            {
                // The far clip never drops below the captured original and always reaches at least
                // 1 unit past the fog end.
                mainCamera.farClipPlane = Mathf.Max(originalFarClipPlane, foggyEnd + 1f);
            }

            if (!loggedThisLevel)
            {
                loggedThisLevel = true;
                REPOConomyPlugin.Logger.LogInfo($"[FoggyVision] Applied dense fog: {fogStart:F1}-{fogEnd:F1} -> {foggyStart:F1}-{foggyEnd:F1}");
            }
        }

        public static void Reset()
        {
            // Uses GameDirector's camera when one exists; RestoreOriginal writes nothing if no
            // values were captured.
            RestoreOriginal(GameDirector.instance != null ? GameDirector.instance.MainCamera : null);
            lastBaseStartDistance = -1f;
            lastBaseEndDistance = -1f;
            lastAppliedStartDistance = -1f;
            lastAppliedEndDistance = -1f;
            loggedThisLevel = false;
            // Clearing this lets the next level capture fresh original values.
            originalCaptured = false;
        }

        private static void CaptureOriginal(Camera mainCamera)
        {
            if (originalCaptured) return;

            originalCaptured = true;
            originalFog = RenderSettings.fog;
            originalFogStartDistance = RenderSettings.fogStartDistance;
            originalFogEndDistance = RenderSettings.fogEndDistance;
            // Without a camera, 1000 is recorded as the original far clip.
            originalFarClipPlane = mainCamera != null ? mainCamera.farClipPlane : 1000f;
        }

        private static void RestoreOriginal(Camera mainCamera)
        {
            // Without a capture the stored fields still hold their defaults, so nothing is
            // written.
            if (!originalCaptured) return;

            RenderSettings.fog = originalFog;
            RenderSettings.fogStartDistance = originalFogStartDistance;
            RenderSettings.fogEndDistance = originalFogEndDistance;

            if (mainCamera != null)
            {
                mainCamera.farClipPlane = originalFarClipPlane;
            }
        }

        public static void DisableForSpectate(Camera mainCamera)
        {
            // Fog is switched off and its end pushed to 100000 so spectators see the level
            // normally.
            RenderSettings.fog = false;
            RenderSettings.fogStartDistance = 0f;
            RenderSettings.fogEndDistance = 100000f;
            // Recording these as the applied values means that when play resumes with fog still at
            // 0-100000, Apply treats it as its own output and rescales the last base instead.
            lastAppliedStartDistance = 0f;
            lastAppliedEndDistance = 100000f;

            if (mainCamera != null)
            {
                // The far clip is the captured original, or the current value if nothing was
                // captured, but never less than 90.
                mainCamera.farClipPlane = Mathf.Max(originalCaptured ? originalFarClipPlane : mainCamera.farClipPlane, 90f);
            }
        }

        private static bool IsLocalPlayerSpectatingOrDead()
        {
            PlayerAvatar localPlayer = PlayerAvatar.instance;
            // Any existing SpectateCamera counts as spectating, before the avatar is even checked.
            if (SpectateCamera.instance != null) return true;
            if (localPlayer == null) return false;

            bool deadSet = (bool)(FI_playerDeadSet?.GetValue(localPlayer) ?? false);
            bool spectating = (bool)(FI_playerSpectating?.GetValue(localPlayer) ?? false);
            return deadSet || spectating;
        }
    }

    [HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
    public static class Patch_FoggyVision_SpectateCameraLateUpdate
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!REPOEventManager.FoggyVision || !SemiFunc.RunIsLevel()) return;
            Patch_FoggyVision.DisableForSpectate(GameDirector.instance != null ? GameDirector.instance.MainCamera : Camera.main);
        }
    }

    [HarmonyPatch(typeof(EnvironmentDirector), "Update")]
    public static class Patch_FoggyVision_Update
    {
        [HarmonyPostfix]
        private static void Postfix(ref Camera ___MainCamera)
        {
            if (!REPOEventManager.FoggyVision || !SemiFunc.RunIsLevel()) return;

            try
            {
                Patch_FoggyVision.Apply(___MainCamera);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError("[FoggyVision] Update error: " + ex.Message);
            }
        }
    }
}
