using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu;

/// <summary>
/// A button, added to a clone of the game's menu button: a MenuButton with a Unity Button whose
/// click runs onClick.
/// </summary>
public class REPOButton : REPOElement
{
    private Vector2? _overrideButtonSize;

    public MenuButton menuButton { get; private set; }

    public TextMeshProUGUI labelTMP { get; private set; }

    public Action onClick;

    /// <summary>A fixed size for the button instead of the template's.</summary>
    public Vector2? overrideButtonSize
    {
        get => _overrideButtonSize;
        set
        {
            _overrideButtonSize = value;
            if (value.HasValue)
                rectTransform.sizeDelta = value.Value;
        }
    }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        menuButton = GetComponent<MenuButton>();
        labelTMP = GetComponentInChildren<TextMeshProUGUI>(true);

        // A fresh event drops the listeners copied from the template, so a click runs only the
        // action given to this button.
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick?.Invoke());
        }
    }
}
