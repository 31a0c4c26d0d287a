/*
 * Base behaviour for the mod's menu elements: it holds a RectTransform that subclasses set, caches
 * the REPOScrollViewElement on the same object, and finds a spare text child.
 */
using System.Linq;
using TMPro;
using UnityEngine;

namespace REPOConomyMod.Menu;

public class REPOElement : MonoBehaviour
{
    private REPOScrollViewElement _scrollViewElement;

    public RectTransform rectTransform { get; protected set; }

    public REPOScrollViewElement scrollViewElement
    {
        get
        {
            // Unity's bool check treats a destroyed component as false, so a destroyed cached
            // component triggers a new lookup.
            if (_scrollViewElement)
                return _scrollViewElement;
            return _scrollViewElement = GetComponent<REPOScrollViewElement>();
        }
    }

    /// <summary>The first text under this element that is neither of the two given ones.</summary>
    protected TextMeshProUGUI FirstTextExcept(TextMeshProUGUI first, TextMeshProUGUI second) =>
        GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(text => text != first && text != second);
}
