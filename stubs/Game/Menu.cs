// Stand-in for the game's menu pages, buttons and their manager.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Settings, SettingsAudio, SettingsControls, PauseMenu, PopUp }

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Deny }

    public class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public static MenuManager instance;
    public List<MenuPages> menuPages = new List<MenuPages>();
    private MenuPage currentMenuPage;
    private MenuPageIndex currentMenuPageIndex;
    private List<MenuPage> addedPagesOnTop = new List<MenuPage>();
    private List<MenuButton> allMenuButtons = new List<MenuButton>();

    /// <summary>
    /// Unlike the game's manager, whose page list comes with its prefab, this one fills menuPages
    /// at Awake from MenuTemplates, which also makes the menu holder.
    /// </summary>
    private void Awake() { instance = this; MenuTemplates.Register(this); }
    private void Update() { }
    public bool PageCheck(MenuPageIndex _menuPageIndex) => false;
    public void PageAdd(MenuPage _menuPage) { }
    public void PageRemove(MenuPage _menuPage) { }
    public void PageSetCurrent(MenuPageIndex _menuPageIndex, MenuPage _menuPage) { currentMenuPageIndex = _menuPageIndex; currentMenuPage = _menuPage; }
    public void PageCloseAllAddedOnTop()
    {
        foreach (MenuPage page in addedPagesOnTop) if (page != null) page.PageStateSet(MenuPage.PageState.Closing);
        addedPagesOnTop.Clear();
    }
    private void PageInactiveAdd(MenuPage _menuPage) { }
    /// <summary>The message pop-up, added on top of the current page: header, body and one button that closes it.</summary>
    public void PagePopUp(string _headerText, Color _headerColor, string _bodyText, string _buttonText, bool richText = false)
    {
        PageCloseAllAddedOnTop();
        MenuPage page = Instantiate(menuPages.Find(p => p.menuPageIndex == MenuPageIndex.PopUp).menuPage, MenuHolder.instance.transform).GetComponent<MenuPage>();
        page.menuHeader.text = _headerText;
        page.menuHeader.color = _headerColor;
        page.transform.Find("Menu Scroll Box/Mask/Scroller/Popup Text").GetComponent<TextMeshProUGUI>().text = _bodyText;
        Button button = page.GetComponentInChildren<Button>();
        button.GetComponentInChildren<TextMeshProUGUI>().text = _buttonText;
        button.onClick.AddListener(() => page.PageStateSet(MenuPage.PageState.Closing));
        addedPagesOnTop.Add(page);
    }
    public void PagePopUpTextInput(string popUpHeader, Color popUpHeaderColor, string popUpText, UnityAction<string> confirmEvent) { }
    public void MenuEffectClick(MenuClickEffectType _effectType, MenuPage _parentPage = null, float _pitch = -1f, float _volume = -1f, bool _soundOnly = false) { }
}

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
}

public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Activating, Inactive, Closing }

    public MenuPageIndex menuPageIndex;
    public TextMeshProUGUI menuHeader;
    public string menuHeaderName;
    public UnityAction onPageEnd;
    private PageState currentPageState;
    private bool addedPageOnTop;
    private bool pageIsOnTopOfOtherPage;
    private MenuPage pageUnderThisPage;
    private Vector2 animateAwayPosition;
    private List<MenuSelectableElement> selectableElements = new List<MenuSelectableElement>();
    private List<MenuScrollBox> scrollBoxes = new List<MenuScrollBox>();

    private IEnumerator LateStart() { yield break; }
    private void StateClosing() => Destroy(gameObject);
    /// <summary>An inactive page is out of sight until it activates again; a closing page goes away.</summary>
    public void PageStateSet(PageState _pageState)
    {
        // Each state takes effect at once here: a closing page is destroyed on the call and other
        // states only toggle the page's active flag, whereas the game's pages animate between
        // states.
        currentPageState = _pageState;
        if (_pageState == PageState.Closing) StateClosing();
        else gameObject.SetActive(_pageState != PageState.Inactive);
    }
}

public class MenuSelectableElement : MonoBehaviour
{
    private string menuID;
    private RectTransform rectTransform;
    private MenuPage parentPage;
    private bool isInScrollBox;
    private MenuScrollBox menuScrollBox;
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public bool customColors;
    public Color colorNormal;
    public Color colorHover;
    public Color colorClick;
    public RectTransform rectTransform;
    public RectTransform rectTransformSelection;
    private TextMeshProUGUI buttonText;
    private bool disabled;
    private MenuPage parentPage;
    private MenuScrollBox menuScrollBox;
    private ScrollRect scrollRect;
    private MenuButtonPopUp menuButtonPopUp;
    private MenuSelectableElement menuSelectableElement;

    public void OnSelect() { }
    private void RegisterHover() { }
    private void ProcessHover() { }
}

public class LocalizationChangedEvent : MonoBehaviour
{
    public Object localizedAsset;
}

public class MenuButtonPopUp : MonoBehaviour
{
}

public class MenuButtonEsc : MonoBehaviour
{
}

public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    public RectTransform scrollHandle;
    public RectTransform scrollBarBackground;
    public GameObject scrollBar;
    public float scrollWheelStep;
    public bool fullPageScroll;
    private MenuPage parentPage;
    private MenuSelectableElement menuSelectableElement;
    private MenuScrollBox menuScrollBox;
    private ScrollRect scrollRect;
    private RectMask2D rectMask2D;
    private bool scrollBoxActive;
    private float scrollHeight;
    private float scrollAmount;
    private float scrollHandleTargetPosition;
    private float scrollerStartPosition;
    private float scrollerEndPosition;

    private void Update() { }
    private void RecalculateScrollHeight() { }
}

public class MenuPageMain : MonoBehaviour
{
    private void Start() { }
}

public class MenuPageSaves : MonoBehaviour
{
    private string currentSaveFileName;

    public void OnNewGame() { }
    public void OnLoadGame() { }
    private void UpdateSaveDetails(MenuElementSaveFile _menuSaveFile, string _saveFileName) { }
}

public class MenuElementSaveFile : MonoBehaviour
{
    public TextMeshProUGUI saveFileHeader;
}

public class MenuPageSettings : MonoBehaviour
{
}

public class MenuPageSettingsPage : MonoBehaviour
{
}

public class MenuPageSettingsControls : MonoBehaviour
{
}

public class MenuPageSettingsLanguage : MonoBehaviour
{
}

/// <summary>
/// BigMessage here ignores emoji, size, colorMain and colorFlash and sets only the text, whereas
/// the game's message shows them.
/// </summary>
public class BigMessageUI : MonoBehaviour
{
    public static BigMessageUI instance;

    private void Awake() { instance = this; }
    // The message stays in its text (on this object) until the next one; the game animates it away.
    public void BigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) => GetComponent<TextMeshProUGUI>().text = message;
}
