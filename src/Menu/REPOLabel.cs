using TMPro;
using UnityEngine;

namespace REPOConomyMod.Menu;

/// <summary>A line of text, added to a clone of the game's settings header.</summary>
public class REPOLabel : REPOElement
{
    public TextMeshProUGUI labelTMP { get; private set; }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        labelTMP = GetComponentInChildren<TextMeshProUGUI>(true);
    }
}
