using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu;

/// <summary>
/// A text setting, added to a clone of the game's two-option setting: the label stays, the left
/// option becomes the text box (a click starts typing) and the right option is hidden.
/// </summary>
public class REPOInputField : REPOElement
{
    public TextMeshProUGUI labelTMP { get; private set; }

    public REPOInputStringSystem inputStringSystem { get; private set; }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        Button[] buttons = GetComponentsInChildren<Button>(true);
        TextMeshProUGUI boxTMP = buttons[0].GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI unusedTMP = buttons[1].GetComponentInChildren<TextMeshProUGUI>(true);
        // The label is the first text that is not on one of the two buttons.
        labelTMP = FirstTextExcept(boxTMP, unusedTMP);
        buttons[1].gameObject.SetActive(false);

        inputStringSystem = gameObject.AddComponent<REPOInputStringSystem>();
        inputStringSystem.textTMP = boxTMP;
        // A fresh event drops the template's own listeners.
        buttons[0].onClick = new Button.ButtonClickedEvent();
        buttons[0].onClick.AddListener(inputStringSystem.StartTyping);
    }
}
