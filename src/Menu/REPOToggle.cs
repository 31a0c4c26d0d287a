using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu;

/// <summary>
/// An on/off setting, added to a clone of the game's two-option setting: a label and two
/// buttons, the left one choosing true and the right one false.
/// </summary>
public class REPOToggle : REPOElement
{
    private static readonly Color ChosenColor = Color.white;
    private static readonly Color OtherColor = Color.gray;

    public TextMeshProUGUI labelTMP { get; private set; }

    public TextMeshProUGUI leftButtonTMP { get; private set; }

    public TextMeshProUGUI rightButtonTMP { get; private set; }

    public Action<bool> onToggle;

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        Button[] buttons = GetComponentsInChildren<Button>(true);
        leftButtonTMP = buttons[0].GetComponentInChildren<TextMeshProUGUI>(true);
        rightButtonTMP = buttons[1].GetComponentInChildren<TextMeshProUGUI>(true);
        // The label is the first text that is not on one of the two buttons.
        labelTMP = FirstTextExcept(leftButtonTMP, rightButtonTMP);

        // Fresh events drop the template's own listeners.
        buttons[0].onClick = new Button.ButtonClickedEvent();
        buttons[0].onClick.AddListener(() => SetState(true, true));
        buttons[1].onClick = new Button.ButtonClickedEvent();
        buttons[1].onClick.AddListener(() => SetState(false, true));
    }

    /// <summary>
    /// Shows the state by lighting the chosen option's text; with invokeCallback, passes it to
    /// onToggle.
    /// </summary>
    public void SetState(bool state, bool invokeCallback)
    {
        leftButtonTMP.color = state ? ChosenColor : OtherColor;
        rightButtonTMP.color = state ? OtherColor : ChosenColor;
        if (invokeCallback)
            onToggle?.Invoke(state);
    }
}
