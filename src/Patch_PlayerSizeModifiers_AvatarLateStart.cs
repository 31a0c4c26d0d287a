/*
 * Players are scaled for the GiantPlayer (×1.5) and TinyPlayer (×0.5) events, and Giant wins if
 * both are set. Visual scale is applied to every avatar at LateStart and remembered per instance
 * ID. Collider and camera scaling apply only to the local player. Two Awake patches capture the
 * first collider and stand-check scales into static fields, and a coroutine started from
 * PlayerAvatar.Start later multiplies those values once the level has generated.
 * Patch_PlayerSizeModifiers.Reset undoes both parts and re-arms the Awake captures so the next
 * ones are recorded fresh.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace REPOConomyMod
{
    [HarmonyPatch(typeof(PlayerAvatar), "LateStart")]
    public static class Patch_PlayerSizeModifiers_Visuals
    {
        /// <summary>
        /// Holds each avatar's visual scale from before scaling. A key's presence also marks that
        /// avatar as already scaled.
        /// </summary>
        private static Dictionary<int, Vector3> originalVisualScales = new Dictionary<int, Vector3>();

        static void Postfix(PlayerAvatar __instance)
        {
            if (!SemiFunc.RunIsLevel()) return;
            try
            {
                float scaleFactor = 1f;
                if (REPOEventManager.GiantPlayer)
                    scaleFactor = 1.5f;
                else if (REPOEventManager.TinyPlayer)
                    scaleFactor = 0.5f;
                // With no size event, nothing is recorded, so ResetVisuals has nothing to restore
                // for this avatar.
                if (scaleFactor == 1f)
                    return;

                int instId = __instance.GetInstanceID();
                // Scaling from the recorded original, and only once per avatar, stops repeated
                // LateStart calls from compounding: Giant gives 1.5, not 2.25.
                if (__instance.playerAvatarVisuals != null && !originalVisualScales.ContainsKey(instId))
                {
                    originalVisualScales[instId] = __instance.playerAvatarVisuals.transform.localScale;
                    __instance.playerAvatarVisuals.transform.localScale = originalVisualScales[instId] * scaleFactor;
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] Scaled visuals x{scaleFactor} for avatar {instId}");
                }
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerSize] Visuals error: {e}");
            }
        }

        /// <summary>
        /// Each recorded ID is matched against GameDirector.PlayerList; entries for avatars no
        /// longer listed are dropped without being restored. Any exception, such as a missing
        /// GameDirector, is logged, and the dictionary is then left uncleared.
        /// </summary>
        public static void ResetVisuals()
        {
            try
            {
                foreach (var kvp in originalVisualScales)
                {
                    foreach (var avatar in GameDirector.instance.PlayerList)
                    {
                        if (avatar != null && avatar.GetInstanceID() == kvp.Key && avatar.playerAvatarVisuals != null)
                        {
                            avatar.playerAvatarVisuals.transform.localScale = kvp.Value;
                            break;
                        }
                    }
                }
                originalVisualScales.Clear();
                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] Visuals reset");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerSize] Visuals reset error: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "Awake")]
    public static class Patch_SaveOriginalColliderScales
    {
        /// <summary>
        /// Only the first PlayerCollision to wake after load or Reset supplies the originals; later
        /// instances are ignored.
        /// </summary>
        private static bool saved = false;
        static void Postfix(PlayerCollision __instance)
        {
            if (saved) return;
            saved = true;

            if (__instance.StandCollision != null)
            {
                // These become the unscaled references that the local-player patch multiplies and
                // restores. Vector3.zero there means no value was captured.
                Patch_PlayerSizeModifiers_LocalPlayer.TrulyOriginalStandScale = __instance.StandCollision.localScale;
                REPOConomyPlugin.Logger.LogInfo($"[ColliderDebug] 📝 TRULY Original StandCollision: {__instance.StandCollision.localScale}");
            }
            if (__instance.CrouchCollision != null)
            {
                Patch_PlayerSizeModifiers_LocalPlayer.TrulyOriginalCrouchScale = __instance.CrouchCollision.localScale;
                REPOConomyPlugin.Logger.LogInfo($"[ColliderDebug] 📝 TRULY Original CrouchCollision: {__instance.CrouchCollision.localScale}");
            }
        }

        public static void Reset() => saved = false;
    }

    [HarmonyPatch(typeof(PlayerCollisionStand), "Awake")]
    public static class Patch_SaveOriginalStandCheckScale
    {
        private static bool saved = false;
        static void Postfix(PlayerCollisionStand __instance)
        {
            if (saved) return;
            saved = true;

            // This is the same first-only capture for the stand-check object, with the same
            // zero-means-missing convention.
            Patch_PlayerSizeModifiers_LocalPlayer.TrulyOriginalStandCheckScale = __instance.transform.localScale;
            REPOConomyPlugin.Logger.LogInfo($"[ColliderDebug] 📝 TRULY Original StandCheck: {__instance.transform.localScale}");
        }

        public static void Reset() => saved = false;
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    public static class Patch_PlayerSizeModifiers_LocalPlayer
    {
        /// <summary>
        /// Vector3.zero means "not captured", and both scaling and restoring skip that piece.
        /// </summary>
        public static Vector3 TrulyOriginalStandScale = Vector3.zero;
        public static Vector3 TrulyOriginalCrouchScale = Vector3.zero;
        public static Vector3 TrulyOriginalStandCheckScale = Vector3.zero;

        /// <summary>
        /// These are cached on first scaling, and zero doubles as "unset", so a genuine zero
        /// original would be re-read from the live value each time.
        /// </summary>
        private static Vector3 originalCameraOffset = Vector3.zero;
        private static float originalCrouchCamPos = 0f;
        private static float originalCrawlCamPos = 0f;
        /// <summary>
        /// This guards the local-player scaling so it happens once until ResetColliders clears it.
        /// </summary>
        private static bool localPlayerScaled = false;
        private static System.Reflection.FieldInfo FI_isLocal = AccessTools.Field(typeof(PlayerAvatar), "isLocal");

        static void Postfix(PlayerAvatar __instance)
        {
            // Every avatar starts the coroutine; whether it is the local one is checked inside,
            // after a one-second delay.
            __instance.StartCoroutine(WaitAndScale(__instance));
        }

        static System.Collections.IEnumerator WaitAndScale(PlayerAvatar avatar)
        {
            yield return new WaitForSeconds(1f);

            // Only the local avatar goes on; remote avatars get visual scaling only.
            if (!(bool)FI_isLocal.GetValue(avatar))
            {
                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ⏭️ Skipping - not local player");
                yield break;
            }

            if (localPlayerScaled)
            {
                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ⏭️ Already scaled");
                yield break;
            }

            float scaleFactor = 1f;
            if (REPOEventManager.GiantPlayer) scaleFactor = 1.5f;
            else if (REPOEventManager.TinyPlayer) scaleFactor = 0.5f;

            REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] 🔍 Giant={REPOEventManager.GiantPlayer}, Tiny={REPOEventManager.TinyPlayer}, Factor={scaleFactor}");

            if (scaleFactor == 1f)
            {
                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] Scale is 1.0, skipping");
                yield break;
            }

            // Set before waiting for level generation, so another coroutine arriving during the
            // wait stops at the already-scaled check.
            localPlayerScaled = true;

            while (!LevelGenerator.Instance.Generated)
                yield return null;
            yield return new WaitForSeconds(0.5f);

            REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] 🚀 SCALING LOCAL PLAYER x{scaleFactor}");

            try
            {
                if (PlayerCollision.instance != null)
                {
                    // Scaling from the captured originals rather than the current localScale pins
                    // the result to factor × original. For example, a stand scale of (1,1,1) under
                    // Tiny becomes (0.5,0.5,0.5) no matter what it was before.
                    if (PlayerCollision.instance.StandCollision != null && TrulyOriginalStandScale != Vector3.zero)
                    {
                        PlayerCollision.instance.StandCollision.localScale = TrulyOriginalStandScale * scaleFactor;
                        REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ StandCollision: {PlayerCollision.instance.StandCollision.localScale} (from {TrulyOriginalStandScale})");
                    }

                    if (PlayerCollision.instance.CrouchCollision != null && TrulyOriginalCrouchScale != Vector3.zero)
                    {
                        PlayerCollision.instance.CrouchCollision.localScale = TrulyOriginalCrouchScale * scaleFactor;
                        REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ CrouchCollision: {PlayerCollision.instance.CrouchCollision.localScale} (from {TrulyOriginalCrouchScale})");
                    }
                }

                if (PlayerCollisionStand.instance != null && TrulyOriginalStandCheckScale != Vector3.zero)
                {
                    PlayerCollisionStand.instance.transform.localScale = TrulyOriginalStandCheckScale * scaleFactor;
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ StandCheck: {PlayerCollisionStand.instance.transform.localScale} (from {TrulyOriginalStandCheckScale})");
                }

                if (CameraPosition.instance != null)
                {
                    // The camera originals are taken from the live values only the first time;
                    // later runs in the same cycle reuse the cached ones.
                    if (originalCameraOffset == Vector3.zero)
                        originalCameraOffset = CameraPosition.instance.playerOffset;
                    CameraPosition.instance.playerOffset = originalCameraOffset * scaleFactor;
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ Camera: {CameraPosition.instance.playerOffset}");
                }

                if (CameraCrouchPosition.instance != null)
                {
                    if (originalCrouchCamPos == 0f)
                        originalCrouchCamPos = CameraCrouchPosition.instance.Position;
                    CameraCrouchPosition.instance.Position = originalCrouchCamPos * scaleFactor;
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ Crouch cam: {CameraCrouchPosition.instance.Position:F2}");
                }

                // The crawl camera has no singleton, so it is looked up in the scene here and
                // again in ResetColliders.
                var cameraCrawl = UnityEngine.Object.FindObjectOfType<CameraCrawlPosition>();
                if (cameraCrawl != null)
                {
                    if (originalCrawlCamPos == 0f)
                        originalCrawlCamPos = cameraCrawl.Position;
                    cameraCrawl.Position = originalCrawlCamPos * scaleFactor;
                    REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] ✅ Crawl cam: {cameraCrawl.Position:F2}");
                }

                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] 🎉 COMPLETE!");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerSize] Error: {e}");
            }
        }

        /// <summary>
        /// Collider and camera values are restored only if scaling happened. Then the caches are
        /// cleared and both Awake capture patches are re-armed. The TrulyOriginal fields are not
        /// cleared; the next capture overwrites them.
        /// </summary>
        public static void ResetColliders()
        {
            try
            {
                if (localPlayerScaled)
                {
                    if (PlayerCollision.instance != null)
                    {
                        if (PlayerCollision.instance.StandCollision != null && TrulyOriginalStandScale != Vector3.zero)
                            PlayerCollision.instance.StandCollision.localScale = TrulyOriginalStandScale;
                        if (PlayerCollision.instance.CrouchCollision != null && TrulyOriginalCrouchScale != Vector3.zero)
                            PlayerCollision.instance.CrouchCollision.localScale = TrulyOriginalCrouchScale;
                    }

                    if (PlayerCollisionStand.instance != null && TrulyOriginalStandCheckScale != Vector3.zero)
                        PlayerCollisionStand.instance.transform.localScale = TrulyOriginalStandCheckScale;

                    if (CameraPosition.instance != null && originalCameraOffset != Vector3.zero)
                        CameraPosition.instance.playerOffset = originalCameraOffset;

                    if (CameraCrouchPosition.instance != null && originalCrouchCamPos != 0f)
                        CameraCrouchPosition.instance.Position = originalCrouchCamPos;

                    var cameraCrawl = UnityEngine.Object.FindObjectOfType<CameraCrawlPosition>();
                    if (cameraCrawl != null && originalCrawlCamPos != 0f)
                        cameraCrawl.Position = originalCrawlCamPos;
                }

                // These run even when nothing was scaled, so each reset leaves the same clean
                // state.
                localPlayerScaled = false;
                originalCameraOffset = Vector3.zero;
                originalCrouchCamPos = 0f;
                originalCrawlCamPos = 0f;

                // Without re-arming, the capture patches would keep their first values and never
                // record again.
                Patch_SaveOriginalColliderScales.Reset();
                Patch_SaveOriginalStandCheckScale.Reset();

                REPOConomyPlugin.Logger.LogInfo($"[PlayerSize] Reset");
            }
            catch (System.Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[PlayerSize] Reset error: {e}");
            }
        }
    }

    /// <summary>
    /// This is the single reset entry point: visuals for all avatars first, then the local player's
    /// colliders and cameras.
    /// </summary>
    public static class Patch_PlayerSizeModifiers
    {
        public static void Reset()
        {
            Patch_PlayerSizeModifiers_Visuals.ResetVisuals();
            Patch_PlayerSizeModifiers_LocalPlayer.ResetColliders();
        }
    }
}
