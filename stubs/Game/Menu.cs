// Stand-in for the game's the menu pages, buttons and their manager.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MenuButton : MonoBehaviour
{
}

public class MenuElementSaveFile : MonoBehaviour
{
}

public class MenuHolder : MonoBehaviour
{
}

public class MenuManager : MonoBehaviour
{
    public class MenuPages
    {
    }
    public enum MenuClickEffectType { Deny }
}

public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Activating, Inactive, Closing }
}

public class MenuPageMain : MonoBehaviour
{
}

public class MenuPageSaves : MonoBehaviour
{
}

public class MenuScrollBox : MonoBehaviour
{
}

public enum MenuPageIndex { Main, Settings, SettingsAudio, SettingsControls, PauseMenu, PopUp }

public class MenuSelectableElement : MonoBehaviour
{
}

public class MenuPageSettings : MonoBehaviour
{
}

public class MenuPageSettingsPage : MonoBehaviour
{
}

public class MenuButtonPopUp : MonoBehaviour
{
}

public class MenuButtonEsc : MonoBehaviour
{
}

public class MenuPageSettingsLanguage : MonoBehaviour
{
}

public class MenuPageSettingsControls : MonoBehaviour
{
}

public class BigMessageUI : MonoBehaviour
{
}
