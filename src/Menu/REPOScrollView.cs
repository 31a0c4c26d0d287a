using System.Collections.Generic;
using UnityEngine;

namespace REPOConomyMod.Menu;

/// <summary>
/// The list layout of a popup page: stacks the visible elements down from the top of the
/// page's scroller in the order they were added, and sizes the game's scroll box to them.
/// </summary>
public sealed class REPOScrollView
{

    private readonly REPOPopupPage page;
    private readonly List<REPOScrollViewElement> elements = new List<REPOScrollViewElement>();
    // The scroller's height when the list shows its top; scrolling raises the scroller from there.
    private readonly float topPosition;
    private float contentHeight;

    // How much taller the list is than the mask that shows it.
    private float Overflow => Mathf.Max(0f, contentHeight - (page.maskRectTransform != null ? page.maskRectTransform.sizeDelta.y : 0f));

    /// <summary>Gap under every visible element.</summary>
    public float spacing;

    /// <summary>Scroll step per wheel notch in list units; null keeps the game's step.</summary>
    public float? scrollSpeed;

    internal REPOScrollView(REPOPopupPage page)
    {
        this.page = page;
        topPosition = page.menuScrollBox.scroller.localPosition.y;
    }

    internal void Add(REPOScrollViewElement element)
    {
        element.scrollView = this;
        if (!elements.Contains(element))
            elements.Add(element);
    }

    /// <summary>
    /// Lays the visible elements out top to bottom: each takes its top padding, its height, its
    /// bottom padding and the spacing. The scroll bar shows only when that total is taller than
    /// the mask.
    /// </summary>
    public void UpdateElements()
    {
        // Destroyed elements test null and leave the list.
        elements.RemoveAll(element => element == null);

        float y = 0f;
        foreach (REPOScrollViewElement element in elements)
        {
            if (!element.visibility)
                continue;
            RectTransform rt = element.rectTransform;
            float height = rt.sizeDelta.y;
            y -= element.topPadding;
            // The pivot decides where the element's own origin sits below its top edge.
            rt.localPosition = new Vector3(element.offset.x, y - (1f - rt.pivot.y) * height + element.offset.y, rt.localPosition.z);
            y -= height + element.bottomPadding + spacing;
        }
        contentHeight = -y;

        MenuScrollBox scrollBox = page.menuScrollBox;
        float overflow = Overflow;
        REPOUIFactory.menuScrollBoxScrollHeightField?.SetValue(scrollBox, contentHeight);
        REPOUIFactory.menuScrollBoxScrollerEndField?.SetValue(scrollBox, topPosition);
        REPOUIFactory.menuScrollBoxScrollerStartField?.SetValue(scrollBox, topPosition + overflow);
        if (scrollBox.scrollBar != null)
            scrollBox.scrollBar.SetActive(overflow > 0f);
        // Content that fits needs no scrolling, so a list that shrank goes back to its top.
        if (overflow <= 0f)
            SetScrollPosition(0f);
    }

    /// <summary>
    /// Scrolls the list: 0 shows its top, 1 its bottom. The scroll box's handle target follows,
    /// so the scroll box's own update keeps the position.
    /// </summary>
    public void SetScrollPosition(float position)
    {
        MenuScrollBox scrollBox = page.menuScrollBox;
        float amount = Mathf.Clamp01(position);
        float overflow = Overflow;
        Transform scroller = scrollBox.scroller;
        scroller.localPosition = new Vector3(scroller.localPosition.x, topPosition + overflow * amount, scroller.localPosition.z);

        if (scrollBox.scrollHandle != null && scrollBox.scrollBarBackground != null)
        {
            // The handle runs from the bar's top (list top) to its bottom, kept half a handle
            // inside each end.
            float handleMin = scrollBox.scrollHandle.sizeDelta.y / 2f;
            float handleMax = scrollBox.scrollBarBackground.rect.height - handleMin;
            REPOUIFactory.menuScrollBoxScrollHandleTargetField?.SetValue(scrollBox, Mathf.Lerp(handleMax, handleMin, amount));
        }
    }
}
