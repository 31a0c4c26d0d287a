using UnityEngine;

namespace REPOConomyMod.Menu;

/// <summary>
/// One entry of a popup page's scroll view: added by REPOPopupPage.AddElementToScrollView to
/// whatever it places in the list (controls, labels, spacers, button rows).
/// </summary>
public class REPOScrollViewElement : REPOElement
{
    public float topPadding;

    public float bottomPadding;

    // The position given to AddElementToScrollView: x places the element, y shifts it from its
    // slot in the list.
    internal Vector2 offset;

    internal REPOScrollView scrollView;

    private bool _visibility = true;

    /// <summary>
    /// A hidden element is deactivated and takes no room: the list closes up at once.
    /// </summary>
    public bool visibility
    {
        get => _visibility;
        set
        {
            if (_visibility == value)
                return;
            _visibility = value;
            gameObject.SetActive(value);
            scrollView?.UpdateElements();
        }
    }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
    }
}
