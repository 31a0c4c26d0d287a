/*
 * Adds a REPOConomyPlus entry to the game's main menu by cloning an existing menu button after
 * MenuPageMain.Start runs, and makes it open the mod's REPOMenuManager menu. The postfix removes
 * earlier copies, picks the "Quit game" button (or the last other button) as a template, and
 * strips the clone's localization, pop-up and Esc components. It then relabels and recolours the
 * clone, rewires its click and places it above the topmost button, repeating the placement one
 * frame later from a coroutine. A separate prefix on MenuButton.OnSelect catches selection of that
 * clone by object name or label and opens the same menu instead of running the game's handler.
 * Both paths end in OpenRepoMenuFromMainButton, which creates the manager object when none exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu
{
    [HarmonyPatch(typeof(MenuPageMain), "Start")]
    public class MenuPageMainPatch
    {
        /// <summary>
        /// Any exception is logged and swallowed, so the game's main menu still comes up, only
        /// without the added button.
        /// </summary>
        [HarmonyPostfix]
        public static void StartPostfix(MenuPageMain __instance)
        {
            try
            {
                REPOConomyPlugin.Logger.LogInfo("[Menu] Patching main menu...");
                // Runs before any button lookup, so it happens even when the patch returns early
                // below.
                REPOBlackMarketManager.DiscardUncommittedRunChanges();
                // Passing true includes inactive buttons, so hidden copies from an earlier pass
                // are found too.
                var buttons = __instance.GetComponentsInChildren<MenuButton>(true);
                if (buttons.Length == 0)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Menu] No buttons found to clone");
                    return;
                }
                var duplicateRepoButtons = buttons.Where(button =>
                    button != null &&
                    button.gameObject.name == "Menu Button - REPOConomyPlus").ToArray();

                // Removes copies left by an earlier run of this postfix so only one added button
                // exists. DestroyImmediate is used because Destroy would leave them in place until
                // the end of the frame, and the list is read again right after.
                foreach (var duplicateButton in duplicateRepoButtons)
                {
                    UnityEngine.Object.DestroyImmediate(duplicateButton.gameObject);
                }

                // Queried again so the destroyed copies are no longer in the array.
                buttons = __instance.GetComponentsInChildren<MenuButton>(true);

                var templateButton = buttons.FirstOrDefault(button =>
                    button != null &&
                    button.gameObject.name == "Menu Button - Quit game");

                if (templateButton == null)
                {
                    // Fallback template: the last button in hierarchy order that is not the mod's
                    // own button.
                    templateButton = buttons.LastOrDefault(button =>
                        button != null &&
                        button.gameObject.name != "Menu Button - REPOConomyPlus");
                }

                if (templateButton == null)
                {
                    REPOConomyPlugin.Logger.LogWarning("[Menu] No valid main menu button template found");
                    return;
                }

                var buttonParent = templateButton.transform.parent;
                // Instantiate as SIBLING of the template (same parent).
                var menuButton = UnityEngine.Object.Instantiate(
                    templateButton.gameObject, templateButton.transform.parent);
                menuButton.name = "Menu Button - REPOConomyPlus";

                // Stripped so the clone keeps none of the template's localization components; its
                // label is the fixed string set below.
                foreach (var localizationEvent in menuButton.GetComponentsInChildren<LocalizationChangedEvent>(true))
                {
                    UnityEngine.Object.DestroyImmediate(localizationEvent);
                }
                var repoButton = menuButton.GetComponent<MenuButton>();
                repoButton.buttonTextString = "REPOConomyPlus";
                repoButton.customColors = true;
                // RGB in 0–1: light blue normally, a lighter blue on hover, yellow on click.
                repoButton.colorNormal = new Color(0.300f, 0.700f, 1.000f);
                repoButton.colorHover = new Color(0.500f, 0.900f, 1.000f);
                repoButton.colorClick = new Color(1.000f, 0.900f, 0.300f);

                // The clone would otherwise keep whatever these components do for the template
                // button.
                var popUp = menuButton.GetComponent<MenuButtonPopUp>();
                if (popUp != null)
                {
                    UnityEngine.Object.DestroyImmediate(popUp);
                }

                var escButton = menuButton.GetComponent<MenuButtonEsc>();
                if (escButton != null)
                {
                    UnityEngine.Object.DestroyImmediate(escButton);
                }

                // Sets every TMP text under the clone, not only the first.
                foreach (var text in menuButton.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    text.text = "REPOConomyPlus";
                }

                var rect = menuButton.GetComponent<RectTransform>();
                PlaceRepoButtonAtTop(buttonParent, menuButton.transform);
                var unityButton = menuButton.GetComponent<Button>();
                if (unityButton != null)
                {
                    // RemoveAllListeners drops only listeners added from script; replacing the
                    // event object also discards persistent ones copied from the template, leaving
                    // just the new handler.
                    unityButton.onClick.RemoveAllListeners();
                    unityButton.onClick = new Button.ButtonClickedEvent();
                    unityButton.onClick.AddListener(OpenRepoMenuFromMainButton);
                }
                else
                {
                    REPOConomyPlugin.Logger.LogWarning("[Menu] REPOConomyPlus button has no Unity Button component");
                }

                var repoMenuButton = menuButton.GetComponent<MenuButton>();
                if (repoMenuButton != null && rect != null)
                {
                    var repoText = menuButton.GetComponentInChildren<TextMeshProUGUI>();
                    if (repoText != null)
                    {
                        // Width becomes the preferred width of the label text; height is kept from
                        // the template.
                        rect.sizeDelta = new Vector2(repoText.GetPreferredValues("REPOConomyPlus").x, rect.sizeDelta.y);
                    }
                    repoMenuButton.rectTransformSelection = rect;
                }

                // Placement is computed again after one frame has passed, from the sibling
                // positions as they are then.
                __instance.StartCoroutine(PlaceRepoButtonAtTopNextFrame(buttonParent, menuButton.transform));

                REPOConomyPlugin.Logger.LogInfo("[Menu] REPOConomyPlus button added to main menu!");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[Menu] Failed to add menu button: {e.Message}");
            }
        }

        /// <summary>
        /// Hosted on the menu page, so if that object is destroyed before the next frame the second
        /// placement never runs.
        /// </summary>
        private static IEnumerator PlaceRepoButtonAtTopNextFrame(Transform buttonParent, Transform repoButton)
        {
            yield return null;
            PlaceRepoButtonAtTop(buttonParent, repoButton);
        }

        /// <summary>
        /// Puts the button one row above the highest other button, using the gap between existing
        /// buttons as the row height.
        /// </summary>
        private static void PlaceRepoButtonAtTop(Transform buttonParent, Transform repoButton)
        {
            if (buttonParent == null || repoButton == null)
            {
                return;
            }

            // Only direct children are enumerated; sorting by descending local y puts the topmost
            // button first.
            var siblingButtons = buttonParent
                .Cast<Transform>()
                .Where(child => child != null && child != repoButton && child.name.Contains("Menu Button") && child.GetComponent<MenuButton>() != null)
                .OrderByDescending(child => child.localPosition.y)
                .ToList();

            if (siblingButtons.Count == 0)
            {
                return;
            }

            var topButton = siblingButtons[0];
            var spacing = 30f;
            // Spacing is the first gap above 1 unit between neighbours in that order, else 30.
            // Example: y values 100, 100.5, 60 skip the 0.5 gap and use 40.5, so the new button
            // goes to y = 140.5.
            for (int i = 0; i < siblingButtons.Count - 1; i++)
            {
                var delta = siblingButtons[i].localPosition.y - siblingButtons[i + 1].localPosition.y;
                if (delta > 1f)
                {
                    spacing = delta;
                    break;
                }
            }

            var topPosition = topButton.localPosition;
            repoButton.localPosition = new Vector3(topPosition.x, topPosition.y + spacing, topPosition.z);
            // Moves the button to the first position in its parent's child order.
            repoButton.SetSiblingIndex(0);

            var repoRect = repoButton as RectTransform;
            var topRect = topButton as RectTransform;
            if (repoRect != null && topRect != null)
            {
                // Anchored position is set as well, so the offset is also applied in anchor space
                // for UI rect transforms.
                repoRect.anchoredPosition = new Vector2(topRect.anchoredPosition.x, topRect.anchoredPosition.y + spacing);
            }
        }

        /// <summary>
        /// Shared by the click listener and the OnSelect prefix.
        /// </summary>
        public static void OpenRepoMenuFromMainButton()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] REPOConomyPlus button clicked!");

            if (REPOMenuManager.instance == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Menu] REPOMenuManager.instance is null! Creating...");
                // The check below relies on the new component having set instance during its own
                // setup.
                var managerGo = new GameObject("REPOMenuManager");
                managerGo.AddComponent<REPOMenuManager>();
                // Keeps the manager object across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(managerGo);
            }

            if (REPOMenuManager.instance != null)
            {
                REPOConomyPlugin.Logger.LogInfo("[Menu] Calling OpenMenu()...");
                REPOMenuManager.instance.OpenMenu();
            }
            else
            {
                REPOConomyPlugin.Logger.LogError("[Menu] REPOMenuManager.instance is STILL null!");
            }
        }
    }

    [HarmonyPatch(typeof(MenuButton), "OnSelect")]
    public class MenuButtonOnSelectPatch
    {
        /// <summary>
        /// Returning false skips the game's original OnSelect for the mod's button; every other
        /// button runs it as usual.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(MenuButton __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // Name and label are null-guarded so either match below works on its own.
            var objectName = __instance.gameObject != null ? __instance.gameObject.name : string.Empty;
            var textValue = __instance.buttonTextString ?? string.Empty;
            if (objectName == "Menu Button - REPOConomyPlus" || textValue == "REPOConomyPlus")
            {
                MenuPageMainPatch.OpenRepoMenuFromMainButton();
                return false;
            }

            return true;
        }
    }
}
