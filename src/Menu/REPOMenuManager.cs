/*
 * Builds and drives a custom in-game menu for the economy mod by cloning the game's Settings page
 * prefab, removing its native handlers, relabelling its buttons and pushing the clone onto the
 * game's MenuManager page stack. The stack is driven through reflection handles that are resolved
 * once in the static constructor. Sub-pages (Statistics, Config, Economy/Modifiers) are further
 * clones of the same prefab. Leaf pages are REPOPopupPage instances filled row by row with labels,
 * toggles, sliders, input fields and buttons. Config controls write straight into BepInEx
 * ConfigEntry values and record toggle bindings, reset closures and search entries, so the bulk
 * buttons and the search field can act on a whole page. Each clone takes a fresh negative
 * MenuPageIndex from a shared static counter, and CloseSubPage and CloseMenu restore the page
 * recorded underneath.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using REPOConomyMod.Stats;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod.Menu
{
    public class REPOMenuManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton set by the first Awake. Any later instance destroys its own GameObject, so
        /// exactly one manager survives scene loads.
        /// </summary>
        public static REPOMenuManager instance;
        
        /// <summary>
        /// The cloned root menu page and its GameObject. CreateMenuPage sets both and CloseMenu
        /// clears both. ConfigureButtons and ReinitializeSelectableElements read them, so those two
        /// must run only after the clone exists.
        /// </summary>
        private MenuPage repoMenuPage;
        private GameObject repoMenuPageObject;
        /// <summary>
        /// Set to true only when OpenMenu produced a page, and reset to false in CloseMenu.
        /// </summary>
        private bool isOpen = false;
        /// <summary>
        /// Source of unique page indices for every clone. Each clone takes the current value and
        /// then decrements it, so the first root page gets -100 and a Statistics page opened next
        /// gets -101. The counter is static, so values keep falling across repeated opens rather
        /// than restarting.
        /// </summary>
        private static int customPageIndexCounter = -100;
        /// <summary>
        /// Reflection handles into members of the game's MenuManager, MenuPage,
        /// MenuSelectableElement and MenuButton, looked up by name. A lookup that matches nothing
        /// leaves null. Uses written with ?. then skip that step instead of throwing.
        /// </summary>
        private static FieldInfo currentMenuPageField;
        private static FieldInfo currentMenuPageIndexField;
        private static FieldInfo pageUnderThisPageField;
        private static FieldInfo pageIsOnTopField;
        private static FieldInfo buttonTextField;
        private static FieldInfo addedPageOnTopField;
        private static FieldInfo addedPagesOnTopField;
        /// <summary>
        /// Held as MemberInfo rather than FieldInfo because ReflBridge.Member resolves it, and all
        /// writes to it go through ReflBridge.SetValue.
        /// </summary>
        private static MemberInfo menuIdField;
        private static FieldInfo selectableParentPageField;
        private static FieldInfo selectableRectTransformField;
        private static FieldInfo selectableIsInScrollBoxField;
        private static FieldInfo selectableMenuScrollBoxField;
        private static FieldInfo buttonParentPageField;
        private static FieldInfo buttonPopUpField;
        private static MemberInfo buttonRectTransformField;
        private static MemberInfo buttonMenuSelectableElementField;
        private static FieldInfo buttonMenuScrollBoxField;
        private static FieldInfo buttonScrollRectField;
        private static FieldInfo allMenuButtonsField;
        private static FieldInfo selectableElementsField;
        /// <summary>
        /// Game methods invoked by reflection: PageInactiveAdd parks the previous page, LateStart
        /// returns a coroutine that is started on the new page, and the popup's
        /// ReinitializeSelectableElements is re-run after buttons are inserted into rows by hand.
        /// </summary>
        private static MethodInfo pageInactiveAddMethod;
        private static MethodInfo lateStartMethod;
        private static MethodInfo popupReinitializeSelectableElementsMethod;

        /// <summary>
        /// Vertical spacing and padding, in UI units, handed to CreatePopupPage and
        /// AddElementToScrollView for each kind of row.
        /// </summary>
        private const float CompactPopupSpacing = 1f;
        private const float CompactToggleTopPadding = 1f;
        private const float CompactToggleBottomPadding = 1f;
        private const float CompactLabelTopPadding = 2f;
        private const float CompactLabelBottomPadding = 1f;
        private const float CompactButtonTopPadding = 1f;
        private const float CompactButtonBottomPadding = 1f;
        /// <summary>
        /// Horizontal layout for the hand-placed button rows. The fallback centre is used when a
        /// popup has no mask rect, and also serves as the fallback button width in AddBulkButtons.
        /// </summary>
        private const float PopupButtonsFallbackCenterX = 120f;
        private const float PopupButtonsCenterXCorrection = 57f;
        /// <summary>
        /// Total horizontal gap between the two buttons of a paired row. Each button is pushed half
        /// of it away from the centre line.
        /// </summary>
        private const float PopupButtonsGap = 12f;
        private const float PopupButtonHeight = 24f;
        /// <summary>
        /// Extra top padding above the reset row, the forced size of the YES/NO buttons, and the
        /// horizontal shift of the lone reset button from the row centre.
        /// </summary>
        private const float PopupResetTopPadding = 7f;
        private const float PopupConfirmMinButtonWidth = 64f;
        private const float PopupResetCenterOffsetX = -21f;

        /// <summary>
        /// Runs once, before the type is first used, and caches every reflection handle. Each name
        /// must match a member of the game's classes. A mismatch yields null for that handle, and
        /// the guarded uses then silently skip their step.
        /// </summary>
        static REPOMenuManager()
        {
            currentMenuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
            currentMenuPageIndexField = AccessTools.Field(typeof(MenuManager), "currentMenuPageIndex");
            addedPagesOnTopField = AccessTools.Field(typeof(MenuManager), "addedPagesOnTop");
            pageUnderThisPageField = AccessTools.Field(typeof(MenuPage), "pageUnderThisPage");
            pageIsOnTopField = AccessTools.Field(typeof(MenuPage), "pageIsOnTopOfOtherPage");
            addedPageOnTopField = AccessTools.Field(typeof(MenuPage), "addedPageOnTop");
            buttonTextField = AccessTools.Field(typeof(MenuButton), "buttonText");
            menuIdField = ReflBridge.Member(typeof(MenuSelectableElement), "menuID");
            selectableParentPageField = AccessTools.Field(typeof(MenuSelectableElement), "parentPage");
            selectableRectTransformField = AccessTools.Field(typeof(MenuSelectableElement), "rectTransform");
            selectableIsInScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "isInScrollBox");
            selectableMenuScrollBoxField = AccessTools.Field(typeof(MenuSelectableElement), "menuScrollBox");
            buttonParentPageField = AccessTools.Field(typeof(MenuButton), "parentPage");
            buttonPopUpField = AccessTools.Field(typeof(MenuButton), "menuButtonPopUp");
            buttonRectTransformField = ReflBridge.Member(typeof(MenuButton), "rectTransform");
            buttonMenuSelectableElementField = ReflBridge.Member(typeof(MenuButton), "menuSelectableElement");
            buttonMenuScrollBoxField = AccessTools.Field(typeof(MenuButton), "menuScrollBox");
            buttonScrollRectField = AccessTools.Field(typeof(MenuButton), "scrollRect");
            allMenuButtonsField = AccessTools.Field(typeof(MenuManager), "allMenuButtons");
            selectableElementsField = AccessTools.Field(typeof(MenuPage), "selectableElements");
            pageInactiveAddMethod = AccessTools.Method(typeof(MenuManager), "PageInactiveAdd");
            lateStartMethod = AccessTools.Method(typeof(MenuPage), "LateStart");
            popupReinitializeSelectableElementsMethod = AccessTools.Method(typeof(REPOPopupPage), "ReinitializeSelectableElements");
        }

        /// <summary>
        /// Adds a word-wrapped, left-aligned label row 235 units wide, whose height grows to fit
        /// the text. The label is returned so callers can recolour it or group it into a search
        /// section. If creation fails, nothing is registered, but the scroll view is still
        /// refreshed.
        /// </summary>
        private static REPOLabel AddLabelElement(REPOPopupPage page, string text, float fontSize = 18f)
        {
            REPOLabel label = REPOUIFactory.CreateLabel(text, page.menuScrollBox.scroller, Vector2.zero);
            if (label != null && label.labelTMP != null)
            {
                label.labelTMP.fontSize = fontSize;
                label.labelTMP.enableWordWrapping = true;
                label.labelTMP.overflowMode = TextOverflowModes.Overflow;
                label.labelTMP.alignment = TextAlignmentOptions.Left;

                // A width of 235 with height 0 asks TextMeshPro for the wrapped height at that
                // width. For example, if the text wraps to a preferred height of 60, the row
                // becomes max(current height, 66).
                Vector2 preferred = label.labelTMP.GetPreferredValues(text ?? string.Empty, 235f, 0f);
                label.rectTransform.sizeDelta = new Vector2(235f, Mathf.Max(label.rectTransform.sizeDelta.y, preferred.y + 6f));
                // The inner text rect is given the same size as the row so that the wrapped text
                // fills exactly the space the row reserves.
                label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;

                // The scroll view stacks rows in the order they are added, so the order of calls
                // to these helpers is the visual order on the page.
                page.AddElementToScrollView(label.rectTransform, Vector2.zero, CompactLabelTopPadding, CompactLabelBottomPadding);
            }
            // Layout is refreshed after every single addition, so each helper leaves the page
            // consistent even if it is the last row added.
            page.scrollView.UpdateElements();
            return label;
        }

        /// <summary>
        /// Convenience overload for labels that never need to be recoloured or grouped.
        /// </summary>
        private static void AddLabel(REPOPopupPage page, string text, float fontSize = 18f)
        {
            AddLabelElement(page, text, fontSize);
        }

        /// <summary>
        /// Adds an empty row of the given height to separate groups. It returns the
        /// REPOScrollViewElement found on the spacer after registration, or null if there is none,
        /// so the spacer can be hidden with its section during a search.
        /// </summary>
        private static REPOScrollViewElement AddSpacer(REPOPopupPage page, float height)
        {
            var obj = new GameObject("Spacer");
            var rt = obj.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(100f, height);
            page.AddElementToScrollView(rt, Vector2.zero, 0f, 0f);
            page.scrollView.UpdateElements();
            return rt.GetComponent<REPOScrollViewElement>();
        }

        /// <summary>
        /// Adds an ON/OFF toggle row. onToggle receives the new bool each time the player flips it.
        /// The toggle is returned so it can be bound for the bulk enable, disable and reset
        /// actions.
        /// </summary>
        private static REPOToggle AddToggle(REPOPopupPage page, string text, bool defaultValue, Action<bool> onToggle)
        {
            var toggle = REPOUIFactory.CreateToggle(
                text,
                onToggle,
                page.menuScrollBox.scroller,
                Vector2.zero,
                "ON",
                "OFF",
                defaultValue
            );
            if (toggle != null)
            {
                page.AddElementToScrollView(toggle.rectTransform, Vector2.zero, 1f, 1f);
            }
            page.scrollView.UpdateElements();
            return toggle;
        }

        /// <summary>
        /// Adds a slider row. precision is the number of decimals shown, prefix and postfix wrap
        /// the displayed value, and a null description becomes empty. The string-choice control
        /// reuses this with an index range and precision 0.
        /// </summary>
        private static REPOSlider AddSlider(REPOPopupPage page, string text, string description, float min, float max, float defaultValue, Action<float> onValueChanged, int precision = 2, string prefix = "", string postfix = "")
        {
            var slider = REPOUIFactory.CreateSlider(
                text,
                description ?? string.Empty,
                onValueChanged,
                page.menuScrollBox.scroller,
                min,
                max,
                defaultValue,
                Vector2.zero,
                precision,
                prefix,
                postfix
            );
            if (slider != null)
            {
                page.AddElementToScrollView(slider.rectTransform, Vector2.zero, 1f, 1f);
            }
            page.scrollView.UpdateElements();
            return slider;
        }

        /// <summary>
        /// Adds a text input row. The onlyNotifyOnSubmit flag is copied onto the field's input
        /// system when one exists. Config fields pass true, and the search field passes false.
        /// </summary>
        private static REPOInputField AddInputField(REPOPopupPage page, string text, string placeholder, string defaultValue, Action<string> onValueChanged, bool onlyNotifyOnSubmit = true)
        {
            var inputField = REPOUIFactory.CreateInputField(
                text,
                placeholder,
                onValueChanged,
                page.menuScrollBox.scroller,
                defaultValue ?? string.Empty,
                Vector2.zero
            );
            if (inputField != null)
            {
                if (inputField.inputStringSystem != null)
                {
                    inputField.inputStringSystem.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
                }

                page.AddElementToScrollView(inputField.rectTransform, Vector2.zero, 1f, 1f);
            }
            page.scrollView.UpdateElements();
            return inputField;
        }

        /// <summary>
        /// Adds a game-styled button as a scroll row and returns the MenuButton, so that callers
        /// can recolour it or pulse it. Padding falls back to the compact button constants when not
        /// given.
        /// </summary>
        private static MenuButton AddMenuButton(REPOPopupPage page, string text, Action onClick, Vector2 localPosition = default, Vector2? overrideSize = null, float? topPadding = null, float? bottomPadding = null)
        {
            var button = REPOUIFactory.CreateMenuButtonNative(
                text,
                onClick,
                page.menuScrollBox.scroller,
                localPosition,
                overrideSize
            );

            RectTransform rt = button != null ? button.GetComponent<RectTransform>() : null;
            if (rt != null)
            {
                page.AddElementToScrollView(
                    rt,
                    localPosition,
                    topPadding ?? CompactButtonTopPadding,
                    bottomPadding ?? CompactButtonBottomPadding
                );
                // Scale is forced back to 1 after the button is parented and registered.
                rt.localScale = Vector3.one;
            }
            page.scrollView.UpdateElements();
            return button;
        }

        /// <summary>
        /// Writes new text into a button's string, into the TextMeshPro text found through the
        /// reflected buttonText field (or failing that the first child text), and then shrinks or
        /// widens the button to fit.
        /// </summary>
        private static void SetMenuButtonText(MenuButton menuButton, string text)
        {
            if (menuButton == null)
            {
                return;
            }

            menuButton.buttonTextString = text ?? string.Empty;

            TextMeshProUGUI tmp = buttonTextField?.GetValue(menuButton) as TextMeshProUGUI;
            if (tmp == null)
            {
                tmp = menuButton.GetComponentInChildren<TextMeshProUGUI>();
            }

            if (tmp != null)
            {
                tmp.text = text ?? string.Empty;
            }

            ResizeMenuButtonToText(menuButton, tmp, tmp != null ? tmp.text : text);
        }

        /// <summary>
        /// Sets the button's width to the preferred width of its text and keeps the height. For
        /// example, text measuring 84 units turns a sizeDelta of (200, 30) into (84, 30). The
        /// selection highlight rect is pointed at the resized rect so that it matches. Nothing
        /// happens without a RectTransform or a text component.
        /// </summary>
        private static void ResizeMenuButtonToText(MenuButton menuButton, TextMeshProUGUI tmp, string text)
        {
            if (menuButton == null)
            {
                return;
            }

            RectTransform rt = menuButton.GetComponent<RectTransform>();
            if (rt == null || tmp == null)
            {
                return;
            }

            Vector2 preferred = tmp.GetPreferredValues(text ?? string.Empty);
            rt.sizeDelta = new Vector2(preferred.x, rt.sizeDelta.y);
            menuButton.rectTransformSelection = rt;
        }

        /// <summary>
        /// Same construction as AddMenuButton, but returns the RectTransform for callers that only
        /// need positioning.
        /// </summary>
        private static RectTransform AddButton(REPOPopupPage page, string text, Action onClick, Vector2 localPosition = default, Vector2? overrideSize = null, float? topPadding = null, float? bottomPadding = null)
        {
            var button = REPOUIFactory.CreateMenuButtonNative(
                text,
                onClick,
                page.menuScrollBox.scroller,
                localPosition,
                overrideSize
            );
            RectTransform rt = button != null ? button.GetComponent<RectTransform>() : null;
            if (rt != null)
            {
                page.AddElementToScrollView(
                    rt,
                    localPosition,
                    topPadding ?? CompactButtonTopPadding,
                    bottomPadding ?? CompactButtonBottomPadding
                );
                rt.localScale = Vector3.one;
            }
            page.scrollView.UpdateElements();
            return rt;
        }

        /// <summary>
        /// Pairs a bool config entry with the toggle that shows it, so that a bulk action can
        /// change the stored value and the visible state together.
        /// </summary>
        private sealed class ToggleBinding
        {
            public ConfigEntry<bool> configEntry;
            public REPOToggle toggle;
        }

        /// <summary>
        /// One searchable row: the element whose visibility is switched, the section it belongs to
        /// (null for pages without sections), and its precomputed search text.
        /// </summary>
        private sealed class SearchEntry
        {
            public REPOScrollViewElement element;
            public string sectionKey;
            public string text;
        }

        /// <summary>
        /// One economy row on the statistics page, keyed by id. It holds English name, description
        /// and colour resolved when the list is built, which the stats pages try before the values
        /// stored by the stats manager.
        /// </summary>
        private sealed class EconomyStatsDescriptor
        {
            public string id;
            public string fallbackName;
            public string fallbackDescription;
            public Color fallbackColor;
        }

        /// <summary>
        /// Same as the economy descriptor, but for shop economies, and it also keeps the parsed
        /// ShopEconomyType.
        /// </summary>
        private sealed class ShopStatsDescriptor
        {
            public string id;
            public ShopEconomyType type;
            public string fallbackName;
            public string fallbackDescription;
            public Color fallbackColor;
        }

        /// <summary>
        /// Data for one credits button: its label, the text of its popup and the colour used for
        /// both.
        /// </summary>
        private sealed class CreditEntry
        {
            public string name;
            public string description;
            public Color color;
        }

        /// <summary>
        /// Animates a text colour back and forth between two colours. It uses unscaled time, so it
        /// keeps animating while Time.timeScale is 0.
        /// </summary>
        private sealed class PulseTextColor : MonoBehaviour
        {
            public TextMeshProUGUI target;
            public Color colorA = Color.white;
            public Color colorB = Color.yellow;
            public float speed = 4f;

            private void Update()
            {
                // Removes itself once the text it drives is destroyed, so an orphaned component
                // does not keep running every frame.
                if (target == null)
                {
                    Destroy(this);
                    return;
                }

                // Maps the sine wave from -1..1 onto 0..1. At speed 5.5 one full cycle takes about
                // 2π/5.5 ≈ 1.14 seconds.
                float t = (Mathf.Sin(Time.unscaledTime * speed) + 1f) * 0.5f;
                target.color = Color.Lerp(colorA, colorB, t);
            }
        }

        /// <summary>
        /// A config category: the title shown on its page, and the config section names it owns, in
        /// display order. A null section list becomes empty.
        /// </summary>
        private sealed class ConfigCategoryDefinition
        {
            public string title;
            public string[] sections;

            public ConfigCategoryDefinition(string title, params string[] sections)
            {
                this.title = title;
                this.sections = sections ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Maps a category id to its definition, with case-insensitive keys. Each config entry's
        /// Section is matched against these lists. Any section not listed anywhere is folded into
        /// EconomyModifiers by ResolveConfigCategoryId, so every entry lands in some category.
        /// </summary>
        private static readonly Dictionary<string, ConfigCategoryDefinition> ConfigCategoryDefinitions = new Dictionary<string, ConfigCategoryDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["EconomyModifiers"] = new ConfigCategoryDefinition(
                "Economy/Modifiers",
                "Economy",
                "LevelScale",
                "Limit",
                "EconomyChance",
                "CustomEconomyChance",
                "Event Modifiers",
                "Forced Modifiers"
            ),
            ["Difficulty"] = new ConfigCategoryDefinition(
                "Difficulty",
                "Difficulty System",
                "Enemy HP Scaling",
                "Enemy Cap Scaling",
                "Map Value Scaling",
                "Upgrades Rework"
            ),
            ["LevelShop"] = new ConfigCategoryDefinition(
                "Level/Shop",
                "Level Scaling",
                "Moon Scaling",
                "Shop Economy",
                "Seed Settings"
            ),
            ["UI"] = new ConfigCategoryDefinition(
                "UI Settings",
                "UI Settings",
                "Player Revival",
                "Debug"
            ),
        };

        /// <summary>
        /// Order in which GetNextKeyCode steps through key bindings, wrapping from the last key
        /// back to the first.
        /// </summary>
        private static readonly KeyCode[] KeyCodeCycleOrder = new[]
        {
            KeyCode.G,
            KeyCode.R,
            KeyCode.F,
            KeyCode.T,
            KeyCode.Y,
            KeyCode.U,
            KeyCode.I,
            KeyCode.O,
            KeyCode.P,
            KeyCode.K,
            KeyCode.L,
            KeyCode.M,
            KeyCode.N,
            KeyCode.B,
            KeyCode.V,
            KeyCode.C,
            KeyCode.X,
            KeyCode.Z,
            KeyCode.Q,
            KeyCode.E
        };

        /// <summary>
        /// Modifier ids that are left off the Force Modifiers page. They are matched
        /// case-insensitively after any leading "Enable " is removed.
        /// </summary>
        private static readonly HashSet<string> ForceModifiersHiddenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "scale_in_cart",
            "shrink_extraction_valuables"
        };

        /// <summary>
        /// Credits shown on the Credits page. The list order is the button order, and each colour
        /// is used for both the button and its popup title.
        /// </summary>
        private static readonly List<CreditEntry> CreditsEntries = new List<CreditEntry>
        {
            new CreditEntry
            {
                name = "Kestrel",
                description = "Main developer of REPOConomyPlus. Recreated this mod from a friend's idea for an economy mod, and it grew into the large REPOConomyPlus project. Thank you all for the support.",
                color = new Color32(0x00, 0x7A, 0xFF, 0xFF)
            },
            new CreditEntry
            {
                name = "Tallow",
                description = "Thank you for making videos with my mod, giving advice, and helping promote it.\n\nThank you, Tallow!\nYouTube: @TallowPlays",
                color = new Color32(0xFF, 0x14, 0x93, 0xFF)
            },
            new CreditEntry
            {
                name = "Quillon",
                description = "Thank you for streaming with my mod, helping improve it with advice, and reporting bugs.\n\nYouTube: @QuillonStreams",
                color = new Color32(0x7E, 0x57, 0xC2, 0xFF)
            },
            new CreditEntry
            {
                name = "Fenwick",
                description = "My friend. Thank you for helping test the mod for bugs and errors, and for sharing useful feedback.",
                color = new Color32(0x26, 0xC6, 0xDA, 0xFF)
            },
            new CreditEntry
            {
                name = "Marlow",
                description = "Thank you for advice on improving the mod and for reporting bugs.",
                color = new Color32(0xFF, 0xA7, 0x26, 0xFF)
            },
            new CreditEntry
            {
                name = "Ostrander",
                description = "Thank you for allowing me to improve REPORoles_Classic so it does not conflict with my mod.",
                color = new Color32(0x66, 0xBB, 0x6A, 0xFF)
            },
            new CreditEntry
            {
                name = "Pell",
                description = "Thank you for reporting bugs.",
                color = new Color32(0xFF, 0xCA, 0x28, 0xFF)
            },
            new CreditEntry
            {
                name = "Rusk",
                description = "Thank you for reporting bugs too. Sad that you left my Discord server.",
                color = new Color32(0x78, 0x90, 0x9C, 0xFF)
            },
            new CreditEntry
            {
                name = "Thistle",
                description = "Thank you for reporting bugs and for giving advice that helps improve my mod.",
                color = new Color32(0xAB, 0x47, 0xBC, 0xFF)
            },
            new CreditEntry
            {
                name = "Corvin",
                description = "The friend who gave me the original idea for creating an economy mod, which later became the large REPOConomyPlus project.",
                color = new Color32(0xFF, 0xB3, 0x00, 0xFF)
            },
            new CreditEntry
            {
                name = "Wren",
                description = "Thank you for taking part in the beta test and reporting bugs, and for the awesome ideas that became a whole pack of new modifiers!",
                color = new Color32(0x00, 0xC8, 0x53, 0xFF)
            }
        };

        /// <summary>
        /// Records a binding only when the list, the config entry and the toggle all exist. A
        /// toggle that failed to build is therefore never touched by the bulk actions.
        /// </summary>
        private static void AddBinding(List<ToggleBinding> bindings, ConfigEntry<bool> configEntry, REPOToggle toggle)
        {
            if (bindings == null || configEntry == null || toggle == null)
            {
                return;
            }

            bindings.Add(new ToggleBinding
            {
                configEntry = configEntry,
                toggle = toggle
            });
        }

        /// <summary>
        /// Groups non-search rows, such as section headers and spacers, under a section key, so
        /// that ApplySearchFilter can show or hide them with the section. The list is created on
        /// first use, and null elements are skipped.
        /// </summary>
        private static void AddSectionElements(Dictionary<string, List<REPOScrollViewElement>> sectionElements, string sectionKey, params REPOScrollViewElement[] elements)
        {
            if (sectionElements == null || string.IsNullOrWhiteSpace(sectionKey) || elements == null)
            {
                return;
            }

            if (!sectionElements.TryGetValue(sectionKey, out List<REPOScrollViewElement> list))
            {
                list = new List<REPOScrollViewElement>();
                sectionElements[sectionKey] = list;
            }

            foreach (REPOScrollViewElement element in elements)
            {
                if (element != null)
                {
                    list.Add(element);
                }
            }
        }

        /// <summary>
        /// Builds the text that a search query is matched against: the raw key followed by its
        /// spaced form, so both spellings match. For example, "EnemyHPScaling" gives
        /// "EnemyHPScaling Enemy HP Scaling". When formatting changes nothing except case, only one
        /// copy is kept.
        /// </summary>
        private static string BuildSearchText(string rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return string.Empty;
            }

            string formatted = FormatConfigKey(rawText);
            if (string.Equals(formatted, rawText, StringComparison.OrdinalIgnoreCase))
            {
                return formatted;
            }

            return rawText + " " + formatted;
        }

        /// <summary>
        /// Decides whether a modifier key belongs to ForceModifiersHiddenIds. For example, "Enable
        /// scale_in_cart" is trimmed, loses its "Enable " prefix, becomes "scale_in_cart" and is
        /// hidden. A blank key is never hidden.
        /// </summary>
        private static bool ShouldHideFromForceModifiers(string modifierKey)
        {
            if (string.IsNullOrWhiteSpace(modifierKey))
            {
                return false;
            }

            string normalized = modifierKey.Trim();
            if (normalized.StartsWith("Enable ", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("Enable ".Length).Trim();
            }

            return ForceModifiersHiddenIds.Contains(normalized);
        }

        /// <summary>
        /// Registers a control row for searching. Rows without a REPOScrollViewElement are skipped,
        /// because there would be nothing to hide, and such a row then stays visible under any
        /// query.
        /// </summary>
        private static void RegisterSearchEntry(List<SearchEntry> entries, string sectionKey, string text, RectTransform rectTransform)
        {
            if (entries == null || rectTransform == null)
            {
                return;
            }

            REPOScrollViewElement element = rectTransform.GetComponent<REPOScrollViewElement>();
            if (element == null)
            {
                return;
            }

            entries.Add(new SearchEntry
            {
                element = element,
                sectionKey = sectionKey,
                text = BuildSearchText(text)
            });
        }

        /// <summary>
        /// Shows rows whose search text contains the query, matched case-insensitively. An empty or
        /// whitespace query shows everything. A row with empty search text is hidden under any
        /// non-empty query. Afterwards, each section's header and spacers are shown only if at
        /// least one row of that section matched. For example, with "sale" matching a single shop
        /// toggle, the Shop Economy header stays visible and the Vanilla Economy header is hidden.
        /// </summary>
        private static void ApplySearchFilter(string query, List<SearchEntry> entries, Dictionary<string, List<REPOScrollViewElement>> sectionElements = null)
        {
            if (entries == null)
            {
                return;
            }

            string normalized = (query ?? string.Empty).Trim();
            bool showAll = normalized.Length == 0;
            // The set of matched sections is only needed when filtering. When everything is shown
            // it stays null, and the section pass uses showAll instead.
            HashSet<string> matchedSections = showAll ? null : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (SearchEntry entry in entries)
            {
                if (entry?.element == null)
                {
                    continue;
                }

                bool visible = showAll
                    || (!string.IsNullOrEmpty(entry.text)
                    && entry.text.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0);
                entry.element.visibility = visible;
                // Rows with no section key, as on the modifier pages, never mark a section as
                // matched.
                if (visible && matchedSections != null && !string.IsNullOrWhiteSpace(entry.sectionKey))
                {
                    matchedSections.Add(entry.sectionKey);
                }
            }

            // Pages built without section groups stop here, so only their control rows are
            // filtered.
            if (sectionElements == null)
            {
                return;
            }

            foreach (KeyValuePair<string, List<REPOScrollViewElement>> sectionPair in sectionElements)
            {
                // Section elements are never matched against the query themselves. Their
                // visibility follows only from whether a row in their section matched.
                bool sectionVisible = showAll || (matchedSections != null && matchedSections.Contains(sectionPair.Key));
                foreach (REPOScrollViewElement element in sectionPair.Value)
                {
                    if (element != null)
                    {
                        element.visibility = sectionVisible;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a "Search" input row that re-runs ApplySearchFilter with the field's text over the
        /// given entries and sections. It passes false for onlyNotifyOnSubmit, where config text
        /// fields pass true.
        /// </summary>
        private static REPOInputField AddSearchField(REPOPopupPage page, string placeholder, List<SearchEntry> entries, Dictionary<string, List<REPOScrollViewElement>> sectionElements = null)
        {
            var input = AddInputField(page, "Search", placeholder, string.Empty, query =>
            {
                ApplySearchFilter(query, entries, sectionElements);
            }, false);

            return input;
        }

        /// <summary>
        /// Sets every bound entry and its toggle. When resetToDefault is true, each entry's own
        /// default is used and fixedValue is ignored. Otherwise fixedValue is used, and a null
        /// fixedValue means false. Bindings with no config entry are skipped, and a missing toggle
        /// only skips the visual update.
        /// </summary>
        private static void SetAllToggleValues(List<ToggleBinding> bindings, bool? fixedValue = null, bool resetToDefault = false)
        {
            if (bindings == null)
            {
                return;
            }

            foreach (ToggleBinding binding in bindings)
            {
                if (binding?.configEntry == null)
                {
                    continue;
                }

                bool newValue = resetToDefault
                    ? (bool)binding.configEntry.DefaultValue
                    : fixedValue.GetValueOrDefault();

                binding.configEntry.Value = newValue;
                binding.toggle?.SetState(newValue, false);
            }
        }

        /// <summary>
        /// Creates an empty 360×24 row anchored bottom-left inside the scroller and registers it as
        /// one scroll row. Buttons are then parented into it with AddInlineButton and positioned by
        /// hand, so that two buttons can sit side by side. Returns null when the page or its scroll
        /// box is missing.
        /// </summary>
        private static RectTransform CreateButtonRow(REPOPopupPage page, float topPadding = 0f, float bottomPadding = 0f)
        {
            if (page == null || page.menuScrollBox == null)
            {
                return null;
            }

            GameObject rowObject = new GameObject("Bulk Buttons Row", typeof(RectTransform));
            RectTransform rowRect = rowObject.GetComponent<RectTransform>();
            rowRect.SetParent(page.menuScrollBox.scroller, false);
            rowRect.anchorMin = rowRect.anchorMax = rowRect.pivot = new Vector2(0f, 0f);
            rowRect.localScale = Vector3.one;
            rowRect.sizeDelta = new Vector2(360f, PopupButtonHeight);
            rowRect.localPosition = Vector3.zero;

            rowObject.AddComponent<MenuSelectableElement>();
            page.AddElementToScrollView(rowRect, Vector2.zero, topPadding, bottomPadding);
            return rowRect;
        }

        /// <summary>
        /// Computes the x coordinate, in row space, that a pair of inline buttons is centred on:
        /// half the mask width minus the correction. For example, a mask 400 wide gives 200 − 57 =
        /// 143. A page without a mask uses 120.
        /// </summary>
        private static float GetPopupButtonsCenterX(REPOPopupPage page)
        {
            if (page?.maskRectTransform == null)
            {
                return PopupButtonsFallbackCenterX;
            }

            return page.maskRectTransform.sizeDelta.x * 0.5f - PopupButtonsCenterXCorrection;
        }

        /// <summary>
        /// Re-runs the popup's own selectable setup by reflection after rows have been filled by
        /// hand. If the method was not found, this does nothing.
        /// </summary>
        private static void RefreshPopupSelectables(REPOPopupPage page)
        {
            if (page == null)
            {
                return;
            }

            popupReinitializeSelectableElementsMethod?.Invoke(page, null);
        }

        /// <summary>
        /// Creates a button as a child of an arbitrary transform, such as a button row, without
        /// registering it as a scroll row. Its local x and y are rewritten after creation while its
        /// z is kept, so the caller controls the exact placement.
        /// </summary>
        private static RectTransform AddInlineButton(Transform parent, string text, Action onClick, Vector2 localPosition, Vector2? overrideSize = null)
        {
            var button = REPOUIFactory.CreateMenuButtonNative(
                text,
                onClick,
                parent,
                localPosition,
                overrideSize
            );
            RectTransform rt = button != null ? button.GetComponent<RectTransform>() : null;
            if (rt != null)
            {
                rt.localScale = Vector3.one;
                rt.localPosition = new Vector3(localPosition.x, localPosition.y, rt.localPosition.z);
            }
            return rt;
        }

        /// <summary>
        /// Uses the laid-out rect width when it is positive and otherwise the sizeDelta width,
        /// because a freshly created button may not have been laid out yet. A null rect returns the
        /// fallback.
        /// </summary>
        private static float GetButtonWidth(RectTransform rt, float fallback = 100f)
        {
            if (rt == null)
            {
                return fallback;
            }

            return rt.rect.width > 0f ? rt.rect.width : rt.sizeDelta.x;
        }

        /// <summary>
        /// Opens a YES/NO popup before a reset. YES runs the action and then closes the popup, and
        /// NO only closes it. If the popup cannot be created, the action runs at once without
        /// asking.
        /// </summary>
        private static void ShowResetAllConfirmation(string title, Action onConfirm)
        {
            REPOPopupPage confirmPage = REPOUIFactory.CreatePopupPage(
                title,
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (confirmPage == null)
            {
                onConfirm?.Invoke();
                return;
            }

            AddLabel(confirmPage, "Reset all settings?", 20f);
            AddLabel(confirmPage, "Are you sure?", 20f);
            AddSpacer(confirmPage, 4f);

            RectTransform buttonsRow = CreateButtonRow(confirmPage, 1f, 1f);
            if (buttonsRow != null)
            {
                float centerX = GetPopupButtonsCenterX(confirmPage);
                RectTransform yesButton = AddInlineButton(buttonsRow, "YES", () =>
                {
                    onConfirm?.Invoke();
                    confirmPage.ClosePage();
                }, Vector2.zero, new Vector2(PopupConfirmMinButtonWidth, PopupButtonHeight));
                RectTransform noButton = AddInlineButton(buttonsRow, "NO", () =>
                {
                    confirmPage.ClosePage();
                }, Vector2.zero, new Vector2(PopupConfirmMinButtonWidth, PopupButtonHeight));

                // Places the two buttons symmetrically around centerX with a gap of 12 between
                // their inner edges. For example, with centerX 143 and both widths 64, YES is
                // centred at 143 − 6 − 32 = 105 and NO at 143 + 6 + 32 = 181.
                float yesWidth = GetButtonWidth(yesButton, PopupConfirmMinButtonWidth);
                float noWidth = GetButtonWidth(noButton, PopupConfirmMinButtonWidth);
                float halfGap = 6f;
                float leftCenterX = centerX - halfGap - (yesWidth * 0.5f);
                float rightCenterX = centerX + halfGap + (noWidth * 0.5f);
                if (yesButton != null)
                {
                    yesButton.localPosition = new Vector3(leftCenterX, 0f, yesButton.localPosition.z);
                }
                if (noButton != null)
                {
                    noButton.localPosition = new Vector3(rightCenterX, 0f, noButton.localPosition.z);
                }
            }

            // Selectables are refreshed after the inline buttons exist and before the page opens,
            // so the new buttons are part of the page's selectable set when it is shown.
            RefreshPopupSelectables(confirmPage);
            confirmPage.scrollView.UpdateElements();
            ShowPage(confirmPage);
        }

        /// <summary>
        /// Adds a centred RESET TO DEFAULT row and a row with DISABLE ALL and ENABLE ALL at the top
        /// of a popup. The bindings list is captured by reference and is usually still empty here.
        /// Callers fill it while adding toggles further down, so the buttons act on every toggle
        /// present at click time.
        /// </summary>
        private static void AddBulkButtons(REPOPopupPage page, List<ToggleBinding> bindings, string confirmTitle, Action resetAllAction = null)
        {
            float centerX = GetPopupButtonsCenterX(page);
            RectTransform resetRow = CreateButtonRow(page, PopupResetTopPadding, 1f);
            if (resetRow != null)
            {
                RectTransform resetButton = AddInlineButton(resetRow, "RESET TO DEFAULT", () =>
                {
                    // Reset always goes through the confirmation popup. A custom resetAllAction,
                    // as used by the config category pages for non-bool entries, replaces the
                    // default of restoring bound toggles.
                    ShowResetAllConfirmation(confirmTitle, () =>
                    {
                        if (resetAllAction != null)
                        {
                            resetAllAction();
                        }
                        else
                        {
                            SetAllToggleValues(bindings, null, true);
                        }
                    });
                }, Vector2.zero);
                if (resetButton != null)
                {
                    // The single reset button is shifted from the row centre by
                    // PopupResetCenterOffsetX instead of being measured, unlike the paired buttons
                    // below.
                    resetButton.localPosition = new Vector3(centerX + PopupResetCenterOffsetX, 0f, resetButton.localPosition.z);
                }
            }

            RectTransform toggleRow = CreateButtonRow(page, 0f, 1f);
            if (toggleRow != null)
            {
                RectTransform disableAllButton = AddInlineButton(toggleRow, "DISABLE ALL", () =>
                {
                    SetAllToggleValues(bindings, false);
                }, Vector2.zero);
                RectTransform enableAllButton = AddInlineButton(toggleRow, "ENABLE ALL", () =>
                {
                    SetAllToggleValues(bindings, true);
                }, Vector2.zero);

                // The pair is centred the same way as the YES/NO row, but with PopupButtonsGap,
                // and a missing button is assumed to be 120 wide.
                float disableWidth = GetButtonWidth(disableAllButton, PopupButtonsFallbackCenterX);
                float enableWidth = GetButtonWidth(enableAllButton, PopupButtonsFallbackCenterX);
                float halfGap = PopupButtonsGap * 0.5f;
                float leftCenterX = centerX - halfGap - (disableWidth * 0.5f);
                float rightCenterX = centerX + halfGap + (enableWidth * 0.5f);
                if (disableAllButton != null)
                {
                    disableAllButton.localPosition = new Vector3(leftCenterX, 0f, disableAllButton.localPosition.z);
                }
                if (enableAllButton != null)
                {
                    enableAllButton.localPosition = new Vector3(rightCenterX, 0f, enableAllButton.localPosition.z);
                }
            }

            RefreshPopupSelectables(page);
            page.scrollView.UpdateElements();
        }

        /// <summary>
        /// Gives a button custom colours derived from one base colour. Hover is 35% of the way
        /// towards white, and click is halfway towards a fixed light yellow. For a grey of 0.72,
        /// hover becomes 0.72 + 0.35 × 0.28 ≈ 0.82 per channel. The label text is also set to the
        /// base colour.
        /// </summary>
        private static void ApplyMenuButtonColors(MenuButton button, Color normalColor)
        {
            if (button == null)
            {
                return;
            }

            button.customColors = true;
            button.colorNormal = normalColor;
            button.colorHover = Color.Lerp(normalColor, Color.white, 0.35f);
            Color selected = new Color(1f, 0.9f, 0.3f);
            button.colorClick = Color.Lerp(normalColor, selected, 0.5f);

            TextMeshProUGUI tmp = buttonTextField?.GetValue(button) as TextMeshProUGUI;
            if (tmp == null)
            {
                tmp = button.GetComponentInChildren<TextMeshProUGUI>();
            }
            if (tmp != null)
            {
                tmp.color = normalColor;
            }
        }

        /// <summary>
        /// Makes a button's label pulse between two colours. An existing PulseTextColor on the
        /// button is reused and retargeted, so repeated calls never stack several animators.
        /// </summary>
        private static void ApplyMenuButtonPulse(MenuButton button, Color colorA, Color colorB, float speed = 4f)
        {
            if (button == null)
            {
                return;
            }

            TextMeshProUGUI tmp = buttonTextField?.GetValue(button) as TextMeshProUGUI;
            if (tmp == null)
            {
                tmp = button.GetComponentInChildren<TextMeshProUGUI>();
            }
            if (tmp == null)
            {
                return;
            }

            PulseTextColor pulse = button.gameObject.GetComponent<PulseTextColor>();
            if (pulse == null)
            {
                pulse = button.gameObject.AddComponent<PulseTextColor>();
            }

            pulse.target = tmp;
            pulse.colorA = colorA;
            pulse.colorB = colorB;
            pulse.speed = speed;
        }

        /// <summary>
        /// Chooses a colour for a challenge's progress. Active overrides everything, and completing
        /// all targets or more gives the mastered colour. Otherwise one and two completed tiers
        /// have their own colours, and zero or any other count falls to the default grey. For
        /// example, if Targets had three entries, 0 → grey, 1 → tier-one colour, 2 → tier-two
        /// colour, and 3 → mastered.
        /// </summary>
        private static Color GetChallengeProgressColor(int completedTiers, bool active)
        {
            if (active)
            {
                return new Color(0.25f, 0.9f, 1f);
            }

            if (completedTiers >= ChallengeManager.Targets.Length)
            {
                return new Color(0.2f, 1f, 0.35f);
            }

            switch (Mathf.Clamp(completedTiers, 0, ChallengeManager.Targets.Length))
            {
                case 1:
                    return new Color(1f, 0.52f, 0.16f);
                case 2:
                    return new Color(1f, 0.86f, 0.22f);
                default:
                    return new Color(0.62f, 0.68f, 0.78f);
            }
        }

        /// <summary>
        /// Returns "MASTERED" once every target is completed, and otherwise "completed/total" with
        /// the count clamped at zero. An active challenge gets an "ACTIVE -&gt; " prefix. For
        /// example, 1 tier of 3 while active gives "ACTIVE -&gt; 1/3".
        /// </summary>
        private static string GetChallengeStatusText(int completedTiers, bool active)
        {
            string progress = completedTiers >= ChallengeManager.Targets.Length
                ? "MASTERED"
                : $"{Mathf.Clamp(completedTiers, 0, ChallengeManager.Targets.Length)}/{ChallengeManager.Targets.Length}";

            return active ? "ACTIVE -> " + progress : progress;
        }

        private static string FormatCompactMoney(long value)
        {
            if (value > int.MaxValue)
            {
                return "$" + value.ToString("#,0", new System.Globalization.CultureInfo("de-DE")) + "K";
            }

            if (value < int.MinValue)
            {
                return "$" + value.ToString("#,0", new System.Globalization.CultureInfo("de-DE")) + "K";
            }

            return "$" + SemiFunc.DollarGetString((int)value) + "K";
        }

        /// <summary>
        /// One-line summary of the active challenge and its target level, or "Challenge: none".
        /// </summary>
        private static string GetChallengeContextText()
        {
            ChallengeDefinition challenge = ChallengeManager.ActiveChallenge;
            if (challenge == null)
            {
                return "Challenge: none";
            }

            return $"Challenge: {challenge.name} -> Level {ChallengeManager.ActiveTarget}";
        }

        /// <summary>
        /// Adds a label with a fixed height instead of one that grows. Masking overflow clips any
        /// text beyond that height. The challenge detail page uses it so its description and reward
        /// rows keep set heights.
        /// </summary>
        private static REPOLabel AddChallengeInfoLabel(REPOPopupPage page, string text, float fontSize, Color color, float height)
        {
            REPOLabel label = REPOUIFactory.CreateLabel(text, page.menuScrollBox.scroller, Vector2.zero);
            if (label != null && label.labelTMP != null)
            {
                label.labelTMP.fontSize = fontSize;
                label.labelTMP.enableWordWrapping = true;
                label.labelTMP.overflowMode = TextOverflowModes.Masking;
                label.labelTMP.alignment = TextAlignmentOptions.Left;
                label.labelTMP.color = color;
                label.rectTransform.sizeDelta = new Vector2(235f, height);
                label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
                page.AddElementToScrollView(label.rectTransform, Vector2.zero, 1f, 2f);
            }

            page.scrollView.UpdateElements();
            return label;
        }

        /// <summary>
        /// Extracts an economy id from a config key. "Enable Custom X" gives X with isCustom set,
        /// "Enable X" gives X, and any other key is used whole after trimming. The Custom prefix is
        /// tested first because such keys also start with "Enable ". The method returns false only
        /// when the remaining id is blank, for example "Enable Custom ".
        /// </summary>
        private static bool TryGetEconomyIdFromConfigKey(string configKey, out string economyId, out bool isCustom)
        {
            economyId = string.Empty;
            isCustom = false;
            if (string.IsNullOrWhiteSpace(configKey))
            {
                return false;
            }

            string normalized = configKey.Trim();
            if (normalized.StartsWith("Enable Custom ", StringComparison.OrdinalIgnoreCase))
            {
                isCustom = true;
                economyId = normalized.Substring("Enable Custom ".Length).Trim();
                return !string.IsNullOrWhiteSpace(economyId);
            }

            if (normalized.StartsWith("Enable ", StringComparison.OrdinalIgnoreCase))
            {
                economyId = normalized.Substring("Enable ".Length).Trim();
                return !string.IsNullOrWhiteSpace(economyId);
            }

            economyId = normalized;
            return !string.IsNullOrWhiteSpace(economyId);
        }

        /// <summary>
        /// Extracts a shop economy type from a config key by removing an optional "Enable Shop "
        /// prefix and parsing the rest as an enum name, case-insensitively. For example, "Enable
        /// Shop NormalPrices" → NormalPrices. On false, callers ignore the out value.
        /// </summary>
        private static bool TryGetShopTypeFromConfigKey(string configKey, out ShopEconomyType type)
        {
            type = ShopEconomyType.NormalPrices;
            if (string.IsNullOrWhiteSpace(configKey))
            {
                return false;
            }

            string normalized = configKey.Trim();
            if (normalized.StartsWith("Enable Shop ", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("Enable Shop ".Length).Trim();
            }

            return Enum.TryParse(normalized, true, out type);
        }

        /// <summary>
        /// Converts the first three entries of the custom economy's colour array, read as 0–255
        /// channels, into a colour with alpha 1. For example, [255, 128, 0] becomes (1, 0.502, 0).
        /// A null or shorter array returns the fallback.
        /// </summary>
        private static Color GetCustomEconomyColor(CustomEconomyData custom, Color fallback)
        {
            if (custom?.color == null || custom.color.Length < 3)
            {
                return fallback;
            }

            return new Color(
                custom.color[0] / 255f,
                custom.color[1] / 255f,
                custom.color[2] / 255f
            );
        }

        /// <summary>
        /// Null-safe access to the English name of a custom economy. Missing data gives an empty
        /// string.
        /// </summary>
        private static string GetEnglishCustomEconomyName(CustomEconomyData custom)
        {
            if (custom == null)
            {
                return string.Empty;
            }

            return custom.name_en ?? string.Empty;
        }

        /// <summary>
        /// Null-safe access to the English description of a custom economy, with the same
        /// empty-string result for missing data.
        /// </summary>
        private static string GetEnglishCustomEconomyDescription(CustomEconomyData custom)
        {
            if (custom == null)
            {
                return string.Empty;
            }

            return custom.desc_en ?? string.Empty;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string. The order
        /// of the arguments is the order of priority in every name and description lookup in this
        /// class.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }

            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string BuildLockedEntryMessage(string entryType)
        {
            return "You have not unlocked this " + entryType + " yet.\n\nKeep playing to discover it.";
        }

        /// <summary>
        /// Builds the text of a discovered entry's popup. A first-seen level of 0 or less prints
        /// "Unknown", and a blank description is replaced by a stock sentence.
        /// </summary>
        private static string BuildStatsDetailsMessage(int firstSeenLevel, int occurrences, string description)
        {
            string levelText = firstSeenLevel > 0 ? firstSeenLevel.ToString() : "Unknown";
            string safeDescription = string.IsNullOrWhiteSpace(description) ? "No description available." : description;
            return "First discovered at progression level: " + levelText + "\n"
                   + $"Occurrences: {occurrences}\n\n"
                   + safeDescription;
        }

        /// <summary>
        /// Builds one descriptor per distinct economy id from the enable config keys, sorted
        /// case-insensitively. Names, descriptions and colours come from the plugin's English
        /// lookups, with the spaced id and a stock sentence as fallbacks. An empty or missing
        /// config map yields an empty list, which the stats pages treat as "no entries".
        /// </summary>
        private static List<EconomyStatsDescriptor> BuildEconomyStatsDescriptors()
        {
            List<EconomyStatsDescriptor> descriptors = new List<EconomyStatsDescriptor>();
            if (REPOConfig.EconomyEnables == null)
            {
                return descriptors;
            }

            HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string cfgKey in REPOConfig.EconomyEnables.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                if (!TryGetEconomyIdFromConfigKey(cfgKey, out string id, out bool isCustom))
                {
                    continue;
                }

                // Keys that reduce to the same id, such as "Enable X" and "Enable Custom X",
                // produce only the descriptor of whichever sorts first, so each economy is counted
                // once in the totals.
                if (!emitted.Add(id))
                {
                    continue;
                }

                string fallbackName = FirstNonEmpty(
                    REPOConomyPlugin.GetEconomyNameForId(id, "English"),
                    FormatConfigKey(id));
                string fallbackDescription = FirstNonEmpty(
                    REPOConomyPlugin.GetEconomyFlavorForId(id, "English"),
                    "Economy event affecting value range.");
                Color fallbackColor = REPOConomyPlugin.GetEconomyColorForId(id, Color.white);

                descriptors.Add(new EconomyStatsDescriptor
                {
                    id = id,
                    fallbackName = fallbackName,
                    fallbackDescription = fallbackDescription,
                    fallbackColor = fallbackColor
                });
            }

            return descriptors;
        }

        /// <summary>
        /// Builds shop descriptors with NormalPrices always first, then one for each config key
        /// that parses to a shop type, in sorted key order. Duplicates are dropped by enum name
        /// through the local AddDescriptor, which closes over the result list and the set of ids
        /// already seen.
        /// </summary>
        private static List<ShopStatsDescriptor> BuildShopStatsDescriptors()
        {
            List<ShopStatsDescriptor> result = new List<ShopStatsDescriptor>();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddDescriptor(ShopEconomyType type)
            {
                string id = type.ToString();
                if (!seenIds.Add(id))
                {
                    return;
                }

                result.Add(new ShopStatsDescriptor
                {
                    id = id,
                    type = type,
                    fallbackName = ShopEconomyManager.GetShopEconomyName(type, "English"),
                    fallbackDescription = ShopEconomyManager.GetShopEconomyDescription(type, "English"),
                    fallbackColor = ShopEconomyManager.GetShopEconomyColor(type)
                });
            }

            AddDescriptor(ShopEconomyType.NormalPrices);

            if (REPOConfig.ShopEconomyEnables != null)
            {
                foreach (string cfgKey in REPOConfig.ShopEconomyEnables.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    if (!TryGetShopTypeFromConfigKey(cfgKey, out ShopEconomyType type))
                    {
                        continue;
                    }

                    AddDescriptor(type);
                }
            }

            return result;
        }

        /// <summary>
        /// Display label for each modifier severity. Values outside the five known ones fall back
        /// to the enum's own name.
        /// </summary>
        private static string GetModifierTypeLabel(EventType type)
        {
            switch (type)
            {
                case EventType.VeryBad: return "Very Bad";
                case EventType.Bad: return "Bad";
                case EventType.Neutral: return "Neutral";
                case EventType.Good: return "Good";
                case EventType.VeryGood: return "Very Good";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// Activates a popup's GameObject before opening it, because OpenPage is called on the
        /// component itself, and then refreshes layout for the rows added while it was inactive.
        /// </summary>
        private static void ShowPage(REPOPopupPage page)
        {
            page.gameObject.SetActive(true);
            page.OpenPage(true);
            page.scrollView.UpdateElements();
        }

        /// <summary>
        /// Singleton guard. DontDestroyOnLoad keeps the first manager alive across scene loads.
        /// </summary>
        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
                REPOConomyPlugin.Logger.LogInfo("[Menu] REPOMenuManager instance created");
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Entry point for showing the root menu. It needs the game's MenuManager and MenuHolder
        /// instances, logs and returns when either is missing, and catches and logs any exception
        /// from building the page instead of letting it propagate.
        /// </summary>
        public void OpenMenu()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] OpenMenu() called");
            
            if (MenuManager.instance == null)
            {
                REPOConomyPlugin.Logger.LogError("[Menu] MenuManager.instance is null!");
                return;
            }

            if (MenuHolder.instance == null)
            {
                REPOConomyPlugin.Logger.LogError("[Menu] MenuHolder.instance is null!");
                return;
            }

            try
            {
                CreateMenuPage();
                if (repoMenuPage != null)
                {
                    isOpen = true;
                    REPOConomyPlugin.Logger.LogInfo("[Menu] REPOConomyPlus menu opened successfully!");
                }
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogError($"[Menu] Failed to open menu: {ex}");
            }
        }

        /// <summary>
        /// Builds the root page. It clones the Settings prefab under MenuHolder, renames it and
        /// applies the game font, clears its settings behaviour, gives it a new page index, rewires
        /// its buttons, and then pushes it on top of the current page. Each call creates a new
        /// clone. ConfigureButtons must run before ShowPageOnTop because it rebuilds the page's
        /// selectable list.
        /// </summary>
        private void CreateMenuPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Creating menu page by cloning Settings page...");

            // Find Settings page (index 2)
            GameObject settingsPrefab = FindSettingsPrefab();
            
            if (settingsPrefab == null)
            {
                REPOConomyPlugin.Logger.LogError("[Menu] Settings page prefab not found!");
                return;
            }

            REPOConomyPlugin.Logger.LogInfo($"[Menu] Found Settings prefab: {settingsPrefab.name}");

            // Clone the Settings page
            repoMenuPageObject = Instantiate(settingsPrefab, MenuHolder.instance.transform, true);
            repoMenuPageObject.name = "Menu Page - REPOConomyPlus";
            REPOTemplateProvider.ApplyGameFont(repoMenuPageObject);

            RectTransform rt = repoMenuPageObject.GetComponent<RectTransform>();
            // The clone is created with world position kept, so local position and scale are reset
            // here to sit exactly inside MenuHolder.
            rt.localPosition = Vector3.zero;
            rt.localScale = Vector3.one;

            repoMenuPage = repoMenuPageObject.GetComponent<MenuPage>();

            // Update header
            if (repoMenuPage.menuHeader != null)
            {
                repoMenuPage.menuHeader.text = "REPOConomyPlus";
                repoMenuPage.menuHeaderName = "REPOConomyPlus";
            }

            // Remove Settings-specific components
            MenuPageSettings settingsComp = repoMenuPageObject.GetComponent<MenuPageSettings>();
            if (settingsComp != null)
            {
                DestroyImmediate(settingsComp);
            }

            // The Settings component above is only one of several. This call clears the other
            // settings components, localization hooks, popup and escape components, and button
            // listeners across the whole clone.
            StripNativeSettingsHandlers(repoMenuPageObject);

            // Set custom index
            repoMenuPage.menuPageIndex = (MenuPageIndex)(customPageIndexCounter--);

            // Configure buttons
            ConfigureButtons();

            // Show page on top
            ShowPageOnTop(repoMenuPage, repoMenuPageObject);

            REPOConomyPlugin.Logger.LogInfo("[Menu] Menu page created and configured!");
        }

        /// <summary>
        /// Maps six labels to six actions by array position, so the two arrays must stay the same
        /// length and in the same order. The clone is topped up with extra buttons if it has fewer
        /// than six. Each button is rewired, the buttons are spaced and then placed at fixed
        /// positions, any surplus is hidden, and the page's selectables are rebuilt.
        /// </summary>
        private void ConfigureButtons()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Configuring buttons...");

            MenuButton[] buttons = repoMenuPageObject.GetComponentsInChildren<MenuButton>(true);
            REPOConomyPlugin.Logger.LogInfo($"[Menu] Found {buttons.Length} buttons");

            string[] buttonTexts = new string[]
            {
                "Statistics",
                "Challenges",
                "Config",
                "Economy/Modifiers",
                "Credits",
                "Close"
            };

            Action[] buttonActions = new Action[]
            {
                () => OpenSubPage("Statistics"),
                () => OpenSubPage("Challenges"),
                () => OpenSubPage("Config"),
                () => OpenSubPage("EconomyModifiers"),
                () => OpenSubPage("Credits"),
                () => CloseMenu()
            };

            buttons = EnsureButtonCount(repoMenuPageObject, buttons, buttonTexts.Length);

            // Configure each button
            for (int i = 0; i < buttons.Length && i < buttonTexts.Length; i++)
            {
                ConfigureButton(buttons[i], buttonTexts[i], buttonActions[i]);
            }

            NormalizeMainButtonSpacing(buttons, buttonTexts.Length);

            try
            {
                // These fixed anchored positions overwrite the spacing just applied to the first
                // five buttons: x 126, with y falling by 42 from 251 to 83. A sixth button is
                // placed one more step down, at 83 − 42 = 41. Any exception here is only logged,
                // so the earlier spacing stays.
                float[] ys = { 251f, 209f, 167f, 125f, 83f };
                for (int i = 0; i < buttons.Length && i < ys.Length; i++)
                {
                    RectTransform rt = buttons[i]?.GetComponent<RectTransform>();
                    if (rt != null) rt.anchoredPosition = new Vector2(126f, ys[i]);
                }
                if (buttons.Length > ys.Length)
                {
                    RectTransform rt = buttons[ys.Length]?.GetComponent<RectTransform>();
                    if (rt != null) rt.anchoredPosition = new Vector2(126f, ys[ys.Length - 1] - 42f);
                }
                REPOConomyPlugin.Logger.LogInfo("[Menu] Legacy 0.4.4 button rhythm applied.");
            }
            catch (System.Exception ex) { REPOConomyPlugin.Logger.LogWarning("[Menu] Legacy rhythm failed: " + ex.Message); }

            // Buttons beyond the six in use stay in the hierarchy but are deactivated.
            for (int i = buttonTexts.Length; i < buttons.Length; i++)
            {
                buttons[i].gameObject.SetActive(false);
            }

            ReinitializeSelectableElements();
        }

/// <summary>
/// Pads the button array to the needed count by cloning the last button under the same parent, each
/// clone placed 25 units lower per extra step. For example, with four buttons and six needed,
/// clones 4 and 5 sit at template y − 25 and y − 50. The method re-reads the hierarchy so the array
/// includes the clones. With no buttons it returns the input unchanged.
/// </summary>
private static MenuButton[] EnsureButtonCount(GameObject pageObject, MenuButton[] buttons, int needed)
{
    if (pageObject == null || buttons == null || buttons.Length == 0 || buttons.Length >= needed)
    {
        return buttons;
    }

    MenuButton template = buttons[buttons.Length - 1];
    Transform parent = template.transform.parent;
    RectTransform templateRect = template.GetComponent<RectTransform>();

    for (int i = buttons.Length; i < needed; i++)
    {
        GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, parent);
        clone.name = $"Menu Button - Extra {i}";

        RectTransform rt = clone.GetComponent<RectTransform>();
        if (rt != null && templateRect != null)
        {
            rt.anchoredPosition = templateRect.anchoredPosition + new Vector2(0f, -25f * (i - buttons.Length + 1));
        }

        clone.SetActive(true);
    }

    return pageObject.GetComponentsInChildren<MenuButton>(true);
}

/// <summary>
/// Spaces the first count buttons evenly downwards from the first one. The step is the gap between
/// the first two buttons, but at least 34. For example, with y0 = 200 and y1 = 180 the step is 34,
/// giving 200, 166, 132 and so on. x positions are kept.
/// </summary>
private static void NormalizeMainButtonSpacing(MenuButton[] buttons, int count)
{
    if (buttons == null || buttons.Length == 0)
    {
        return;
    }

    int used = Mathf.Min(count, buttons.Length);
    RectTransform rt0 = buttons[0]?.GetComponent<RectTransform>();
    if (rt0 == null)
    {
        return;
    }

    float spacing = 34f;
    if (used > 1)
    {
        RectTransform rt1 = buttons[1]?.GetComponent<RectTransform>();
        if (rt1 != null)
        {
            spacing = Mathf.Max(34f, Mathf.Abs(rt0.anchoredPosition.y - rt1.anchoredPosition.y));
        }
    }

    Vector2 firstPos = rt0.anchoredPosition;
    for (int i = 0; i < used; i++)
    {
        RectTransform rt = buttons[i]?.GetComponent<RectTransform>();
        if (rt == null)
        {
            continue;
        }

        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, firstPos.y - spacing * i);
    }
}

        /// <summary>
        /// Turns a cloned Settings button into a plain menu button. It makes the background image
        /// transparent, removes the popup, escape and localization components, writes the text into
        /// every child text, renames the object and replaces the click handler with one that logs
        /// and runs onClick. Finally it sizes the button to its text.
        /// </summary>
        private void ConfigureButton(MenuButton menuButton, string text, Action onClick)
        {
            if (menuButton == null)
            {
                return;
            }

            try
            {
                var uiButton = menuButton.GetComponent<UnityEngine.UI.Button>();
                if (uiButton != null && uiButton.image != null)
                {
                    uiButton.image.color = Color.clear;
                }
                // Falls back to the button's own rect for the selection highlight when none was
                // set. Exceptions in this cosmetic block are swallowed so that the rest of the
                // setup still runs.
                menuButton.rectTransformSelection = menuButton.rectTransformSelection ?? menuButton.rectTransform;
            }
            catch { }

            // Set text
            menuButton.buttonTextString = text;

            // Remove popup and escape components
            var popUp = menuButton.GetComponent<MenuButtonPopUp>();
            if (popUp != null)
            {
                DestroyImmediate(popUp);
            }

            var esc = menuButton.GetComponent<MenuButtonEsc>();
            if (esc != null)
            {
                DestroyImmediate(esc);
            }

            // Remove LocalizationChangedEvent
            var locEvents = menuButton.GetComponentsInChildren<LocalizationChangedEvent>(true);
            foreach (var le in locEvents)
            {
                DestroyImmediate(le);
            }

            // Clear menuButtonPopUp field
            buttonPopUpField?.SetValue(menuButton, null);

            // Update text directly
            TextMeshProUGUI tmp = buttonTextField?.GetValue(menuButton) as TextMeshProUGUI;
            if (tmp != null)
            {
                tmp.text = text;
            }
            else
            {
                var textComp = menuButton.GetComponentInChildren<TextMeshProUGUI>();
                if (textComp != null)
                {
                    textComp.text = text;
                }
            }

            // Every TextMeshPro child is overwritten, not only the main label, and wrapping is
            // switched off so a long label stays on one line and overflows instead.
            var allTexts = menuButton.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var t in allTexts)
            {
                t.text = text;
                t.enableWordWrapping = false;
                t.overflowMode = TMPro.TextOverflowModes.Overflow;
            }

            menuButton.gameObject.name = $"Menu Button - {text}";

            // Remove all listeners and add our own
            var ub = menuButton.GetComponent<UnityEngine.UI.Button>();
            if (ub != null)
            {
                ub.onClick.RemoveAllListeners();
                // RemoveAllListeners drops only listeners added in code. Assigning a fresh
                // ButtonClickedEvent also discards listeners serialized on the prefab, so the
                // original Settings action can no longer fire.
                ub.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                ub.onClick.AddListener(() =>
                {
                    REPOConomyPlugin.Logger.LogInfo($"[Menu] Button clicked: {text}");
                    onClick?.Invoke();
                });
            }

            ResizeMenuButtonToText(menuButton, menuButton.GetComponentInChildren<TextMeshProUGUI>(), text);
            REPOConomyPlugin.Logger.LogInfo($"[Menu] Configured button: {text}");
        }

        /// <summary>
        /// Removes every Settings, SettingsPage, SettingsControls and SettingsLanguage component on
        /// the page root and every localization hook in its hierarchy. For each button it removes
        /// popup and escape components, clears the reflected popup field and replaces the click
        /// event. After this the clone has no handler left from the prefab.
        /// </summary>
        private static void StripNativeSettingsHandlers(GameObject pageObject)
        {
            if (pageObject == null)
            {
                return;
            }

            foreach (var settings in pageObject.GetComponents<MenuPageSettings>())
            {
                UnityEngine.Object.DestroyImmediate(settings);
            }

            foreach (var settingsPage in pageObject.GetComponents<MenuPageSettingsPage>())
            {
                UnityEngine.Object.DestroyImmediate(settingsPage);
            }

            foreach (var settingsControls in pageObject.GetComponents<MenuPageSettingsControls>())
            {
                UnityEngine.Object.DestroyImmediate(settingsControls);
            }

            foreach (var settingsLanguage in pageObject.GetComponents<MenuPageSettingsLanguage>())
            {
                UnityEngine.Object.DestroyImmediate(settingsLanguage);
            }

            foreach (var locEvent in pageObject.GetComponentsInChildren<LocalizationChangedEvent>(true))
            {
                UnityEngine.Object.DestroyImmediate(locEvent);
            }

            foreach (var button in pageObject.GetComponentsInChildren<MenuButton>(true))
            {
                if (button == null)
                {
                    continue;
                }

                var popup = button.GetComponent<MenuButtonPopUp>();
                if (popup != null)
                {
                    UnityEngine.Object.DestroyImmediate(popup);
                }

                var esc = button.GetComponent<MenuButtonEsc>();
                if (esc != null)
                {
                    UnityEngine.Object.DestroyImmediate(esc);
                }

                buttonPopUpField?.SetValue(button, null);

                var uiButton = button.GetComponent<UnityEngine.UI.Button>();
                if (uiButton != null)
                {
                    uiButton.onClick.RemoveAllListeners();
                    uiButton.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                }
            }
        }

        /// <summary>
        /// Rebuilds the root page's selectable list from scratch. The reflected list is emptied,
        /// and then every MenuSelectableElement in the hierarchy, inactive ones included, is given
        /// an id, its parent page, its rect and its scroll box and is appended. Buttons are then
        /// rebound and registered with MenuManager.
        /// </summary>
        private void ReinitializeSelectableElements()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Reinitializing selectable elements...");

            IList selectableElements = selectableElementsField?.GetValue(repoMenuPage) as IList;
            if (selectableElements != null)
            {
                selectableElements.Clear();
            }

            var selectables = repoMenuPageObject.GetComponentsInChildren<MenuSelectableElement>(true);
            REPOConomyPlugin.Logger.LogInfo($"[Menu] Found {selectables.Length} selectable elements");

            int id = 0;
            foreach (var sel in selectables)
            {
                // Ids combine the running index with a random number from 1000 to 9998 (the upper
                // bound of the integer Random.Range is exclusive), for example
                // "repo_menu_element_0_4821".
                string elementId = $"repo_menu_element_{id}_{UnityEngine.Random.Range(1000, 9999)}";
                if (menuIdField != null)
                {
                    ReflBridge.SetValue(menuIdField, sel, elementId);
                }
                if (selectableParentPageField != null)
                {
                    selectableParentPageField.SetValue(sel, repoMenuPage);
                }
                if (selectableRectTransformField != null)
                {
                    RectTransform selRt = sel.GetComponent<RectTransform>();
                    ReflBridge.SetValue(selectableRectTransformField, sel, selRt);
                }

                var scrollBox = sel.GetComponentInParent<MenuScrollBox>();
                // The scroll-box flag and reference are set from the nearest MenuScrollBox parent.
                // Without one the flag becomes false and the reference null.
                selectableIsInScrollBoxField?.SetValue(sel, scrollBox != null);
                selectableMenuScrollBoxField?.SetValue(sel, scrollBox);

                if (selectableElements != null)
                {
                    selectableElements.Add(sel);
                }
                id++;
            }

            var buttons = repoMenuPageObject.GetComponentsInChildren<MenuButton>(true);
            foreach (var btn in buttons)
            {
                RebindMenuButton(btn, repoMenuPage);
            }

            RegisterMenuButtonsWithManager(repoMenuPageObject, repoMenuPage);

            REPOConomyPlugin.Logger.LogInfo($"[Menu] Reinitialized {id} elements and {buttons.Length} buttons");
        }

        /// <summary>
        /// Closes any open popups before routing a main-menu button to its page. Any name not
        /// handled here shows a placeholder popup.
        /// </summary>
        private void OpenSubPage(string pageName)
        {
            REPOConomyPlugin.Logger.LogInfo($"[Menu] Opening sub-page: {pageName}");
            REPOUIFactory.CloseAllSettingsPages();

            switch (pageName)
            {
                case "Statistics":
                    OpenStatisticsPage();
                    break;
                case "Challenges":
                    OpenChallengesPage();
                    break;
                case "Config":
                    OpenConfigPage();
                    break;
                case "EconomyModifiers":
                    OpenEconomyModifiersPage();
                    break;
                case "Credits":
                    OpenCreditsPage();
                    break;
                default:
                    MenuManager.instance.PagePopUp(
                        pageName,
                        Color.cyan,
                        $"Settings for {pageName} will be implemented soon!",
                        "OK"
                    );
                    break;
            }
        }

        /// <summary>
        /// Builds the Statistics sub-page the same way as the root page: clone the Settings prefab,
        /// strip it, give it a new index, map five labels to five actions by position, hide surplus
        /// buttons, rebuild selectables, and push it on top. The Back action closes this clone and
        /// returns to the page underneath. Nothing happens if the prefab or its MenuPage is
        /// missing.
        /// </summary>
        private void OpenStatisticsPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Statistics page...");

            GameObject settingsPrefab = FindSettingsPrefab();
            if (settingsPrefab == null)
            {
                return;
            }

            GameObject statsPageObj = UnityEngine.Object.Instantiate(settingsPrefab, MenuHolder.instance.transform);
            REPOTemplateProvider.ApplyGameFont(statsPageObj);
            statsPageObj.name = "Menu Page - REPOConomy Statistics";
            statsPageObj.GetComponent<RectTransform>().localPosition = Vector3.zero;

            MenuPage statsPage = statsPageObj.GetComponent<MenuPage>();
            if (statsPage != null)
            {
                if (statsPage.menuHeader != null)
                {
                    statsPage.menuHeader.text = "Statistics";
                    statsPage.menuHeaderName = "Statistics";
                }

                MenuPageSettings settingsComp = statsPageObj.GetComponent<MenuPageSettings>();
                if (settingsComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsComp);
                }

                MenuPageSettingsPage settingsPageComp = statsPageObj.GetComponent<MenuPageSettingsPage>();
                if (settingsPageComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsPageComp);
                }

                StripNativeSettingsHandlers(statsPageObj);

                // The header is written again after stripping, so the clone shows "Statistics"
                // whatever the removed components did to it.
                if (statsPage.menuHeader != null)
                {
                    statsPage.menuHeader.text = "Statistics";
                    statsPage.menuHeaderName = "Statistics";
                }

                statsPage.menuPageIndex = (MenuPageIndex)(customPageIndexCounter--);

                MenuButton[] buttons = statsPageObj.GetComponentsInChildren<MenuButton>(true);
                string[] statsTexts = new string[] { "Global Stats", "Economies", "Modifiers", "Shop", "Back" };
                Action[] statsActions = new Action[]
                {
                    () => ShowGlobalStats(),
                    () => ShowEconomiesStats(),
                    () => ShowModifiersStats(),
                    () => ShowShopStats(),
                    () => CloseSubPage(statsPage, statsPageObj)
                };

                for (int i = 0; i < buttons.Length && i < statsTexts.Length; i++)
                {
                    ConfigureSubPageButton(buttons[i], statsTexts[i], statsActions[i], statsPage);
                }

                for (int i = statsTexts.Length; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(false);
                }

                // Selectables and button bindings must be rebuilt before the page is shown, so
                // navigation and clicks target this clone.
                ReinitializePageElements(statsPage, statsPageObj);
                ShowPageOnTop(statsPage, statsPageObj);
            }
        }

        /// <summary>
        /// Shows a popup with lifetime statistics. Mod completion is discovered entries divided by
        /// total entries across economies, modifiers and shop economies, times 100 and clamped to
        /// 0–100. For example, 17 of 40 gives 42.5%. With no entries at all it shows 0%.
        /// </summary>
        private void ShowGlobalStats()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] ShowGlobalStats called");
            
            // Ensure stats manager exists
            REPOStatsManager statsManager = REPOStatsManager.EnsureInstance();
            if (statsManager == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Menu] REPOStatsManager.instance is null!");
                MenuManager.instance.PagePopUp(
                    "Statistics",
                    Color.yellow,
                    $"Statistics are loading...\n\nStats will be available after playing a level.\n\nPlay a game to start tracking!",
                    "OK"
                );
                return;
            }

            // Pulls the current run's haul into the stats manager before reading totals, so Total
            // Haul includes the run in progress.
            statsManager.SyncRunTotalHaulFromGame();

            int totalEconomyEntries = BuildEconomyStatsDescriptors().Count;
            int totalModifierEntries = (REPOEventManager.AllEvents ?? new List<GameEvent>()).Count;
            int totalShopEntries = BuildShopStatsDescriptors().Count;
            int discoveredEconomies = statsManager.GetDiscoveredEconomiesCount();
            int discoveredModifiers = statsManager.GetDiscoveredModifiersCount();
            int discoveredShopEconomies = statsManager.GetDiscoveredShopEconomiesCount();
            int discoveredTotal = discoveredEconomies + discoveredModifiers + discoveredShopEconomies;
            int totalEntries = totalEconomyEntries + totalModifierEntries + totalShopEntries;
            float completionPercent = totalEntries > 0 ? Mathf.Clamp((discoveredTotal / (float)totalEntries) * 100f, 0f, 100f) : 0f;

            string stats = 
                $"Levels Played: {statsManager.GetTotalLevelsPlayed()}\n" +
                $"Max Level: {statsManager.GetMaxLevelReached()}\n" +
                "Level 100 Reward Pack: " + (LevelMilestoneRewardManager.IsLevel100Unlocked() ? "UNLOCKED" : "Locked (reach level 100)") + "\n" +
                "Total Haul: " + FormatCompactMoney(statsManager.GetTotalHaulCollected()) + "\n" +
                "Best Haul: " + FormatCompactMoney(statsManager.GetMaxSingleHaul()) + "\n" +
                $"Economies Triggered: {statsManager.GetTotalEconomiesTriggered()}\n" +
                $"Modifiers Triggered: {statsManager.GetTotalModifiersTriggered()}\n" +
                $"Shop Economies Triggered: {statsManager.GetTotalShopEconomiesTriggered()}\n" +
                $"Mod Completion: {completionPercent:F1}% ({discoveredTotal} / {totalEntries})\n" +
                "\nDiscovered:\n" +
                $"  Economies: {discoveredEconomies} / {totalEconomyEntries}\n" +
                $"  Modifiers: {discoveredModifiers} / {totalModifierEntries}\n" +
                $"  Shop Economies: {discoveredShopEconomies} / {totalShopEntries}\n";

            MenuManager.instance.PagePopUp(
                "Global Statistics",
                Color.cyan,
                stats,
                "OK"
            );
        }

        /// <summary>
        /// Lists every economy as a coloured button. Undiscovered ones show "???" in grey.
        /// Discovery is checked again when a button is clicked, so a button built while locked
        /// opens the details once the economy has been discovered. For names and colours, the
        /// descriptor's fallbacks come before the stats manager's stored values.
        /// </summary>
        private void ShowEconomiesStats()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] ShowEconomiesStats called");

            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Menu] REPOStatsManager.instance is null!");
                MenuManager.instance.PagePopUp("Economies", Color.yellow, "Statistics are loading...\n\nPlay at least one level first.", "OK");
                return;
            }

            // Other popups are closed first so only this list is open.
            REPOUIFactory.CloseAllSettingsPages();

            List<EconomyStatsDescriptor> descriptors = BuildEconomyStatsDescriptors();
            if (descriptors.Count == 0)
            {
                MenuManager.instance.PagePopUp("Economies", Color.yellow, "No economy entries found.", "OK");
                return;
            }

            REPOPopupPage economiesPage = REPOUIFactory.CreatePopupPage(
                "Economies",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (economiesPage == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page.", "OK");
                return;
            }

            AddLabel(economiesPage, $"Discovered: {stats.GetDiscoveredEconomiesCount()} / {descriptors.Count}", 18f);
            AddLabel(economiesPage, $"Triggered: {stats.GetTotalEconomiesTriggered()}", 18f);
            AddLabel(economiesPage, "Forced entries are not counted in statistics.", 16f);

            AddSpacer(economiesPage, 4f);
            AddLabel(economiesPage, "Level Economies", 20f);
            AddSpacer(economiesPage, 4f);
            Color lockedColor = new Color(0.72f, 0.72f, 0.72f);

            foreach (EconomyStatsDescriptor descriptor in descriptors)
            {
                bool discovered = stats.IsEconomyDiscovered(descriptor.id);
                string displayName = discovered
                    ? FirstNonEmpty(descriptor.fallbackName, stats.GetEconomyName(descriptor.id), FormatConfigKey(descriptor.id))
                    : "???";
                EconomyStatsDescriptor localDescriptor = descriptor;
                MenuButton button = AddMenuButton(economiesPage, displayName, () =>
                {
                    if (!stats.IsEconomyDiscovered(localDescriptor.id))
                    {
                        MenuManager.instance.PagePopUp("Economy Locked", Color.yellow, BuildLockedEntryMessage("economy"), "OK");
                        return;
                    }

                    string name = FirstNonEmpty(localDescriptor.fallbackName, stats.GetEconomyName(localDescriptor.id), FormatConfigKey(localDescriptor.id));
                    string desc = FirstNonEmpty(localDescriptor.fallbackDescription, stats.GetEconomyDescription(localDescriptor.id));
                    int firstSeen = stats.GetEconomyFirstSeenLevel(localDescriptor.id);
                    int occurrences = stats.GetEconomyOccurrences(localDescriptor.id);
                    Color color = stats.GetEconomyColor(localDescriptor.id, localDescriptor.fallbackColor);
                    MenuManager.instance.PagePopUp(name, color, BuildStatsDetailsMessage(firstSeen, occurrences, desc), "OK");
                });
                Color normalColor = discovered
                    ? stats.GetEconomyColor(descriptor.id, descriptor.fallbackColor)
                    : lockedColor;
                ApplyMenuButtonColors(button, normalColor);
            }

            ShowPage(economiesPage);
        }

        /// <summary>
        /// Lists modifiers grouped by severity in the fixed order from very bad to very good. Each
        /// group has a coloured header and is sorted by English name, or by id when the name is
        /// blank. Groups with no events are skipped entirely. Locked entries behave as on the
        /// economy page.
        /// </summary>
        private void ShowModifiersStats()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] ShowModifiersStats called");

            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Menu] REPOStatsManager.instance is null!");
                MenuManager.instance.PagePopUp("Modifiers", Color.yellow, "Statistics are loading...\n\nPlay at least one level first.", "OK");
                return;
            }

            REPOUIFactory.CloseAllSettingsPages();

            List<GameEvent> events = REPOEventManager.AllEvents ?? new List<GameEvent>();
            if (events.Count == 0)
            {
                MenuManager.instance.PagePopUp("Modifiers", Color.yellow, "No modifier entries found.", "OK");
                return;
            }

            REPOPopupPage modifiersPage = REPOUIFactory.CreatePopupPage(
                "Modifiers",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (modifiersPage == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page.", "OK");
                return;
            }

            AddLabel(modifiersPage, $"Discovered: {stats.GetDiscoveredModifiersCount()} / {events.Count}", 18f);
            AddLabel(modifiersPage, $"Triggered: {stats.GetTotalModifiersTriggered()}", 18f);
            AddLabel(modifiersPage, "Forced entries are not counted in statistics.", 16f);
            AddSpacer(modifiersPage, 4f);

            EventType[] typeOrder = new[]
            {
                EventType.VeryBad,
                EventType.Bad,
                EventType.Neutral,
                EventType.Good,
                EventType.VeryGood
            };
            Color lockedColor = new Color(0.72f, 0.72f, 0.72f);

            foreach (EventType type in typeOrder)
            {
                List<GameEvent> groupEvents = events
                    .Where(e => e != null && e.eventType == type)
                    .OrderBy(e => FirstNonEmpty(e.name_en, e.id))
                    .ToList();
                if (groupEvents.Count == 0)
                {
                    continue;
                }

                REPOLabel header = AddLabelElement(modifiersPage, GetModifierTypeLabel(type), 20f);
                if (header?.labelTMP != null)
                {
                    header.labelTMP.color = REPOEventManager.GetEventColor(type);
                }
                AddSpacer(modifiersPage, 4f);

                foreach (GameEvent evt in groupEvents)
                {
                    bool discovered = stats.IsModifierDiscovered(evt.id);
                    string displayName = discovered
                        ? FirstNonEmpty(evt.name_en, stats.GetModifierName(evt.id), FormatConfigKey(evt.id))
                        : "???";
                    GameEvent localEvent = evt;
                    MenuButton button = AddMenuButton(modifiersPage, displayName, () =>
                    {
                        if (!stats.IsModifierDiscovered(localEvent.id))
                        {
                            MenuManager.instance.PagePopUp("Modifier Locked", Color.yellow, BuildLockedEntryMessage("modifier"), "OK");
                            return;
                        }

                        string name = FirstNonEmpty(localEvent.name_en, stats.GetModifierName(localEvent.id), FormatConfigKey(localEvent.id));
                        string desc = FirstNonEmpty(localEvent.desc_en, stats.GetModifierDescription(localEvent.id));
                        int firstSeen = stats.GetModifierFirstSeenLevel(localEvent.id);
                        int occurrences = stats.GetModifierOccurrences(localEvent.id);
                        // The type recorded when the modifier was discovered takes priority over
                        // the event's current type.
                        EventType discoveredType = stats.GetModifierType(localEvent.id) ?? localEvent.eventType;
                        Color color = stats.GetModifierColor(localEvent.id, localEvent.color);
                        string message = "Type: " + GetModifierTypeLabel(discoveredType) + "\n"
                                         + BuildStatsDetailsMessage(firstSeen, occurrences, desc);
                        MenuManager.instance.PagePopUp(name, color, message, "OK");
                    });
                    Color normalColor = discovered
                        ? stats.GetModifierColor(evt.id, evt.color)
                        : lockedColor;
                    ApplyMenuButtonColors(button, normalColor);
                }

                AddSpacer(modifiersPage, 3f);
            }

            ShowPage(modifiersPage);
        }

        /// <summary>
        /// Lists shop economies with NormalPrices first, following BuildShopStatsDescriptors.
        /// Locking, naming and colouring work as on the economy page.
        /// </summary>
        private void ShowShopStats()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] ShowShopStats called");

            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats == null)
            {
                REPOConomyPlugin.Logger.LogWarning("[Menu] REPOStatsManager.instance is null!");
                MenuManager.instance.PagePopUp("Shop", Color.yellow, "Statistics are loading...\n\nPlay at least one level first.", "OK");
                return;
            }

            REPOUIFactory.CloseAllSettingsPages();

            List<ShopStatsDescriptor> descriptors = BuildShopStatsDescriptors();
            if (descriptors.Count == 0)
            {
                MenuManager.instance.PagePopUp("Shop", Color.yellow, "No shop economy entries found.", "OK");
                return;
            }

            REPOPopupPage shopPage = REPOUIFactory.CreatePopupPage(
                "Shop Economy",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (shopPage == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page.", "OK");
                return;
            }

            AddLabel(shopPage, $"Discovered: {stats.GetDiscoveredShopEconomiesCount()} / {descriptors.Count}", 18f);
            AddLabel(shopPage, $"Triggered: {stats.GetTotalShopEconomiesTriggered()}", 18f);
            AddLabel(shopPage, "Forced entries are not counted in statistics.", 16f);
            AddSpacer(shopPage, 4f);
            AddLabel(shopPage, "Shop Economy", 20f);
            AddSpacer(shopPage, 4f);
            Color lockedColor = new Color(0.72f, 0.72f, 0.72f);

            foreach (ShopStatsDescriptor descriptor in descriptors)
            {
                bool discovered = stats.IsShopEconomyDiscovered(descriptor.id);
                string displayName = discovered
                    ? FirstNonEmpty(descriptor.fallbackName, stats.GetShopEconomyName(descriptor.id), FormatConfigKey(descriptor.id))
                    : "???";
                ShopStatsDescriptor localDescriptor = descriptor;
                MenuButton button = AddMenuButton(shopPage, displayName, () =>
                {
                    if (!stats.IsShopEconomyDiscovered(localDescriptor.id))
                    {
                        MenuManager.instance.PagePopUp("Shop Economy Locked", Color.yellow, BuildLockedEntryMessage("shop economy"), "OK");
                        return;
                    }

                    string name = FirstNonEmpty(localDescriptor.fallbackName, stats.GetShopEconomyName(localDescriptor.id), FormatConfigKey(localDescriptor.id));
                    string desc = FirstNonEmpty(localDescriptor.fallbackDescription, stats.GetShopEconomyDescription(localDescriptor.id));
                    int firstSeen = stats.GetShopEconomyFirstSeenLevel(localDescriptor.id);
                    int occurrences = stats.GetShopEconomyOccurrences(localDescriptor.id);
                    Color color = stats.GetShopEconomyColor(localDescriptor.id, localDescriptor.fallbackColor);
                    MenuManager.instance.PagePopUp(name, color, BuildStatsDetailsMessage(firstSeen, occurrences, desc), "OK");
                });
                Color normalColor = discovered
                    ? stats.GetShopEconomyColor(descriptor.id, descriptor.fallbackColor)
                    : lockedColor;
                ApplyMenuButtonColors(button, normalColor);
            }

            ShowPage(shopPage);
        }

        /// <summary>
        /// Builds the credits popup: a tinted title, a line of thanks, then one button per credit
        /// entry in list order, each coloured in the entry's colour and opening the entry's text in
        /// a popup of that colour.
        /// </summary>
        private void OpenCreditsPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Credits page...");
            REPOUIFactory.CloseAllSettingsPages();

            REPOPopupPage creditsPage = REPOUIFactory.CreatePopupPage(
                "Credits",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (creditsPage == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create credits page.", "OK");
                return;
            }

            REPOLabel title = AddLabelElement(creditsPage, "Credits", 20f);
            if (title?.labelTMP != null)
            {
                title.labelTMP.color = new Color32(0xFF, 0xC4, 0x00, 0xFF);
            }
            AddLabel(creditsPage, "Special thanks to everyone who supported this mod.", 12f);
            AddSpacer(creditsPage, 4f);

            foreach (CreditEntry entry in CreditsEntries)
            {
                CreditEntry localEntry = entry;
                var creditButton = AddMenuButton(creditsPage, localEntry.name, () =>
                {
                    MenuManager.instance.PagePopUp(localEntry.name, localEntry.color, localEntry.description, "OK");
                });
                ApplyMenuButtonColors(creditButton, localEntry.color);
            }

            ShowPage(creditsPage);
        }

        /// <summary>
        /// Builds the challenge list from the current state. It shows the active challenge, the
        /// overall progress (mastered challenges, and completed tiers out of challenges × targets,
        /// for example 12 for 4 challenges with 3 targets), a clear button and one button per
        /// challenge. Actions that change state call this method again, and its first step closes
        /// the old popup, so the page is rebuilt with the new state.
        /// </summary>
        private void OpenChallengesPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Challenges page...");
            REPOUIFactory.CloseAllSettingsPages();

            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                "Challenges",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Challenges", Color.red, "Failed to create challenges page.", "OK");
                return;
            }

            ChallengeDefinition active = ChallengeManager.ActiveChallenge;
            string activeText = active != null
                ? $"Active: {active.name} to level {ChallengeManager.ActiveTarget}"
                : "Active: none";
            AddLabel(page, activeText, 17f);
            AddLabel(page, $"Progress: {ChallengeManager.GetFullyCompletedChallenges()} / {ChallengeManager.Challenges.Length} mastered, {ChallengeManager.GetTotalCompletedTiers()} / {ChallengeManager.Challenges.Length * ChallengeManager.Targets.Length} tiers", 15f);
            AddButton(page, "Clear Active Challenge", () =>
            {
                ChallengeManager.ClearActiveChallenge();
                OpenChallengesPage();
                MenuManager.instance.PagePopUp("Challenges", Color.yellow, "Active challenge cleared.", "OK");
            });

            foreach (ChallengeDefinition challenge in ChallengeManager.Challenges)
            {
                ChallengeDefinition local = challenge;
                int completedTiers = ChallengeManager.GetCompletedTierCount(local.id);
                bool isActive = active != null && string.Equals(active.id, local.id, StringComparison.OrdinalIgnoreCase);
                string progressText = GetChallengeStatusText(completedTiers, isActive);
                string activePrefix = isActive ? ">> " : string.Empty;

                // The active challenge is marked with ">> " and pulses towards white. The other
                // buttons only get their progress colour.
                MenuButton button = AddMenuButton(page, activePrefix + local.name + " [" + progressText + "]", () =>
                {
                    OpenChallengeDetails(local);
                }, bottomPadding: 1f);
                Color normalColor = GetChallengeProgressColor(completedTiers, isActive);
                ApplyMenuButtonColors(button, normalColor);
                if (isActive)
                {
                    ApplyMenuButtonPulse(button, normalColor, Color.white, 5.5f);
                }
            }

            page.scrollView.UpdateElements();
            RefreshPopupSelectables(page);
            ShowPage(page);
        }

        /// <summary>
        /// Shows the targets of one challenge as buttons. Tier n is done once n tiers are
        /// completed. It is locked while n exceeds completed + 1, so only the next uncompleted tier
        /// can be started. For example, with 1 tier completed, tier 1 is done, tier 2 can be
        /// started and tier 3 is locked. Starting a target records it and returns to the list.
        /// </summary>
        private void OpenChallengeDetails(ChallengeDefinition challenge)
        {
            if (challenge == null)
            {
                return;
            }

            REPOUIFactory.CloseAllSettingsPages();
            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                challenge.name,
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                return;
            }

            int completedTiers = ChallengeManager.GetCompletedTierCount(challenge.id);
            bool isActive = ChallengeManager.ActiveChallenge != null
                            && string.Equals(ChallengeManager.ActiveChallenge.id, challenge.id, StringComparison.OrdinalIgnoreCase);
            Color progressColor = GetChallengeProgressColor(completedTiers, isActive);
            REPOLabel status = AddLabelElement(page, GetChallengeStatusText(completedTiers, isActive), 19f);
            if (status?.labelTMP != null)
            {
                status.labelTMP.color = progressColor;
            }

            Color textColor = Color.Lerp(challenge.color, Color.white, 0.25f);
            AddSpacer(page, 4f);

            foreach (int target in ChallengeManager.Targets)
            {
                int localTarget = target;
                // The tier is the 1-based position of the target in Targets, found by value.
                int tier = Array.IndexOf(ChallengeManager.Targets, target) + 1;
                bool done = completedTiers >= tier;
                bool locked = tier > completedTiers + 1;
                bool selected = isActive && ChallengeManager.ActiveTarget == localTarget;
                // Label precedence: the selected target first, then done (struck through with the
                // TextMeshPro <s> tag), then locked, then startable. The click handler checks the
                // same flags in the order done, selected, locked.
                MenuButton button = AddMenuButton(page, selected
                    ? $">> Selected: Level {localTarget}"
                    : done
                        ? $"<s>Level {localTarget} Done</s>"
                        : locked ? $"Locked: Level {localTarget}" : $"Start To Level {localTarget}", () =>
                {
                    if (done)
                    {
                        MenuManager.instance.PagePopUp("Challenge", new Color(0.2f, 1f, 0.35f), $"Level {localTarget} is already completed.", "OK");
                        return;
                    }

                    if (selected)
                    {
                        MenuManager.instance.PagePopUp("Challenge Already Active", new Color(0.25f, 0.9f, 1f), $"{challenge.name}\nLevel {localTarget} is already selected.\n\nUse Clear Active Challenge to remove it.", "OK");
                        return;
                    }

                    if (locked)
                    {
                        // The locked popup names the target just before this one. Clamping keeps
                        // the index valid; for example, tier 3 reads Targets[1].
                        int previous = ChallengeManager.Targets[Mathf.Clamp(tier - 2, 0, ChallengeManager.Targets.Length - 1)];
                        MenuManager.instance.PagePopUp("Challenge Locked", Color.yellow, $"Complete level {previous} first.", "OK");
                        return;
                    }

                    ChallengeManager.StartChallenge(challenge.id, localTarget);
                    OpenChallengesPage();
                    MenuManager.instance.PagePopUp("Challenge Started", challenge.color, $"{challenge.name}\nTarget: reach level {localTarget}\n\nProgress counts only from a fresh level 1 run.", "OK");
                });
                Color buttonColor = selected
                    ? new Color(0.25f, 0.9f, 1f)
                    : done
                        ? new Color(0.2f, 1f, 0.35f)
                        : locked ? new Color(0.42f, 0.42f, 0.46f) : Color.Lerp(challenge.color, Color.white, 0.25f);
                ApplyMenuButtonColors(button, buttonColor);
                if (selected)
                {
                    ApplyMenuButtonPulse(button, buttonColor, Color.white, 5.5f);
                }
            }

            // The same reward summary is shown either way. Only the prefix shows whether the
            // reward pack is unlocked.
            string rewards = ChallengeManager.IsRewardPackUnlocked(challenge)
                ? "Rewards unlocked: " + ChallengeManager.GetRewardSummary(challenge)
                : "Rewards: " + ChallengeManager.GetRewardSummary(challenge);

            AddSpacer(page, 8f);
            AddChallengeInfoLabel(page, challenge.description, 11f, textColor, 36f);
            AddSpacer(page, 2f);
            AddChallengeInfoLabel(page, "Modifiers: " + string.Join(", ", challenge.modifierIds ?? Array.Empty<string>()), 9.5f, textColor, 18f);
            AddChallengeInfoLabel(page, $"Economy: {challenge.economy}", 10.5f, textColor, 18f);
            AddChallengeInfoLabel(page, "Shop: " + challenge.shopEconomy, 10.5f, textColor, 18f);
            AddSpacer(page, 2f);
            AddChallengeInfoLabel(page, rewards, 11f, textColor, 36f);
            AddSpacer(page, 8f);
            AddButton(page, "Back", () => OpenChallengesPage());
            page.scrollView.UpdateElements();
            RefreshPopupSelectables(page);
            ShowPage(page);
        }

        /// <summary>
        /// Maps a config section to the id of the first category, in dictionary enumeration order,
        /// whose list contains it, ignoring case. Blank or unlisted sections fall to
        /// EconomyModifiers.
        /// </summary>
        private static string ResolveConfigCategoryId(string section)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                return "EconomyModifiers";
            }

            foreach (KeyValuePair<string, ConfigCategoryDefinition> categoryPair in ConfigCategoryDefinitions)
            {
                if (categoryPair.Value.sections.Any(section2 =>
                        string.Equals(section2, section, StringComparison.OrdinalIgnoreCase)))
                {
                    return categoryPair.Key;
                }
            }

            return "EconomyModifiers";
        }

        /// <summary>
        /// Collects every public static ConfigEntry&lt;T&gt; field of REPOConfig, ordered by
        /// metadata token, whose section resolves to this category. orderedSections lists the
        /// category's own sections that have entries, in definition order, followed by any other
        /// sections seen in the entries, which are the fallback sections that reach
        /// EconomyModifiers. An unknown id returns empty lists.
        /// </summary>
        private static List<ConfigEntryBase> GetConfigEntriesForCategory(string categoryId, out List<string> orderedSections)
        {
            orderedSections = new List<string>();

            if (!ConfigCategoryDefinitions.TryGetValue(categoryId, out ConfigCategoryDefinition category))
            {
                return new List<ConfigEntryBase>();
            }

            var entries = typeof(REPOConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>))
                .OrderBy(f => f.MetadataToken)
                .Select(f => f.GetValue(null) as ConfigEntryBase)
                .Where(entry => entry != null)
                .Where(entry => string.Equals(
                    ResolveConfigCategoryId(entry.Definition.Section),
                    categoryId,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (string section in category.sections)
            {
                bool hasSection = entries.Any(entry => string.Equals(entry.Definition.Section, section, StringComparison.OrdinalIgnoreCase));
                if (hasSection)
                {
                    orderedSections.Add(section);
                }
            }

            foreach (string section in entries.Select(entry => entry.Definition.Section).Distinct())
            {
                if (!orderedSections.Any(orderedSection => string.Equals(orderedSection, section, StringComparison.OrdinalIgnoreCase)))
                {
                    orderedSections.Add(section);
                }
            }

            return entries;
        }

        /// <summary>
        /// Lays out one block per ordered section: a spaced header with a 3-unit spacer, one
        /// control per entry, and a 6-unit spacer after it. The header and both spacers are grouped
        /// under the section name so that a search hides the whole block when none of its controls
        /// match.
        /// </summary>
        private static void BuildConfigCategoryControls(
            REPOPopupPage page,
            List<ConfigEntryBase> entries,
            List<string> orderedSections,
            List<ToggleBinding> boolBindings,
            List<Action> resetActions,
            List<SearchEntry> searchEntries = null,
            Dictionary<string, List<REPOScrollViewElement>> sectionElements = null)
        {
            foreach (string section in orderedSections)
            {
                var sectionEntries = entries
                    .Where(entry => string.Equals(entry.Definition.Section, section, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (sectionEntries.Count == 0)
                {
                    continue;
                }

                REPOLabel sectionLabel = AddLabelElement(page, FormatConfigKey(section), 20f);
                REPOScrollViewElement sectionSpacerTop = AddSpacer(page, 3f);
                AddSectionElements(
                    sectionElements,
                    section,
                    sectionLabel?.GetComponent<REPOScrollViewElement>(),
                    sectionSpacerTop);

                foreach (ConfigEntryBase entry in sectionEntries)
                {
                    AddConfigEntryControl(page, entry, boolBindings, resetActions, searchEntries, section);
                }

                REPOScrollViewElement sectionSpacerBottom = AddSpacer(page, 6f);
                AddSectionElements(sectionElements, section, sectionSpacerBottom);
            }
        }

        /// <summary>
        /// Creates the control that matches the entry's value type and wires it to write straight
        /// into the entry. Bool gives a toggle, which is also bound for the bulk buttons. Int and
        /// float give sliders. String gives a choice slider when acceptable values are declared,
        /// and a text field otherwise. KeyCode gives a text field, and any other type gives an
        /// "unsupported" label. Every supported control also registers a search entry and a reset
        /// closure that restores the default and resyncs the control.
        /// </summary>
        private static void AddConfigEntryControl(
            REPOPopupPage page,
            ConfigEntryBase entry,
            List<ToggleBinding> boolBindings,
            List<Action> resetActions,
            List<SearchEntry> searchEntries = null,
            string sectionKey = null)
        {
            string label = FormatConfigKey(entry.Definition.Key);
            string description = entry.Description?.Description ?? string.Empty;

            if (entry is ConfigEntry<bool> boolEntry)
            {
                var toggle = AddToggle(page, label, boolEntry.Value, newValue => boolEntry.Value = newValue);
                AddBinding(boolBindings, boolEntry, toggle);
                RegisterSearchEntry(searchEntries, sectionKey, label, toggle?.rectTransform);
                resetActions.Add(() =>
                {
                    boolEntry.Value = (bool)boolEntry.DefaultValue;
                    toggle?.SetState(boolEntry.Value, false);
                });
            }
            else if (entry is ConfigEntry<int> intEntry)
            {
                GetIntSliderRange(intEntry, out float sliderMin, out float sliderMax);
                // Int sliders show 0 decimals, and each value is rounded to the nearest int before
                // it is stored.
                var slider = AddSlider(page, label, description, sliderMin, sliderMax, intEntry.Value, newValue => intEntry.Value = Mathf.RoundToInt(newValue), 0);
                RegisterSearchEntry(searchEntries, sectionKey, label, slider?.rectTransform);
                resetActions.Add(() =>
                {
                    intEntry.Value = (int)intEntry.DefaultValue;
                    slider?.SetValue(intEntry.Value, false);
                });
            }
            else if (entry is ConfigEntry<float> floatEntry)
            {
                GetFloatSliderRange(floatEntry, out float sliderMin, out float sliderMax);
                int precision = GetFloatPrecision(floatEntry);
                var slider = AddSlider(page, label, description, sliderMin, sliderMax, floatEntry.Value, newValue => floatEntry.Value = newValue, precision, "", "");
                RegisterSearchEntry(searchEntries, sectionKey, label, slider?.rectTransform);
                resetActions.Add(() =>
                {
                    floatEntry.Value = (float)floatEntry.DefaultValue;
                    slider?.SetValue(floatEntry.Value, false);
                });
            }
            else if (entry is ConfigEntry<string> stringEntry)
            {
                // The declared acceptable strings are cleaned of blanks and duplicates. The string
                // becomes a slider over option indices 0..n−1 only when at least one option
                // remains.
                var acceptedStringValues = (entry.Description?.AcceptableValues as AcceptableValueList<string>)?.AcceptableValues
                    ?.Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct()
                    .ToArray();

                if (acceptedStringValues != null && acceptedStringValues.Length > 0)
                {
                    string[] options = acceptedStringValues;
                    // Finds the index of a value among the options, ignoring case. An unknown
                    // value maps to index 0, so the slider still shows a valid option.
                    int ResolveStringIndex(string value)
                    {
                        for (int i = 0; i < options.Length; i++)
                        {
                            if (string.Equals(options[i], value, StringComparison.OrdinalIgnoreCase))
                            {
                                return i;
                            }
                        }

                        return 0;
                    }

                    // Shows the option name instead of the number. For example, with options [Off,
                    // Low, High], a slider value of 1.6 rounds to 2 and displays "High".
                    string FormatChoice(float v)
                    {
                        int idx = Mathf.Clamp(Mathf.RoundToInt(v), 0, options.Length - 1);
                        return options[idx];
                    }

                    int currentIndex = ResolveStringIndex(stringEntry.Value);
                    // The variable is declared first so the change callback can refer to the
                    // slider that AddSlider is about to return.
                    REPOSlider stringSlider = null;
                    stringSlider = AddSlider(
                        page,
                        label,
                        description,
                        0f,
                        options.Length - 1,
                        currentIndex,
                        newValue =>
                        {
                            int selectedIndex = Mathf.Clamp(Mathf.RoundToInt(newValue), 0, options.Length - 1);
                            string selectedValue = options[selectedIndex];
                            try
                            {
                                stringEntry.Value = selectedValue;
                            }
                            catch
                            {
                                // If value is invalid, keep config unchanged and resync UI.
                            }

                            // After the assignment, which may fail and be swallowed, the slider is
                            // moved back to whatever value the entry actually holds, so the
                            // control never shows an option that was not stored.
                            int normalized = ResolveStringIndex(stringEntry.Value);
                            stringSlider?.SetValue(normalized, false);
                        },
                        precision: 0
                    );

                    if (stringSlider != null)
                    {
                        stringSlider.customValueFormatter = FormatChoice;
                        // The formatter is attached after creation, so the value is set again to
                        // make the slider show an option name rather than a number.
                        stringSlider.SetValue(currentIndex, false);
                    }

                    RegisterSearchEntry(searchEntries, sectionKey, label, stringSlider?.rectTransform);
                    resetActions.Add(() =>
                    {
                        stringEntry.Value = (string)stringEntry.DefaultValue;
                        int normalized = ResolveStringIndex(stringEntry.Value);
                        stringSlider?.SetValue(normalized, false);
                    });
                }
                else
                {
                    REPOInputField stringField = null;
                    // Free-text strings are written on submit only. The field is then rewritten
                    // with the stored value, so the field matches the config even when the
                    // assignment throws.
                    stringField = AddInputField(page, label, description, stringEntry.Value, newValue =>
                    {
                        string normalized = newValue ?? string.Empty;
                        try
                        {
                            stringEntry.Value = normalized;
                        }
                        catch
                        {
                            // Keep the UI synced even when assigning fails.
                        }
                        stringField?.inputStringSystem?.SetValue(stringEntry.Value ?? string.Empty, false);
                    }, true);
                    RegisterSearchEntry(searchEntries, sectionKey, label, stringField?.rectTransform);
                    resetActions.Add(() =>
                    {
                        stringEntry.Value = (string)stringEntry.DefaultValue;
                        stringField?.inputStringSystem?.SetValue(stringEntry.Value ?? string.Empty, false);
                    });
                }
            }
            else if (entry is ConfigEntry<KeyCode> keyCodeEntry)
            {
                REPOInputField keyCodeField = null;
                // Key input is parsed as a KeyCode name, ignoring case, so "f5" becomes F5.
                // Unparseable text is discarded and the field reverts to the current binding.
                keyCodeField = AddInputField(page, label, description, keyCodeEntry.Value.ToString(), newValue =>
                {
                    if (Enum.TryParse(newValue ?? string.Empty, true, out KeyCode parsed))
                    {
                        keyCodeEntry.Value = parsed;
                        keyCodeField?.inputStringSystem?.SetValue(parsed.ToString(), false);
                    }
                    else
                    {
                        keyCodeField?.inputStringSystem?.SetValue(keyCodeEntry.Value.ToString(), false);
                    }
                }, true);
                RegisterSearchEntry(searchEntries, sectionKey, label, keyCodeField?.rectTransform);
                resetActions.Add(() =>
                {
                    keyCodeEntry.Value = (KeyCode)keyCodeEntry.DefaultValue;
                    keyCodeField?.inputStringSystem?.SetValue(keyCodeEntry.Value.ToString(), false);
                });
            }
            else
            {
                AddLabel(page, label + ": unsupported type (" + entry.SettingType.Name + ")", 16f);
            }
        }

        /// <summary>
        /// Steps to the next key in KeyCodeCycleOrder, wrapping at the end, for example G → R and E
        /// → G. A key not in the list restarts at G.
        /// </summary>
        private static KeyCode GetNextKeyCode(KeyCode current)
        {
            int currentIndex = Array.IndexOf(KeyCodeCycleOrder, current);
            if (currentIndex < 0)
            {
                return KeyCodeCycleOrder[0];
            }

            return KeyCodeCycleOrder[(currentIndex + 1) % KeyCodeCycleOrder.Length];
        }

        /// <summary>
        /// Uses the entry's declared range when there is one, widened to at least 1 wide. Otherwise
        /// it spans the current and default values with padding max(5, gap/2 + 1). For example,
        /// value 10 and default 30 give padding 11 and a range of −1..41, while value = default = 3
        /// gives −2..8.
        /// </summary>
        private static void GetIntSliderRange(ConfigEntry<int> entry, out float min, out float max)
        {
            if (entry.Description?.AcceptableValues is AcceptableValueRange<int> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
                if (Mathf.Abs(max - min) < 1f)
                {
                    max = min + 1f;
                }
                return;
            }

            int defaultValue = (int)entry.DefaultValue;
            int lower = Math.Min(entry.Value, defaultValue);
            int upper = Math.Max(entry.Value, defaultValue);
            int padding = Math.Max(5, ((upper - lower) / 2) + 1);
            min = lower - padding;
            max = upper + padding;
            if (Mathf.Abs(max - min) < 1f)
            {
                max = min + 1f;
            }
        }

        /// <summary>
        /// Same idea for floats: a declared range is used when present, widened to at least 0.01.
        /// Otherwise the padding is max(0.5, gap/2). For example, value and default 1.0 give
        /// 0.5..1.5, and 2.0 with default 6.0 give 0..8.
        /// </summary>
        private static void GetFloatSliderRange(ConfigEntry<float> entry, out float min, out float max)
        {
            if (entry.Description?.AcceptableValues is AcceptableValueRange<float> range)
            {
                min = range.MinValue;
                max = range.MaxValue;
                if (Mathf.Abs(max - min) < 0.01f)
                {
                    max = min + 0.01f;
                }
                return;
            }

            float defaultValue = (float)entry.DefaultValue;
            float lower = Mathf.Min(entry.Value, defaultValue);
            float upper = Mathf.Max(entry.Value, defaultValue);
            float span = Mathf.Max(0.5f, (upper - lower) * 0.5f);
            min = lower - span;
            max = upper + span;
            if (Mathf.Abs(max - min) < 0.01f)
            {
                max = min + 0.01f;
            }
        }

        /// <summary>
        /// Shows three decimals when the declared range tops out at 1 or below, or when there is no
        /// range and the current magnitude is under 1. For example, 0.25 shows 3 decimals and 2.5
        /// shows 2.
        /// </summary>
        private static int GetFloatPrecision(ConfigEntry<float> entry)
        {
            if (entry.Description?.AcceptableValues is AcceptableValueRange<float> range)
            {
                if (range.MaxValue <= 1f)
                {
                    return 3;
                }
            }

            return Mathf.Abs(entry.Value) < 1f ? 3 : 2;
        }

        /// <summary>
        /// Turns a config key into a spaced label. Underscores become spaces, and a space is
        /// inserted before a capital that follows a lowercase letter or digit, or that ends an
        /// acronym. For example, "EnemyHPScaling" → "Enemy HP Scaling" and "level2Boost" → "level2
        /// Boost". A blank key gives "Unnamed".
        /// </summary>
        private static string FormatConfigKey(string rawKey)
        {
            if (string.IsNullOrWhiteSpace(rawKey))
            {
                return "Unnamed";
            }

            string normalized = rawKey.Replace('_', ' ');
            StringBuilder formatted = new StringBuilder(normalized.Length * 2);

            for (int i = 0; i < normalized.Length; i++)
            {
                char current = normalized[i];
                bool insertSpace = false;
                if (i > 0 && char.IsUpper(current))
                {
                    char previous = normalized[i - 1];
                    bool previousLowerOrDigit = char.IsLower(previous) || char.IsDigit(previous);
                    // The acronym rule splits "HPS" before the S only because a lowercase letter
                    // follows it, so the capitals inside an acronym stay together.
                    bool upperAcronymBoundary = char.IsUpper(previous) && i + 1 < normalized.Length && char.IsLower(normalized[i + 1]);
                    insertSpace = previousLowerOrDigit || upperAcronymBoundary;
                }

                if (insertSpace)
                {
                    formatted.Append(' ');
                }

                formatted.Append(current);
            }

            return formatted.ToString().Trim();
        }

        /// <summary>
        /// Builds the Config sub-page with the same clone-and-strip pattern as Statistics. Its four
        /// category buttons pass the category ids that are the keys of ConfigCategoryDefinitions,
        /// and Back returns to the page underneath.
        /// </summary>
        private void OpenConfigPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Config page...");

            GameObject settingsPrefab = FindSettingsPrefab();
            if (settingsPrefab == null)
            {
                return;
            }

            GameObject configPageObj = UnityEngine.Object.Instantiate(settingsPrefab, MenuHolder.instance.transform);
            REPOTemplateProvider.ApplyGameFont(configPageObj);
            configPageObj.name = "Menu Page - REPOConomy Config";
            configPageObj.GetComponent<RectTransform>().localPosition = Vector3.zero;

            MenuPage configPage = configPageObj.GetComponent<MenuPage>();
            if (configPage != null)
            {
                if (configPage.menuHeader != null)
                {
                    configPage.menuHeader.text = "Config";
                    configPage.menuHeaderName = "Config";
                }

                MenuPageSettings settingsComp = configPageObj.GetComponent<MenuPageSettings>();
                if (settingsComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsComp);
                }

                MenuPageSettingsPage settingsPageComp = configPageObj.GetComponent<MenuPageSettingsPage>();
                if (settingsPageComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsPageComp);
                }

                StripNativeSettingsHandlers(configPageObj);

                if (configPage.menuHeader != null)
                {
                    configPage.menuHeader.text = "Config";
                    configPage.menuHeaderName = "Config";
                }

                configPage.menuPageIndex = (MenuPageIndex)(customPageIndexCounter--);

                MenuButton[] buttons = configPageObj.GetComponentsInChildren<MenuButton>(true);
                string[] configTexts = new string[]
                {
                    "Economy/Modifiers",
                    "Difficulty",
                    "Level/Shop",
                    "UI Settings",
                    "Back"
                };
                Action[] configActions = new Action[]
                {
                    () => OpenConfigCategoryPage(configPage, configPageObj, "EconomyModifiers"),
                    () => OpenConfigCategoryPage(configPage, configPageObj, "Difficulty"),
                    () => OpenConfigCategoryPage(configPage, configPageObj, "LevelShop"),
                    () => OpenConfigCategoryPage(configPage, configPageObj, "UI"),
                    () => CloseSubPage(configPage, configPageObj)
                };

                for (int i = 0; i < buttons.Length && i < configTexts.Length; i++)
                {
                    ConfigureSubPageButton(buttons[i], configTexts[i], configActions[i], configPage);
                }

                for (int i = configTexts.Length; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(false);
                }

                ReinitializePageElements(configPage, configPageObj);
                ShowPageOnTop(configPage, configPageObj);
            }
        }

        /// <summary>
        /// Builds one category's settings popup. From top to bottom: the bulk buttons, the search
        /// field, then the sectioned controls. The bulk reset closure, the toggle bindings and the
        /// search lists are created empty here and captured by reference, and
        /// BuildConfigCategoryControls fills them afterwards, so the buttons and search act on
        /// every control of the page. Unknown or empty categories show a popup instead.
        /// </summary>
        private void OpenConfigCategoryPage(MenuPage parentPage, GameObject parentObj, string category)
        {
            REPOConomyPlugin.Logger.LogInfo($"[Menu] Opening Config category: {category}");

            REPOUIFactory.CloseAllSettingsPages();

            if (!ConfigCategoryDefinitions.TryGetValue(category, out ConfigCategoryDefinition categoryDef))
            {
                MenuManager.instance.PagePopUp("Config", Color.yellow, "Unknown category: " + category, "OK");
                return;
            }

            List<ConfigEntryBase> categoryEntries = GetConfigEntriesForCategory(category, out List<string> orderedSections);
            if (categoryEntries.Count == 0)
            {
                MenuManager.instance.PagePopUp(
                    categoryDef.title,
                    Color.yellow,
                    "No settings found for this category.",
                    "OK"
                );
                return;
            }

            REPOPopupPage configSettingsPage = REPOUIFactory.CreatePopupPage(
                categoryDef.title,
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (configSettingsPage == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create config settings page!", "OK");
                return;
            }

            List<ToggleBinding> boolBindings = new List<ToggleBinding>();
            List<Action> resetActions = new List<Action>();
            List<SearchEntry> searchEntries = new List<SearchEntry>();
            Dictionary<string, List<REPOScrollViewElement>> sectionElements = new Dictionary<string, List<REPOScrollViewElement>>(StringComparer.OrdinalIgnoreCase);
            // Resetting here runs every per-entry reset closure, covering ints, floats, strings
            // and keys as well as bools. Disable All and Enable All reach only the bool toggles.
            AddBulkButtons(configSettingsPage, boolBindings, "Reset " + categoryDef.title, () =>
            {
                foreach (Action resetAction in resetActions)
                {
                    resetAction?.Invoke();
                }
            });
            AddSpacer(configSettingsPage, 2f);
            AddSearchField(configSettingsPage, "Search settings...", searchEntries, sectionElements);
            AddSpacer(configSettingsPage, 2f);
            BuildConfigCategoryControls(
                configSettingsPage,
                categoryEntries,
                orderedSections,
                boolBindings,
                resetActions,
                searchEntries,
                sectionElements);

            ShowPage(configSettingsPage);
        }

        /// <summary>
        /// Builds the Economy/Modifiers sub-page with the same clone-and-strip pattern. Its buttons
        /// open the enable and force toggle popups, and Back returns to the page underneath.
        /// </summary>
        private void OpenEconomyModifiersPage()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Economy/Modifiers page...");

            GameObject settingsPrefab = FindSettingsPrefab();
            if (settingsPrefab == null)
            {
                return;
            }

            GameObject ecoModPageObj = UnityEngine.Object.Instantiate(settingsPrefab, MenuHolder.instance.transform);
            REPOTemplateProvider.ApplyGameFont(ecoModPageObj);
            ecoModPageObj.name = "Menu Page - REPOConomy EconomyModifiers";
            ecoModPageObj.GetComponent<RectTransform>().localPosition = Vector3.zero;

            MenuPage ecoModPage = ecoModPageObj.GetComponent<MenuPage>();
            if (ecoModPage != null)
            {
                if (ecoModPage.menuHeader != null)
                {
                    ecoModPage.menuHeader.text = "Economy/Modifiers";
                    ecoModPage.menuHeaderName = "Economy/Modifiers";
                }

                MenuPageSettings settingsComp = ecoModPageObj.GetComponent<MenuPageSettings>();
                if (settingsComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsComp);
                }

                MenuPageSettingsPage settingsPageComp = ecoModPageObj.GetComponent<MenuPageSettingsPage>();
                if (settingsPageComp != null)
                {
                    UnityEngine.Object.DestroyImmediate(settingsPageComp);
                }

                StripNativeSettingsHandlers(ecoModPageObj);

                if (ecoModPage.menuHeader != null)
                {
                    ecoModPage.menuHeader.text = "Economy/Modifiers";
                    ecoModPage.menuHeaderName = "Economy/Modifiers";
                }

                ecoModPage.menuPageIndex = (MenuPageIndex)(customPageIndexCounter--);

                MenuButton[] buttons = ecoModPageObj.GetComponentsInChildren<MenuButton>(true);
                string[] ecoModTexts = new string[]
                {
                    "Economies",
                    "Modifiers",
                    "Force Economy",
                    "Force Modifiers",
                    "Back"
                };
                Action[] ecoModActions = new Action[]
                {
                    () => OpenEconomiesTogglePage(ecoModPage, ecoModPageObj),
                    () => OpenModifiersToggles(ecoModPage, ecoModPageObj),
                    () => OpenForceEconomyToggles(ecoModPage, ecoModPageObj),
                    () => OpenForceModifiersToggles(ecoModPage, ecoModPageObj),
                    () => CloseSubPage(ecoModPage, ecoModPageObj)
                };

                for (int i = 0; i < buttons.Length && i < ecoModTexts.Length; i++)
                {
                    ConfigureSubPageButton(buttons[i], ecoModTexts[i], ecoModActions[i], ecoModPage);
                }

                for (int i = ecoModTexts.Length; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(false);
                }

                ReinitializePageElements(ecoModPage, ecoModPageObj);
                ShowPageOnTop(ecoModPage, ecoModPageObj);
            }
        }

        /// <summary>
        /// Lists an enable toggle for every registered economy, with up to two sections (Vanilla
        /// and Shop) that the search can hide separately. Each toggle writes its config entry and
        /// logs the change. The page opens only when at least one of the two maps has entries.
        /// </summary>
        private void OpenEconomiesTogglePage(MenuPage parentPage, GameObject parentObj)
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Economies toggles...");
            REPOUIFactory.CloseAllSettingsPages();

            var ecos = REPOConfig.EconomyEnables;
            var shopEcos = REPOConfig.ShopEconomyEnables;
            bool hasEconomies = ecos != null && ecos.Count > 0;
            bool hasShopEconomies = shopEcos != null && shopEcos.Count > 0;

            if (!hasEconomies && !hasShopEconomies)
            {
                MenuManager.instance.PagePopUp("Economies", Color.yellow, "No economies registered yet!\n\nPlay a level first to register economies.", "OK");
                return;
            }

            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                "Economies",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page!", "OK");
                return;
            }

            List<ToggleBinding> boolBindings = new List<ToggleBinding>();
            List<SearchEntry> searchEntries = new List<SearchEntry>();
            Dictionary<string, List<REPOScrollViewElement>> sectionElements = new Dictionary<string, List<REPOScrollViewElement>>(StringComparer.OrdinalIgnoreCase);
            AddBulkButtons(page, boolBindings, "Reset Economies");
            AddSpacer(page, 2f);
            AddSearchField(page, "Search economies...", searchEntries, sectionElements);
            AddSpacer(page, 4f);

            if (hasEconomies)
            {
                REPOLabel vanillaLabel = AddLabelElement(page, "Vanilla Economy", 20f);
                REPOScrollViewElement spacerTop = AddSpacer(page, 5f);
                AddSectionElements(
                    sectionElements,
                    "Vanilla Economy",
                    vanillaLabel?.GetComponent<REPOScrollViewElement>(),
                    spacerTop);
                foreach (var kvp in ecos)
                {
                    string economyName = kvp.Key;
                    ConfigEntry<bool> configEntry = kvp.Value;
                    var toggle = AddToggle(page, economyName, configEntry.Value, (bool newValue) =>
                    {
                        configEntry.Value = newValue;
                        REPOConomyPlugin.Logger.LogInfo($"[Menu] Economy '{economyName}' set to {newValue}");
                    });
                    AddBinding(boolBindings, configEntry, toggle);
                    RegisterSearchEntry(searchEntries, "Vanilla Economy", economyName, toggle?.rectTransform);
                }
            }

            if (hasShopEconomies)
            {
                // The 10-unit spacer above the Shop header is grouped with that section, so it
                // disappears with the header when no shop toggle matches the search.
                REPOScrollViewElement spacerTop = AddSpacer(page, 10f);
                REPOLabel shopLabel = AddLabelElement(page, "Shop Economy", 20f);
                REPOScrollViewElement spacerMid = AddSpacer(page, 5f);
                AddSectionElements(
                    sectionElements,
                    "Shop Economy",
                    spacerTop,
                    shopLabel?.GetComponent<REPOScrollViewElement>(),
                    spacerMid);
                foreach (var kvp in shopEcos)
                {
                    string shopEcoName = kvp.Key;
                    ConfigEntry<bool> configEntry = kvp.Value;
                    var toggle = AddToggle(page, shopEcoName, configEntry.Value, (bool newValue) =>
                    {
                        configEntry.Value = newValue;
                        REPOConomyPlugin.Logger.LogInfo($"[Menu] Shop Economy '{shopEcoName}' set to {newValue}");
                    });
                    AddBinding(boolBindings, configEntry, toggle);
                    RegisterSearchEntry(searchEntries, "Shop Economy", shopEcoName, toggle?.rectTransform);
                }
            }

            ShowPage(page);
        }

        /// <summary>
        /// Lists an enable toggle for every registered modifier. No section groups are passed, so
        /// the search filters only the toggles and the "Modifiers" header always stays visible.
        /// </summary>
        private void OpenModifiersToggles(MenuPage parentPage, GameObject parentObj)
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Modifiers toggles...");
            REPOUIFactory.CloseAllSettingsPages();

            var mods = REPOConfig.ModifierEnables;
            if (mods == null || mods.Count == 0)
            {
                MenuManager.instance.PagePopUp("Modifiers", Color.yellow, "No modifiers registered yet!\n\nPlay a level first.", "OK");
                return;
            }

            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                "Modifiers",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page!", "OK");
                return;
            }

            List<ToggleBinding> boolBindings = new List<ToggleBinding>();
            List<SearchEntry> searchEntries = new List<SearchEntry>();
            AddBulkButtons(page, boolBindings, "Reset Modifiers");
            AddSpacer(page, 2f);
            AddSearchField(page, "Search modifiers...", searchEntries);
            AddSpacer(page, 4f);
            AddLabel(page, "Modifiers", 20f);
            AddSpacer(page, 5f);

            foreach (var kvp in mods)
            {
                string modifierName = kvp.Key;
                ConfigEntry<bool> configEntry = kvp.Value;
                var toggle = AddToggle(page, modifierName, configEntry.Value, (bool newValue) =>
                {
                    configEntry.Value = newValue;
                    REPOConomyPlugin.Logger.LogInfo($"[Menu] Modifier '{modifierName}' set to {newValue}");
                });
                AddBinding(boolBindings, configEntry, toggle);
                RegisterSearchEntry(searchEntries, null, modifierName, toggle?.rectTransform);
            }

            ShowPage(page);
        }

        /// <summary>
        /// Mirrors the economies page, but each toggle edits a force entry fetched or created for
        /// the same key, for vanilla and shop economies alike. Keys for which no force entry is
        /// returned are left out.
        /// </summary>
        private void OpenForceEconomyToggles(MenuPage parentPage, GameObject parentObj)
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Force Economy toggles...");
            REPOUIFactory.CloseAllSettingsPages();

            var ecos = REPOConfig.EconomyEnables;
            var shopEcos = REPOConfig.ShopEconomyEnables;
            bool hasEcos = ecos != null && ecos.Count > 0;
            bool hasShopEcos = shopEcos != null && shopEcos.Count > 0;

            if (!hasEcos && !hasShopEcos)
            {
                MenuManager.instance.PagePopUp("Force Economy", Color.yellow, "No economies registered yet!\n\nPlay a level first.", "OK");
                return;
            }

            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                "Force Economy",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page!", "OK");
                return;
            }

            List<ToggleBinding> boolBindings = new List<ToggleBinding>();
            List<SearchEntry> searchEntries = new List<SearchEntry>();
            Dictionary<string, List<REPOScrollViewElement>> sectionElements = new Dictionary<string, List<REPOScrollViewElement>>(StringComparer.OrdinalIgnoreCase);
            AddBulkButtons(page, boolBindings, "Reset Force Economy");
            AddSpacer(page, 2f);
            AddLabel(page, "Enable to force spawn economies", 20f);
            AddSpacer(page, 5f);
            AddSearchField(page, "Search economies...", searchEntries, sectionElements);
            AddSpacer(page, 4f);

            if (hasEcos)
            {
                REPOLabel vanillaLabel = AddLabelElement(page, "Vanilla Economy", 20f);
                REPOScrollViewElement spacerTop = AddSpacer(page, 5f);
                AddSectionElements(
                    sectionElements,
                    "Vanilla Economy",
                    vanillaLabel?.GetComponent<REPOScrollViewElement>(),
                    spacerTop);
                foreach (var kvp in ecos)
                {
                    string ecoName = kvp.Key;
                    ConfigEntry<bool> forceEntry = REPOConfig.GetOrCreateForceEconomyEntry(ecoName);
                    if (forceEntry != null)
                    {
                        var toggle = AddToggle(page, ecoName, forceEntry.Value, (bool newValue) =>
                        {
                            forceEntry.Value = newValue;
                            REPOConomyPlugin.Logger.LogInfo($"[Force] Economy '{ecoName}' force = {newValue}");
                        });
                        AddBinding(boolBindings, forceEntry, toggle);
                        RegisterSearchEntry(searchEntries, "Vanilla Economy", ecoName, toggle?.rectTransform);
                    }
                }
            }

            if (hasShopEcos)
            {
                REPOScrollViewElement spacerTop = AddSpacer(page, 10f);
                REPOLabel shopLabel = AddLabelElement(page, "Shop Economy", 20f);
                REPOScrollViewElement spacerMid = AddSpacer(page, 5f);
                AddSectionElements(
                    sectionElements,
                    "Shop Economy",
                    spacerTop,
                    shopLabel?.GetComponent<REPOScrollViewElement>(),
                    spacerMid);
                foreach (var kvp in shopEcos)
                {
                    string shopEcoName = kvp.Key;
                    ConfigEntry<bool> forceEntry = REPOConfig.GetOrCreateForceEconomyEntry(shopEcoName);
                    if (forceEntry != null)
                    {
                        var toggle = AddToggle(page, shopEcoName, forceEntry.Value, (bool newValue) =>
                        {
                            forceEntry.Value = newValue;
                            REPOConomyPlugin.Logger.LogInfo($"[Force] Shop Economy '{shopEcoName}' force = {newValue}");
                        });
                        AddBinding(boolBindings, forceEntry, toggle);
                        RegisterSearchEntry(searchEntries, "Shop Economy", shopEcoName, toggle?.rectTransform);
                    }
                }
            }

            ShowPage(page);
        }

        /// <summary>
        /// Mirrors the modifiers page with force entries, skipping the ids listed in
        /// ForceModifiersHiddenIds.
        /// </summary>
        private void OpenForceModifiersToggles(MenuPage parentPage, GameObject parentObj)
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] Opening Force Modifiers toggles...");
            REPOUIFactory.CloseAllSettingsPages();

            var mods = REPOConfig.ModifierEnables;
            if (mods == null || mods.Count == 0)
            {
                MenuManager.instance.PagePopUp("Force Modifiers", Color.yellow, "No modifiers registered yet!\n\nPlay a level first.", "OK");
                return;
            }

            REPOPopupPage page = REPOUIFactory.CreatePopupPage(
                "Force Modifiers",
                spacing: CompactPopupSpacing,
                maskOffset: new Vector2(40f, 0f)
            );
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Error", Color.red, "Failed to create settings page!", "OK");
                return;
            }

            List<ToggleBinding> boolBindings = new List<ToggleBinding>();
            List<SearchEntry> searchEntries = new List<SearchEntry>();
            AddBulkButtons(page, boolBindings, "Reset Force Modifiers");
            AddSpacer(page, 2f);
            AddLabel(page, "Enable to force spawn modifiers", 20f);
            AddSpacer(page, 5f);
            AddSearchField(page, "Search modifiers...", searchEntries);
            AddSpacer(page, 4f);

            foreach (var kvp in mods)
            {
                string modName = kvp.Key;
                if (ShouldHideFromForceModifiers(modName))
                {
                    continue;
                }

                ConfigEntry<bool> forceEntry = REPOConfig.GetOrCreateForceModifierEntry(modName);
                if (forceEntry != null)
                {
                    var toggle = AddToggle(page, modName, forceEntry.Value, (bool newValue) =>
                    {
                        forceEntry.Value = newValue;
                        REPOConomyPlugin.Logger.LogInfo($"[Force] Modifier '{modName}' force = {newValue}");
                    });
                    AddBinding(boolBindings, forceEntry, toggle);
                    RegisterSearchEntry(searchEntries, null, modName, toggle?.rectTransform);
                }
            }

            ShowPage(page);
        }

        /// <summary>
        /// Rewires a button on a cloned sub-page. It sets text in every child text, removes
        /// localization hooks and the popup component, points the button's reflected parent page at
        /// the sub-page, and replaces the click event, which also drops listeners serialized on the
        /// prefab. Finally it sizes the button to its text.
        /// </summary>
        private void ConfigureSubPageButton(MenuButton button, string text, Action onClick, MenuPage parentPage)
        {
            if (button == null)
            {
                return;
            }

            // Set text
            button.buttonTextString = text;

            // Remove localization events
            var locEvents = button.GetComponentsInChildren<LocalizationChangedEvent>(true);
            foreach (var le in locEvents)
            {
                UnityEngine.Object.DestroyImmediate(le);
            }

            // Update ALL text components directly
            TextMeshProUGUI tmp = buttonTextField?.GetValue(button) as TextMeshProUGUI;
            if (tmp != null)
            {
                tmp.text = text;
            }

            var allTexts = button.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var t in allTexts)
            {
                t.text = text;
                t.enableWordWrapping = false;
                t.overflowMode = TMPro.TextOverflowModes.Overflow;
            }

            button.gameObject.name = $"Menu Button - {text}";

            // Remove popup component
            var popUp = button.GetComponent<MenuButtonPopUp>();
            if (popUp != null)
            {
                UnityEngine.Object.DestroyImmediate(popUp);
            }

            buttonPopUpField?.SetValue(button, null);
            buttonParentPageField?.SetValue(button, parentPage);

            // Setup click handler
            var ub = button.GetComponent<UnityEngine.UI.Button>();
            if (ub != null)
            {
                ub.onClick.RemoveAllListeners();
                ub.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                ub.onClick.AddListener(() =>
                {
                    REPOConomyPlugin.Logger.LogInfo($"[Menu] Sub-button clicked: {text}");
                    onClick?.Invoke();
                });
            }

            ResizeMenuButtonToText(button, button.GetComponentInChildren<TextMeshProUGUI>(), text);
        }

        /// <summary>
        /// Same rebuild as ReinitializeSelectableElements, but for any given page. Every sub-page's
        /// element ids use the "repo_stats_" prefix whatever the page is.
        /// </summary>
        private void ReinitializePageElements(MenuPage page, GameObject pageObj)
        {
            IList selectableElements = selectableElementsField?.GetValue(page) as IList;
            if (selectableElements != null)
            {
                selectableElements.Clear();
            }

            var selectables = pageObj.GetComponentsInChildren<MenuSelectableElement>(true);
            int id = 0;
            foreach (var sel in selectables)
            {
                string elementId = $"repo_stats_{id}_{UnityEngine.Random.Range(1000, 9999)}";
                ReflBridge.SetValue(menuIdField, sel, elementId);
                selectableParentPageField?.SetValue(sel, page);
                ReflBridge.SetValue(selectableRectTransformField, sel, sel.GetComponent<RectTransform>());

                var scrollBox = sel.GetComponentInParent<MenuScrollBox>();
                selectableIsInScrollBoxField?.SetValue(sel, scrollBox != null);
                selectableMenuScrollBoxField?.SetValue(sel, scrollBox);

                if (selectableElements != null)
                {
                    selectableElements.Add(sel);
                }
                id++;
            }

            var buttons = pageObj.GetComponentsInChildren<MenuButton>(true);
            foreach (var btn in buttons)
            {
                RebindMenuButton(btn, page);
            }

            RegisterMenuButtonsWithManager(pageObj, page);
        }

        /// <summary>
        /// Points a button's reflected references at its own page, its rect, its selectable element
        /// (taken from a child when the button has none), and its nearest scroll box and
        /// ScrollRect. This keeps a cloned button bound to the clone it lives in.
        /// </summary>
        private static void RebindMenuButton(MenuButton button, MenuPage page)
        {
            if (button == null)
            {
                return;
            }

            RectTransform rt = button.GetComponent<RectTransform>();
            MenuSelectableElement selectableElement = button.GetComponent<MenuSelectableElement>();
            if (selectableElement == null)
            {
                selectableElement = button.GetComponentInChildren<MenuSelectableElement>(true);
            }

            button.rectTransformSelection = rt;
            buttonParentPageField?.SetValue(button, page);
            ReflBridge.SetValue(buttonRectTransformField, button, rt);
            ReflBridge.SetValue(buttonMenuSelectableElementField, button, selectableElement);
            buttonMenuScrollBoxField?.SetValue(button, button.GetComponentInParent<MenuScrollBox>());
            buttonScrollRectField?.SetValue(button, button.GetComponentInParent<ScrollRect>());
        }

        /// <summary>
        /// Rebinds each button of the page and adds it to MenuManager's button list once. Buttons
        /// already present are not added again.
        /// </summary>
        private static void RegisterMenuButtonsWithManager(GameObject pageObj, MenuPage page)
        {
            if (MenuManager.instance == null || pageObj == null)
            {
                return;
            }

            var allMenuButtons = allMenuButtonsField?.GetValue(MenuManager.instance) as List<MenuButton>;
            if (allMenuButtons == null)
            {
                return;
            }

            foreach (var button in pageObj.GetComponentsInChildren<MenuButton>(true))
            {
                if (button == null)
                {
                    continue;
                }

                RebindMenuButton(button, page);
                if (!allMenuButtons.Contains(button))
                {
                    allMenuButtons.Add(button);
                }
            }
        }

        /// <summary>
        /// Removes every occurrence of the page's buttons from MenuManager's list, looping until
        /// Remove returns false, so that duplicates are removed too. Closing code calls this before
        /// the page object is destroyed.
        /// </summary>
        private static void UnregisterMenuButtonsFromManager(GameObject pageObj)
        {
            if (MenuManager.instance == null || pageObj == null)
            {
                return;
            }

            var allMenuButtons = allMenuButtonsField?.GetValue(MenuManager.instance) as List<MenuButton>;
            if (allMenuButtons == null)
            {
                return;
            }

            foreach (var button in pageObj.GetComponentsInChildren<MenuButton>(true))
            {
                if (button == null)
                {
                    continue;
                }

                // Empty loop body: List.Remove removes only the first match per call.
                while (allMenuButtons.Remove(button)) { }
            }
        }

        /// <summary>
        /// Pushes a page onto the game's menu stack. The current page is parked as inactive, the
        /// new page is moved last among its siblings so it draws above the others, reset in place,
        /// set to Opening, added to MenuManager with its LateStart coroutine started, and made
        /// current. The previous page is stored in pageUnderThisPage, which CloseSubPage and
        /// CloseMenu read to return to it.
        /// </summary>
        private void ShowPageOnTop(MenuPage page, GameObject pageObj)
        {
            MenuPage currentPage = currentMenuPageField?.GetValue(MenuManager.instance) as MenuPage;
            if (currentPage != null)
            {
                pageInactiveAddMethod?.Invoke(MenuManager.instance, new object[] { currentPage });
                currentPage.PageStateSet(MenuPage.PageState.Inactive);
            }

            pageObj.transform.SetAsLastSibling();
            page.enabled = true;

            RectTransform pageRect = pageObj.GetComponent<RectTransform>();
            if (pageRect != null)
            {
                pageRect.localPosition = Vector3.zero;
                pageRect.localScale = Vector3.one;
            }

            page.PageStateSet(MenuPage.PageState.Opening);
            MenuManager.instance.PageAdd(page);
            if (lateStartMethod != null)
            {
                System.Collections.IEnumerator enumerator = lateStartMethod.Invoke(page, null) as System.Collections.IEnumerator;
                if (enumerator != null)
                {
                    page.StartCoroutine(enumerator);
                }
            }
            addedPageOnTopField?.SetValue(page, false);
            MenuManager.instance.PageSetCurrent(page.menuPageIndex, page);
            pageIsOnTopField?.SetValue(page, true);
            pageUnderThisPageField?.SetValue(page, currentPage);

            REPOConomyPlugin.Logger.LogInfo($"[Menu] Page opened: {page.menuPageIndex}");
        }

        /// <summary>
        /// Pops a sub-page. It closes popups, unregisters the page's buttons, marks the page
        /// Closing, makes the page underneath current and reactivates it if it is still Inactive.
        /// The GameObject is destroyed after a 0.5-second delay.
        /// </summary>
        private void CloseSubPage(MenuPage page, GameObject pageObj)
        {
            REPOUIFactory.CloseAllSettingsPages();
            UnregisterMenuButtonsFromManager(pageObj);
            page.PageStateSet(MenuPage.PageState.Closing);

            MenuPage under = pageUnderThisPageField?.GetValue(page) as MenuPage;
            if (under != null)
            {
                MenuManager.instance.PageSetCurrent(under.menuPageIndex, under);

                try
                {
                    // The state field is looked up on each close rather than cached, and any
                    // reflection error only skips the reactivation.
                    FieldInfo currentPageStateField = AccessTools.Field(typeof(MenuPage), "currentPageState");
                    if (currentPageStateField != null)
                    {
                        object currentState = currentPageStateField.GetValue(under);
                        if (currentState is MenuPage.PageState state && state == MenuPage.PageState.Inactive)
                        {
                            under.PageStateSet(MenuPage.PageState.Activating);
                        }
                    }
                }
                catch { }
            }

            UnityEngine.Object.Destroy(pageObj, 0.5f);
            REPOConomyPlugin.Logger.LogInfo("[Menu] Page closed");
        }

        /// <summary>
        /// Finds the prefab that every clone is made from. The template provider's page named "Menu
        /// Page Settings" comes first. Otherwise MenuManager's page list is searched for the
        /// Settings index. Returns null when neither has it, and callers then do nothing.
        /// </summary>
        private GameObject FindSettingsPrefab()
        {
            GameObject template = REPOTemplateProvider.GetPage("Menu Page Settings");
            if (template != null)
            {
                return template;
            }

            if (MenuManager.instance == null)
            {
                return null;
            }

            foreach (var pair in MenuManager.instance.menuPages)
            {
                if (pair.menuPageIndex == MenuPageIndex.Settings && pair.menuPage != null)
                {
                    return pair.menuPage;
                }
            }

            return null;
        }

        /// <summary>
        /// Tears down the root menu. It closes popups and any pages MenuManager added on top (a
        /// failure there is only logged), unregisters the root's buttons, marks it Closing and
        /// reactivates the page underneath. That page is restored through PageSetCurrent and also
        /// written directly into MenuManager's current-page fields. References are cleared even
        /// when no page was open.
        /// </summary>
        public void CloseMenu()
        {
            REPOConomyPlugin.Logger.LogInfo("[Menu] CloseMenu() called");

            if (repoMenuPage != null)
            {
                // Close popup windows first.
                REPOUIFactory.CloseAllSettingsPages();

                // Let MenuManager tear down added-on-top pages.
                if (MenuManager.instance != null)
                {
                    try
                    {
                        MenuManager.instance.PageCloseAllAddedOnTop();
                    }
                    catch (Exception ex)
                    {
                        REPOConomyPlugin.Logger.LogWarning($"[Menu] PageCloseAllAddedOnTop failed: {ex.Message}");
                    }
                }

                UnregisterMenuButtonsFromManager(repoMenuPageObject);
                repoMenuPage.PageStateSet(MenuPage.PageState.Closing);

                MenuPage under = pageUnderThisPageField?.GetValue(repoMenuPage) as MenuPage;
                if (under != null)
                {
                    under.PageStateSet(MenuPage.PageState.Activating);
                    MenuManager.instance?.PageSetCurrent(under.menuPageIndex, under);
                    if (currentMenuPageField != null)
                    {
                        currentMenuPageField.SetValue(MenuManager.instance, under);
                    }
                    if (currentMenuPageIndexField != null)
                    {
                        currentMenuPageIndexField.SetValue(MenuManager.instance, under.menuPageIndex);
                    }
                    REPOConomyPlugin.Logger.LogInfo($"[Menu] Restored page: {under.menuPageIndex}");
                }
            }

            isOpen = false;
            repoMenuPage = null;
            repoMenuPageObject = null;
            REPOConomyPlugin.Logger.LogInfo("[Menu] Menu closed");
        }
    }
}
