using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace REPOConomyMod.Menu;

/// <summary>
/// A popup page of the mod's menus, added by REPOUIFactory.CreatePopupPage to a clone of a game
/// page: the game's MenuPage with a header and a scroll box whose scroller holds the page's list.
/// </summary>
public class REPOPopupPage : REPOElement
{
    private static readonly FieldInfo currentMenuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
    private static readonly MethodInfo pageInactiveAddMethod = AccessTools.Method(typeof(MenuManager), "PageInactiveAdd");
    private static readonly FieldInfo pageUnderThisPageField = AccessTools.Field(typeof(MenuPage), "pageUnderThisPage");
    private static readonly FieldInfo pageIsOnTopField = AccessTools.Field(typeof(MenuPage), "pageIsOnTopOfOtherPage");
    private static readonly FieldInfo selectableIsInScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "isInScrollBox");
    private static readonly FieldInfo selectableMenuScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "menuScrollBox");

    private static int selectableIdCounter;

    private RectTransform pageDimmer;
    private bool closed;
    private bool openedOnTop;

    public MenuPage menuPage { get; private set; }

    public TextMeshProUGUI headerTMP { get; private set; }

    public MenuScrollBox menuScrollBox { get; private set; }

    /// <summary>The scroller's parent, the visible window of the list.</summary>
    public RectTransform maskRectTransform { get; private set; }

    public REPOScrollView scrollView { get; private set; }

    /// <summary>Set once the page has been opened.</summary>
    public bool PageWasActivatedOnce { get; private set; }

    /// <summary>Shows the game's page dimmer behind the page, cloned on first use.</summary>
    public bool pageDimmerVisibility
    {
        get => pageDimmer != null && pageDimmer.gameObject.activeSelf;
        set
        {
            if (value && pageDimmer == null)
            {
                pageDimmer = REPOUIFactory.ClonePageDimmer(transform);
                pageDimmer?.SetAsFirstSibling();
            }
            if (pageDimmer != null)
                pageDimmer.gameObject.SetActive(value);
        }
    }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        menuPage = GetComponent<MenuPage>();
        headerTMP = menuPage.menuHeader;
        menuScrollBox = GetComponentInChildren<MenuScrollBox>(true);
        maskRectTransform = menuScrollBox.scroller.parent as RectTransform;

        // The clone still lists the template page's own entries; the popup starts empty.
        Transform scroller = menuScrollBox.scroller;
        for (int i = scroller.childCount - 1; i >= 0; i--)
            DestroyImmediate(scroller.GetChild(i).gameObject);

        scrollView = new REPOScrollView(this);
    }

    /// <summary>
    /// Puts an element into the page's list, under the scroller, with its paddings. The position's
    /// x places it; the list sets its height on the next UpdateElements.
    /// </summary>
    public void AddElementToScrollView(RectTransform element, Vector2 localPosition, float topPadding, float bottomPadding)
    {
        Transform scroller = menuScrollBox.scroller;
        if (element.parent != scroller)
            element.SetParent(scroller, false);

        REPOScrollViewElement scrollViewElement = element.GetComponent<REPOScrollViewElement>();
        if (scrollViewElement == null)
            scrollViewElement = element.gameObject.AddComponent<REPOScrollViewElement>();
        scrollViewElement.topPadding = topPadding;
        scrollViewElement.bottomPadding = bottomPadding;
        scrollViewElement.offset = localPosition;
        scrollView.Add(scrollViewElement);
    }

    /// <summary>
    /// Rebuilds the game page's selectable list from the page's current children, so elements added
    /// after the clone belong to this page.
    /// </summary>
    public void ReinitializeSelectableElements()
    {
        IList selectableElements = REPOUIFactory.selectableElementsField?.GetValue(menuPage) as IList;
        selectableElements?.Clear();
        foreach (MenuSelectableElement element in GetComponentsInChildren<MenuSelectableElement>(true))
        {
            ReflBridge.SetValue(REPOUIFactory.menuIdField, element, "repo_popup_element_" + selectableIdCounter++);
            REPOUIFactory.selectableParentPageField?.SetValue(element, menuPage);
            ReflBridge.SetValue(REPOUIFactory.selectableRectTransformField, element, element.transform as RectTransform);
            MenuScrollBox scrollBox = element.GetComponentInParent<MenuScrollBox>();
            selectableIsInScrollBoxField?.SetValue(element, scrollBox != null);
            selectableMenuScrollBoxField?.SetValue(element, scrollBox);
            selectableElements?.Add(element);
        }
        foreach (MenuButton button in GetComponentsInChildren<MenuButton>(true))
            REPOUIFactory.buttonParentPageField?.SetValue(button, menuPage);
    }

    /// <summary>
    /// Shows the page and makes it the game's current page. On top, the page underneath stays as
    /// it is; otherwise it goes inactive, as when the game switches pages.
    /// </summary>
    public void OpenPage(bool openOnTop)
    {
        MenuManager manager = MenuManager.instance;
        MenuPage current = currentMenuPageField?.GetValue(manager) as MenuPage;
        // Opening the page again keeps the page it was opened over.
        if (current == menuPage)
            current = pageUnderThisPageField?.GetValue(menuPage) as MenuPage;
        if (!openOnTop && current != null)
        {
            pageInactiveAddMethod?.Invoke(manager, new object[] { current });
            current.PageStateSet(MenuPage.PageState.Inactive);
        }

        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        menuPage.enabled = true;
        menuPage.PageStateSet(MenuPage.PageState.Opening);
        manager.PageAdd(menuPage);
        pageUnderThisPageField?.SetValue(menuPage, current);
        pageIsOnTopField?.SetValue(menuPage, openOnTop);
        openedOnTop = openOnTop;
        manager.PageSetCurrent(menuPage.menuPageIndex, menuPage);
        PageWasActivatedOnce = true;
    }

    /// <summary>
    /// Closes and destroys the page. If it was the current page, the open page under it becomes
    /// current again (closed or destroyed popups under it are passed over).
    /// </summary>
    public void ClosePage(bool closePagesAddedOnTop = false)
    {
        MenuManager manager = MenuManager.instance;
        if (closePagesAddedOnTop)
            manager.PageCloseAllAddedOnTop();

        closed = true;
        menuPage.PageStateSet(MenuPage.PageState.Closing);
        manager.PageRemove(menuPage);
        if (currentMenuPageField?.GetValue(manager) as MenuPage == menuPage)
        {
            MenuPage under = OpenPageUnder(menuPage);
            if (under != null)
            {
                manager.PageSetCurrent(under.menuPageIndex, under);
                if (!openedOnTop)
                    under.PageStateSet(MenuPage.PageState.Activating);
            }
        }
        Destroy(gameObject);
    }

    private static MenuPage OpenPageUnder(MenuPage page)
    {
        // A popup closed in an earlier frame is destroyed and compares equal to null, but its
        // fields still lead further down.
        MenuPage under = pageUnderThisPageField?.GetValue(page) as MenuPage;
        if (under is null) return null;
        REPOPopupPage popup = under == null ? null : under.GetComponent<REPOPopupPage>();
        return under == null || (popup != null && popup.closed) ? OpenPageUnder(under) : under;
    }
}
