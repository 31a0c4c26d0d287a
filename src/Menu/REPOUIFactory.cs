/*
 * Builds the mod's menu controls by cloning UI objects taken from the game's own menu pages.
 * InitializeTemplates gathers the template RectTransforms, first from pages given by
 * REPOTemplateProvider and then from live MenuManager pages for any still missing. Each Create
 * method calls it before cloning. Every clone gets the game font and has its localization events
 * stripped so its texts stay as set, then receives a REPO wrapper component that is configured
 * here. Reflection handles reach the game's private menu members so native buttons and scroll
 * boxes can be wired by hand. Created popups are tracked so CloseAllSettingsPages can close them
 * together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu;

public static class REPOUIFactory
{
    /// <summary>
    /// Set only once at least a toggle or slider template was found; until then every Create call
    /// repeats the search.
    /// </summary>
    private static bool templatesInitialized = false;

    /// <summary>
    /// Popups made by CreatePopupPage are kept here until CloseAllSettingsPages closes them and
    /// empties the list; entries may have been destroyed meanwhile.
    /// </summary>
    private static List<REPOPopupPage> activeSettingsPages = new List<REPOPopupPage>();

    /// <summary>
    /// These objects are only cloned, never shown themselves; each stays null if neither the
    /// provider page nor the scene page has the expected child path.
    /// </summary>
    private static RectTransform toggleTemplate;
    private static RectTransform sliderTemplate;
    private static RectTransform labelTemplate;
    private static RectTransform buttonTemplate;
    private static RectTransform popupPageTemplate;
    private static RectTransform pageDimmerTemplate;

    // Живая страница-попап игры (главное меню) - даёт попапам её точный размер и позицию
    private static RectTransform _gamePopupLiveRect;
    /// <summary>
    /// Set on the first lookup, so a failed lookup is not repeated and the cached null is returned
    /// from then on.
    /// </summary>
    private static bool _gamePopupPositionTried;

    /// <summary>
    /// Handles to the game's non-public menu members, resolved once when the class is first used;
    /// where this class writes through a FieldInfo it uses a null-conditional call, so a handle
    /// that did not resolve is skipped rather than throwing.
    /// </summary>
    internal static readonly MemberInfo menuIdField = ReflBridge.Member(typeof(MenuSelectableElement), "menuID");

    internal static readonly FieldInfo selectableParentPageField = AccessTools.Field(typeof(MenuSelectableElement), "parentPage");

    internal static readonly FieldInfo selectableRectTransformField = AccessTools.Field(typeof(MenuSelectableElement), "rectTransform");

    internal static readonly FieldInfo selectableElementsField = AccessTools.Field(typeof(MenuPage), "selectableElements");

    internal static readonly FieldInfo buttonParentPageField = AccessTools.Field(typeof(MenuButton), "parentPage");

    private static readonly FieldInfo buttonPopUpField = AccessTools.Field(typeof(MenuButton), "menuButtonPopUp");

    private static readonly FieldInfo buttonTextField = AccessTools.Field(typeof(MenuButton), "buttonText");

    private static readonly MemberInfo buttonRectTransformField = ReflBridge.Member(typeof(MenuButton), "rectTransform");

    private static readonly MemberInfo buttonSelectableElementField = ReflBridge.Member(typeof(MenuButton), "menuSelectableElement");

    private static readonly FieldInfo buttonScrollBoxField = AccessTools.Field(typeof(MenuButton), "menuScrollBox");

    private static readonly FieldInfo buttonScrollRectField = AccessTools.Field(typeof(MenuButton), "scrollRect");

    private static readonly FieldInfo buttonDisabledField = AccessTools.Field(typeof(MenuButton), "disabled");

    internal static readonly FieldInfo menuScrollBoxScrollerEndField = AccessTools.Field(typeof(MenuScrollBox), "scrollerEndPosition");

    internal static readonly FieldInfo menuScrollBoxScrollerStartField = AccessTools.Field(typeof(MenuScrollBox), "scrollerStartPosition");

    internal static readonly FieldInfo menuScrollBoxScrollHandleTargetField = AccessTools.Field(typeof(MenuScrollBox), "scrollHandleTargetPosition");

    internal static readonly FieldInfo menuScrollBoxScrollHeightField = AccessTools.Field(typeof(MenuScrollBox), "scrollHeight");

    /// <summary>
    /// Written by ActivateAndRecalculateScrollBox and SetScrollBoxActive to switch a scroll box on
    /// directly.
    /// </summary>
    private static readonly FieldInfo menuScrollBoxActiveField = AccessTools.Field(typeof(MenuScrollBox), "scrollBoxActive");

    private static readonly MethodInfo menuScrollBoxRecalculateMethod = AccessTools.Method(typeof(MenuScrollBox), "RecalculateScrollHeight");

    private static readonly FieldInfo pageScrollBoxesField = AccessTools.Field(typeof(MenuPage), "scrollBoxes");

    private static readonly FieldInfo pageCurrentStateField = AccessTools.Field(typeof(MenuPage), "currentPageState");

    public static void InitializeTemplates()
    {
        // While MenuManager has no instance, nothing is searched and the flag stays false, so a
        // later call can try again.
        if (templatesInitialized)
            return;
        if (MenuManager.instance == null)
            return;

        try
        {
            // Bundle assets
            GameObject bundlePage = REPOTemplateProvider.GetPage("Menu Page Main");
            GameObject bundleSettingsPage = REPOTemplateProvider.GetPage("Menu Page Settings Graphics");
            GameObject bundleAudioPage = REPOTemplateProvider.GetPage("Menu Page Settings Audio");
            GameObject bundleControlsPage = REPOTemplateProvider.GetPage("Menu Page Settings Controls");

            if (bundlePage != null)
            {
                Transform pageTransform = bundlePage.transform;
                // The page's first child is taken as the dimmer backdrop, whatever its name is.
                pageDimmerTemplate = pageTransform.GetChild(0) as RectTransform;
                // The quit button is looked for under a Buttons container first, then directly
                // under the page.
                buttonTemplate = pageTransform.Find("Buttons/Menu Button - Quit game") as RectTransform;
                if (buttonTemplate == null)
                    buttonTemplate = pageTransform.Find("Menu Button - Quit game") as RectTransform;
            }
            if (bundleSettingsPage != null)
                popupPageTemplate = bundleSettingsPage.transform as RectTransform;

            // Toggle/slider templates come from the audio settings page,
            // the label template from the controls settings page.
            Transform audioScroller = bundleAudioPage != null
                ? bundleAudioPage.transform.Find("Menu Scroll Box/Mask/Scroller") : null;
            if (audioScroller != null)
            {
                toggleTemplate = audioScroller.Find("Bool Setting - Push to Talk") as RectTransform;
                sliderTemplate = audioScroller.Find("Slider - microphone") as RectTransform;
            }
            Transform controlsScroller = bundleControlsPage != null
                ? bundleControlsPage.transform.Find("Scroll Box/Mask/Scroller") : null;
            if (controlsScroller != null)
                labelTemplate = controlsScroller.Find("Header Movement") as RectTransform;

            // Fallback to scene templates if bundle loaded partially/missing
            foreach (MenuManager.MenuPages page in MenuManager.instance.menuPages)
            {
                if (page.menuPage == null)
                    continue;
                Transform pageTransform = page.menuPage.transform;

                switch (page.menuPageIndex)
                {
                    case MenuPageIndex.Main:
                        if (pageDimmerTemplate == null)
                            pageDimmerTemplate = pageTransform.GetChild(0) as RectTransform;
                        if (buttonTemplate == null)
                        {
                            buttonTemplate = pageTransform.Find("Buttons/Menu Button - Quit game") as RectTransform;
                            if (buttonTemplate == null)
                                buttonTemplate = pageTransform.Find("Menu Button - Quit game") as RectTransform;
                        }
                        break;

                    // The fallback uses the game's popup page itself as the popup template, while
                    // the provider step uses the graphics settings page.
                    case MenuPageIndex.PopUp:
                        if (popupPageTemplate == null)
                            popupPageTemplate = page.menuPage.transform as RectTransform;
                        break;

                    case MenuPageIndex.SettingsAudio:
                        if (toggleTemplate == null || sliderTemplate == null)
                        {
                            Transform scroller = pageTransform.Find("Menu Scroll Box/Mask/Scroller");
                            if (scroller != null)
                            {
                                if (toggleTemplate == null)
                                    toggleTemplate = scroller.Find("Bool Setting - Push to Talk") as RectTransform;
                                if (sliderTemplate == null)
                                    sliderTemplate = scroller.Find("Slider - microphone") as RectTransform;
                            }
                        }
                        break;

                    case MenuPageIndex.SettingsControls:
                        if (labelTemplate == null)
                        {
                            Transform scroller = pageTransform.Find("Scroll Box/Mask/Scroller");
                            if (scroller != null)
                                labelTemplate = scroller.Find("Header Movement") as RectTransform;
                        }
                        break;
                }
            }

            // Success needs only a toggle or a slider. Button, label, popup and dimmer may still
            // be null, and their Create methods then return null. Example: toggle found but label
            // missing gives true, so the label is never searched for again.
            templatesInitialized = (toggleTemplate != null || sliderTemplate != null);
            REPOConomyPlugin.Logger.LogInfo($"[UIFactory] Templates initialized (bundle={REPOTemplateProvider.IsLoaded}): button={buttonTemplate != null}, toggle={toggleTemplate != null}, slider={sliderTemplate != null}, label={labelTemplate != null}, popup={popupPageTemplate != null}, dimmer={pageDimmerTemplate != null}");
        }
        catch (Exception ex)
        {
            REPOConomyPlugin.Logger.LogError($"[UIFactory] Failed to initialize templates: {ex.Message}");
        }
    }

    /// <summary>
    /// Живая страница-попап игры (главное меню). Кэширует её RectTransform, чтобы попап REPOConomy вставал
    /// на тот же размер и в ту же позицию. В других меню страницы попапов нет - тогда null и попап использует
    /// запасные legacy-координаты.
    /// </summary>
    public static RectTransform GetGamePopupLiveRect()
    {
        if (_gamePopupPositionTried)
            return _gamePopupLiveRect;
        // Marked before the search, so even an exception below makes this a one-time attempt.
        _gamePopupPositionTried = true;
        try
        {
            if (MenuManager.instance != null)
            {
                foreach (MenuManager.MenuPages page in MenuManager.instance.menuPages)
                {
                    if (page?.menuPage == null)
                        continue;
                    // The first page in menuPages that is either a popup or a pause menu is used.
                    if (page.menuPageIndex == MenuPageIndex.PopUp || page.menuPageIndex == MenuPageIndex.PauseMenu)
                    {
                        _gamePopupLiveRect = page.menuPage.transform as RectTransform;
                        break;
                    }
                }
            }
            if (_gamePopupLiveRect == null)
                REPOConomyPlugin.Logger.LogWarning("[UIFactory] Живая страница-попап не найдена - попапы встанут по легаси-координатам");
        }
        catch (Exception ex)
        {
            REPOConomyPlugin.Logger.LogWarning($"[UIFactory] Popup rect lookup failed: {ex.Message}");
        }
        return _gamePopupLiveRect;
    }

    /// <summary>
    /// Create a complete, functional popup page that works with MenuAPI navigation.
    /// </summary>
    public static REPOPopupPage CreatePopupPage(string headerText, bool pageDimmerVisibility = false, float spacing = 0f, Vector2? localPosition = null, Vector2? maskOffset = null)
    {
        // Templates may still be missing after this, which the null check below handles.
        InitializeTemplates();

        if (popupPageTemplate == null)
        {
            REPOConomyPlugin.Logger.LogError("[UIFactory] Popup page template not found!");
            return null;
        }

        // The clone is parented to the game's menu holder, not to a caller-given parent.
        RectTransform clone = UnityEngine.Object.Instantiate(popupPageTemplate, MenuHolder.instance.transform);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "REPOConomy Popup - " + headerText;

        // Страница shared-шаблона — клонированные локализованные тексты
        // переписали бы заголовок попапа в состоянии игры.
        StripLocalizationEvents(clone.gameObject);
        REPOPopupPage pageComponent = clone.gameObject.AddComponent<REPOPopupPage>();
        RectTransform liveRect = GetGamePopupLiveRect();
        if (liveRect != null)
        {
            // Берём живую страницу целиком - её anchors, pivot, размер и позицию.
            pageComponent.rectTransform.anchorMin = liveRect.anchorMin;
            pageComponent.rectTransform.anchorMax = liveRect.anchorMax;
            pageComponent.rectTransform.pivot = liveRect.pivot;
            pageComponent.rectTransform.sizeDelta = liveRect.sizeDelta;
            pageComponent.rectTransform.localPosition = liveRect.localPosition;
        }
        else
        {
            // Without a live page, the caller's position is used, or (40, 0) when none is given.
            pageComponent.rectTransform.localPosition = localPosition ?? new Vector2(40f, 0f);
        }
        // maskOffset moves the page's list window (the scroll box mask) within the page.
        if (maskOffset.HasValue && pageComponent.maskRectTransform != null)
            pageComponent.maskRectTransform.localPosition += (Vector3)maskOffset.Value;
        pageComponent.headerTMP.text = headerText;

        // The game's MenuPage is pointed at the wrapper's header text, and both that text and the
        // page's header name get the same string.
        if (pageComponent.menuPage != null)
        {
            pageComponent.menuPage.menuHeader = pageComponent.headerTMP;
            pageComponent.menuPage.menuHeader.text = headerText;
            pageComponent.menuPage.menuHeaderName = headerText;
        }

        pageComponent.pageDimmerVisibility = pageDimmerVisibility;
        pageComponent.scrollView.spacing = spacing;

        // Tracked so that CloseAllSettingsPages can close it later.
        activeSettingsPages.Add(pageComponent);

        REPOConomyPlugin.Logger.LogInfo($"[UIFactory] Created popup page: {headerText}");
        return pageComponent;
    }

    /// <summary>
    /// Create a Toggle setting control as a MenuAPI-enabled element.
    /// </summary>
    public static REPOToggle CreateToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default(Vector2), string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
    {
        InitializeTemplates();

        // A missing template returns null without logging, so callers must check the result; the
        // other control creators below do the same.
        if (toggleTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(toggleTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Toggle - " + text;
        // The position is local to the given parent.
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);
        REPOToggle component = clone.gameObject.AddComponent<REPOToggle>();

        component.labelTMP.text = text;
        component.leftButtonTMP.text = leftButtonText;
        component.rightButtonTMP.text = rightButtonText;
        component.onToggle = onToggle;
        component.SetState(defaultValue, false);

        return component;
    }

    /// <summary>
    /// Create a Slider setting control as a MenuAPI-enabled element.
    /// </summary>
    public static REPOSlider CreateSlider(string text, string description, Action<float> onValueChanged, Transform parent, float min = 0f, float max = 1f, float defaultValue = 0.5f, Vector2 localPosition = default(Vector2), int precision = 2, string prefix = "", string postfix = "")
    {
        InitializeTemplates();

        if (sliderTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(sliderTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Slider - " + text;
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);
        REPOSlider component = clone.gameObject.AddComponent<REPOSlider>();

        component.labelTMP.text = text;
        component.descriptionTMP.text = description;
        component.onValueChanged = onValueChanged;
        // Range, precision and affixes are assigned before SetValue, so they are already in place
        // when the starting value is set.
        component.min = min;
        component.max = max;
        component.precision = precision;
        component.prefix = prefix;
        component.postfix = postfix;
        component.SetValue(defaultValue, false);

        return component;
    }


    /// <summary>
    /// Create an Input Field setting control as a MenuAPI-enabled element.
    /// </summary>
    public static REPOInputField CreateInputField(string text, string placeholder, Action<string> onValueChanged, Transform parent, string defaultValue = "", Vector2 localPosition = default(Vector2))
    {
        InitializeTemplates();

        // Input fields are cloned from the toggle template, so they need that template, and
        // REPOInputField is added on top of the toggle's objects.
        if (toggleTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(toggleTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Input Field - " + text;
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);
        REPOInputField component = clone.gameObject.AddComponent<REPOInputField>();

        // Each part is checked before use, so a clone lacking a label or input system still
        // returns the component.
        if (component != null && component.labelTMP != null)
        {
            component.labelTMP.text = text;
        }
        if (component != null && component.inputStringSystem != null)
        {
            // A null placeholder or default value becomes an empty string.
            component.inputStringSystem.placeholder = placeholder ?? string.Empty;
            component.inputStringSystem.onValueChanged = onValueChanged;
            component.inputStringSystem.SetValue(defaultValue ?? string.Empty, false);
        }

        return component;
    }
    /// <summary>
    /// Create a simple Label setting control as a MenuAPI-enabled element.
    /// </summary>
    public static REPOLabel CreateLabel(string text, Transform parent, Vector2 localPosition = default(Vector2))
    {
        InitializeTemplates();

        if (labelTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(labelTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Label - " + text;
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);

        // Provision: a "Header Movement" template stacks multiple label texts; set them all.
        foreach (TextMeshProUGUI textLabel in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            textLabel.text = text;
        }

        // After all child texts are set, the wrapper's own label is set again in case it points
        // elsewhere.
        REPOLabel component = clone.gameObject.AddComponent<REPOLabel>();
        if (component.labelTMP != null)
        {
            component.labelTMP.text = text;
        }

        return component;
    }

    /// <summary>
    /// Create a Button action control as a MenuAPI-enabled element.
    /// </summary>
    public static REPOButton CreateButton(string text, Action onClick, Transform parent, Vector2 localPosition = default(Vector2))
    {
        InitializeTemplates();

        if (buttonTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(buttonTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Button - " + text;
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);
        REPOButton component = clone.gameObject.AddComponent<REPOButton>();

        component.labelTMP.text = text;
        component.onClick = onClick;

        return component;
    }

    /// <summary>
    /// Builds a button like CreateButton but also wires the game's MenuButton through
    /// InitializeNativeButton. It returns that MenuButton instead of the wrapper, or null when
    /// there is no button template.
    /// </summary>
    public static MenuButton CreateMenuButtonNative(string text, Action onClick, Transform parent, Vector2 localPosition = default(Vector2), Vector2? overrideSize = null)
    {
        InitializeTemplates();

        if (buttonTemplate == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(buttonTemplate, parent);
        REPOTemplateProvider.ApplyGameFont(clone.gameObject);
        clone.name = "Button - " + text;
        clone.localPosition = (Vector3)localPosition;

        StripLocalizationEvents(clone.gameObject);
        REPOButton component = clone.gameObject.AddComponent<REPOButton>();
        InitializeNativeButton(clone, component, text, onClick);
        // The callback is stored on the wrapper as well as on the Unity Button listener set inside
        // InitializeNativeButton.
        component.onClick = onClick;
        component.overrideButtonSize = overrideSize;

        return component.menuButton;
    }

    /// <summary>
    /// Fills the game's MenuButton fields by hand from the clone's own components: the label, the
    /// Unity Button, the selectable element, and the nearest scroll box and ScrollRect up the
    /// parent chain.
    /// </summary>
    private static void InitializeNativeButton(RectTransform rectTransform, REPOButton repoButton, string text, Action onClick)
    {
        if (rectTransform == null || repoButton == null)
        {
            return;
        }

        // What the wrapper already holds is preferred; otherwise the clone is searched.
        MenuButton menuButton = repoButton.menuButton ?? rectTransform.GetComponent<MenuButton>();
        TextMeshProUGUI labelTMP = repoButton.labelTMP ?? rectTransform.GetComponentInChildren<TextMeshProUGUI>(true);
        Button unityButton = rectTransform.GetComponent<Button>();
        // Looks on the clone itself first, then in its children including inactive ones.
        MenuSelectableElement menuSelectableElement = rectTransform.GetComponent<MenuSelectableElement>() ?? rectTransform.GetComponentInChildren<MenuSelectableElement>(true);

        if (labelTMP != null)
        {
            labelTMP.text = text;
        }

        if (unityButton != null)
        {
            unityButton.interactable = true;
            // Replacing the event drops every listener copied from the template, so a click runs
            // only the given callback; a null onClick makes the click do nothing.
            unityButton.onClick = new Button.ButtonClickedEvent();
            unityButton.onClick.AddListener(delegate
            {
                onClick?.Invoke();
            });
        }

        if (menuButton != null)
        {
            menuButton.enabled = true;
            menuButton.buttonTextString = text;
            menuButton.rectTransformSelection = rectTransform;
            menuButton.customColors = false;

            buttonTextField?.SetValue(menuButton, labelTMP);
            ReflBridge.SetValue(buttonRectTransformField, menuButton, rectTransform);
            ReflBridge.SetValue(buttonSelectableElementField, menuButton, menuSelectableElement);
            // Scroll box and ScrollRect come from the clone's parents, so the button must already
            // sit under its scroll view when this runs; otherwise both are set to null.
            buttonScrollBoxField?.SetValue(menuButton, rectTransform.GetComponentInParent<MenuScrollBox>());
            buttonScrollRectField?.SetValue(menuButton, rectTransform.GetComponentInParent<ScrollRect>());
            // The button starts enabled and with no popup attached.
            buttonDisabledField?.SetValue(menuButton, false);
            buttonPopUpField?.SetValue(menuButton, null);
        }
    }

    /// <summary>
    /// Strip game's localization event components from cloned template objects
    /// to prevent texts from being overwritten by scene localization systems.
    /// </summary>
    public static void StripLocalizationEvents(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // Inactive children are included; the event components stay, and only their localizedAsset
        // is cleared.
        foreach (LocalizationChangedEvent component in root.GetComponentsInChildren<LocalizationChangedEvent>(true))
        {
            component.localizedAsset = null;
        }
    }

    /// <summary>
    /// Does not call InitializeTemplates, so it returns null until some Create call has loaded the
    /// templates, and also when parent is null.
    /// </summary>
    public static RectTransform ClonePageDimmer(Transform parent)
    {
        if (pageDimmerTemplate == null || parent == null)
        {
            return null;
        }

        RectTransform clone = UnityEngine.Object.Instantiate(pageDimmerTemplate, parent);
        StripLocalizationEvents(clone.gameObject);

        return clone;
    }

    public static void ActivateAndRecalculateScrollBox(MenuScrollBox scrollBox)
    {
        if (scrollBox == null)
        {
            return;
        }

        // The private active flag is set first and RecalculateScrollHeight is invoked after it;
        // SetScrollBoxActive below does only the first step.
        menuScrollBoxActiveField?.SetValue(scrollBox, true);
        menuScrollBoxRecalculateMethod?.Invoke(scrollBox, null);
    }

    public static void SetScrollBoxActive(MenuScrollBox scrollBox)
    {
        if (scrollBox == null)
        {
            return;
        }

        menuScrollBoxActiveField?.SetValue(scrollBox, true);
    }

    /// <summary>
    /// Close and deregister all active REPOConomy settings pages.
    /// </summary>
    public static void CloseAllSettingsPages()
    {
        // Destroyed pages are skipped, and ClosePage is called with false on each live one. The
        // list is then emptied, so pages made later start a fresh list.
        foreach (REPOPopupPage page in activeSettingsPages)
        {
            if (page != null)
                page.ClosePage(false);
        }
        activeSettingsPages.Clear();
    }
}
