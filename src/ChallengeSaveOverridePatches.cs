/*
 * Hooks the vanilla save menu and save pipeline with Harmony so ChallengeManager can refuse loads
 * and renames, react to save creation and to save writes, and rewrite the names shown in the save
 * list. Loading and new-game use prefixes that return false to skip the vanilla method. Creation
 * and list display use postfixes that run after it. The rename guard has no attribute and only
 * takes effect once TryInstall is called with a Harmony instance. Every hook catches its own
 * exceptions and logs a warning instead of letting them reach the menu code.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Photon.Pun;

namespace REPOConomyMod
{
    /// <summary>
    /// A prefix returning true lets vanilla OnLoadGame run, and returning false cancels it.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageSaves), "OnLoadGame")]
    static class ChallengeSaveLoadGuardPatch
    {
        [HarmonyPrefix]
        static bool Prefix(MenuPageSaves __instance)
        {
            try
            {
                // The selected save name comes from a non-public field through reflection. If the
                // field is missing, the name is null and the load proceeds unguarded.
                var field = AccessTools.Field(typeof(MenuPageSaves), "currentSaveFileName");
                var name = field?.GetValue(__instance) as string;
                if (string.IsNullOrWhiteSpace(name)) return true;

                // When ChallengeManager refuses the load, it also supplies the title and text for
                // the popup shown below.
                if (ChallengeManager.CanLoadSaveFromMenu(name, out var title, out var message)) return true;

                MenuManager.instance?.PagePopUp(title, Color.red, message, "OK", true);
                MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Deny);
                // Returning false skips the vanilla method, so the selected save is not loaded by
                // this call.
                return false;
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save load guard failed: {e.Message}");
                // On any exception the load is allowed rather than blocked.
                return true;
            }
        }
    }

    /// <summary>
    /// Replaces vanilla OnNewGame entirely by calling the host or singleplayer start action
    /// directly, so none of the original method runs. If one of these calls throws, the prefix
    /// returns true and hands control back to the vanilla method.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageSaves), "OnNewGame")]
    static class RemoveSaveLimitPatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            try
            {
                if (SemiFunc.MainMenuIsMultiplayer())
                    SemiFunc.MenuActionHostGame();
                else
                    SemiFunc.MenuActionSingleplayerGame();
                return false;
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save limit bypass failed: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>
    /// Reads saveFileCurrent after vanilla SaveFileCreate has finished and forwards it to
    /// ChallengeManager, even when it is null.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "SaveFileCreate")]
    static class ChallengeSaveCreatePatch
    {
        [HarmonyPostfix]
        static void Postfix(StatsManager __instance)
        {
            try
            {
                var field = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");
                var fileName = field?.GetValue(__instance) as string;
                ChallengeManager.OnVanillaSaveCreated(fileName);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save create hook failed: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(StatsManager), "SaveFileSave")]
    static class ChallengeSaveFileSavePatch
    {
        /// <summary>
        /// A void prefix never cancels the original. It only lets ChallengeManager act before
        /// vanilla SaveFileSave runs.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix()
        {
            try
            {
                ChallengeManager.BeforeVanillaSaveFileSave();
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save name hook failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// This class is patched manually rather than by attribute. The two field lookups below are
    /// resolved once, when the class is first used.
    /// </summary>
    static class ChallengeSaveRenameGuardPatch
    {
        const string RenamePopupHeader = "Rename";

        static readonly System.Reflection.FieldInfo FI_CurrentMenuPage =
            AccessTools.Field(typeof(MenuManager), "currentMenuPage");
        static readonly System.Reflection.FieldInfo FI_CurrentSaveFileName =
            AccessTools.Field(typeof(MenuPageSaves), "currentSaveFileName");

        /// <summary>
        /// Stops PagePopUpTextInput from being patched twice if TryInstall is called repeatedly. It
        /// stays false after a failed attempt, so a later call retries.
        /// </summary>
        static bool _installed;

        public static void TryInstall(Harmony harmony)
        {
            if (_installed) return;
            try
            {
                System.Reflection.MethodInfo target = AccessTools.Method(typeof(MenuManager), "PagePopUpTextInput");
                System.Reflection.MethodInfo prefix = typeof(ChallengeSaveRenameGuardPatch)
                    .GetMethod("PagePopUpTextInputPrefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (target == null || prefix == null)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Challenges] PagePopUpTextInput not found - rename guard not installed.");
                    return;
                }
                // Harmony binds prefix parameters by name, so popUpHeader and confirmEvent must
                // match the target method's parameter names.
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                _installed = true;
                REPOConomyPlugin.Logger.LogInfo("[Challenges] Save rename guard installed (new rename flow).");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save rename guard install failed: {e.Message}");
            }
        }

        static void PagePopUpTextInputPrefix(string popUpHeader, ref UnityEngine.Events.UnityAction<string> confirmEvent)
        {
            try
            {
                // Only popups whose header is exactly "Rename" are guarded, and any other text
                // input passes through untouched.
                if (popUpHeader != RenamePopupHeader || confirmEvent == null) return;
                // The current menu page must carry a MenuPageSaves component; otherwise the popup
                // is left alone.
                MenuPage page = FI_CurrentMenuPage?.GetValue(MenuManager.instance) as MenuPage;
                MenuPageSaves saves = page != null ? page.GetComponent<MenuPageSaves>() : null;
                if (saves == null) return;
                string oldFileName = FI_CurrentSaveFileName?.GetValue(saves) as string;
                if (string.IsNullOrWhiteSpace(oldFileName)) return;
                if (ChallengeManager.CanRenameSaveFromMenu(oldFileName, out var title, out var message)) return;
                // Because confirmEvent is passed by ref, replacing it means confirming the rename
                // shows the refusal popup instead of running the vanilla rename callback.
                confirmEvent = _ =>
                {
                    MenuManager.instance?.PagePopUp(title, Color.yellow, message, "OK", true);
                    MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Deny);
                };
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save rename guard failed: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), "UpdateSaveDetails")]
    static class ChallengeSaveDisplayNamePatch
    {
        [HarmonyPostfix]
        static void Postfix(MenuElementSaveFile _menuSaveFile, string _saveFileName)
        {
            try
            {
                // Skips the rewrite when the list element has no header or the file name is blank.
                if (_menuSaveFile?.saveFileHeader == null || string.IsNullOrWhiteSpace(_saveFileName)) return;
                // ChallengeManager receives the current header text, and its return value replaces
                // that text.
                _menuSaveFile.saveFileHeader.text = ChallengeManager.GetSaveListDisplayName(_saveFileName, _menuSaveFile.saveFileHeader.text);
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning($"[Challenges] Save display patch failed: {e.Message}");
            }
        }
    }
}
