using System;
using TMPro;
using UnityEngine;

namespace REPOConomyMod.Menu;

/// <summary>
/// The text of a REPOInputField. While it has focus it takes the typed characters each frame:
/// backspace removes the last one, Enter or Return ends typing (the submit).
/// </summary>
public class REPOInputStringSystem : MonoBehaviour
{
    // Only one field takes keys at a time: the last one clicked.
    private static REPOInputStringSystem typing;

    private string value = string.Empty;

    internal TextMeshProUGUI textTMP;

    /// <summary>Shown while the text is empty and the field is not being typed in.</summary>
    public string placeholder = string.Empty;

    public Action<string> onValueChanged;

    /// <summary>Passes the text to onValueChanged only on submit, not on every key.</summary>
    public bool onlyNotifyOnSubmit = true;

    /// <summary>Sets the text; with notify, passes it to onValueChanged.</summary>
    public void SetValue(string value, bool notify)
    {
        this.value = value ?? string.Empty;
        ShowText();
        if (notify)
            onValueChanged?.Invoke(this.value);
    }

    internal void StartTyping()
    {
        REPOInputStringSystem previous = typing;
        typing = this;
        if (previous != null && previous != this)
            previous.ShowText();
        ShowText();
    }

    private void Update()
    {
        if (typing != this)
            return;
        foreach (char c in Input.inputString)
        {
            if (c == '\n' || c == '\r')
            {
                typing = null;
                ShowText();
                if (onlyNotifyOnSubmit)
                    onValueChanged?.Invoke(value);
                return;
            }
            if (c == '\b')
            {
                if (value.Length == 0)
                    continue;
                value = value.Substring(0, value.Length - 1);
            }
            else
            {
                value += c;
            }
            ShowText();
            if (!onlyNotifyOnSubmit)
                onValueChanged?.Invoke(value);
        }
    }

    private void ShowText()
    {
        // A caret marks the field being typed in.
        textTMP.text = typing == this ? value + "|" : value.Length > 0 ? value : placeholder;
    }

    private void OnDestroy()
    {
        if (typing == this)
            typing = null;
    }
}
