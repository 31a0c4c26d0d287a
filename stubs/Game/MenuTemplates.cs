// Stand-in for the game's menu prefabs and the scene's menu holder: bare pages built in code with the child names and components the mod reads; nothing is drawn.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class MenuTemplates
{
    static Transform prefabs;
    static TMP_FontAsset font;

    /// <summary>Builds the pages once, under an inactive root as prefabs are, and lists them with the manager.</summary>
    public static void Register(MenuManager manager)
    {
        // The pages are built on the first call only and then shared, so every later manager lists
        // the same page objects.
        if (prefabs == null)
        {
            var root = new GameObject("Menu Prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            prefabs = root.transform;
            MainPage(); SettingsPage(); AudioPage(); ControlsPage(); PopUpPage();
        }
        foreach (Transform page in prefabs)
            manager.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = page.GetComponent<MenuPage>().menuPageIndex, menuPage = page.gameObject });
        NewScene();
    }

    /// <summary>The menu holder that every scene's UI brings, where pages are opened.</summary>
    public static void NewScene()
    {
        // The holder is not kept across scene loads. Once a scene change destroys it, instance
        // compares equal to null in Unity, and the next call makes a new holder.
        if (MenuHolder.instance == null) MenuHolder.instance = Node(null, "Menu Holder", 0f, 0f, 1920f, 1080f).AddComponent<MenuHolder>();
    }

    /// <summary>Opens a listed page under the menu holder and makes it the current page.</summary>
    public static MenuPage Open(MenuPageIndex index)
    {
        // The prefab sits under an inactive root, but Unity's clone keeps the page's own active
        // flag, so the copy under the holder is active.
        var page = Object.Instantiate(MenuManager.instance.menuPages.Find(p => p.menuPageIndex == index).menuPage, MenuHolder.instance.transform).GetComponent<MenuPage>();
        MenuManager.instance.PageSetCurrent(index, page);
        return page;
    }

    static GameObject Node(Transform parent, string name, float x, float y, float w, float h)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x, y);
        return go;
    }

    static TextMeshProUGUI Text(Transform parent, string name, string text, float y = 0f)
    {
        var tmp = Node(parent, name, 0f, y, 300f, 30f).AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.font = font ??= new TMP_FontAsset { name = "Menu Font" };
        return tmp;
    }

    static Button Button(Transform parent, string name, string text, float x, float y)
    {
        var go = Node(parent, name, x, y, 150f, 30f);
        go.AddComponent<MenuSelectableElement>();
        go.AddComponent<MenuButton>().buttonTextString = text;
        var button = go.AddComponent<Button>();
        Text(go.transform, "Text", text);
        return button;
    }

    static MenuPage Page(string name, MenuPageIndex index, string header)
    {
        var page = Node(prefabs, name, 0f, 0f, 600f, 500f).AddComponent<MenuPage>();
        page.menuPageIndex = index;
        if (header != null) page.menuHeader = Text(page.transform, "Header", header, 220f);
        return page;
    }

    /// <summary>Menu Scroll Box / Mask / Scroller, with the scroll bar's background and handle.</summary>
    static Transform ScrollBox(MenuPage page, string name)
    {
        var box = Node(page.transform, name, 0f, -20f, 400f, 400f).AddComponent<MenuScrollBox>();
        var mask = Node(box.transform, "Mask", 0f, 0f, 400f, 400f);
        mask.AddComponent<RectMask2D>();
        box.scroller = (RectTransform)Node(mask.transform, "Scroller", 0f, 0f, 400f, 400f).transform;
        box.scrollBar = Node(box.transform, "Scroll Bar", 210f, 0f, 10f, 400f);
        box.scrollBarBackground = (RectTransform)Node(box.scrollBar.transform, "Scroll Bar Background", 0f, 0f, 10f, 400f).transform;
        box.scrollHandle = (RectTransform)Node(box.scrollBar.transform, "Scroll Handle", 0f, 0f, 10f, 40f).transform;
        return box.scroller;
    }

    static void MainPage()
    {
        var page = Page("Menu Page Main", MenuPageIndex.Main, null);
        page.gameObject.AddComponent<MenuPageMain>();
        Node(page.transform, "Page Dimmer", 0f, 0f, 1920f, 1080f).AddComponent<Image>();
        Button(page.transform, "Menu Button - Singleplayer", "Singleplayer", 0f, 60f);
        Button(page.transform, "Menu Button - Settings", "Settings", 0f, 30f);
        Button(page.transform, "Menu Button - Quit game", "Quit game", 0f, 0f);
    }

    static void SettingsPage()
    {
        var page = Page("Menu Page Settings", MenuPageIndex.Settings, "Settings");
        page.gameObject.AddComponent<MenuPageSettings>();
        string[] buttons = { "Gameplay", "Graphics", "Audio", "Controls", "Back" };
        for (int i = 0; i < buttons.Length; i++) Button(page.transform, "Menu Button - " + buttons[i], buttons[i], 0f, 150f - 34f * i);
    }

    static void AudioPage()
    {
        var page = Page("Menu Page Settings Audio", MenuPageIndex.SettingsAudio, "Audio");
        var scroller = ScrollBox(page, "Menu Scroll Box");
        var toggle = Node(scroller, "Bool Setting - Push to Talk", 0f, 0f, 300f, 30f).transform;
        Text(toggle, "Label", "Push to Talk");
        Button(toggle, "Button On", "ON", 100f, 0f);
        Button(toggle, "Button Off", "OFF", 160f, 0f);
        var slider = Node(scroller, "Slider - microphone", 0f, -40f, 300f, 40f).transform;
        Text(slider, "Label", "Microphone");
        Text(slider, "Value", "100");
        Text(slider, "Description", "");
        Node(slider, "Bar", 100f, 0f, 150f, 10f).AddComponent<Slider>();
    }

    static void ControlsPage()
    {
        var page = Page("Menu Page Settings Controls", MenuPageIndex.SettingsControls, "Controls");
        Text(ScrollBox(page, "Scroll Box"), "Header Movement", "Movement");
    }

    static void PopUpPage()
    {
        // The header is "" rather than null because PagePopUp writes menuHeader's text and colour,
        // which a page built without a header would leave null.
        var page = Page("Menu Page Popup", MenuPageIndex.PopUp, "");
        var scroller = ScrollBox(page, "Menu Scroll Box");
        Text(scroller, "Popup Text", "");
        Button(scroller, "Menu Button - Popup", "OK", 0f, -200f);
    }
}
