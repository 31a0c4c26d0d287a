using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu;

/// <summary>
/// A number setting, added to a clone of the game's slider setting: a label, a value text, a
/// description, and a Unity Slider for the bar, which runs from 0 to 1 across min..max.
/// </summary>
public class REPOSlider : REPOElement
{
    private TextMeshProUGUI valueTMP;
    private Slider bar;
    // Set while the bar is moved from code, so its change event does not come back as a drag.
    private bool movingBar;

    public TextMeshProUGUI labelTMP { get; private set; }

    public TextMeshProUGUI descriptionTMP { get; private set; }

    public Action<float> onValueChanged;

    public float min;

    public float max = 1f;

    /// <summary>Decimal places the value is rounded to.</summary>
    public int precision = 2;

    public string prefix = string.Empty;

    public string postfix = string.Empty;

    /// <summary>Turns the value into the text shown, in place of the rounded number.</summary>
    public Func<float, string> customValueFormatter;

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        // The template's texts in hierarchy order: label, value, description.
        TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true);
        labelTMP = texts[0];
        valueTMP = texts[1];
        descriptionTMP = texts[2];

        bar = GetComponentInChildren<Slider>(true);
        bar.onValueChanged = new Slider.SliderEvent();
        bar.onValueChanged.AddListener(position =>
        {
            if (!movingBar)
                SetValue(Mathf.Lerp(min, max, position), true);
        });
    }

    /// <summary>
    /// Clamps the value to min..max and rounds it to the precision, shows it with prefix and
    /// postfix, moves the bar to it, and with invokeCallback passes it to onValueChanged.
    /// </summary>
    public void SetValue(float value, bool invokeCallback)
    {
        value = (float)Math.Round(Mathf.Clamp(value, min, max), precision);
        valueTMP.text = prefix + (customValueFormatter != null ? customValueFormatter(value) : value.ToString("F" + precision)) + postfix;

        movingBar = true;
        bar.value = max > min ? (value - min) / (max - min) : 0f;
        movingBar = false;

        if (invokeCallback)
            onValueChanged?.Invoke(value);
    }
}
