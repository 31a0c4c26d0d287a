/*
 * Changes how the game's menu code treats pages that carry a REPOPopupPage component, both through
 * MonoMod IL hooks and through Harmony prefixes. Install adds two hooks once: one to
 * SemiFunc.UIMouseHover and one to MenuPage.StateClosing. It skips both when an assembly named
 * MenuLib is loaded. The prefix classes at the end send MenuScrollBox.Update, MenuButton hover
 * handling and MenuManager.Update through the static helpers. The helpers read and write the
 * game's private fields through FieldInfo and MemberInfo handles cached once in static fields.
 * TryGetPopupPage is the shared test that decides whether any of this custom behaviour applies to
 * a page.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu
{
    internal static class REPOUIMenuLibHooks
    {
        /// <summary>
        /// AccessTools.Field handles are looked up once when the class is first used; a use written
        /// with ?. does nothing when its lookup returned null.
        /// </summary>
        private static FieldInfo menuScrollBoxScrollerEndPosition = AccessTools.Field(typeof(MenuScrollBox), "scrollerEndPosition");
        private static FieldInfo menuScrollBoxScrollerStartPosition = AccessTools.Field(typeof(MenuScrollBox), "scrollerStartPosition");
        private static FieldInfo menuScrollBoxScrollHandleTargetPosition = AccessTools.Field(typeof(MenuScrollBox), "scrollHandleTargetPosition");
        private static FieldInfo menuScrollBoxScrollHeight = AccessTools.Field(typeof(MenuScrollBox), "scrollHeight");
        private static FieldInfo menuScrollBoxScrollAmount = AccessTools.Field(typeof(MenuScrollBox), "scrollAmount");
        private static FieldInfo menuScrollBoxActive = AccessTools.Field(typeof(MenuScrollBox), "scrollBoxActive");
        private static FieldInfo menuScrollBoxParentPage = AccessTools.Field(typeof(MenuScrollBox), "parentPage");
        private static FieldInfo menuScrollBoxRectMask2D = AccessTools.Field(typeof(MenuScrollBox), "rectMask2D");
        private static FieldInfo menuScrollBoxMenuSelectableElement = AccessTools.Field(typeof(MenuScrollBox), "menuSelectableElement");
        private static FieldInfo menuScrollBoxMenuScrollBox = AccessTools.Field(typeof(MenuScrollBox), "menuScrollBox");
        private static FieldInfo menuScrollBoxScrollRect = AccessTools.Field(typeof(MenuScrollBox), "scrollRect");
        /// <summary>
        /// Kept as MemberInfo rather than FieldInfo, and read or written only through
        /// ReflBridge.GetValue and ReflBridge.SetValue.
        /// </summary>
        private static MemberInfo menuSelectableElementMenuId = ReflBridge.Member(typeof(MenuSelectableElement), "menuID");
        private static FieldInfo menuPageAnimateAwayPosition = AccessTools.Field(typeof(MenuPage), "animateAwayPosition");
        private static FieldInfo menuButtonParentPage = AccessTools.Field(typeof(MenuButton), "parentPage");
        private static FieldInfo menuButtonText = AccessTools.Field(typeof(MenuButton), "buttonText");
        private static MemberInfo menuButtonRectTransform = ReflBridge.Member(typeof(MenuButton), "rectTransform");
        private static MemberInfo menuButtonMenuSelectableElement = ReflBridge.Member(typeof(MenuButton), "menuSelectableElement");
        private static FieldInfo menuButtonScrollBox = AccessTools.Field(typeof(MenuButton), "menuScrollBox");
        private static FieldInfo menuButtonScrollRect = AccessTools.Field(typeof(MenuButton), "scrollRect");
        private static FieldInfo menuButtonDisabled = AccessTools.Field(typeof(MenuButton), "disabled");
        private static FieldInfo menuManagerAllButtons = AccessTools.Field(typeof(MenuManager), "allMenuButtons");

        /// <summary>
        /// The ILHook objects are held in static fields, so they stay reachable after Install
        /// returns.
        /// </summary>
        private static ILHook uiMouseHoverHook;
        private static ILHook menuPageStateClosingHook;
        /// <summary>
        /// Set after both hook attempts whether or not they succeeded, so a failed hook is not
        /// retried on a later Install call.
        /// </summary>
        private static bool installed;

        public static void Install()
        {
            if (installed)
            {
                return;
            }

            // Checked once and used for both hooks, so either both IL hooks are attempted or
            // neither is.
            bool menuLibLoaded = IsMenuLibLoaded();

            if (menuLibLoaded)
            {
                REPOConomyPlugin.Logger.LogInfo("[MenuLibHooks] MenuLib detected; skipping REPOConomyPlus UIMouseHover IL hook.");
            }
            else
            {
                // A failure while building the hook, including the exceptions thrown by the IL
                // pattern searches below, is logged as a warning. It does not stop the second hook
                // from being attempted.
                try
                {
                    uiMouseHoverHook = new ILHook(
                        AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.UIMouseHover)),
                        SemiFuncUIMouseHoverILHook);
                }
                catch (Exception exception)
                {
                    REPOConomyPlugin.Logger.LogWarning("[MenuLibHooks] UIMouseHover hook skipped: " + exception.Message);
                }
            }

            if (menuLibLoaded)
            {
                REPOConomyPlugin.Logger.LogInfo("[MenuLibHooks] MenuLib detected; skipping REPOConomyPlus StateClosing IL hook.");
            }
            else
            {
                try
                {
                    menuPageStateClosingHook = new ILHook(
                        AccessTools.Method(typeof(MenuPage), "StateClosing"),
                        MenuPageStateClosingILHook);
                }
                catch (Exception exception)
                {
                    REPOConomyPlugin.Logger.LogWarning("[MenuLibHooks] StateClosing hook skipped: " + exception.Message);
                }
            }

            installed = true;
            REPOConomyPlugin.Logger.LogInfo("[MenuLibHooks] Installed REPOConomyPlus UI compatibility hooks.");
        }

        /// <summary>
        /// Compares each loaded assembly's simple name to "MenuLib" without regard to case; an
        /// assembly loaded after this scan is not seen.
        /// </summary>
        private static bool IsMenuLibLoaded()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (string.Equals(assembly.GetName().Name, "MenuLib", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null page returns false with popupPage left null; otherwise the result is true only
        /// when the page's GameObject has a REPOPopupPage component.
        /// </summary>
        internal static bool TryGetPopupPage(MenuPage menuPage, out REPOPopupPage popupPage)
        {
            popupPage = null;
            if (menuPage == null)
            {
                return false;
            }

            popupPage = menuPage.GetComponent<REPOPopupPage>();
            return popupPage != null;
        }

        /// <summary>
        /// Rewrites the first brfalse whose target instruction is ldarg 6, the skip-over of the
        /// block that the error text calls 'if (scrollBox)'. In the call made in
        /// HandleMenuScrollBoxUpdate, argument 5 is a MenuScrollBox and argument 6 a ScrollRect.
        /// The branch itself is kept, so a false condition still jumps past. Only the instructions
        /// strictly between the branch and its target are replaced, by a bounds check that can make
        /// the method return false.
        /// </summary>
        private static void SemiFuncUIMouseHoverILHook(ILContext il)
        {
            // The local that stores the result of SemiFunc.UIMousePosToUIPos; the delegate below
            // treats it as the mouse position (Vector2).
            int numLocal = FindLocalAssignedFrom(il, typeof(SemiFunc), nameof(SemiFunc.UIMousePosToUIPos));
            ILLabel scrollBoxLabel = null;
            int scrollBoxIndex = -1;

            for (int index = 0; index < il.Instrs.Count; index++)
            {
                if (il.Instrs[index].MatchBrfalse(out ILLabel scrollBoxBranch) &&
                    scrollBoxBranch?.Target != null &&
                    scrollBoxBranch.Target.MatchLdarg(6))
                {
                    scrollBoxIndex = index;
                    scrollBoxLabel = scrollBoxBranch;
                    break;
                }
            }

            if (scrollBoxIndex < 0)
            {
                throw new InvalidOperationException("SemiFunc.UIMouseHover: pattern 'if (scrollBox)' not found");
            }

            // The label must point forward, past the branch; a backward or missing target throws
            // instead of editing.
            int labelIndex = -1;
            for (int index = scrollBoxIndex + 1; index < il.Instrs.Count; index++)
            {
                if (il.Instrs[index] == scrollBoxLabel.Target)
                {
                    labelIndex = index;
                    break;
                }
            }

            if (labelIndex <= scrollBoxIndex)
            {
                throw new InvalidOperationException("SemiFunc.UIMouseHover: unexpected 'if (scrollBox)' layout");
            }

            ILCursor cursor = new ILCursor(il);
            cursor.Index = scrollBoxIndex + 1;
            // With the branch at index 40 and its target at 55, the cursor starts at 41 and
            // removes 55 - 41 = 14 instructions, 41 through 54. The target instruction stays, so
            // the existing label still points at it.
            cursor.RemoveRange(labelIndex - (scrollBoxIndex + 1));
            cursor.Emit(OpCodes.Ldarg_S, (byte)5);
            EmitLdloc(cursor, numLocal);
            // A missing scroll box or a scroller with no RectTransform parent allows hover (true).
            // Otherwise the mouse y must lie strictly between the parent's world y and that y plus
            // its sizeDelta.y. For example, with the parent at y 100 and height 300, only 100 < y
            // < 400 passes.
            cursor.EmitDelegate<Func<MenuScrollBox, Vector2, bool>>(delegate (MenuScrollBox menuScrollBox, Vector2 mousePosition)
            {
                if (menuScrollBox == null)
                {
                    return true;
                }

                RectTransform scrollerParent = menuScrollBox.scroller != null ? menuScrollBox.scroller.parent as RectTransform : null;
                if (scrollerParent == null)
                {
                    return true;
                }

                float minY = scrollerParent.position.y;
                float maxY = minY + scrollerParent.sizeDelta.y;
                return mousePosition.y > minY && mousePosition.y < maxY;
            });
            // A true result jumps over the inserted return into the original code at the old
            // branch target. A false result pushes 0 and returns, so UIMouseHover reports no
            // hover.
            ILLabel resultLabel = cursor.DefineLabel();
            cursor.Emit(OpCodes.Brtrue_S, resultLabel);
            cursor.Emit(OpCodes.Ldc_I4_0);
            cursor.Emit(OpCodes.Ret);
            cursor.MarkLabel(resultLabel);
        }

        private static int FindLocalAssignedFrom(ILContext il, Type type, string methodName)
        {
            // The loop stops one short of the end, so index + 1 is always valid. Only a stloc
            // directly after the call counts.
            for (int index = 0; index < il.Instrs.Count - 1; index++)
            {
                if (il.Instrs[index].MatchCall(type, methodName) &&
                    il.Instrs[index + 1].MatchStloc(out int localIndex))
                {
                    return localIndex;
                }
            }

            throw new InvalidOperationException(type.Name + "." + methodName + ": stloc after call not found");
        }

        private static void EmitLdloc(ILCursor cursor, int localIndex)
        {
            // Picks the short encodings: ldloc.0 to ldloc.3 for the first four locals, ldloc.s
            // below 256, and full ldloc above that.
            switch (localIndex)
            {
                case 0:
                    cursor.Emit(OpCodes.Ldloc_0);
                    break;

                case 1:
                    cursor.Emit(OpCodes.Ldloc_1);
                    break;

                case 2:
                    cursor.Emit(OpCodes.Ldloc_2);
                    break;

                case 3:
                    cursor.Emit(OpCodes.Ldloc_3);
                    break;

                default:
                    if (localIndex < 256)
                    {
                        cursor.Emit(OpCodes.Ldloc_S, (byte)localIndex);
                    }
                    else
                    {
                        cursor.Emit(OpCodes.Ldloc, (int)(short)localIndex);
                    }
                    break;
            }
        }

        private static bool IsFlowControlBranch(Instruction instruction)
        {
            // True only for unconditional and conditional branches; returns and throws have other
            // FlowControl values and are not counted.
            FlowControl flowControl = instruction.OpCode.FlowControl;
            return flowControl == FlowControl.Branch || flowControl == FlowControl.Cond_Branch;
        }

        private static void MenuPageStateClosingILHook(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The first edit goes two instructions past the first read of MenuPage.stateStart. It
            // inserts a call that sets animateAwayPosition for popup pages only.
            cursor.GotoNext(instruction => instruction.MatchLdfld<MenuPage>("stateStart"));
            cursor.Index += 2;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<MenuPage>>(delegate (MenuPage menuPage)
            {
                if (!TryGetPopupPage(menuPage, out REPOPopupPage popupPage))
                {
                    return;
                }

                RectTransform pageRect = menuPage.transform as RectTransform;
                if (pageRect == null || popupPage.rectTransform == null)
                {
                    return;
                }

                Vector2 position = pageRect.position;
                // Puts the away position below zero by the page height plus the popup rect height.
                // With a page 600 high and a popup rect 400 high, y becomes -1000, while x keeps
                // the page's current world x.
                position.y = -pageRect.rect.height - popupPage.rectTransform.rect.height;
                menuPageAnimateAwayPosition?.SetValue(menuPage, position);
            });

            // The second edit finds the first Object.Destroy call. It walks back to the
            // instruction just after the nearest preceding branch and replaces that whole span,
            // Destroy included, with a nop followed by the delegate call.
            cursor.GotoNext(instruction => instruction.MatchCall<UnityEngine.Object>("Destroy"));
            var destroyIndex = cursor.Index;
            int branchIndex = destroyIndex;
            while (branchIndex > 0 && !IsFlowControlBranch(il.Instrs[branchIndex - 1]))
            {
                branchIndex--;
            }

            // If the branch before the span jumped into it, its label would point at a removed
            // instruction. retargetJump records this so the label can be moved to the new nop
            // afterwards.
            ILLabel oldDestroyTarget = il.Instrs[branchIndex - 1].Operand as ILLabel;
            bool retargetJump = oldDestroyTarget != null &&
                                il.Instrs.IndexOf(oldDestroyTarget.Target) >= branchIndex &&
                                il.Instrs.IndexOf(oldDestroyTarget.Target) <= destroyIndex;

            cursor.Index = branchIndex;
            // With the branch at 29 and Destroy at 35, branchIndex is 30 and 35 - 30 + 1 = 6
            // instructions, 30 through 35, are removed.
            cursor.RemoveRange(destroyIndex - branchIndex + 1);
            cursor.Emit(OpCodes.Nop);
            Instruction newDestroyTarget = cursor.Prev;
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate<Action<MenuPage>>(delegate (MenuPage menuPage)
            {
                // A popup page that was never activated is only disabled, not destroyed. Every
                // other page fires onPageEnd, is removed from MenuManager and has its GameObject
                // destroyed, in that order.
                if (TryGetPopupPage(menuPage, out REPOPopupPage popupPage) && !popupPage.PageWasActivatedOnce)
                {
                    menuPage.enabled = false;
                    return;
                }

                menuPage.onPageEnd?.Invoke();
                MenuManager.instance.PageRemove(menuPage);
                UnityEngine.Object.Destroy(menuPage.gameObject);
            });

            if (retargetJump)
            {
                oldDestroyTarget.Target = newDestroyTarget;
            }
        }

        /// <summary>
        /// Used as a Harmony prefix: returning true lets the game's MenuScrollBox.Update run, and
        /// false skips it. A null box or a box on a non-popup page keeps the game's behaviour. A
        /// popup box with a hidden scroll bar skips Update entirely. Any other popup box is
        /// scrolled here and the game's Update is skipped.
        /// </summary>
        internal static bool HandleMenuScrollBoxUpdate(MenuScrollBox menuScrollBox)
        {
            if (menuScrollBox == null)
            {
                return true;
            }

            MenuPage menuPage = menuScrollBoxParentPage?.GetValue(menuScrollBox) as MenuPage;
            if (!TryGetPopupPage(menuPage, out REPOPopupPage popupPage))
            {
                return true;
            }

            if (!menuScrollBox.scrollBar.activeSelf)
            {
                return false;
            }

            menuScrollBoxActive?.SetValue(menuScrollBox, true);

            MenuSelectableElement menuSelectable = menuScrollBoxMenuSelectableElement?.GetValue(menuScrollBox) as MenuSelectableElement;
            MenuScrollBox scrollBox = menuScrollBoxMenuScrollBox?.GetValue(menuScrollBox) as MenuScrollBox;
            ScrollRect outerScrollRect = menuScrollBoxScrollRect?.GetValue(menuScrollBox) as ScrollRect;
            RectMask2D rectMask = menuScrollBoxRectMask2D?.GetValue(menuScrollBox) as RectMask2D;
            // Falls back to "-1" when there is no selectable element or its menuID is not a
            // string.
            string menuId = menuSelectable != null ? ReflBridge.GetValue(menuSelectableElementMenuId, menuSelectable) as string ?? "-1" : "-1";
            // These UIMouseHover calls pass through the IL hook above whenever it was installed.
            bool scrollBarHover = SemiFunc.UIMouseHover(menuPage, menuScrollBox.scrollBarBackground, menuId, 0f, 0f, scrollBox, outerScrollRect);
            bool scrollBoxHover = rectMask != null && SemiFunc.UIMouseHover(menuPage, rectMask.rectTransform, menuId, 0f, 0f, scrollBox, outerScrollRect);

            // Dragging with the left mouse button over the bar moves the handle target to the
            // mouse y. The target is clamped so the handle stays inside the bar: a bar 300 high
            // with a handle 40 high limits it to 20 to 280.
            if (Input.GetMouseButton(0) && scrollBarHover)
            {
                float mouseY = SemiFunc.UIMouseGetLocalPositionWithinRectTransform(menuScrollBox.scrollBarBackground).y;
                float minY = menuScrollBox.scrollHandle.sizeDelta.y / 2f;
                float maxY = menuScrollBox.scrollBarBackground.rect.height - menuScrollBox.scrollHandle.sizeDelta.y / 2f;
                menuScrollBoxScrollHandleTargetPosition.SetValue(menuScrollBox, Mathf.Clamp(mouseY, minY, maxY));
            }

            // Requires keyboard or stick movement while no text input is active, or any wheel
            // input. The input also needs either a full-page scroll box or the mouse over the bar
            // or the masked content.
            if ((SemiFunc.InputMovementY() != 0f && SemiFunc.NoTextInputsActive() || SemiFunc.InputScrollY() != 0f)
                && (menuScrollBox.fullPageScroll || scrollBarHover || scrollBoxHover))
            {
                // Movement input is scaled down by 20, and it counts as zero while a text input is
                // active.
                float movementY = SemiFunc.NoTextInputsActive() ? SemiFunc.InputMovementY() / 20f : 0f;
                float scrollY = SemiFunc.InputScrollY();
                float targetDelta;

                // When the popup supplies a scroll speed, the delta is scaled by the speed times
                // 10 relative to the content distance, converted to bar height. For example, speed
                // 5 with a content distance of 1000 and a bar 300 high gives a wheel step of 50 /
                // 1000 * 300 = 15. The distance is floored at 0.0001 to avoid dividing by zero.
                if (popupPage.scrollView?.scrollSpeed.HasValue == true)
                {
                    float scrollSpeed = popupPage.scrollView.scrollSpeed.Value * 10f;
                    float scrollDistance = Mathf.Abs((float)menuScrollBoxScrollerEndPosition.GetValue(menuScrollBox) - (float)menuScrollBoxScrollerStartPosition.GetValue(menuScrollBox));
                    if (scrollDistance < 0.0001f)
                    {
                        scrollDistance = 0.0001f;
                    }
                    targetDelta = (movementY + Math.Sign(scrollY)) * scrollSpeed / scrollDistance * menuScrollBox.scrollBarBackground.rect.height;
                }
                else
                {
                    // Otherwise both the movement and the wheel step are divided by 1% of
                    // scrollHeight, floored at 0.0001. For example, a scrollHeight of 2000 divides
                    // each term by 20.
                    float scrollHeight = (float)menuScrollBoxScrollHeight.GetValue(menuScrollBox);
                    if (scrollHeight < 0.0001f)
                    {
                        scrollHeight = 0.0001f;
                    }
                    targetDelta = movementY / (scrollHeight * 0.01f) + Mathf.Sign(scrollY) * menuScrollBox.scrollWheelStep / (scrollHeight * 0.01f);
                }

                // The new target is clamped with the same half-handle margins as mouse dragging.
                float targetPosition = (float)menuScrollBoxScrollHandleTargetPosition.GetValue(menuScrollBox) + targetDelta;
                float minHandleY = menuScrollBox.scrollHandle.sizeDelta.y / 2f;
                float maxHandleY = menuScrollBox.scrollBarBackground.rect.height - menuScrollBox.scrollHandle.sizeDelta.y / 2f;
                menuScrollBoxScrollHandleTargetPosition.SetValue(menuScrollBox, Mathf.Clamp(targetPosition, minHandleY, maxHandleY));
            }

            // The handle eases toward its target by deltaTime * 20 of the remaining gap each call,
            // about a third of it per frame at 60 fps.
            float handleTargetPosition = (float)menuScrollBoxScrollHandleTargetPosition.GetValue(menuScrollBox);
            menuScrollBox.scrollHandle.localPosition = new Vector3(
                menuScrollBox.scrollHandle.localPosition.x,
                Mathf.Lerp(menuScrollBox.scrollHandle.localPosition.y, handleTargetPosition, Time.deltaTime * 20f),
                menuScrollBox.scrollHandle.localPosition.z
            );

            float handleMinY = menuScrollBox.scrollHandle.sizeDelta.y / 2f;
            float handleMaxY = menuScrollBox.scrollBarBackground.rect.height - menuScrollBox.scrollHandle.sizeDelta.y / 2f;
            // Maps the handle's position between its limits to 0..1. With limits 20 and 280 and
            // the handle at 150, scrollAmount is 0.5.
            float scrollAmount = Mathf.InverseLerp(handleMinY, handleMaxY, menuScrollBox.scrollHandle.localPosition.y);
            scrollAmount = Mathf.Clamp01(scrollAmount);
            menuScrollBoxScrollAmount.SetValue(menuScrollBox, scrollAmount);
            // The content is placed by interpolating from the scroller start to the end position
            // by scrollAmount, so 0.5 puts it halfway.
            float scrollerStartPosition = (float)menuScrollBoxScrollerStartPosition.GetValue(menuScrollBox);
            float scrollerEndPosition = (float)menuScrollBoxScrollerEndPosition.GetValue(menuScrollBox);
            menuScrollBox.scroller.localPosition = new Vector3(
                menuScrollBox.scroller.localPosition.x,
                Mathf.Lerp(scrollerStartPosition, scrollerEndPosition, scrollAmount),
                menuScrollBox.scroller.localPosition.z
            );

            return false;
        }

        /// <summary>
        /// Runs before each MenuManager.Update through the prefix below. It walks allMenuButtons
        /// backwards, so RemoveAt never shifts entries not yet visited. Null or destroyed entries
        /// are removed. Popup buttons get their references filled, and a repeated popup button is
        /// removed, keeping its last occurrence in the list. Repeated non-popup buttons stay.
        /// </summary>
        internal static void CleanupNativeMenuButtons()
        {
            if (MenuManager.instance == null)
            {
                return;
            }

            List<MenuButton> allButtons = menuManagerAllButtons?.GetValue(MenuManager.instance) as List<MenuButton>;
            if (allButtons == null)
            {
                return;
            }

            HashSet<MenuButton> seenButtons = new HashSet<MenuButton>();
            for (int index = allButtons.Count - 1; index >= 0; index--)
            {
                MenuButton button = allButtons[index];
                if (button == null || button.gameObject == null)
                {
                    allButtons.RemoveAt(index);
                    continue;
                }

                if (IsRepoPopupButton(button))
                {
                    PrepareButtonForVanillaHover(button);
                }

                if (seenButtons.Contains(button) && IsRepoPopupButton(button))
                {
                    allButtons.RemoveAt(index);
                }
                else
                {
                    seenButtons.Add(button);
                }
            }
        }

        /// <summary>
        /// Always returns true, so the game's hover code always runs; popup buttons only get their
        /// references prepared first.
        /// </summary>
        internal static bool ShouldProcessRepoPopupButton(MenuButton button)
        {
            if (!IsRepoPopupButton(button))
            {
                return true;
            }

            PrepareButtonForVanillaHover(button);
            return true;
        }

        /// <summary>
        /// Takes the page from the button's parentPage field, or from the nearest MenuPage up the
        /// hierarchy when that is null. The button counts as a popup button only if that page has a
        /// REPOPopupPage.
        /// </summary>
        private static bool IsRepoPopupButton(MenuButton button)
        {
            if (button == null || button.gameObject == null)
            {
                return false;
            }

            MenuPage menuPage = menuButtonParentPage?.GetValue(button) as MenuPage;
            if (menuPage == null)
            {
                menuPage = button.GetComponentInParent<MenuPage>();
            }

            return menuPage != null && menuPage.GetComponent<REPOPopupPage>() != null;
        }

        /// <summary>
        /// For each private reference the game's hover code uses, a null value is filled from the
        /// button's hierarchy and written back. Values already set are left alone. Returns false
        /// only when no RectTransform can be found, before anything else is filled.
        /// </summary>
        private static bool PrepareButtonForVanillaHover(MenuButton button)
        {
            if (button == null || button.gameObject == null)
            {
                return false;
            }

            RectTransform rectTransform = ReflBridge.GetValue(menuButtonRectTransform, button) as RectTransform;
            if (rectTransform == null)
            {
                rectTransform = button.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    ReflBridge.SetValue(menuButtonRectTransform, button, rectTransform);
                }
            }

            if (rectTransform == null || rectTransform.gameObject == null || rectTransform.transform == null)
            {
                return false;
            }

            if (button.rectTransformSelection == null)
            {
                button.rectTransformSelection = rectTransform;
            }

            MenuSelectableElement menuSelectable = ReflBridge.GetValue(menuButtonMenuSelectableElement, button) as MenuSelectableElement;
            if (menuSelectable == null)
            {
                menuSelectable = button.GetComponent<MenuSelectableElement>();
                if (menuSelectable == null)
                {
                    // Passing true also searches inactive children.
                    menuSelectable = button.GetComponentInChildren<MenuSelectableElement>(true);
                }

                if (menuSelectable != null)
                {
                    ReflBridge.SetValue(menuButtonMenuSelectableElement, button, menuSelectable);
                }
            }

            MenuPage menuPage = menuButtonParentPage?.GetValue(button) as MenuPage;
            if (menuPage == null)
            {
                menuPage = button.GetComponentInParent<MenuPage>();
                if (menuPage != null)
                {
                    menuButtonParentPage?.SetValue(button, menuPage);
                }
            }

            TextMeshProUGUI buttonText = menuButtonText?.GetValue(button) as TextMeshProUGUI;
            if (buttonText == null)
            {
                buttonText = button.GetComponentInChildren<TextMeshProUGUI>(true);
                if (buttonText != null)
                {
                    menuButtonText?.SetValue(button, buttonText);
                }
            }

            if (menuButtonScrollBox?.GetValue(button) == null)
            {
                menuButtonScrollBox?.SetValue(button, button.GetComponentInParent<MenuScrollBox>());
            }

            if (menuButtonScrollRect?.GetValue(button) == null)
            {
                menuButtonScrollRect?.SetValue(button, button.GetComponentInParent<ScrollRect>());
            }

            // Cleared on every call, so a popup button is marked enabled again whenever it is
            // prepared, which CleanupNativeMenuButtons does each frame.
            menuButtonDisabled?.SetValue(button, false);
            return true;
        }
    }

}

namespace REPOConomyMod.Menu
{
    /// <summary>
    /// The prefix's return value decides whether the game's MenuScrollBox.Update runs for this
    /// instance.
    /// </summary>
    [HarmonyPatch(typeof(MenuScrollBox), "Update")]
    internal static class REPOUIMenuScrollBoxUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuScrollBox __instance)
        {
            return REPOUIMenuLibHooks.HandleMenuScrollBoxUpdate(__instance);
        }
    }

    /// <summary>
    /// Always lets the game's RegisterHover run; popup buttons are prepared first.
    /// </summary>
    [HarmonyPatch(typeof(MenuButton), "RegisterHover")]
    internal static class REPOUIMenuButtonRegisterHoverPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuButton __instance)
        {
            return REPOUIMenuLibHooks.ShouldProcessRepoPopupButton(__instance);
        }
    }

    /// <summary>
    /// Same behaviour as the RegisterHover prefix, applied to ProcessHover.
    /// </summary>
    [HarmonyPatch(typeof(MenuButton), "ProcessHover")]
    internal static class REPOUIMenuButtonProcessHoverPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MenuButton __instance)
        {
            return REPOUIMenuLibHooks.ShouldProcessRepoPopupButton(__instance);
        }
    }

    /// <summary>
    /// A void prefix, so the game's MenuManager.Update always runs, after the button list has been
    /// cleaned.
    /// </summary>
    [HarmonyPatch(typeof(MenuManager), "Update")]
    internal static class REPOUIMenuManagerUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            REPOUIMenuLibHooks.CleanupNativeMenuButtons();
        }
    }

}
