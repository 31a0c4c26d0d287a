using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace REPOConomyMod.Menu
{
    /// <summary>
    /// Телефонное меню REPOConomy на нативном стеке игры (MenuPage + REPOPopupPage):
    /// главная панель с вкладками + попап-страница с контентом.
    /// </summary>
    public class REPOInGameEconomyMenu : MonoBehaviour
    {
        public static REPOInGameEconomyMenu instance;
        public static bool UseNativeMenu = true;
        /// <summary>Последнее открытие упало — используется legacy EconomyController.</summary>
        public static bool LastOpenFailed;

        public enum Tab
        {
            Economy,
            Modifiers,
            Level,
            Map,
            Moon,
            Chances,
            Shop,
            BlackMarket
        }

        // отрицательные индексы не пересекаются со встроенными страницами
        private static int inGamePageCounter = -5000;
        // чтобы тогглить телефон в той же вкладке, где открыли (в лобби/магазине свои вкладки)
        private static readonly Dictionary<string, Tab> lastTabPerScene = new Dictionary<string, Tab>();

        // ===== reflection: доступ к приватному состоянию MenuManager / MenuPage =====
        private static readonly FieldInfo currentMenuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
        private static readonly FieldInfo currentMenuPageIndexField = AccessTools.Field(typeof(MenuManager), "currentMenuPageIndex");
        private static readonly FieldInfo pageUnderThisPageField = AccessTools.Field(typeof(MenuPage), "pageUnderThisPage");
        private static readonly FieldInfo pageIsOnTopField = AccessTools.Field(typeof(MenuPage), "pageIsOnTopOfOtherPage");
        private static readonly FieldInfo addedPageOnTopField = AccessTools.Field(typeof(MenuPage), "addedPageOnTop");
        private static readonly FieldInfo buttonTextField = AccessTools.Field(typeof(MenuButton), "buttonText");
        private static readonly FieldInfo buttonPopUpField = AccessTools.Field(typeof(MenuButton), "menuButtonPopUp");
        private static readonly MemberInfo menuIdField = ReflBridge.Member(typeof(MenuSelectableElement), "menuID");
        private static readonly FieldInfo selectableParentPageField = AccessTools.Field(typeof(MenuSelectableElement), "parentPage");
        private static readonly FieldInfo selectableRectTransformField = AccessTools.Field(typeof(MenuSelectableElement), "rectTransform");
        private static readonly FieldInfo selectableIsInScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "isInScrollBox");
        private static readonly FieldInfo selectableMenuScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "menuScrollBox");
        private static readonly FieldInfo selectableElementsField = AccessTools.Field(typeof(MenuPage), "selectableElements");
        private static readonly FieldInfo buttonParentPageField = AccessTools.Field(typeof(MenuButton), "parentPage");
        private static readonly MemberInfo buttonRectTransformField = ReflBridge.Member(typeof(MenuButton), "rectTransform");
        private static readonly MemberInfo buttonSelectableElementField = ReflBridge.Member(typeof(MenuButton), "menuSelectableElement");
        private static readonly FieldInfo buttonScrollBoxField = AccessTools.Field(typeof(MenuButton), "menuScrollBox");
        private static readonly FieldInfo buttonScrollRectField = AccessTools.Field(typeof(MenuButton), "scrollRect");
        private static readonly FieldInfo buttonDisabledField = AccessTools.Field(typeof(MenuButton), "disabled");
        private static readonly FieldInfo allMenuButtonsField = AccessTools.Field(typeof(MenuManager), "allMenuButtons");
        private static readonly MethodInfo pageInactiveAddMethod = AccessTools.Method(typeof(MenuManager), "PageInactiveAdd");
        private static readonly MethodInfo lateStartMethod = AccessTools.Method(typeof(MenuPage), "LateStart");

        // ===== состояние =====
        private Tab currentTab = Tab.Modifiers;
        private MenuPage mainPage;
        private GameObject mainPageObj;
        private REPOPopupPage contentPopup;
        private bool isOpen;
        // Обновление попапа — только по запросу, через несколько кадров после открытия,
        // когда layout попапа уже посчитан.
        private REPOPopupPage pendingRefreshPage;
        private int refreshFramesLeft;

        public static bool IsOpen
        {
            get { return instance != null && instance.isOpen; }
        }

        public static void EnsureInstance()
        {
            if (instance != null) return;
            var go = new GameObject("REPOInGameEconomyMenu");
            go.AddComponent<REPOInGameEconomyMenu>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            REPOConomyPlugin.Logger.LogInfo("[InGameMenu] manager created (build 2026-09-06/d)");
        }

        public static void OpenStatic(Tab tab)
        {
            RecoverIfNeeded();
            if (instance == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[InGameMenu] OpenStatic: instance missing, legacy fallback.");
                OpenLegacyFallback();
                return;
            }
            instance.Open(tab);
        }

        public static void RecoverIfNeeded()
        {
            if (instance != null) return;
            EnsureInstance();
            if (instance != null)
                REPOConomyPlugin.Logger.LogInfo("[InGameMenu] manager recovered after scene load");
        }

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void Update()
        {
            if (!UseNativeMenu) return;
            if (MenuManager.instance == null) return;

            // однократное обновление попап-вкладки после раскладки
            try { TickScrollRefresh(); } catch { }

            // Хоткей из конфига, G — по умолчанию.
            KeyCode toggle = KeyCode.G;
            try
            {
                // KeyCode.None in config means "unset" and keeps G; any config error also falls
                // back to G.
                if (REPOConfig.UIToggleHotkey != null && REPOConfig.UIToggleHotkey.Value != KeyCode.None)
                    toggle = REPOConfig.UIToggleHotkey.Value;
            }
            catch { }

            if (Input.GetKeyDown(toggle))
            {
                // A page that went with the last scene counts as closed.
                if (isOpen && mainPage != null) Close();
                else if (CanOpen()) Open(LastTabForScene());
            }
            else if (isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
        }

        public static bool CanOpen()
        {
            try
            {
                return SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop();
            }
            catch { return false; }
        }

        public static Tab DefaultTabForScene()
        {
            try
            {
                if (SemiFunc.RunIsLobby()) return Tab.Chances;
                if (SemiFunc.RunIsShop()) return Tab.Shop;
            }
            catch { }
            return Tab.Modifiers;
        }

        /// <summary>Вкладка, которую игрок оставил открытой в этой сцене.
        /// Хоткей открывает её же, а не всегда "модификаторы".</summary>
        public static Tab LastTabForScene()
        {
            try
            {
                string scene = SceneName();
                Tab remembered;
                // A remembered tab is used only if it belongs to the current scene, so a Shop tab
                // saved earlier is never reopened in a level.
                if (lastTabPerScene.TryGetValue(scene, out remembered) && IsTabForScene(remembered))
                    return remembered;
            }
            catch { }
            return DefaultTabForScene();
        }

        private static void RememberTab(Tab tab)
        {
            try { lastTabPerScene[SceneName()] = tab; } catch { }
        }

        /// <summary>
        /// Must match the button sets built in CreateMainPage per scene; a tab missing here is
        /// dropped from memory on the next hotkey press.
        /// </summary>
        private static bool IsTabForScene(Tab tab)
        {
            try
            {
                if (SemiFunc.RunIsLobby())
                    return tab == Tab.Chances || tab == Tab.BlackMarket;
                if (SemiFunc.RunIsShop())
                    return tab == Tab.Shop || tab == Tab.BlackMarket;
                return tab == Tab.Economy || tab == Tab.Modifiers || tab == Tab.Level || tab == Tab.Map || tab == Tab.Moon;
            }
            catch { return false; }
        }

        private static string SceneName()
        {
            try
            {
                if (SemiFunc.RunIsLobby()) return "Lobby";
                if (SemiFunc.RunIsShop()) return "Shop";
                if (SemiFunc.RunIsLevel()) return "Level";
            }
            catch { }
            // "?" becomes the key outside lobby, shop and level, so all unknown scenes share one
            // remembered tab.
            return "?";
        }

        public void Open(Tab tab = Tab.Economy)
        {
            if (!UseNativeMenu)
            {
                OpenLegacyFallback();
                return;
            }
            if (MenuManager.instance == null)
            {
                OpenLegacyFallback();
                return;
            }
            if (GetHolder() == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[InGameMenu] MenuHolder not found, legacy fallback.");
                LastOpenFailed = true;
                OpenLegacyFallback();
                return;
            }

            currentTab = tab;

            // When already open, only the popup is swapped; the main page and its buttons stay.
            if (isOpen && mainPage != null)
            {
                ShowTab(tab);
                return;
            }

            try
            {
                CreateMainPage();
                isOpen = true;
                ShowTab(tab);
                REPOConomyPlugin.Logger.LogInfo("[InGameMenu] Opened (main + popup).");
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[InGameMenu] Open failed: " + ex.Message);
                // Destroys any half-built page so the next hotkey press starts from a clean state
                // instead of reusing a broken mainPage.
                CleanupBroken();
                LastOpenFailed = true;
                OpenLegacyFallback();
            }
        }

        public void Close()
        {
            try
            {
                if (contentPopup != null)
                {
                    try { contentPopup.ClosePage(false); } catch { }
                    contentPopup = null;
                }
            }
            catch { }

            // Buttons are unregistered before the state change, so the manager's global list never
            // holds buttons of a page being destroyed.
            try
            {
                if (mainPage != null)
                {
                    UnregisterButtons(mainPageObj);
                    mainPage.PageStateSet(MenuPage.PageState.Closing);

                    // вернуть страницу, которая была под нами
                    var under = pageUnderThisPageField?.GetValue(mainPage) as MenuPage;
                    if (under != null)
                    {
                        // The page underneath is restored through the public setter and then
                        // through the raw fields too, in case the setter does not touch both. Each
                        // step is guarded on its own so one failure doesn't skip the rest.
                        try { MenuManager.instance?.PageSetCurrent(under.menuPageIndex, under); } catch { }
                        try { currentMenuPageField?.SetValue(MenuManager.instance, under); } catch { }
                        try { currentMenuPageIndexField?.SetValue(MenuManager.instance, under.menuPageIndex); } catch { }
                        try { under.PageStateSet(MenuPage.PageState.Activating); } catch { }
                    }

                    // The destroy is delayed by half a second, which leaves time for the Closing
                    // state to play; the references are cleared at once below.
                    try { UnityEngine.Object.Destroy(mainPageObj, 0.5f); } catch { }
                }
            }
            catch { }

            mainPage = null;
            mainPageObj = null;
            isOpen = false;
        }

        public void ShowTab(Tab tab)
        {
            currentTab = tab;
            RememberTab(tab);

            if (!isOpen || mainPage == null)
            {
                Open(tab);
                return;
            }

            // закрыть предыдущий попап
            try
            {
                if (contentPopup != null)
                {
                    try { contentPopup.ClosePage(false); } catch { }
                    contentPopup = null;
                }
                else
                {
                    // With no tracked popup, any settings pages left open by the factory are
                    // closed instead, so at most one content page is stacked.
                    REPOUIFactory.CloseAllSettingsPages();
                }
            }
            catch { }

            string title;
            switch (tab)
            {
                case Tab.Modifiers: title = Tr("Активные моды", "Active Modifiers", "활성 수정자"); break;
                case Tab.Level: title = Tr("Скейлинг уровня", "Level Scaling", "레벨 스케일링"); break;
                case Tab.Map: title = Tr("Скейлинг карты", "Map Scaling", "맵 스케일링"); break;
                case Tab.Moon: title = Tr("Фаза луны", "Moon Phase", "달 단계"); break;
                case Tab.Chances: title = Tr("Шансы событий", "Event Chances", "이벤트 확률"); break;
                case Tab.Shop: title = Tr("Экономика магазина", "Shop Economy", "상점 경제"); break;
                case Tab.BlackMarket: title = Tr("Чёрный рынок", "Black Market", "암시장"); break;
                default: title = Tr("Активная экономика", "Active Economy", "활성 경제"); break;
            }

            REPOPopupPage popup = null;
            try
            {
                popup = REPOUIFactory.CreatePopupPage(title, false, 1f, new Vector2(40f, 0f));
            }
            catch { }

            if (popup == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[InGameMenu] Popup template not ready.");
                LastOpenFailed = true;
                return;
            }
            // The flag clears only once a popup exists; later build or open errors leave it false.
            LastOpenFailed = false;
            contentPopup = popup;

            switch (tab)
            {
                case Tab.Modifiers: BuildModifiers(popup); break;
                case Tab.Level: BuildLevel(popup); break;
                case Tab.Map: BuildMap(popup); break;
                case Tab.Moon: BuildMoon(popup); break;
                case Tab.Chances: BuildChances(popup); break;
                case Tab.Shop: BuildShop(popup); break;
                case Tab.BlackMarket: BuildBlackMarket(popup); break;
                default: BuildEconomy(popup); break;
            }

            BuildFooter(popup);

            try
            {
                popup.OpenPage(true);
                // повторное обновление — через несколько кадров, когда layout стабилен (TickScrollRefresh)
                popup.scrollView.UpdateElements();
                ArmScrollRefresh(popup);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[InGameMenu] Popup open failed: " + ex.Message);
            }
        }

        /// <summary>Запрос обновления попапа на ближайшие кадры.</summary>
        private void ArmScrollRefresh(REPOPopupPage page)
        {
            try
            {
                // Update, and with it TickScrollRefresh, runs only while this object and component
                // are active.
                if (!gameObject.activeSelf) gameObject.SetActive(true);
                if (!enabled) enabled = true;
                pendingRefreshPage = page;
                refreshFramesLeft = 4;
            }
            catch { }
        }

        /// <summary>Вызов UpdateElements через пару кадров после открытия, когда layout
        /// уже посчитан, плюс проверка полосы прокрутки.</summary>
        private void TickScrollRefresh()
        {
            // Counts down four frames from ArmScrollRefresh; work happens only when the counter
            // reaches 2 (reset scroll to top) and 0 (final pass). Frames 3 and 1 just wait for
            // layout.
            if (refreshFramesLeft <= 0 || pendingRefreshPage == null) return;
            refreshFramesLeft--;
            var page = pendingRefreshPage;
            // Unity's overloaded null: the page may have been destroyed since it was queued, so
            // the second check catches a dead object that passed the first.
            if (page == null)
            {
                pendingRefreshPage = null;
                refreshFramesLeft = 0;
                return;
            }
            try
            {
                // Counter values 2 and 0 are the only ones that do work; changing the start value
                // of 4 in ArmScrollRefresh shifts which frames these hit.
                if (refreshFramesLeft == 2 || refreshFramesLeft == 0)
                {
                    try { Canvas.ForceUpdateCanvases(); } catch { }
                    page.scrollView.UpdateElements();
                    EnsureScrollbar(page);
                    if (refreshFramesLeft == 2)
                    {
                        try { page.scrollView.SetScrollPosition(0f); } catch { }
                    }
                    else
                    {
                        // финальный кадр сделан — цикл можно закрыть
                        pendingRefreshPage = null;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the scrollbar when the scroll box left it hidden although the visible content is
        /// taller than the mask. Height is rebuilt by hand from the elements, not read from layout.
        /// </summary>
        private static void EnsureScrollbar(REPOPopupPage page)
        {
            if (page == null || page.menuScrollBox == null) return;
            try { REPOUIFactory.ActivateAndRecalculateScrollBox(page.menuScrollBox); } catch { }
            try { page.scrollView.UpdateElements(); } catch { }

            try
            {
                var sb = page.menuScrollBox;
                if (sb.scrollBar != null && !sb.scrollBar.activeSelf && page.maskRectTransform != null)
                {
                    // высота контента — по сумме видимых элементов
                    float contentHeight = 0f;
                    foreach (var selem in page.GetComponentsInChildren<REPOScrollViewElement>(true))
                    {
                        if (selem == null || selem.rectTransform == null || !selem.visibility) continue;
                        // Each visible element adds height + top and bottom padding + spacing. For
                        // example, three 20-unit labels with padding 1+1 and spacing 2 give 3 * 24
                        // = 72.
                        contentHeight += selem.rectTransform.sizeDelta.y + selem.topPadding + selem.bottomPadding + page.scrollView.spacing;
                    }

                    // The 1-unit margin keeps rounding noise from turning the scrollbar on when
                    // content just fits.
                    if (contentHeight > page.maskRectTransform.sizeDelta.y + 1f)
                    {
                        sb.scrollBar.SetActive(true);
                        REPOUIFactory.SetScrollBoxActive(sb);

                        try
                        {
                            AccessTools.Field(typeof(MenuScrollBox), "scrollHeight")?.SetValue(sb, contentHeight);
                            // The start position sits 10 above the computed height; both fields
                            // are set by name, so if the field is renamed the lookup returns null
                            // and nothing is written.
                            AccessTools.Field(typeof(MenuScrollBox), "scrollerStartPosition")?.SetValue(sb, contentHeight + 10f);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private void CreateMainPage()
        {
            GameObject settingsPrefab = FindSettingsPrefab();
            if (settingsPrefab == null)
                throw new Exception("Settings prefab not found");

            mainPageObj = UnityEngine.Object.Instantiate(settingsPrefab, GetHolder().transform);
            mainPageObj.name = "Menu Page - REPO InGame " + SceneName();

            var rt = mainPageObj.GetComponent<RectTransform>();
            var sourceRt = settingsPrefab.GetComponent<RectTransform>();
            if (rt != null)
            {
                if (sourceRt != null)
                {
                    rt.anchorMin = sourceRt.anchorMin;
                    rt.anchorMax = sourceRt.anchorMax;
                    rt.pivot = sourceRt.pivot;
                    rt.sizeDelta = sourceRt.sizeDelta;
                }
                rt.localPosition = Vector3.zero;
                rt.localRotation = Quaternion.identity;
                rt.localScale = Vector3.one;
            }

            mainPage = mainPageObj.GetComponent<MenuPage>();
            if (mainPage.menuHeader != null)
            {
                mainPage.menuHeader.text = GetEconomyTitle();
                mainPage.menuHeaderName = GetEconomyTitle();
            }

            // убрать компоненты настроек, чтобы страница не пыталась тащить прогресс лута/язык игры
            foreach (var s in mainPageObj.GetComponents<MenuPageSettings>()) UnityEngine.Object.DestroyImmediate(s);
            foreach (var s in mainPageObj.GetComponents<MenuPageSettingsPage>()) UnityEngine.Object.DestroyImmediate(s);
            foreach (var s in mainPageObj.GetComponents<MenuPageSettingsControls>()) UnityEngine.Object.DestroyImmediate(s);
            foreach (var s in mainPageObj.GetComponents<MenuPageSettingsLanguage>()) UnityEngine.Object.DestroyImmediate(s);

            StripButtons(mainPageObj);
            // Each opening takes a fresh negative index (-5000, -5001, ...) so the clone never
            // shares an index with the game's own pages or with an earlier clone that is still
            // being destroyed.
            mainPage.menuPageIndex = (MenuPageIndex)inGamePageCounter--;

            MenuButton[] buttons = mainPageObj.GetComponentsInChildren<MenuButton>(true);
            string[] texts;
            Action[] actions;

            if (SemiFunc.RunIsLobby())
            {
                texts = new[] { Tr("Модификаторы", "Modifiers", "수정자"), Tr("Чёрный рынок", "Black Market", "암시장"), Tr("Продолжить", "Continue", "계속") };
                actions = new Action[]
                {
                    () => ShowTab(Tab.Chances),
                    () => ShowTab(Tab.BlackMarket),
                    () => Close()
                };
            }
            else if (SemiFunc.RunIsShop())
            {
                texts = new[] { Tr("Рынок", "Shop", "상점"), Tr("Чёрный рынок", "Black Market", "암시장"), Tr("Продолжить", "Continue", "계속") };
                actions = new Action[]
                {
                    () => ShowTab(Tab.Shop),
                    () => ShowTab(Tab.BlackMarket),
                    () => Close()
                };
            }
            else
            {
                texts = new[]
                {
                    Tr("Модификаторы", "Modifiers", "수정자"),
                    Tr("Экономика", "Economy", "경제"),
                    Tr("Уровень", "Level", "레벨"),
                    Tr("Луна", "Moon", "달"),
                    Tr("Карта", "Map", "맵"),
                    Tr("Продолжить", "Continue", "계속")
                };
                actions = new Action[]
                {
                    () => ShowTab(Tab.Modifiers),
                    () => ShowTab(Tab.Economy),
                    () => ShowTab(Tab.Level),
                    () => ShowTab(Tab.Moon),
                    () => ShowTab(Tab.Map),
                    () => Close()
                };
            }

            // недостающие кнопки добираем клонированием последней
            buttons = EnsureButtonCount(mainPageObj, buttons, texts.Length);

            // первые кнопки получают действия вкладок, последняя кнопка страницы —
            // "Продолжить"; лишние кнопки между ними прячем
            int leftCount = texts.Length - 1;
            // lastUsed is the last button on the page, not texts.Length - 1. When the prefab has
            // more buttons than needed, the gap between leftCount and lastUsed is hidden below.
            int lastUsed = buttons.Length - 1;
            for (int i = 0; i < leftCount && i < buttons.Length; i++)
                ConfigureLeftButton(buttons[i], texts[i], actions[i]);
            if (lastUsed >= 0 && lastUsed < buttons.Length)
            {
                buttons[lastUsed].gameObject.SetActive(true);
                ConfigureLeftButton(buttons[lastUsed], texts[texts.Length - 1], actions[actions.Length - 1]);
            }
            // Hides only the buttons between the tab buttons and the final one; when
            // buttons.Length equals texts.Length this loop runs zero times.
            for (int i = leftCount; i < lastUsed; i++)
                buttons[i].gameObject.SetActive(false);
            // Runs over every button, hidden ones included, so the visible "Continue" keeps its
            // slot at the bottom of the full grid.
            NormalizeMainButtonSpacing(buttons, buttons.Length);

            ReinitializeMainPage();
            ShowMainOnTop();
        }

        /// <summary>Кнопки ставятся сеткой с фиксированным шагом: шаг берётся из
        /// первых двух кнопок, но не меньше 34.</summary>
        private static void NormalizeMainButtonSpacing(MenuButton[] buttons, int count)
        {
            if (buttons == null || buttons.Length == 0) return;
            if (count > buttons.Length) count = buttons.Length;

            var first = buttons[0]?.GetComponent<RectTransform>();
            if (first == null) return;

            float step = 34f;
            if (count > 1)
            {
                var second = buttons[1]?.GetComponent<RectTransform>();
                if (second != null)
                    step = Mathf.Max(34f, Mathf.Abs(first.anchoredPosition.y - second.anchoredPosition.y));
            }

            Vector2 topPos = first.anchoredPosition;
            for (int i = 0; i < count; i++)
            {
                var rt = buttons[i]?.GetComponent<RectTransform>();
                if (rt == null) continue;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, topPos.y - step * i);
            }
        }

        private GameObject FindSettingsPrefab()
        {
            if (MenuManager.instance == null) return null;
            foreach (var mp in MenuManager.instance.menuPages)
            {
                if (mp.menuPageIndex == MenuPageIndex.Settings && mp.menuPage != null)
                    return mp.menuPage;
            }
            return null;
        }

        private MenuHolder GetHolder()
        {
            try { if (MenuHolder.instance != null) return MenuHolder.instance; } catch { }
            try { return UnityEngine.Object.FindObjectOfType<MenuHolder>(); } catch { return null; }
        }

        /// <summary>Недостающие кнопки добираются клонированием последней на тот же
        /// уровень со смещением вниз.</summary>
        private static MenuButton[] EnsureButtonCount(GameObject pageObj, MenuButton[] buttons, int needed)
        {
            // Returns the input unchanged when there is nothing to clone or enough buttons
            // already; an empty array stays empty.
            if (pageObj == null || buttons == null || buttons.Length == 0 || buttons.Length >= needed) return buttons;
            var template = buttons[buttons.Length - 1];
            Transform parent = template.transform.parent;
            var templateRt = template.GetComponent<RectTransform>();
            for (int i = buttons.Length; i < needed; i++)
            {
                var clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
                clone.name = "Menu Button - Extra " + i;
                var rt = clone.GetComponent<RectTransform>();
                if (rt != null && templateRt != null)
                    rt.anchoredPosition = templateRt.anchoredPosition + new Vector2(0f, -25f * (i - buttons.Length + 1));
                clone.SetActive(true);
            }
            // Re-queries the page instead of appending, so the array order is the hierarchy order,
            // which puts the clones after the template.
            return pageObj.GetComponentsInChildren<MenuButton>(true);
        }

        private void ConfigureLeftButton(MenuButton btn, string text, Action onClick)
        {
            if (btn == null) return;

            btn.buttonTextString = text;

            // Popup and Esc components are destroyed immediately rather than at frame end, so the
            // button's own references never see them during the rest of this setup.
            var popup = btn.GetComponent<MenuButtonPopUp>();
            if (popup != null) UnityEngine.Object.DestroyImmediate(popup);

            // встроенный Esc-биндинг кнопки закрыл бы телефон
            var esc = btn.GetComponent<MenuButtonEsc>();
            if (esc != null) UnityEngine.Object.DestroyImmediate(esc);

            // компонент локализации затирал бы текст, выставленный ниже
            foreach (var loc in btn.GetComponentsInChildren<LocalizationChangedEvent>(true))
                UnityEngine.Object.DestroyImmediate(loc);

            // onEnable кнопки лезет в popup, которого уже нет — гасим ссылку вручную
            buttonPopUpField?.SetValue(btn, null);

            var tmp = buttonTextField?.GetValue(btn) as TextMeshProUGUI;
            if (tmp == null) tmp = btn.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null) tmp.text = text;

            foreach (var t in btn.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                t.text = text;
                // подписи кнопок в одну строку, без переноса
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
            }

            btn.gameObject.name = "Menu Button - " + text;

            var b = btn.GetComponent<Button>();
            if (b != null)
            {
                // Listeners added in the inspector survive RemoveAllListeners, so onClick is
                // replaced with a fresh event as well.
                b.onClick.RemoveAllListeners();
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(() => onClick?.Invoke());
            }

            // ширина кнопки и области выделения — по тексту
            try
            {
                var rt = btn.GetComponent<RectTransform>();
                var label = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (rt != null && label != null)
                {
                    var pv = label.GetPreferredValues(text ?? string.Empty);
                    // Width follows the label's preferred width for the text; the height is kept.
                    rt.sizeDelta = new Vector2(pv.x, rt.sizeDelta.y);
                    btn.rectTransformSelection = rt;
                }
            }
            catch { }
        }

        private static void StripButtons(GameObject pageObj)
        {
            foreach (var loc in pageObj.GetComponentsInChildren<LocalizationChangedEvent>(true))
                UnityEngine.Object.DestroyImmediate(loc);

            foreach (var btn in pageObj.GetComponentsInChildren<MenuButton>(true))
            {
                if (btn == null) continue;

                var popup = btn.GetComponent<MenuButtonPopUp>();
                if (popup != null) UnityEngine.Object.DestroyImmediate(popup);

                var esc = btn.GetComponent<MenuButtonEsc>();
                if (esc != null) UnityEngine.Object.DestroyImmediate(esc);

                buttonPopUpField?.SetValue(btn, null);

                var b = btn.GetComponent<Button>();
                if (b != null)
                {
                    b.onClick.RemoveAllListeners();
                    b.onClick = new Button.ButtonClickedEvent();
                }
            }
        }

        /// <summary>
        /// Must run after the strip/configure steps and the hiding of extra buttons: it uses only
        /// active elements (false = skip inactive) when it builds IDs and the selectable list.
        /// </summary>
        private void ReinitializeMainPage()
        {
            // список выделяемых элементов страницы собирается заново с уникальными ID
            var selectableElements = selectableElementsField?.GetValue(mainPage) as IList;
            selectableElements?.Clear();

            MenuSelectableElement[] elements = mainPageObj.GetComponentsInChildren<MenuSelectableElement>(false);
            int idIndex = 0;
            foreach (var e in elements)
            {
                // The IDs carry a running index plus a random suffix, so clones of the settings
                // page never share menuID values with the original page or an earlier clone.
                ReflBridge.SetValue(menuIdField, e, "repo_ingame_" + (idIndex++) + "_" + UnityEngine.Random.Range(1000, 9999));
                selectableParentPageField?.SetValue(e, mainPage);
                ReflBridge.SetValue(selectableRectTransformField, e, e.GetComponent<RectTransform>());
                var sb = e.GetComponentInParent<MenuScrollBox>();
                selectableIsInScrollBoxField?.SetValue(e, sb != null);
                selectableMenuScrollBoxField?.SetValue(e, sb);
                selectableElements?.Add(e);
            }

            foreach (var b in mainPageObj.GetComponentsInChildren<MenuButton>(false))
            {
                RebindButton(b, mainPage);
            }

            RegisterButtons();
        }

        private static void RebindButton(MenuButton b, MenuPage page)
        {
            if (b == null) return;
            buttonParentPageField?.SetValue(b, page);
            var rt = b.GetComponent<RectTransform>();
            ReflBridge.SetValue(buttonRectTransformField, b, rt);
            // элемент выделения — на самой кнопке, иначе у первого ребёнка
            var mse = b.GetComponent<MenuSelectableElement>() ?? b.GetComponentInChildren<MenuSelectableElement>(true);
            ReflBridge.SetValue(buttonSelectableElementField, b, mse);
            buttonScrollBoxField?.SetValue(b, b.GetComponentInParent<MenuScrollBox>());
            buttonScrollRectField?.SetValue(b, b.GetComponentInParent<ScrollRect>());
            buttonDisabledField?.SetValue(b, false);

            // без области выделения берём RectTransform самой кнопки
            if (b.rectTransformSelection == null)
                b.rectTransformSelection = rt;
        }

        private void RegisterButtons()
        {
            try
            {
                var allButtons = allMenuButtonsField?.GetValue(MenuManager.instance) as List<MenuButton>;
                if (allButtons == null) return;

                foreach (var b in mainPageObj.GetComponentsInChildren<MenuButton>(true))
                {
                    if (b == null) continue;
                    // The check is activeSelf, not activeInHierarchy: a button under a hidden
                    // parent still counts as active here.
                    if (!b.gameObject.activeSelf)
                    {
                        // неактивные кнопки убираем из общего списка
                        while (allButtons.Remove(b)) { }
                    }
                    else if (!allButtons.Contains(b))
                        allButtons.Add(b);
                }
            }
            catch { }
        }

        private void UnregisterButtons(GameObject pageObj)
        {
            try
            {
                var allButtons = allMenuButtonsField?.GetValue(MenuManager.instance) as List<MenuButton>;
                if (allButtons == null || pageObj == null) return;

                foreach (var b in pageObj.GetComponentsInChildren<MenuButton>(true))
                {
                    while (allButtons.Remove(b)) { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the page underneath is marked inactive first, then this page is brought
        /// to the front, opened, added and set current. The page underneath is stored last so Close
        /// can restore it.
        /// </summary>
        private void ShowMainOnTop()
        {
            var underPage = currentMenuPageField?.GetValue(MenuManager.instance) as MenuPage;

            if (underPage != null)
            {
                try { pageInactiveAddMethod?.Invoke(MenuManager.instance, new object[] { underPage }); } catch { }
                try { underPage.PageStateSet(MenuPage.PageState.Inactive); } catch { }
            }

            mainPage.transform.SetAsLastSibling();
            mainPage.enabled = true;

            var rt = mainPageObj.GetComponent<RectTransform>();
            if (rt != null) rt.localPosition = Vector3.zero;

            try { mainPage.PageStateSet(MenuPage.PageState.Opening); } catch { }
            try { MenuManager.instance.PageAdd(mainPage); } catch { }
            try
            {
                // LateStart is fetched as an IEnumerator by reflection and run as a coroutine on
                // the page; if the method is missing, invoke yields null and it is skipped.
                var lateStart = lateStartMethod?.Invoke(mainPage, null) as IEnumerator;
                if (lateStart != null) mainPage.StartCoroutine(lateStart);
            }
            catch { }

            // Left false so the manager treats this as a base page rather than one stacked on top
            // by its own flow; pageIsOnTop is set true separately.
            try { addedPageOnTopField?.SetValue(mainPage, false); } catch { }
            try { MenuManager.instance.PageSetCurrent(mainPage.menuPageIndex, mainPage); } catch { }
            try { pageIsOnTopField?.SetValue(mainPage, true); } catch { }
            try { pageUnderThisPageField?.SetValue(mainPage, underPage); } catch { }
        }

        private void CleanupBroken()
        {
            try
            {
                if (mainPageObj != null)
                    UnityEngine.Object.Destroy(mainPageObj);
            }
            catch { }
            mainPage = null;
            mainPageObj = null;
            contentPopup = null;
            isOpen = false;
        }

        /// <summary>
        /// Only "Russian" and "Korean" are matched exactly; any other value, including a failed
        /// read, gives English. A missing Korean string also falls back to English.
        /// </summary>
        private static string Tr(string ru, string en, string ko = null)
        {
            string gameLang = SafeLang();
            if (gameLang == "Russian") return ru;
            if (gameLang == "Korean") return string.IsNullOrEmpty(ko) ? en : ko;
            return en;
        }

        private static string GetEconomyTitle()
        {
            try
            {
                if (SemiFunc.RunIsLobby()) return Tr("ШАНСЫ", "CHANCES", "확률");
                if (SemiFunc.RunIsShop()) return Tr("РЫНОК", "MARKET", "상점");
            }
            catch { }
            return Tr("СОБЫТИЯ", "EVENTS", "이벤트");
        }

        private static void OpenLegacyFallback()
        {
            LastOpenFailed = true;
            try
            {
                if (EconomyController.Instance != null)
                    EconomyController.Instance.ShowGUI();
            }
            catch { }
        }

        // ---------------- содержимое вкладок ----------------

        private void BuildEconomy(REPOPopupPage page)
        {
            bool hasEconomy = false;
            try { hasEconomy = REPOConomyPlugin.HasEconomy; } catch { }

            // The lobby goes on to the blocked line and name even with no economy rolled; the
            // defaults above show then.
            if (!hasEconomy && !SemiFunc.RunIsLobby())
            {
                AddBody(page, Tr("Экономика еще не выпала.", "No economy rolled yet.", "경제가 아직 없습니다."), Color.gray, 16f, false);
                return;
            }

            List<string> blocked = REPOBlackMarketManager.GetRecentBlockedEconomyIdsForDisplay();
            AddBlockedLine(page, blocked, ResolveEconomyName);

            string name = "Stability";
            string flavor = "";
            string minS = "+0";
            string maxS = "+0";
            Color col = Color.white;
            try
            {
                name = REPOConomyPlugin.GetEconomyName();
                flavor = REPOConomyPlugin.GetEconomyFlavor();
                col = REPOConomyPlugin.CurrentEconomyColor;
                // Signed format: 5 gives "+5", -2.5 gives "-2.5", zero gives "0".
                minS = REPOConomyPlugin.MinPercent.ToString("+#0.##;-#0.##;0");
                maxS = REPOConomyPlugin.MaxPercent.ToString("+#0.##;-#0.##;0");
            }
            catch { }
            AddBody(page, name, col, 22f, true);
            if (!string.IsNullOrWhiteSpace(flavor))
                AddBody(page, flavor, new Color(0.7f, 0.7f, 0.7f), 13f, true);
            AddBody(page, minS + "%  —  " + maxS + "%", new Color(0.8f, 0.9f, 1f), 16f, true);

            try
            {
                ChallengeDefinition ch = ChallengeManager.ActiveChallenge;
                if (ch != null)
                {
                    AddTitle(page, Tr("ЧЕЛЛЕНДЖ", "CHALLENGE", "도전"), ch.color);
                    AddBody(page, ch.name + "  ->  Level " + ChallengeManager.ActiveTarget, Color.white, 16f, true);
                    if (ChallengeManager.ActiveChallengeProgressBlocked)
                        AddBody(page, Tr("Прогресс не засчитается. Начни новый забег с 1 уровня.", "Progress will not count. Start a fresh run from level 1.", "진행이 기록되지 않습니다. 1레벨부터 새로 시작하세요."), new Color(1f, 0.3f, 0.25f), 13f, true);
                }
            }
            catch { }
        }

        private void BuildModifiers(REPOPopupPage page)
        {
            List<string> blocked = REPOBlackMarketManager.GetRecentBlockedModifierIdsForDisplay();
            AddBlockedLine(page, blocked, ResolveModifierName);

            List<GameEvent> evs;
            try { evs = REPOEventManager.ActiveEvents.ToList(); } catch { evs = new List<GameEvent>(); }

            if (evs.Count == 0)
            {
                AddBody(page, Tr("Модификаторов на этом уровне нет.", "No modifiers this level.", "이 레벨에는 수정자가 없습니다."), Color.gray, 15f, true);
                return;
            }

            foreach (GameEvent evt in evs)
            {
                if (evt == null) continue;
                string nm = ""; string desc = ""; Color col = Color.white;
                try { nm = evt.GetName(); desc = evt.GetDescription(); col = evt.color; }
                catch { continue; }

                // принудительно включённые события помечаются FORCED
                bool forced = false;
                // Ids are compared case-insensitively, the same rule ResolveModifierName uses.
                try { forced = REPOEventManager.ForcedEvents != null && REPOEventManager.ForcedEvents.Any(f => f != null && string.Equals(f.id, evt.id, StringComparison.OrdinalIgnoreCase)); } catch { }
                AddBody(page, (forced ? "[FORCED] " : string.Empty) + nm, col, 17f, true);
                if (!string.IsNullOrWhiteSpace(desc))
                    AddBody(page, desc, new Color(0.78f, 0.78f, 0.78f), 13f, true);
                AddSpacer(page, 4f);
            }
        }

        private void BuildLevel(REPOPopupPage page)
        {
            int level = 1;
            int numPlayers = 1;
            string diff = string.Empty;
            string seed = "N/A";
            try { level = REPOConomyPlugin.GetCurrentLevel(); } catch { }
            try { diff = REPODifficultyManager.GetDifficultyText() + " (" + REPODifficultyManager.CurrentDifficulty.ToString("F1") + ")"; } catch { }
            try { seed = REPOSeedManager.CurrentSeed; } catch { }
            try
            {
                if (GameDirector.instance != null && GameDirector.instance.PlayerList != null) numPlayers = GameDirector.instance.PlayerList.Count;
                else if (Photon.Pun.PhotonNetwork.InRoom) numPlayers = Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount;
            }
            catch { }

            AddTitle(page, Tr("ЗАБЕГ", "RUN INFO", "런 정보"), new Color(0.5f, 0.9f, 1f));
            AddBody(page, Tr("Уровень: ", "Level: ", "레벨: ") + level, Color.white, 16f, true);
            if (!string.IsNullOrWhiteSpace(diff))
            {
                Color dcol = Color.white;
                try { dcol = REPODifficultyManager.GetDifficultyColor(); } catch { }
                AddBody(page, Tr("Сложность: ", "Difficulty: ", "난이도: ") + diff, dcol, 16f, true);
            }
            AddBody(page, "Seed: " + seed, new Color(0.8f, 0.9f, 1f), 14f, true);
            AddBody(page, Tr("Игроки: ", "Players: ", "플레이어: ") + numPlayers, new Color(0.8f, 0.9f, 1f), 14f, true);

            try
            {
                if (RunManager.instance != null)
                {
                    int done = RunManager.instance.levelsCompleted;
                    int modules = REPOConomyPlus.LevelScalingImprovements.GetScaledModuleAmount(done);
                    int exts = REPOConomyPlus.LevelScalingImprovements.GetScaledExtractionAmount(done);
                    float hm = REPOConomyPlus.LevelScalingImprovements.GetScaledHaulMultiplier(done);
                    AddSpacer(page, 6f);
                    AddTitle(page, Tr("СКЕЙЛИНГ УРОВНЯ", "LEVEL SCALING", "레벨 스케일링"), new Color(0.2f, 0.6f, 1f));
                    AddBody(page, Tr("Модули: ", "Modules: ", "모듈: ") + modules, new Color(0.9f, 0.9f, 1f), 14f, true);
                    AddBody(page, Tr("Экстракции: ", "Extractions: ", "추출: ") + exts, new Color(0.9f, 0.9f, 1f), 14f, true);
                    AddBody(page, Tr("Хаул: ", "Haul: ", "운반: ") + hm.ToString("F2") + "x", new Color(0.9f, 0.9f, 1f), 14f, true);
                }
            }
            catch { }
        }

        private void BuildMap(REPOPopupPage page)
        {
            int level = 1;
            try { level = REPOConomyPlugin.GetCurrentLevel(); } catch { }

            float hp = CalcScaling(level, REPOConfig.EnableEnemyHPScaling.Value, REPOConfig.EnemyHPStartLevel.Value, REPOConfig.EnemyHPMultiplier.Value, REPOConfig.EnemyHPUseExponentialScaling.Value, REPOConfig.EnemyHPMaxLevel.Value);
            float cap = CalcScaling(level, REPOConfig.EnableEnemyCapScaling.Value, REPOConfig.EnemyCapStartLevel.Value, REPOConfig.EnemyCapMultiplier.Value, REPOConfig.EnemyCapUseExponentialScaling.Value, REPOConfig.EnemyCapMaxLevel.Value);
            float value = CalcScaling(level, REPOConfig.EnableMapValueScaling.Value, REPOConfig.MapValueStartLevel.Value, REPOConfig.MapValueMultiplier.Value, REPOConfig.MapValueUseExponentialScaling.Value, REPOConfig.MapValueMaxLevel.Value);

            float pwMul = 1f, ewMul = 1f, respMul = 1f;
            try { pwMul = EnemyScaling.GetPlayerDamageFromEnemyHPMultiplier(); } catch { }
            try { ewMul = EnemyScaling.GetWeaponDamageFromEnemyHPMultiplier(); } catch { }
            try { respMul = EnemyScaling.GetEnemyRespawnFromCapMultiplier(); } catch { }

            // Values of 1 or below are treated as inactive and hidden, so a multiplier under 1 is
            // never shown.
            bool any = hp > 1f || cap > 1f || value > 1f || pwMul > 1f || ewMul > 1f || respMul > 1f;
            if (!any)
            {
                AddBody(page, Tr("Скейлинг карты не активен на этом уровне.", "Map scaling not active on this level.", "이 레벨에서는 맵 스케일링이 비활성 상태입니다."), Color.gray, 14f, true);
                return;
            }

            if (hp > 1f) AddBody(page, Tr("HP врагов: x", "Enemy HP: x", "적 HP: x") + hp.ToString("F2"), new Color(1f, 0.6f, 0.6f), 14f, true);
            if (cap > 1f) AddBody(page, Tr("Лимит врагов: x", "Enemy Cap: x", "적 한도: x") + cap.ToString("F2"), new Color(1f, 0.8f, 0.5f), 14f, true);
            if (value > 1f) AddBody(page, Tr("Стоимость карты: x", "Map Value: x", "맵 가치: x") + value.ToString("F2"), new Color(0.5f, 1f, 0.6f), 14f, true);
            if (pwMul > 1f) AddBody(page, Tr("Урон игрока: x", "Player Damage: x", "플레이어 피해: x") + pwMul.ToString("F2"), new Color(0.8f, 0.9f, 1f), 13f, true);
            if (ewMul > 1f) AddBody(page, Tr("Урон врагов: x", "Enemy Damage: x", "적 피해: x") + ewMul.ToString("F2"), new Color(1f, 0.7f, 0.7f), 13f, true);
            if (respMul > 1f) AddBody(page, Tr("Респаун врагов: x", "Enemy Respawn: x", "적 리스폰: x") + respMul.ToString("F2"), new Color(1f, 0.85f, 0.6f), 13f, true);
        }

        private void BuildMoon(REPOPopupPage page)
        {
            int phase = 0;
            try { phase = MoonScalingPatches.GetCurrentMoonPhase(); } catch { }

            string phaseName;
            List<string> attrs = new List<string>();
            // Phase 0 or below (also the default when lookup fails) means no moon; name and
            // attributes are then not queried.
            if (phase <= 0)
            {
                phaseName = Tr("Нет Луны", "No Moon", "달 없음");
            }
            else
            {
                try { phaseName = RunManager.instance.MoonGetName(phase); } catch { phaseName = Tr("Фаза ", "Phase ", "단계 ") + phase; }
                try
                {
                    attrs = RunManager.instance.MoonGetAttributes(phase)
                        .Select(a => (a.LocalizedText != null ? a.LocalizedText.GetLocalizedString() : null) ?? a.text)
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .ToList();
                }
                catch { }
            }

            int toNext = -1;
            try { toNext = MoonScalingPatches.GetLevelsToNextPhase(); } catch { }

            AddBody(page, phase <= 0 ? phaseName : phaseName + " (" + Tr("Фаза ", "Phase ", "단계 ") + phase + ")", Color.white, 20f, true);
            // A negative count means the last phase is reached; -1 is also the default when the
            // lookup throws.
            AddBody(page, toNext < 0 ? Tr("Максимальная фаза достигнута", "Max phase reached", "최대 단계 도달") : Tr("До следующей фазы: ", "Next phase in ", "다음 단계까지 ") + toNext + Tr(" ур.", " levels", " 레벨"), new Color(0.8f, 0.8f, 1f), 13f, true);
            if (attrs.Count > 0)
                AddBody(page, string.Join(" • ", attrs), new Color(0.8f, 0.8f, 1f), 13f, true);
        }

        /// <summary>
        /// Multiplier for one scaling knob: 1 when disabled or below startLevel; level is clamped
        /// to maxLevel. Linear: start 3, mult 1.2, level 6 gives 1 + 3*0.2 = 1.6. Exponential
        /// counts the start level itself: the same inputs give 1.2^4 ≈ 2.07, and level == start
        /// already gives mult, not 1.
        /// </summary>
        private static float CalcScaling(int level, bool enabled, int startLevel, float multiplier, bool exponential, int maxLevel)
        {
            if (!enabled || level < startLevel) return 1f;
            // If maxLevel is below startLevel, effective drops under startLevel and the result can
            // fall below 1 (linear) or below mult (exponential).
            int effective = Mathf.Min(level, maxLevel);
            if (exponential)
                return Mathf.Pow(multiplier, effective - startLevel + 1);
            // Linear mode returns exactly 1 at the start level, so a single-level window shows
            // nothing in BuildMap, which only lists values above 1.
            return 1f + (effective - startLevel) * (multiplier - 1f);
        }

        private void BuildChances(REPOPopupPage page)
        {
            bool shared = false;
            try { shared = REPOConfig.EnableSharedPool != null && REPOConfig.EnableSharedPool.Value; } catch { }

            if (shared)
            {
                AddTitle(page, Tr("ОБЩИЙ ПУЛ", "SHARED POOL", "공유 풀"), new Color(1f, 0.8f, 0.2f));
                try
                {
                    var counts = new Dictionary<EventType, float>();
                    foreach (EventType t in Enum.GetValues(typeof(EventType)))
                        counts[t] = REPOEventManager.GetSharedPoolWeight(t);
                    float total = counts.Values.Sum();
                    // An all-zero total is set to 1 so every row shows 0.0% instead of dividing by
                    // zero.
                    if (total <= 0f) total = 1f;
                    foreach (var kv in counts.OrderBy(k => (int)k.Key))
                    {
                        // Share of the summed weights. Weights 3, 1 give 75.0% and 25.0%.
                        float pct = kv.Value / total * 100f;
                        AddBody(page, TypeName(kv.Key) + " — " + pct.ToString("F1") + "%", REPOEventManager.GetEventColor(kv.Key), 15f, true);
                    }
                }
                catch { }
            }
            else
            {
                var cats = new[] { EventCategory.LootModifier, EventCategory.EnemyModifier, EventCategory.PlayerModifier, EventCategory.EnvironmentModifier };
                foreach (var cat in cats)
                {
                    List<GameEvent> evs;
                    try
                    {
                        // Only events whose "Enable <id>" config entry exists and is on are
                        // counted; an event with no entry is left out.
                        evs = REPOEventManager.AllEvents.Where(e => e != null && e.category == cat
                            && REPOConfig.ModifierEnables.TryGetValue("Enable " + e.id, out var en) && en.Value).ToList();
                    }
                    catch { continue; }
                    if (evs.Count == 0) continue;

                    AddTitle(page, CategoryName(cat), CategoryColor(cat));
                    try
                    {
                        var counts = new Dictionary<EventType, float>();
                        foreach (var e in evs)
                        {
                            if (!counts.ContainsKey(e.eventType)) counts[e.eventType] = 0f;
                            // Weight is per type, added once per event, so a type with more
                            // enabled events gets a larger share. Two Good events of weight 2 plus
                            // one Bad of 2 give 66.7% / 33.3%.
                            counts[e.eventType] += REPOEventManager.GetEventWeight(e.eventType);
                        }
                        float total = counts.Values.Sum();
                        if (total <= 0f) total = 1f;
                        foreach (var kv in counts.OrderBy(k => (int)k.Key))
                        {
                            float pct = kv.Value / total * 100f;
                            AddBody(page, TypeName(kv.Key) + " — " + pct.ToString("F1") + "%", REPOEventManager.GetEventColor(kv.Key), 15f, true);
                        }
                    }
                    catch { }
                    AddSpacer(page, 4f);
                }
            }
        }

        private void BuildShop(REPOPopupPage page)
        {
            string name = "Normal";
            string desc = "";
            string priceText = "";
            Color col = Color.white;
            float mult = 1f;
            try
            {
                var shop = REPOConomyPlugin.CurrentShopEconomy;
                string lang = SafeLang();
                name = ShopEconomyManager.GetShopEconomyName(shop, lang);
                desc = ShopEconomyManager.GetShopEconomyDescription(shop, lang);
                col = ShopEconomyManager.GetShopEconomyColor(shop);
                priceText = ShopEconomyManager.GetPriceModifierText(lang);
                mult = REPOConomyPlugin.ShopPriceMultiplier;
            }
            catch { }

            AddBlockedLine(page, REPOBlackMarketManager.GetRecentBlockedShopIdsForDisplay(), ResolveShopName);
            AddBody(page, name, col, 22f, true);
            if (!string.IsNullOrWhiteSpace(desc))
                AddBody(page, desc, new Color(0.8f, 0.8f, 0.8f), 13f, true);
            // Green below 1x, red above, grey at exactly 1.
            Color pcol = mult < 1f ? new Color(0.3f, 0.9f, 0.3f) : (mult > 1f ? new Color(0.9f, 0.3f, 0.3f) : new Color(0.7f, 0.7f, 0.7f));
            AddBody(page, Tr("Цены: ", "Prices: ", "가격: ") + priceText, pcol, 15f, true);
        }

        private void BuildBlackMarket(REPOPopupPage page)
        {
            try
            {
                if (SemiFunc.RunIsLobby())
                {
                    string st = REPOBlackMarketManager.GetLobbyStatusText();
                    AddBody(page, string.IsNullOrWhiteSpace(st) ? Tr("Нет данных BlackMarket.", "No BlackMarket data.", "블랙마켓 데이터가 없습니다.") : st, new Color(1f, 0.9f, 0.65f), 14f, true);
                    return;
                }
                if (SemiFunc.RunIsShop())
                {
                    // подсказка магазина и ссылка на хоткей меню BlackMarket
                    string hint = REPOBlackMarketManager.GetShopHintText(false);
                    AddBody(page, string.IsNullOrWhiteSpace(hint) ? Tr("Подсказок нет.", "No hint.", "힌트가 없습니다.") : hint, new Color(0.95f, 0.9f, 0.82f), 14f, true);
                    AddBody(page, Tr("Покупки — через меню BlackMarket на своем хоткее.", "Purchases via the BlackMarket hotkey menu.", "단축키로 블랙마켓 메뉴에서 구매하세요."), new Color(0.6f, 0.6f, 0.6f), 12f, true);
                    return;
                }
            }
            catch { }

            try
            {
                string ev = REPOBlackMarketManager.GetActiveEventsStatusText();
                AddBody(page, string.IsNullOrWhiteSpace(ev) ? Tr("Активных событий BlackMarket нет.", "No active BlackMarket events.", "활성화된 블랙마켓 이벤트가 없습니다.") : ev, new Color(1f, 0.9f, 0.65f), 14f, true);
            }
            catch { }
        }

        // ---------------- вспомогательное ----------------

        private static string TypeIcon(EventType t)
        {
            switch (t)
            {
                case EventType.VeryGood: return "🟢";
                case EventType.Good: return "🟡";
                case EventType.Neutral: return "⚪";
                case EventType.Bad: return "🟠";
                case EventType.VeryBad: return "🔴";
                default: return "⚫";
            }
        }

        private static string TypeName(EventType t)
        {
            switch (t)
            {
                case EventType.VeryGood: return Tr("Очень Хорошо", "Very Good", "매우 좋음");
                case EventType.Good: return Tr("Хорошо", "Good", "좋음");
                case EventType.Neutral: return Tr("Нейтрально", "Neutral", "중립");
                case EventType.Bad: return Tr("Плохо", "Bad", "나쁨");
                case EventType.VeryBad: return Tr("Очень Плохо", "Very Bad", "매우 나쁨");
                default: return t.ToString();
            }
        }

        private static string CategoryName(EventCategory c)
        {
            switch (c)
            {
                case EventCategory.LootModifier: return Tr("Лут", "Loot", "전리품");
                case EventCategory.EnemyModifier: return Tr("Враги", "Enemies", "적");
                case EventCategory.PlayerModifier: return Tr("Игроки", "Players", "플레이어");
                case EventCategory.EnvironmentModifier: return Tr("Мир", "World", "환경");
                default: return c.ToString();
            }
        }

        private static Color CategoryColor(EventCategory c)
        {
            switch (c)
            {
                case EventCategory.LootModifier: return new Color(0.3f, 1f, 0.5f);
                case EventCategory.EnemyModifier: return new Color(1f, 0.4f, 0.4f);
                case EventCategory.PlayerModifier: return new Color(0.4f, 0.8f, 1f);
                case EventCategory.EnvironmentModifier: return new Color(1f, 0.85f, 0.3f);
                default: return Color.white;
            }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return string.Empty;
        }

        private static void AddBlockedLine(REPOPopupPage page, List<string> ids, Func<string, string> resolve)
        {
            try
            {
                if (ids == null || ids.Count == 0) return;
                var names = new List<string>();
                foreach (string id in ids)
                {
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    string nm = string.Empty;
                    try { nm = resolve(id); } catch { }
                    // Falls back to the raw id when the name can't be resolved, so blocked entries
                    // never vanish from the list.
                    names.Add(string.IsNullOrWhiteSpace(nm) ? id : nm);
                }
                if (names.Count == 0) return;
                AddTitle(page, Tr("ЧЁРНЫЙ РЫНОК", "BLACK MARKET", "암시장"), new Color(1f, 0.62f, 0.14f));
                AddBody(page, Tr("Заблокировано: ", "Blocked: ", "차단됨: ") + string.Join(", ", names.ToArray()), new Color(1f, 0.78f, 0.35f), 15f, true);
                AddSpacer(page, 4f);
            }
            catch { }
        }

        private static string ResolveModifierName(string id)
        {
            try
            {
                var evt = REPOEventManager.AllEvents.FirstOrDefault(e => e != null && string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));
                if (evt != null) return evt.GetName();
            }
            catch { }
            return id;
        }

        private static string ResolveEconomyName(string id)
        {
            try
            {
                string name = FirstNonEmpty(
                    REPOConomyPlugin.GetEconomyNameForId(id, SafeLang()),
                    REPOConomyPlugin.GetEconomyNameForId(id, "English"));
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            return id;
        }

        private static string ResolveShopName(string id)
        {
            try
            {
                // Parsing ignores case; an id that isn't a ShopEconomyType name is shown as-is.
                if (Enum.TryParse<ShopEconomyType>(id, true, out var shop))
                {
                    string name = ShopEconomyManager.GetShopEconomyName(shop, SafeLang());
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            catch { }
            return id;
        }

        // ---------------- футер ----------------
        private void BuildFooter(REPOPopupPage page)
        {
            AddSpacer(page, 6f);
            try { page.scrollView.UpdateElements(); } catch { }
        }

        private static void AddTitle(REPOPopupPage page, string text, Color? color = null)
        {
            REPOLabel label = null;
            try { label = REPOUIFactory.CreateLabel(text, page.menuScrollBox.scroller); } catch { }
            if (label == null || label.labelTMP == null) return;
            try
            {
                label.labelTMP.fontSize = 20f;
                label.labelTMP.alignment = TextAlignmentOptions.Center;
                label.labelTMP.enableWordWrapping = true;
                label.labelTMP.color = color ?? Color.white;
                Vector2 pv = label.labelTMP.GetPreferredValues(text ?? string.Empty, 235f, 0f);
                // Width is fixed at 235; height is the wrapped text height + 6, never smaller than
                // the label's current height.
                label.rectTransform.sizeDelta = new Vector2(235f, Mathf.Max(label.rectTransform.sizeDelta.y, pv.y + 6f));
                label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
                page.AddElementToScrollView(label.rectTransform, Vector2.zero, 2f, 1f);
            }
            catch { }
            try { page.scrollView.UpdateElements(); } catch { }
        }

        private static void AddBody(REPOPopupPage page, string text, Color color, float fontSize = 15f, bool center = false)
        {
            REPOLabel label = null;
            try { label = REPOUIFactory.CreateLabel(text, page.menuScrollBox.scroller); } catch { }
            if (label == null || label.labelTMP == null) return;
            try
            {
                label.labelTMP.fontSize = fontSize;
                label.labelTMP.enableWordWrapping = true;
                label.labelTMP.overflowMode = TextOverflowModes.Overflow;
                label.labelTMP.alignment = center ? TextAlignmentOptions.Center : TextAlignmentOptions.Left;
                label.labelTMP.color = color;
                // фиксированная ширина 235, высота — по предпочтительному размеру текста
                Vector2 pv = label.labelTMP.GetPreferredValues(text ?? string.Empty, 235f, 0f);
                label.rectTransform.sizeDelta = new Vector2(235f, Mathf.Max(label.rectTransform.sizeDelta.y, pv.y + 6f));
                label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
                page.AddElementToScrollView(label.rectTransform, Vector2.zero, 1f, 1f);
            }
            catch { }
            try { page.scrollView.UpdateElements(); } catch { }
        }

        private static void AddSpacer(REPOPopupPage page, float height)
        {
            try
            {
                var go = new GameObject("Spacer");
                var rtT = go.AddComponent<RectTransform>();
                // The width of 100 doesn't matter here; only the height adds vertical gap.
                rtT.sizeDelta = new Vector2(100f, height);
                page.AddElementToScrollView(rtT, Vector2.zero, 0f, 0f);
                page.scrollView.UpdateElements();
            }
            catch { }
        }

        private static string SafeLang()
        {
            // Any config read failure gives English, which Tr and the name lookups then use.
            try { return REPOConfig.UILanguage.Value; } catch { return "English"; }
        }
    }
}
