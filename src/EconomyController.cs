/*
 * Drives an IMGUI overlay that reports the mod's economy state. It has three parts: a main panel
 * in levels and the lobby, a timed shop-economy panel, and a black-market hint in the shop. Update
 * tracks scene changes, the toggle hotkey, display timers, fade targets and scroll position. OnGUI
 * then reads those fields on each GUI pass and draws with textures built once in Awake. The main
 * panel's body is a scroll view: CalculateActualContentHeight estimates its height, then the
 * Draw*Section methods lay it out top to bottom, each taking a running y offset and returning the
 * next. Text is chosen as Korean, Russian or English from the UI language setting.
 */
using BepInEx;
using HarmonyLib;
using REPOConomyPlus;
using REPOConomyMod.Menu;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOConomyMod
{
    /// <summary>
    /// Awake stores the component in Instance so other code can call ShowGUI or ShowShopEconomyGUI;
    /// a later instance replaces the stored reference.
    /// </summary>
    public class EconomyController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; the null! initializer only silences nullable warnings, so reading it
        /// before any Awake has run yields null.
        /// </summary>
        public static EconomyController Instance = null!;
        /// <summary>
        /// Starts true so the first Level or Lobby visit resets the economy; afterwards it is set
        /// again only on entering a Level, and the same Update consumes it.
        /// </summary>
        bool economyResetPending = true;
        /// <summary>
        /// Seconds left before the main panel hides itself; it counts down only while the panel is
        /// shown and an economy exists or the scene is the lobby.
        /// </summary>
        float displayTimer = 20f;
        /// <summary>
        /// Cleared on every entry into a Level; nothing in this class sets it to true.
        /// </summary>
        public static bool UIShownOnce = false;
        /// <summary>
        /// When true, a Level shows event chances instead of active events, and the header text,
        /// the height estimate and the body all follow this flag together.
        /// </summary>
        public static bool ShowChancesInLevel = false;

        /// <summary>
        /// Scene label seen by the previous Update, compared each frame to detect transitions;
        /// starting empty makes the first real scene count as a change.
        /// </summary>
        private string lastSceneType = "";
        private bool showGUI = false;
        /// <summary>
        /// Seconds left on the shop panel; it also drives that panel's fade, in over the first two
        /// seconds and out over the last two.
        /// </summary>
        private float shopDisplayTimer = 15f;
        private bool showShopGUI = false;
        /// <summary>
        /// Per-visit latches: set once the shop panel or black-market hint has been shown, cleared
        /// when the run leaves the shop for a Level or the Lobby.
        /// </summary>
        public static bool ShopEconomyUIShownOnce = false;
        public static bool BlackMarketHintShownOnce = false;

        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Arrow keys scroll at this many pixels per second; auto-scroll waits autoScrollDelay idle
        /// seconds, then moves autoScrollSpeed pixels per second.
        /// </summary>
        private float scrollSpeed = 100f;
        private float autoScrollDelay = 1.5f;
        private float autoScrollSpeed = 30f;
        private float autoScrollTimer = 0f;
        private bool autoScrollActive = false;
        /// <summary>
        /// Written during OnGUI by DrawContentSection and read by the next Update, so the scroll
        /// limits always come from the most recent layout pass.
        /// </summary>
        private float cachedContentHeight = 0f;
        private float cachedScrollableHeight = 0f;

        /// <summary>
        /// fadeAlpha eases toward targetFadeAlpha and scales every alpha in the main panel;
        /// bmFadeAlpha does the same for the black-market hint, starting hidden.
        /// </summary>
        private float fadeAlpha = 1f;
        private float bmFadeAlpha = 0f;
        private float targetFadeAlpha = 1f;
        /// <summary>
        /// Oscillates between 0.4 and 1.0 (0.7 plus or minus 0.3) to animate the glow size and the
        /// header separator.
        /// </summary>
        private float glowPulse = 0f;
        /// <summary>
        /// Built once in Awake and tinted at draw time by GUI.color, which multiplies into their
        /// pixel colors.
        /// </summary>
        private Texture2D? bgTexture;
        private Texture2D? gradientTexture;
        private Texture2D? glowTexture;
        private Texture2D? separatorTexture;
        private GUIStyle? noScrollbarStyle;

        /// <summary>
        /// Publishes the singleton and builds the textures before any OnGUI call draws with them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            InitializeTextures();
            InitializeStyles();
        }

        private void InitializeStyles()
        {
            noScrollbarStyle = new GUIStyle();
        }

        private void InitializeTextures()
        {
            // Solid 2x2 fills that are stretched over rectangles; because GUI.color multiplies
            // into bgTexture's dark fill, every tint drawn with it comes out darkened.
            bgTexture = MakeTexture(2, 2, new Color(0.05f, 0.05f, 0.08f, 0.95f));
            gradientTexture = MakeGradientTexture();
            glowTexture = MakeGlowTexture();
            separatorTexture = MakeTexture(2, 2, new Color(0.3f, 0.6f, 1f, 0.3f));
        }

        /// <summary>
        /// Fills every pixel with one color and uploads it with Apply; without Apply the SetPixels
        /// changes would stay CPU-side and not be drawn.
        /// </summary>
        private Texture2D MakeTexture(int width, int height, Color col)
        {
            var pix = new Color[width * height];
            for (int i = 0; i < pix.Length; i++) pix[i] = col;
            var result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Builds a 1x256 vertical ramp where row y gets Lerp(start, end, y/256). Row 0 is the
        /// bluish start color and row 255 is 255/256 of the way to the dark end. Stretched over the
        /// panel, it gives a smooth vertical gradient.
        /// </summary>
        private Texture2D MakeGradientTexture()
        {
            int height = 256;
            var tex = new Texture2D(1, height);
            for (int y = 0; y < height; y++)
            {
                float t = (float)y / height;
                Color col = Color.Lerp(new Color(0.1f, 0.15f, 0.25f, 0.9f), new Color(0.05f, 0.05f, 0.08f, 0.95f), t);
                tex.SetPixel(0, y, col);
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds a 64x64 radial falloff. Each pixel's distance from the center is divided by the
        /// 32-pixel radius, and alpha is (1 - dist) * 0.5, floored at zero. The center gets about
        /// 0.5, a pixel 16 px out gets 0.25, and corners past the radius are fully transparent.
        /// </summary>
        private Texture2D MakeGlowTexture()
        {
            int size = 64;
            var tex = new Texture2D(size, size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - size / 2f) / (size / 2f);
                    float dy = (y - size / 2f) / (size / 2f);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Max(0, 1f - dist) * 0.5f;
                    tex.SetPixel(x, y, new Color(0.3f, 0.6f, 1f, alpha));
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Runs once per frame, in this order: eases fades, handles the hotkey, reacts to scene
        /// changes, fires one-shot shop displays and the economy reset, then runs the panel timers
        /// and scrolling. Scene-change handling must come before the reset check, so that entering
        /// a Level sets and consumes economyResetPending in the same frame.
        /// </summary>
        void Update()
        {
            // Exponential ease: each frame closes deltaTime*8 of the remaining gap, about 13% at
            // 60 fps. After half a second roughly 1.4% of the gap remains.
            fadeAlpha = Mathf.Lerp(fadeAlpha, targetFadeAlpha, Time.deltaTime * 8f);
            // The hint fades in only while the black-market manager reports it visible and the run
            // is in the shop; everywhere else its target is 0.
            float targetBmAlpha = REPOBlackMarketManager.IsShopHintVisible() && SemiFunc.RunIsShop() ? 1f : 0f;
            bmFadeAlpha = Mathf.Lerp(bmFadeAlpha, targetBmAlpha, Time.deltaTime * 8f);
            glowPulse = Mathf.Sin(Time.time * 2f) * 0.3f + 0.7f;

            string currentScene = GetCurrentSceneType();

            // The hotkey is ignored while the native menu handles the UI. In the shop it flips the
            // shop panel, restarting its 15 s timer only when opening. Elsewhere it flips the main
            // panel and resets timer, scroll and auto-scroll, whether opening or closing.
            if (Input.GetKeyDown(REPOConfig.UIToggleHotkey.Value) && !REPOInGameEconomyMenu.UseNativeMenu)
            {
                if (currentScene == "Shop")
                {
                    showShopGUI = !showShopGUI;
                    if (showShopGUI) shopDisplayTimer = 15f;
                }
                else
                {
                    showGUI = !showGUI;
                    targetFadeAlpha = showGUI ? 1f : 0f;
                    displayTimer = 20f;
                    scrollPosition = Vector2.zero;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;
                }
            }

            // previousScene keeps the old label, because lastSceneType is overwritten next and the
            // Shop checks below still need the old value.
            string previousScene = lastSceneType;
            if (currentScene != lastSceneType)
            {
                lastSceneType = currentScene;

                // Entering a Level re-arms the economy reset and hides the main panel until
                // something calls ShowGUI or ResetGUI. Arriving from the Shop also clears the
                // per-visit shop latches, so the next shop visit shows its panel and hint again.
                if (currentScene == "Level")
                {
                    economyResetPending = true;
                    EconomyController.UIShownOnce = false;
                    showGUI = false;
                    targetFadeAlpha = 0f;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;

                    if (previousScene == "Shop")
                    {
                        showShopGUI = false;
                        ShopEconomyUIShownOnce = false;
                        BlackMarketHintShownOnce = false;
                    }
                }
                else if (currentScene == "Lobby")
                {
                    // Any exception from seed generation is discarded so the rest of this
                    // transition and this Update still run.
                    try { REPOSeedManager.GenerateLobbySeed(); } catch { }

                    if (previousScene == "Shop")
                    {
                        showShopGUI = false;
                        ShopEconomyUIShownOnce = false;
                        BlackMarketHintShownOnce = false;
                    }
                }
                else if (currentScene == "Shop")
                {
                    // In the shop only the shop panel and hint are drawn, so the main panel is
                    // closed and its auto-scroll state cleared.
                    showGUI = false;
                    targetFadeAlpha = 0f;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;
                }
            }

            // In the shop the panel shows once its economy is known (rolled by the host or received
            // by a client; ShopInitialize clears the flags after it resets that economy), and the
            // black-market hint once per visit while the black market is on.
            if (currentScene == "Shop")
            {
                if (!ShopEconomyUIShownOnce && REPOConomyPlugin.HasShopEconomy) { ShowShopEconomyGUI(); ShopEconomyUIShownOnce = true; }
                if (!BlackMarketHintShownOnce && REPOConfig.EnableBlackMarketShop.Value) { REPOBlackMarketManager.ShowShopHint(); BlackMarketHintShownOnce = true; }
            }

            // Runs at most once per pending flag; because entering a Level sets the flag above,
            // the reset happens in the first frame of every Level.
            if (economyResetPending && (currentScene == "Level" || currentScene == "Lobby"))
            {
                REPOConomyPlugin.ResetEconomy();
                economyResetPending = false;
            }

            // The main panel's timer and scrolling run only when there is something to show: an
            // economy, or the lobby's chance view.
            if (showGUI && (REPOConomyPlugin.HasEconomy || currentScene == "Lobby"))
            {
                // After 20 s the panel closes itself; the hotkey, ResetGUI or ShowGUI restart the
                // countdown.
                displayTimer -= Time.deltaTime;
                if (displayTimer <= 0f)
                {
                    showGUI = false;
                    targetFadeAlpha = 0f;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;
                }


                bool manuallyScrolling = false;
                // Scroll range from the last layout pass. For example, 700 px of content in a 370
                // px view gives 330; content shorter than the view gives 0, so the view stays at
                // the top.
                float maxScroll = Mathf.Max(0, cachedContentHeight - cachedScrollableHeight);


                // Held arrow keys move 100 px/s, clamped to [0, maxScroll], and cancel
                // auto-scroll, which restarts its 1.5 s idle delay.
                if (Input.GetKey(KeyCode.DownArrow))
                {
                    scrollPosition.y += scrollSpeed * Time.deltaTime;
                    scrollPosition.y = Mathf.Min(scrollPosition.y, maxScroll);
                    manuallyScrolling = true;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;
                }
                if (Input.GetKey(KeyCode.UpArrow))
                {
                    scrollPosition.y -= scrollSpeed * Time.deltaTime;
                    scrollPosition.y = Mathf.Max(0, scrollPosition.y);
                    manuallyScrolling = true;
                    autoScrollTimer = 0f;
                    autoScrollActive = false;
                }


                // With no arrow held, 1.5 s of idle time starts auto-scroll at 30 px/s. On
                // reaching maxScroll it switches off, but the timer is still past the delay, so it
                // re-arms next frame. The view therefore stays pinned at the bottom until an arrow
                // key resets the timer.
                if (!manuallyScrolling)
                {
                    if (!autoScrollActive)
                    {
                        autoScrollTimer += Time.deltaTime;
                        if (autoScrollTimer >= autoScrollDelay)
                        {
                            autoScrollActive = true;
                        }
                    }
                    else
                    {
                        scrollPosition.y += autoScrollSpeed * Time.deltaTime;
                        scrollPosition.y = Mathf.Min(scrollPosition.y, maxScroll);

                        if (scrollPosition.y >= maxScroll)
                        {
                            autoScrollActive = false;
                        }
                    }
                }
            }

            // The shop panel counts down from 15 s only once a shop economy exists, then closes
            // itself.
            if (showShopGUI && REPOConomyPlugin.HasShopEconomy)
            {
                shopDisplayTimer -= Time.deltaTime;
                if (shopDisplayTimer <= 0f)
                    showShopGUI = false;
            }
        }

        /// <summary>
        /// Maps run state to a label by testing Level, then Lobby, then Shop; anything else is
        /// Other, which gets neither panel.
        /// </summary>
        private string GetCurrentSceneType()
        {
            if (SemiFunc.RunIsLevel()) return "Level";
            if (SemiFunc.RunIsLobby()) return "Lobby";
            if (SemiFunc.RunIsShop()) return "Shop";
            return "Other";
        }

        /// <summary>
        /// Opens the main panel from a clean state: full fade target, 20 s timer, scroll at the top
        /// and auto-scroll idle.
        /// </summary>
        public void ResetGUI()
        {
            showGUI = true;
            targetFadeAlpha = 1f;
            displayTimer = 20f;
            scrollPosition = Vector2.zero;
            autoScrollTimer = 0f;
            autoScrollActive = false;
        }

        /// <summary>
        /// Opens the main panel with the same state reset as ResetGUI.
        /// </summary>
        public void ShowGUI()
        {
            showGUI = true;
            targetFadeAlpha = 1f;
            displayTimer = 20f;
            scrollPosition = Vector2.zero;
            autoScrollTimer = 0f;
            autoScrollActive = false;
        }

        /// <summary>
        /// Opens the shop panel for 15 s; OnGUI still draws it only while a shop economy exists and
        /// the run is in the shop.
        /// </summary>
        public void ShowShopEconomyGUI()
        {
            showShopGUI = true;
            shopDisplayTimer = 15f;
        }

        /// <summary>
        /// Unity may call this several times per frame, once per GUI event, so it only draws from
        /// state that Update maintains. The shop panel and hint are drawn before the main panel's
        /// early returns, so they do not depend on it.
        /// </summary>
        private void OnGUI()
        {
            // When the native menu is in use and its last open succeeded, nothing here draws;
            // GUI.color is set back to white before leaving so no tint carries over.
            if (REPOInGameEconomyMenu.UseNativeMenu && !REPOInGameEconomyMenu.LastOpenFailed)
            {
                GUI.color = Color.white;
                return;
            }

            if (showShopGUI && REPOConomyPlugin.HasShopEconomy && SemiFunc.RunIsShop())
            {
                DrawShopEconomyGUI();
            }

            if (REPOBlackMarketManager.IsShopHintVisible() && SemiFunc.RunIsShop())
            {
                DrawBlackMarketHintGUI();
            }

            // The main panel needs a visible fade, the shown flag, and either an economy or the
            // lobby. The next check limits it to Level and Lobby, which also rules out the shop.
            if (fadeAlpha < 0.01f || !showGUI || (!REPOConomyPlugin.HasEconomy && !SemiFunc.RunIsLobby())) return;
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby()) return;

            // Every element below multiplies its alpha by fadeAlpha; the caller's GUI.color is
            // restored once the panel is drawn.
            Color originalGUIColor = GUI.color;
            GUI.color = new Color(1, 1, 1, fadeAlpha);

            int level = REPOConomyPlugin.GetCurrentLevel();
            float centerX = Screen.width / 2f;
            float topY = Screen.height * 0.12f;
            // The panel is 45% of screen width capped at 700 px, 500 px tall, centered and 12%
            // from the top. A 1920 px screen gives 700 px; a 1280 px screen gives 576 px.
            float mainWidth = Mathf.Min(Screen.width * 0.45f, 700f);
            float mainHeight = 500f;

            var mainRect = new Rect(centerX - mainWidth / 2, topY, mainWidth, mainHeight);

            // Drawn back to front: glow, background, header, scrollable body, footer.
            DrawGlowEffect(mainRect);
            DrawModernBackground(mainRect);
            DrawHeaderSection(mainRect);
            DrawContentSection(mainRect);
            DrawFooterSection(mainRect, level);

            GUI.color = originalGUIColor;
        }

        /// <summary>
        /// Draws the shop economy card: a header, the colored economy name, a wrapped description,
        /// the price line and a close hint. Only Russian has its own header and label strings here;
        /// other languages use English for them. The name, description and price text come from
        /// ShopEconomyManager for the current language.
        /// </summary>
        private void DrawShopEconomyGUI()
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            bool isRu = currentLanguage == "Russian";

            ShopEconomyType shopEconomy = REPOConomyPlugin.CurrentShopEconomy;

            string economyName = ShopEconomyManager.GetShopEconomyName(shopEconomy, currentLanguage);
            string economyDesc = ShopEconomyManager.GetShopEconomyDescription(shopEconomy, currentLanguage);
            string priceText = ShopEconomyManager.GetPriceModifierText(currentLanguage);
            Color economyColor = ShopEconomyManager.GetShopEconomyColor(shopEconomy);

            // Fade ramps in over the first two seconds and out over the last two of the 15 s
            // timer. At 14 s fade is (15 - 14) / 2 = 0.5; at 8 s the clamp gives 1; at 1 s it is 1
            // / 2 = 0.5.
            float alpha = Mathf.Clamp01(shopDisplayTimer / 2f);
            float fade = shopDisplayTimer > 13f ? (15f - shopDisplayTimer) / 2f : alpha;
            fade = Mathf.Clamp01(fade);

            float width = Mathf.Min(Screen.width * 0.40f, 500f);
            float height = 215f;
            float centerX = Screen.width / 2f;
            float topY = Screen.height * 0.08f;

            var rect = new Rect(centerX - width / 2, topY, width, height);

            // A dark background, then a 2 px border in the economy's color drawn as four strips of
            // the white texture.
            GUI.color = new Color(0.05f, 0.05f, 0.08f, 0.9f * fade);
            GUI.DrawTexture(rect, bgTexture!);

            GUI.color = new Color(economyColor.r, economyColor.g, economyColor.b, 0.6f * fade);
            float borderThickness = 2f;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderThickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderThickness, rect.width, borderThickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderThickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderThickness, rect.y, borderThickness, rect.height), Texture2D.whiteTexture);

            GUI.color = Color.white;

            GUIStyle titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            titleStyle.normal.textColor = new Color(0.7f, 0.7f, 0.7f, fade);

            string headerText = isRu ? "💰 ЭКОНОМИКА МАГАЗИНА" : "💰 SHOP ECONOMY";
            GUI.Label(new Rect(rect.x, rect.y + 10f, rect.width, 25f), headerText, titleStyle);

            GUIStyle nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            nameStyle.normal.textColor = new Color(economyColor.r, economyColor.g, economyColor.b, fade);
            GUI.Label(new Rect(rect.x, rect.y + 40f, rect.width, 35f), economyName, nameStyle);

            GUIStyle descStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Italic,
                wordWrap = true
            };
            descStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f, fade);
            GUI.Label(new Rect(rect.x + 15f, rect.y + 78f, rect.width - 30f, 56f), economyDesc, descStyle);

            GUIStyle priceStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            // The price line is green when the shop multiplier is below 1, red above 1, and grey
            // at exactly 1.
            priceStyle.normal.textColor = REPOConomyPlugin.ShopPriceMultiplier < 1f
                ? new Color(0.3f, 0.9f, 0.3f, fade)
                : REPOConomyPlugin.ShopPriceMultiplier > 1f
                    ? new Color(0.9f, 0.3f, 0.3f, fade)
                    : new Color(0.7f, 0.7f, 0.7f, fade);

            string priceLabel = isRu ? "Цены: " : "Prices: ";
            GUI.Label(new Rect(rect.x + 12f, rect.y + 140f, rect.width - 24f, 36f), priceLabel + priceText, priceStyle);

            GUIStyle hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                alignment = TextAnchor.MiddleCenter
            };
            hintStyle.normal.textColor = new Color(0.5f, 0.5f, 0.5f, fade * 0.7f);
            string hintText = isRu
                ? $"[{REPOConfig.UIToggleHotkey.Value}] для закрытия"
                : $"Press [{REPOConfig.UIToggleHotkey.Value}] to close";
            GUI.Label(new Rect(rect.x, rect.y + height - 25f, rect.width, 20f), hintText, hintStyle);

            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the black-market hint box low on the screen, with an orange border, a localized
        /// title and the manager's hint text. It draws nothing for blank text or a fade below 0.01.
        /// </summary>
        private void DrawBlackMarketHintGUI()
        {
            string hint = REPOBlackMarketManager.GetShopHintText(true);
            if (string.IsNullOrWhiteSpace(hint)) return;

            float alpha = bmFadeAlpha;
            if (alpha < 0.01f) return;

            float width = Mathf.Min(Screen.width * 0.5f, 640f);
            float height = hint.Contains("\n") ? 112f : 76f;
            float centerX = Screen.width / 2f;
            float topY = Screen.height * 0.74f;
            Rect rect = new Rect(centerX - width / 2f, topY, width, height);

            GUI.color = new Color(0.05f, 0.04f, 0.03f, 0.9f * alpha);
            GUI.DrawTexture(rect, bgTexture!);

            GUI.color = new Color(1f, 0.62f, 0.14f, 0.9f * alpha);
            float borderThickness = 2f;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderThickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderThickness, rect.width, borderThickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderThickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderThickness, rect.y, borderThickness, rect.height), Texture2D.whiteTexture);

            GUIStyle headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            headerStyle.normal.textColor = new Color(1f, 0.78f, 0.35f, alpha);

            GUIStyle messageStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            messageStyle.normal.textColor = new Color(0.95f, 0.9f, 0.82f, alpha);

            string headerText = REPOConfig.UILanguage.Value switch
            {
                "Korean" => "암시장",
                "Russian" => "ЧЁРНЫЙ РЫНОК",
                _ => "BLACK MARKET"
            };

            GUI.color = Color.white;
            GUI.Label(new Rect(rect.x + 14f, rect.y + 8f, rect.width - 28f, 24f), headerText, headerStyle);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 34f, rect.width - 36f, rect.height - 42f), hint, messageStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Expands the radial glow by 30 * glowPulse px on every side, so it breathes between 12
        /// and 30 px beyond the panel edge.
        /// </summary>
        private void DrawGlowEffect(Rect rect)
        {
            float glowSize = 30f * glowPulse;
            var glowRect = new Rect(
                rect.x - glowSize,
                rect.y - glowSize,
                rect.width + glowSize * 2,
                rect.height + glowSize * 2
            );

            GUI.color = new Color(0.3f, 0.6f, 1f, 0.15f * fadeAlpha);
            GUI.DrawTexture(glowRect, glowTexture!, ScaleMode.StretchToFill);
            GUI.color = Color.white;
        }

        /// <summary>
        /// A 2 px blue-tinted frame behind the panel, then the gradient stretched over the panel,
        /// then a 1 px border on top.
        /// </summary>
        private void DrawModernBackground(Rect rect)
        {

            var shadowRect = new Rect(rect.x - 2, rect.y - 2, rect.width + 4, rect.height + 4);
            GUI.color = new Color(0.3f, 0.6f, 1f, 0.4f * fadeAlpha);
            GUI.DrawTexture(shadowRect, bgTexture!);

            GUI.color = new Color(1, 1, 1, fadeAlpha);
            GUI.DrawTexture(rect, gradientTexture!, ScaleMode.StretchToFill);

            DrawBorder(rect, new Color(0.2f, 0.4f, 0.8f, 0.6f * fadeAlpha), 1f);
        }

        /// <summary>
        /// Outlines a rectangle with four strips of the given thickness inside its edges, then
        /// resets GUI.color to white for the caller.
        /// </summary>
        private void DrawBorder(Rect rect, Color color, float thickness)
        {
            GUI.color = color;

            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - thickness, rect.width, thickness), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);

            GUI.DrawTexture(new Rect(rect.x + rect.width - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);

            GUI.color = Color.white;
        }

        /// <summary>
        /// Title bar in the top 60 px. The label names event chances in the lobby, or in a level
        /// with ShowChancesInLevel on, matching the body DrawContentSection picks; otherwise it
        /// names active events.
        /// </summary>
        private void DrawHeaderSection(Rect mainRect)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            string hotkeyName = REPOConfig.UIToggleHotkey.Value.ToString();

            string currentScene = GetCurrentSceneType();
            string headerText = (currentScene == "Lobby" || (currentScene == "Level" && EconomyController.ShowChancesInLevel))
                ? (currentLanguage == "Korean" ? "이벤트 확률" : currentLanguage == "Russian" ? "ШАНСЫ ВЫПАДЕНИЯ СОБЫТИЙ" : "EVENT DROP CHANCES")
                : (currentLanguage == "Korean" ? "활성 이벤트" : currentLanguage == "Russian" ? "АКТИВНЫЕ СОБЫТИЯ" : "ACTIVE EVENTS");

            var headerRect = new Rect(mainRect.x, mainRect.y, mainRect.width, 60f);

            GUI.color = new Color(0.15f, 0.25f, 0.4f, 0.5f * fadeAlpha);
            GUI.DrawTexture(headerRect, bgTexture!);

            GUI.color = Color.white;

            var headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 28,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.7f, 0.9f, 1f, fadeAlpha) }
            };

            // A copy offset 2 px right and down, tinted black at half alpha, forms a drop shadow
            // under the title.
            GUI.color = new Color(0, 0, 0, 0.5f * fadeAlpha);
            GUI.Label(new Rect(mainRect.x + 2, mainRect.y + 12, mainRect.width, 40), headerText, headerStyle);

            GUI.color = new Color(1, 1, 1, fadeAlpha);
            GUI.Label(new Rect(mainRect.x, mainRect.y + 10, mainRect.width, 40), headerText, headerStyle);

            var hotkeyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.6f, 0.8f, 1f, 0.7f * fadeAlpha) }
            };

            string hotkeyText = currentLanguage == "Korean"
                ? $"[{hotkeyName}] 키를 눌러 전환"
                : currentLanguage == "Russian"
                    ? $"Нажмите [{hotkeyName}] для переключения"
                    : $"Press [{hotkeyName}] to toggle";

            GUI.Label(new Rect(mainRect.x, mainRect.y + 40, mainRect.width, 20), hotkeyText, hotkeyStyle);

            var separatorRect = new Rect(mainRect.x, mainRect.y + 58, mainRect.width, 2);
            // The separator's alpha follows glowPulse, so it pulses in step with the glow.
            GUI.color = new Color(0.3f, 0.6f, 1f, 0.6f * fadeAlpha * glowPulse);
            GUI.DrawTexture(separatorRect, Texture2D.whiteTexture);
        }

        /// <summary>
        /// Lays out the body between header and footer: 15 px side margins, starting 70 px down and
        /// 130 px shorter than the panel, so a 500 px panel leaves 370 px. It stores view and
        /// content heights for Update's scroll limits, then draws the chosen view inside a scroll
        /// view.
        /// </summary>
        private void DrawContentSection(Rect mainRect)
        {
            var contentRect = new Rect(mainRect.x + 15, mainRect.y + 70, mainRect.width - 30, mainRect.height - 130);

            cachedScrollableHeight = contentRect.height;

            string currentScene = GetCurrentSceneType();

            // The height comes from an estimate, not from the drawing below, because
            // BeginScrollView needs the inner rect first. The estimate must follow the same
            // section conditions and sizes as the Draw methods, or scrolling will stop short of or
            // past the content.
            cachedContentHeight = CalculateActualContentHeight(contentRect.width - 20, currentScene);

            var scrollViewRect = new Rect(0, 0, contentRect.width - 20, cachedContentHeight);

            GUI.color = new Color(0.08f, 0.08f, 0.12f, 0.6f * fadeAlpha);
            GUI.DrawTexture(contentRect, bgTexture!);
            GUI.color = Color.white;

            // Passing GUIStyle.none for both scrollbars hides them, and DrawScrollIndicator draws
            // a thin marker instead. Scrolling itself is driven by Update's keyboard and
            // auto-scroll code through scrollPosition.
            scrollPosition = GUI.BeginScrollView(
                contentRect,
                scrollPosition,
                scrollViewRect,
                false,
                false,
                GUIStyle.none,
                GUIStyle.none
            );

            float yOffset = 10f;

            if (currentScene == "Lobby" || (currentScene == "Level" && EconomyController.ShowChancesInLevel))
            {
                yOffset = DrawChancesContent(scrollViewRect, yOffset);
            }
            else
            {
                yOffset = DrawActiveEventsContent(scrollViewRect, yOffset);
            }

            GUI.EndScrollView();

            // The indicator appears only when content is taller than the view.
            if (cachedContentHeight > cachedScrollableHeight)
            {
                DrawScrollIndicator(contentRect);
            }
        }

        /// <summary>
        /// Maps scroll position to a 40 px marker on the right edge. In a 370 px view with 330 px
        /// of range, position 165 gives 0.5 and puts the marker 165 px down. The divisor is at
        /// least 1, so an unscrollable view never divides by zero.
        /// </summary>
        private void DrawScrollIndicator(Rect area)
        {
            float maxScroll = Mathf.Max(1, cachedContentHeight - cachedScrollableHeight);
            float scrollPercent = scrollPosition.y / maxScroll;

            float indicatorHeight = 40f;
            float indicatorY = area.y + (scrollPercent * (area.height - indicatorHeight));

            var indicatorRect = new Rect(area.x + area.width - 6, indicatorY, 4, indicatorHeight);
            GUI.color = new Color(0.3f, 0.6f, 1f, 0.7f * fadeAlpha);
            GUI.DrawTexture(indicatorRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Estimates the scroll content height from the same data and rules as the Draw methods. It
        /// counts 10 px top padding, 35 px per category header, each section body at its drawn
        /// size, and 20 px bottom padding.
        /// </summary>
        private float CalculateActualContentHeight(float contentWidth, string sceneType)
        {

            float height = 10f;
            bool isRu = REPOConfig.UILanguage.Value == "Russian";

            if (sceneType == "Lobby" || (sceneType == "Level" && EconomyController.ShowChancesInLevel))
            {
                if (sceneType == "Lobby")
                {
                    var lobbyStatus = REPOBlackMarketManager.GetLobbyStatusText();
                    if (!string.IsNullOrWhiteSpace(lobbyStatus))
                    {
                        // Mirrors DrawBlackMarketLobbySection: a 35 px header, then a card of
                        // max(90, 24 + 22 per line), then a 10 px gap; three lines give 90, five
                        // give 134.
                        int lobbyLines = lobbyStatus.Split('\n').Length;
                        height += 35f;
                        height += Mathf.Max(90, 24 + lobbyLines * 22) + 10;
                    }
                }

                // Shared pool adds one 32 px row for every EventType value, plus 15 px after the
                // list.
                if (REPOConfig.EnableSharedPool.Value)
                {
                    height += 35f;
                    var sharedPoolWeights = new Dictionary<EventType, float>();
                    foreach (EventType type in Enum.GetValues(typeof(EventType)))
                    {
                        sharedPoolWeights[type] = REPOEventManager.GetSharedPoolWeight(type);
                    }

                    height += sharedPoolWeights.Count * 32;
                    height += 15f;
                }
                else
                {
                    var categories = new[] {
                        EventCategory.LootModifier,
                        EventCategory.EnemyModifier,
                        EventCategory.PlayerModifier,
                        EventCategory.EnvironmentModifier
                    };

                    foreach (var category in categories)
                    {
                        var eventsInCategory = REPOEventManager.AllEvents
                            .Where(e => e.category == category && REPOConfig.ModifierEnables["Enable " + e.id].Value)
                            .ToList();
                        if (eventsInCategory.Count == 0) continue;

                        height += 35f;

                        // Rows are counted per distinct EventType in the category, not per event,
                        // because the draw code sums weights by type.
                        var weightsByType = new Dictionary<EventType, float>();
                        foreach (var evt in eventsInCategory)
                        {
                            var type = evt.eventType;
                            if (!weightsByType.ContainsKey(type)) weightsByType[type] = 0f;
                            weightsByType[type] += REPOEventManager.GetEventWeight(type);
                        }

                        height += weightsByType.Count * 32;
                        height += 10f;
                    }
                }
            }
            else
            {

                // Active-events view adds 35 px first, then the black-market status, challenge
                // card and fixed 90 px economy card. Each active modifier adds 68 px (a 60 px card
                // plus an 8 px gap). The level-only scaling, moon and map sections are added under
                // the same conditions DrawActiveEventsContent uses.
                height += 35f;
                var blackMarketStatus = REPOBlackMarketManager.GetActiveEventsStatusText();
                if (!string.IsNullOrWhiteSpace(blackMarketStatus))
                {
                    int bmLines = blackMarketStatus.Split('\n').Length;
                    height += 45 + Mathf.Max(90, bmLines * 24);
                }

                if (ChallengeManager.HasActiveChallenge)
                {
                    height += 35f;
                    height += 80f;
                }

                height += 90f;

                if (REPOEventManager.ActiveEvents.Count > 0)
                {
                    height += 35f;
                    height += REPOEventManager.ActiveEvents.Count * 68;
                    height += 10f;
                }

                if (sceneType == "Level" && RunManager.instance != null && REPOConfig.EnableLevelScaling.Value)
                {
                    height += 35f;
                    height += 110f;
                }

                if (sceneType == "Level" && RunManager.instance != null && REPOConfig.HideVanillaMoonUI.Value)
                {
                    height += 35f;
                    height += 100f;
                }

                if (sceneType == "Level" && RunManager.instance != null)
                {
                    // Map scaling is computed for the next level, as in DrawMapScalingSection, and
                    // each multiplier above 1 adds a 25 px row.
                    int nextLevel = RunManager.instance.levelsCompleted + 1;

                    float enemyHPMultiplier = CalculateScaling(nextLevel,
                        REPOConfig.EnableEnemyHPScaling.Value,
                        REPOConfig.EnemyHPStartLevel.Value,
                        REPOConfig.EnemyHPMultiplier.Value,
                        REPOConfig.EnemyHPUseExponentialScaling.Value,
                        REPOConfig.EnemyHPMaxLevel.Value);

                    float enemyCapMultiplier = CalculateScaling(nextLevel,
                        REPOConfig.EnableEnemyCapScaling.Value,
                        REPOConfig.EnemyCapStartLevel.Value,
                        REPOConfig.EnemyCapMultiplier.Value,
                        REPOConfig.EnemyCapUseExponentialScaling.Value,
                        REPOConfig.EnemyCapMaxLevel.Value);

                    float mapValueMultiplier = CalculateScaling(nextLevel,
                        REPOConfig.EnableMapValueScaling.Value,
                        REPOConfig.MapValueStartLevel.Value,
                        REPOConfig.MapValueMultiplier.Value,
                        REPOConfig.MapValueUseExponentialScaling.Value,
                        REPOConfig.MapValueMaxLevel.Value);

                    float directDamageMultiplier = EnemyScaling.GetPlayerDamageFromEnemyHPMultiplier();
                    float weaponDamageMultiplier = EnemyScaling.GetWeaponDamageFromEnemyHPMultiplier();
                    float enemyRespawnMultiplier = EnemyScaling.GetEnemyRespawnFromCapMultiplier();

                    if (enemyHPMultiplier > 1f || enemyCapMultiplier > 1f || mapValueMultiplier > 1f ||
                        directDamageMultiplier > 1f || weaponDamageMultiplier > 1f || enemyRespawnMultiplier > 1f)
                    {
                        height += 35f;
                        float mapContentHeight = 10f;
                        if (enemyHPMultiplier > 1f) mapContentHeight += 25f;
                        if (enemyCapMultiplier > 1f) mapContentHeight += 25f;
                        if (mapValueMultiplier > 1f) mapContentHeight += 25f;
                        if (directDamageMultiplier > 1f) mapContentHeight += 25f;
                        if (weaponDamageMultiplier > 1f) mapContentHeight += 25f;
                        if (enemyRespawnMultiplier > 1f) mapContentHeight += 25f;
                        height += mapContentHeight + 20f;
                    }
                }
            }

            height += 20f;
            return height;
        }

        /// <summary>
        /// Chance view: the black-market card in the lobby only, then either shared-pool or
        /// per-category chances depending on the shared-pool setting.
        /// </summary>
        private float DrawChancesContent(Rect viewRect, float yOffset)
        {
            bool isRu = REPOConfig.UILanguage.Value == "Russian";

            if (GetCurrentSceneType() == "Lobby")
            {
                yOffset = DrawBlackMarketLobbySection(viewRect, yOffset, isRu);
            }

            if (REPOConfig.EnableSharedPool.Value)
            {
                yOffset = DrawSharedPoolChances(viewRect, yOffset, isRu);
            }
            else
            {
                yOffset = DrawCategoryChances(viewRect, yOffset, isRu);
            }

            return yOffset;
        }

        /// <summary>
        /// Returns yOffset unchanged when the lobby status is blank, so neither header nor card is
        /// drawn. Otherwise it draws a header, a card of max(90, 24 + 22 per line), and a 10 px
        /// gap.
        /// </summary>
        private float DrawBlackMarketLobbySection(Rect viewRect, float yOffset, bool isRu)
        {
            string statusText = REPOBlackMarketManager.GetLobbyStatusText();
            if (string.IsNullOrWhiteSpace(statusText)) return yOffset;

            yOffset = DrawModernCategory(viewRect, yOffset, "BLACK MARKET", new Color(1f, 0.62f, 0.14f, fadeAlpha));

            int lines = statusText.Split('\n').Length;
            float height = Mathf.Max(90f, 24f + lines * 22f);
            var cardRect = new Rect(10, yOffset, viewRect.width - 20, height);
            DrawModernCard(cardRect, new Color(1f, 0.62f, 0.14f));

            GUIStyle textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.9f, 0.65f, fadeAlpha) },
                wordWrap = true
            };
            GUI.Label(new Rect(cardRect.x + 12, cardRect.y + 10, cardRect.width - 24, cardRect.height - 20), statusText, textStyle);

            return yOffset + height + 10f;
        }

        /// <summary>
        /// Shows each EventType's share of the shared-pool weights as a percentage, one row per
        /// enum value.
        /// </summary>
        private float DrawSharedPoolChances(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            string sharedPoolText = currentLanguage == "Korean" ? "공유 풀" :
                                currentLanguage == "Russian" ? "ОБЩИЙ ПУЛ" : "SHARED POOL";
            yOffset = DrawModernCategory(viewRect, yOffset, sharedPoolText, new Color(1f, 0.8f, 0.2f, fadeAlpha));

            var weightsByType = new Dictionary<EventType, float>();
            foreach (EventType type in Enum.GetValues(typeof(EventType)))
            {
                weightsByType[type] = REPOEventManager.GetSharedPoolWeight(type);
            }

            float totalWeight = weightsByType.Values.Sum();

            // Ordering by the numeric enum value fixes the row order regardless of dictionary
            // enumeration order.
            foreach (var kvp in weightsByType.OrderBy(k => (int)k.Key))
            {
                EventType type = kvp.Key;
                // chance = weight / total * 100; weights 10, 20, 10 give 25%, 50% and 25%. The
                // total is expected to be positive, since a zero total makes 0/0, which is NaN in
                // float arithmetic.
                float chance = (kvp.Value / totalWeight) * 100f;
                string icon = GetEventIcon(type);
                string typeName = GetEventTypeName(type, isRu);

                yOffset = DrawModernChanceItem(
                    viewRect,
                    yOffset,
                    icon,
                    typeName,
                    chance,
                    REPOEventManager.GetEventColor(type)
                );
            }

            return yOffset + 15f;
        }

        /// <summary>
        /// Covers each of the four categories that has at least one config-enabled event. Within a
        /// category, weights are summed per EventType over the enabled events, so a type with two
        /// enabled events counts its weight twice. Each type is shown as its share of that
        /// category's total.
        /// </summary>
        private float DrawCategoryChances(Rect viewRect, float yOffset, bool isRu)
        {
            var categories = new[] {
                EventCategory.LootModifier,
                EventCategory.EnemyModifier,
                EventCategory.PlayerModifier,
                EventCategory.EnvironmentModifier
            };

            foreach (var category in categories)
            {
                // An event is enabled when its ModifierEnables entry keyed by "Enable " plus its
                // id holds true; the height estimate applies the same filter.
                var eventsInCategory = REPOEventManager.AllEvents
                    .Where(e => e.category == category && REPOConfig.ModifierEnables["Enable " + e.id].Value)
                    .ToList();

                if (eventsInCategory.Count == 0) continue;

                string categoryName = GetCategoryName(category, isRu);
                yOffset = DrawModernCategory(viewRect, yOffset, categoryName, GetCategoryColor(category));

                var weightsByType = new Dictionary<EventType, float>();
                foreach (var evt in eventsInCategory)
                {
                    var type = evt.eventType;
                    if (!weightsByType.ContainsKey(type)) weightsByType[type] = 0f;
                    weightsByType[type] += REPOEventManager.GetEventWeight(type);
                }

                float totalWeight = weightsByType.Values.Sum();

                foreach (var kvp in weightsByType.OrderBy(k => (int)k.Key))
                {
                    EventType type = kvp.Key;
                    float chance = (kvp.Value / totalWeight) * 100f;
                    string icon = GetEventIcon(type);
                    string typeName = GetEventTypeName(type, isRu);

                    yOffset = DrawModernChanceItem(
                        viewRect,
                        yOffset,
                        icon,
                        typeName,
                        chance,
                        REPOEventManager.GetEventColor(type)
                    );
                }

                yOffset += 10f;
            }

            return yOffset;
        }

        /// <summary>
        /// Draws black market, challenge, economy and modifiers, then level scaling (if enabled),
        /// map scaling and moon phase (if the vanilla moon UI is hidden). These last three appear
        /// only in a Level with a RunManager. CalculateActualContentHeight applies the same
        /// conditions and must change with them.
        /// </summary>
        private float DrawActiveEventsContent(Rect viewRect, float yOffset)
        {
            bool isRu = REPOConfig.UILanguage.Value == "Russian";
            string currentScene = GetCurrentSceneType();

            yOffset = DrawBlackMarketSection(viewRect, yOffset, isRu);

            yOffset = DrawChallengeSection(viewRect, yOffset, isRu);

            yOffset = DrawEconomySection(viewRect, yOffset, isRu);

            yOffset = DrawModifiersSection(viewRect, yOffset, isRu);

            if (currentScene == "Level" && RunManager.instance != null && REPOConfig.EnableLevelScaling.Value)
            {
                yOffset = DrawLevelScalingSection(viewRect, yOffset, isRu);
            }


            if (currentScene == "Level" && RunManager.instance != null)
            {
                yOffset = DrawMapScalingSection(viewRect, yOffset, isRu);
            }

            if (currentScene == "Level" && RunManager.instance != null && REPOConfig.HideVanillaMoonUI.Value)
            {
                yOffset = DrawMoonScalingSection(viewRect, yOffset, isRu);
            }
            return yOffset;
        }

        /// <summary>
        /// Same card layout as the lobby section, fed from the active-events status text, and
        /// skipped when that text is blank.
        /// </summary>
        private float DrawBlackMarketSection(Rect viewRect, float yOffset, bool isRu)
        {
            string statusText = REPOBlackMarketManager.GetActiveEventsStatusText();
            if (string.IsNullOrWhiteSpace(statusText)) return yOffset;

            string title = REPOConfig.UILanguage.Value switch
            {
                "Korean" => "암시장",
                "Russian" => "ЧЁРНЫЙ РЫНОК",
                _ => "BLACK MARKET"
            };

            yOffset = DrawModernCategory(viewRect, yOffset, title, new Color(1f, 0.62f, 0.14f, fadeAlpha));

            int lines = statusText.Split('\n').Length;
            float height = Mathf.Max(90f, 24f + lines * 22f);
            var cardRect = new Rect(10, yOffset, viewRect.width - 20, height);
            DrawModernCard(cardRect, new Color(1f, 0.62f, 0.14f));

            GUIStyle textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.9f, 0.65f, fadeAlpha) },
                wordWrap = true
            };
            GUI.Label(new Rect(cardRect.x + 12, cardRect.y + 10, cardRect.width - 24, cardRect.height - 20), statusText, textStyle);

            return yOffset + height + 10f;
        }

        /// <summary>
        /// Skipped when no challenge is active. The card is 70 px, or 104 px when progress is
        /// blocked, to fit a red warning; the challenge name blinks between its own color and
        /// white.
        /// </summary>
        private float DrawChallengeSection(Rect viewRect, float yOffset, bool isRu)
        {
            var challenge = ChallengeManager.ActiveChallenge;
            if (challenge == null)
                return yOffset;

            string currentLanguage = REPOConfig.UILanguage.Value;
            string title = currentLanguage == "Korean" ? "도전 모드" :
                           currentLanguage == "Russian" ? "РЕЖИМ ЧЕЛЛЕНДЖА" : "CHALLENGE MODE";

            yOffset = DrawModernCategory(viewRect, yOffset, title, new Color(challenge.color.r, challenge.color.g, challenge.color.b, fadeAlpha));

            bool blocked = ChallengeManager.ActiveChallengeProgressBlocked;
            float contentHeight = blocked ? 104f : 70f;
            var contentRect = new Rect(10, yOffset, viewRect.width - 20, contentHeight);
            DrawModernCard(contentRect, challenge.color);

            // (sin + 1) / 2 maps to 0..1 at about 0.9 cycles per second on unscaled time, so the
            // blink keeps going while the time scale is 0.
            float blink = (Mathf.Sin(Time.unscaledTime * 5.5f) + 1f) * 0.5f;
            Color blinkColor = Color.Lerp(challenge.color, Color.white, blink);

            GUIStyle nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(blinkColor.r, blinkColor.g, blinkColor.b, fadeAlpha) }
            };
            GUI.Label(new Rect(contentRect.x + 10, contentRect.y + 8, contentRect.width - 20, 24), challenge.name, nameStyle);

            string targetText = currentLanguage == "Korean" ? $"목표: {ChallengeManager.ActiveTarget} 레벨 도달" :
                                currentLanguage == "Russian" ? $"Цель: достичь {ChallengeManager.ActiveTarget} уровня" :
                                                              $"Target: reach level {ChallengeManager.ActiveTarget}";

            GUIStyle targetStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(0.85f, 0.95f, 1f, fadeAlpha) }
            };
            GUI.Label(new Rect(contentRect.x + 10, contentRect.y + 36, contentRect.width - 20, 22), targetText, targetStyle);

            if (blocked)
            {
                string warning = currentLanguage == "Korean" ? "진행이 기록되지 않습니다. 1레벨부터 새로 시작하세요." :
                                 currentLanguage == "Russian" ? "Прогресс не засчитается. Начните новый забег с 1 уровня." :
                                                               "Progress will not count. Start a fresh run from level 1.";

                GUIStyle warningStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperCenter,
                    wordWrap = true,
                    normal = { textColor = new Color(1f, 0.22f, 0.18f, fadeAlpha) }
                };
                GUI.Label(new Rect(contentRect.x + 12, contentRect.y + 62, contentRect.width - 24, 36), warning, warningStyle);
            }

            return yOffset + contentHeight + 10f;
        }

        private float DrawEconomySection(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            // The name and flavor are drawn as returned; a null name prints as an empty string.
            string econName = REPOConomyPlugin.GetEconomyName(null);
            string econFlavor = REPOConomyPlugin.GetEconomyFlavor(null);

            // The three-section format prints a plus sign on positive values, a minus on
            // negatives, and plain 0 for zero: 12.5 becomes +12.5, -3 becomes -3.
            string minPercentText = (REPOConomyPlugin.MinPercent).ToString("+#0.##;-#0.##;0");
            string maxPercentText = (REPOConomyPlugin.MaxPercent).ToString("+#0.##;-#0.##;0");

            string econTitle = currentLanguage == "Korean" ? "경제" :
                               currentLanguage == "Russian" ? "ЭКОНОМИКА" : "ECONOMY";

            yOffset = DrawModernCategory(viewRect, yOffset, econTitle, new Color(0.2f, 0.8f, 0.4f, fadeAlpha));

            // Fixed 80 px card holding name, percent range and flavor; the method returns yOffset
            // + 90, which the height estimate also uses.
            var econRect = new Rect(10, yOffset, viewRect.width - 20, 80);
            DrawModernCard(econRect, REPOConomyPlugin.CurrentEconomyColor);

            var nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(1f, 1f, 1f, fadeAlpha) }
            };
            GUI.Label(new Rect(econRect.x + 10, econRect.y + 10, econRect.width - 20, 25), econName ?? "", nameStyle);

            var percentStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(0.8f, 0.9f, 1f, fadeAlpha) }
            };
            GUI.Label(new Rect(econRect.x + 10, econRect.y + 35, econRect.width - 20, 20),
                $"{minPercentText}% — {maxPercentText}%", percentStyle);

            var flavorStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(0.7f, 0.7f, 0.7f, fadeAlpha) },
                wordWrap = true
            };
            GUI.Label(new Rect(econRect.x + 10, econRect.y + 55, econRect.width - 20, 20), econFlavor, flavorStyle);

            return yOffset + 90f;
        }

        /// <summary>
        /// Lists every active event as a card and draws nothing when none are active. When any are
        /// forced, the title counts forced events and the rest as selected: 5 active with 2 forced
        /// shows "(3 selected, 2 forced)".
        /// </summary>
        private float DrawModifiersSection(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            var allEvents = REPOEventManager.ActiveEvents;
            int totalEvents = allEvents.Count;

            if (totalEvents == 0) return yOffset;

            int forcedCount = REPOEventManager.ForcedEvents.Count;
            int autoCount = totalEvents - forcedCount;

            string modifiersTitle = currentLanguage == "Korean" ? "수정자" :
                                   currentLanguage == "Russian" ? "МОДИФИКАТОРЫ" : "MODIFIERS";

            if (forcedCount > 0)
            {
                string autoText = currentLanguage == "Korean" ? "선택됨" :
                                  currentLanguage == "Russian" ? "выбрано" : "selected";
                string forcedText = currentLanguage == "Korean" ? "강제" :
                                    currentLanguage == "Russian" ? "принудительно" : "forced";
                modifiersTitle += $" ({autoCount} {autoText}, {forcedCount} {forcedText})";
            }

            yOffset = DrawModernCategory(viewRect, yOffset, modifiersTitle, new Color(0.8f, 0.3f, 1f, fadeAlpha));

            foreach (var evt in allEvents)
            {
                // Forced status is decided per card by membership in ForcedEvents.
                bool isForced = REPOEventManager.ForcedEvents.Contains(evt);
                yOffset = DrawModifierCard(viewRect, yOffset, evt, isRu, isForced);
            }

            return yOffset + 10f;
        }

        /// <summary>
        /// Fixed 60 px card with a bold name and a wrapped description; it returns 68 px including
        /// the 8 px gap, the per-event size the height estimate counts.
        /// </summary>
        private float DrawModifierCard(Rect viewRect, float yOffset, GameEvent evt, bool isRu, bool isForced = false)
        {
            string name = evt.GetName();
            string desc = evt.GetDescription();

            if (isForced)
            {
                name = name ?? "";
            }

            float cardHeight = 60f;
            var cardRect = new Rect(10, yOffset, viewRect.width - 20, cardHeight);

            DrawModernCard(cardRect, evt.color);

            var nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(1f, 1f, 1f, fadeAlpha) }
            };

            GUI.Label(new Rect(cardRect.x + 15, cardRect.y + 8, cardRect.width - 30, 25), name, nameStyle);

            var descStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(0.8f, 0.8f, 0.8f, fadeAlpha) },
                wordWrap = true
            };

            GUI.Label(new Rect(cardRect.x + 15, cardRect.y + 30, cardRect.width - 30, 26), desc, descStyle);

            return yOffset + cardHeight + 8f;
        }

        /// <summary>
        /// levelsCompleted counts finished levels, so the displayed level is that count plus one.
        /// The module, extraction and haul values come from LevelScalingImprovements for the
        /// completed count. Four 20 px rows sit on a 100 px card, and the method returns 110 px.
        /// </summary>
        private float DrawLevelScalingSection(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            string scalingTitle = currentLanguage == "Korean" ? "레벨 스케일링" :
                                 currentLanguage == "Russian" ? "СКЕЙЛИНГ УРОВНЕЙ" : "LEVEL SCALING";

            yOffset = DrawModernCategory(viewRect, yOffset, scalingTitle, new Color(0.2f, 0.6f, 1f, fadeAlpha));

            int currentLevel = RunManager.instance.levelsCompleted;
            int scaledModuleAmount = LevelScalingImprovements.GetScaledModuleAmount(currentLevel);
            int scaledExtractionAmount = LevelScalingImprovements.GetScaledExtractionAmount(currentLevel);
            float scaledHaulMultiplier = LevelScalingImprovements.GetScaledHaulMultiplier(currentLevel);

            var scalingRect = new Rect(10, yOffset, viewRect.width - 20, 100);
            DrawModernCard(scalingRect, new Color(0.2f, 0.6f, 1f, 0.3f));

            var scalingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(0.9f, 0.9f, 1f, fadeAlpha) }
            };

            float scalingYOffset = scalingRect.y + 10;
            float scalingLineHeight = 20;

            string levelText = currentLanguage == "Korean" ? "레벨" :
                              currentLanguage == "Russian" ? "Уровень" : "Level";
            string modulesText = currentLanguage == "Korean" ? "모듈" :
                                currentLanguage == "Russian" ? "Модули" : "Modules";
            string extractionsText = currentLanguage == "Korean" ? "추출" :
                                    currentLanguage == "Russian" ? "Экстракции" : "Extractions";
            string haulText = currentLanguage == "Korean" ? "운반" :
                             currentLanguage == "Russian" ? "Хаул" : "Haul";

            GUI.Label(new Rect(scalingRect.x + 15, scalingYOffset, scalingRect.width - 30, scalingLineHeight),
                $"📊 {levelText}: {currentLevel + 1}",
                scalingStyle);
            scalingYOffset += scalingLineHeight;

            GUI.Label(new Rect(scalingRect.x + 15, scalingYOffset, scalingRect.width - 30, scalingLineHeight),
                $"🔧 {modulesText}: {scaledModuleAmount}",
                scalingStyle);
            scalingYOffset += scalingLineHeight;

            GUI.Label(new Rect(scalingRect.x + 15, scalingYOffset, scalingRect.width - 30, scalingLineHeight),
                $"🚪 {extractionsText}: {scaledExtractionAmount}",
                scalingStyle);
            scalingYOffset += scalingLineHeight;

            // The haul multiplier prints with two decimals, e.g. 1.5 shows as 1.50x.
            GUI.Label(new Rect(scalingRect.x + 15, scalingYOffset, scalingRect.width - 30, scalingLineHeight),
                $"💰 {haulText}: {scaledHaulMultiplier:F2}x",
                scalingStyle);

            return yOffset + 110f;
        }

        /// <summary>
        /// Moon card: the phase name (or "No Moon"), levels left until the next phase, and any moon
        /// attributes joined by bullets. It uses a 90 px card and returns 100 px.
        /// </summary>
        private float DrawMoonScalingSection(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            string moonTitle = currentLanguage == "Korean" ? "달 단계" :
                               currentLanguage == "Russian" ? "ФАЗА ЛУНЫ" : "MOON PHASE";

            yOffset = DrawModernCategory(viewRect, yOffset, moonTitle, new Color(0.6f, 0.5f, 0.9f, fadeAlpha));

            int currentMoonPhase = MoonScalingPatches.GetCurrentMoonPhase();
            string moonName;
            List<string> moonAttributes;
            // Phase 0 means no moon: a fixed localized name and no attributes, without calling
            // RunManager's moon lookups.
            if (currentMoonPhase == 0)
            {
                moonName = currentLanguage == "Korean" ? "달 없음" :
                           currentLanguage == "Russian" ? "Нет Луны" : "No Moon";
                moonAttributes = new List<string>();
            }
            else
            {
                moonName = RunManager.instance.MoonGetName(currentMoonPhase);
                // Each attribute uses its localized string, falling back to the raw text when
                // there is no localization or it returns null; blank results are dropped.
                moonAttributes = RunManager.instance.MoonGetAttributes(currentMoonPhase)
                    .Select(attribute => attribute.LocalizedText != null
                        ? attribute.LocalizedText.GetLocalizedString() ?? attribute.text
                        : attribute.text)
                    .Where(attributeText => !string.IsNullOrWhiteSpace(attributeText))
                    .ToList();
            }
            int levelsToNextPhase = MoonScalingPatches.GetLevelsToNextPhase();

            var moonRect = new Rect(10, yOffset, viewRect.width - 20, 90);
            DrawModernCard(moonRect, new Color(0.6f, 0.5f, 0.9f, 0.3f));

            var moonStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(1f, 1f, 1f, fadeAlpha) }
            };

            string phaseText = currentLanguage == "Korean" ? "단계" :
                              currentLanguage == "Russian" ? "Фаза" : "Phase";
            string displayText = currentMoonPhase == 0
                ? $"🌑 {moonName}"
                : $"🌙 {moonName} ({phaseText} {currentMoonPhase})";
            GUI.Label(new Rect(moonRect.x + 10, moonRect.y + 10, moonRect.width - 20, 25),
                displayText,
                moonStyle);

            var progressStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(0.8f, 0.8f, 1f, fadeAlpha) },
                wordWrap = true
            };

            string progressText;
            // A negative count from GetLevelsToNextPhase is shown as the final phase having been
            // reached.
            if (levelsToNextPhase < 0)
            {
                progressText = currentLanguage == "Korean" ? "최대 단계 도달" :
                              currentLanguage == "Russian" ? "Максимальная фаза достигнута" : "Max phase reached";
            }
            else
            {
                progressText = currentLanguage == "Korean" ? $"다음 단계까지 {levelsToNextPhase} 레벨" :
                              currentLanguage == "Russian" ? $"До следующей фазы: {levelsToNextPhase} ур." : $"Next phase in {levelsToNextPhase} levels";
            }

            GUI.Label(new Rect(moonRect.x + 10, moonRect.y + 35, moonRect.width - 20, 20),
                progressText,
                progressStyle);

            string attributesText = moonAttributes.Count > 0 ? string.Join(" • ", moonAttributes) : "";
            if (!string.IsNullOrEmpty(attributesText))
            {
                GUI.Label(new Rect(moonRect.x + 10, moonRect.y + 55, moonRect.width - 20, 30),
                    attributesText,
                    progressStyle);
            }

            return yOffset + 100f;
        }
        /// <summary>
        /// Shows the enemy and map multipliers for the next level, plus the damage and respawn
        /// multipliers read from EnemyScaling, one row for each value above 1.
        /// </summary>
        private float DrawMapScalingSection(Rect viewRect, float yOffset, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            int nextLevelToScale = RunManager.instance.levelsCompleted + 1;

            float enemyHPMultiplier = CalculateScaling(nextLevelToScale,
                REPOConfig.EnableEnemyHPScaling.Value,
                REPOConfig.EnemyHPStartLevel.Value,
                REPOConfig.EnemyHPMultiplier.Value,
                REPOConfig.EnemyHPUseExponentialScaling.Value,
                REPOConfig.EnemyHPMaxLevel.Value);

            float enemyCapMultiplier = CalculateScaling(nextLevelToScale,
                REPOConfig.EnableEnemyCapScaling.Value,
                REPOConfig.EnemyCapStartLevel.Value,
                REPOConfig.EnemyCapMultiplier.Value,
                REPOConfig.EnemyCapUseExponentialScaling.Value,
                REPOConfig.EnemyCapMaxLevel.Value);

            float mapValueMultiplier = CalculateScaling(nextLevelToScale,
                REPOConfig.EnableMapValueScaling.Value,
                REPOConfig.MapValueStartLevel.Value,
                REPOConfig.MapValueMultiplier.Value,
                REPOConfig.MapValueUseExponentialScaling.Value,
                REPOConfig.MapValueMaxLevel.Value);

            float directDamageMultiplier = EnemyScaling.GetPlayerDamageFromEnemyHPMultiplier();
            float weaponDamageMultiplier = EnemyScaling.GetWeaponDamageFromEnemyHPMultiplier();
            float enemyRespawnMultiplier = EnemyScaling.GetEnemyRespawnFromCapMultiplier();

            // Returns the offset unchanged when no multiplier exceeds 1, so neither the header nor
            // the card appears.
            if (enemyHPMultiplier <= 1f && enemyCapMultiplier <= 1f && mapValueMultiplier <= 1f &&
                directDamageMultiplier <= 1f && weaponDamageMultiplier <= 1f && enemyRespawnMultiplier <= 1f)
                return yOffset;

            string mapScalingTitle = currentLanguage == "Korean" ? "맵 스케일링" :
                                    currentLanguage == "Russian" ? "СКЕЙЛИНГ КАРТЫ" : "MAP SCALING";

            yOffset = DrawModernCategory(viewRect, yOffset, mapScalingTitle, new Color(1f, 0.4f, 0.4f, fadeAlpha));

            // Each shown row takes 25 px; the card adds 10 px and the return adds 20 px. Three
            // rows give an 85 px card and advance 95 px past the header.
            float mapContentHeight = 0f;
            if (enemyHPMultiplier > 1f) mapContentHeight += 25f;
            if (enemyCapMultiplier > 1f) mapContentHeight += 25f;
            if (mapValueMultiplier > 1f) mapContentHeight += 25f;
            if (directDamageMultiplier > 1f) mapContentHeight += 25f;
            if (weaponDamageMultiplier > 1f) mapContentHeight += 25f;
            if (enemyRespawnMultiplier > 1f) mapContentHeight += 25f;

            var mapRect = new Rect(10, yOffset, viewRect.width - 20, mapContentHeight + 10);
            DrawModernCard(mapRect, new Color(1f, 0.4f, 0.4f, 0.2f));

            var mapStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(1f, 0.9f, 0.9f, fadeAlpha) }
            };

            float mapYOffset = mapRect.y + 8;
            string enemyHPText = currentLanguage == "Korean" ? "적 HP" :
                                currentLanguage == "Russian" ? "HP врагов" : "Enemy HP";
            string enemyCapText = currentLanguage == "Korean" ? "적 한도" :
                                 currentLanguage == "Russian" ? "Лимит врагов" : "Enemy Cap";
            string mapValueText = currentLanguage == "Korean" ? "맵 가치" :
                                 currentLanguage == "Russian" ? "Стоимость карты" : "Map Value";
            if (enemyHPMultiplier > 1f)
            {
                // Each label shows the multiplier and its increase, e.g. 1.35 prints as x1.35
                // (+35%).
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset, mapRect.width - 30, 22),
                    $"👹 {enemyHPText}: x{enemyHPMultiplier:F2} (+{(enemyHPMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
                mapYOffset += 25;
            }

            if (enemyCapMultiplier > 1f)
            {
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset, mapRect.width - 30, 22),
                    $"👹 {enemyCapText}: x{enemyCapMultiplier:F2} (+{(enemyCapMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
                mapYOffset += 25;
            }

            if (mapValueMultiplier > 1f)
            {
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset, mapRect.width - 30, 22),
                    $"💎 {mapValueText}: x{mapValueMultiplier:F2} (+{(mapValueMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
            }

            // A second cursor is recomputed from the first three rows, so the damage and respawn
            // lines start right after whichever of them were drawn.
            float mapYOffset2 = mapRect.y + 8;
            if (enemyHPMultiplier > 1f) mapYOffset2 += 25;
            if (enemyCapMultiplier > 1f) mapYOffset2 += 25;
            if (mapValueMultiplier > 1f) mapYOffset2 += 25;

            if (directDamageMultiplier > 1f)
            {
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset2, mapRect.width - 30, 22),
                    $"! Player Damage Taken: x{directDamageMultiplier:F2} (+{(directDamageMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
                mapYOffset2 += 25;
            }

            if (weaponDamageMultiplier > 1f)
            {
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset2, mapRect.width - 30, 22),
                    $"+ Damage To Enemies: x{weaponDamageMultiplier:F2} (+{(weaponDamageMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
                mapYOffset2 += 25;
            }

            if (enemyRespawnMultiplier > 1f)
            {
                GUI.Label(new Rect(mapRect.x + 15, mapYOffset2, mapRect.width - 30, 22),
                    $"> Enemy Respawn Time: x{enemyRespawnMultiplier:F2} (+{(enemyRespawnMultiplier - 1f) * 100:F0}%)",
                    mapStyle);
            }

            return yOffset + mapContentHeight + 20f;
        }

        /// <summary>
        /// Returns 1 when disabled or before startLevel, and otherwise caps the level at maxLevel.
        /// Exponential uses multiplier^(level - start + 1): start 3, multiplier 1.2, level 5 gives
        /// 1.2^3 = 1.728. Linear uses 1 + (level - start) * (multiplier - 1): the same inputs give
        /// 1 + 2 * 0.2 = 1.4, and exactly 1 at startLevel.
        /// </summary>
        private float CalculateScaling(int level, bool enabled, int startLevel, float multiplier, bool exponential, int maxLevel)
        {
            if (!enabled || level < startLevel) return 1f;

            int effectiveLevel = Mathf.Min(level, maxLevel);
            if (exponential)
            {
                return Mathf.Pow(multiplier, (effectiveLevel - startLevel + 1));
            }
            else
            {
                return 1f + ((effectiveLevel - startLevel) * (multiplier - 1f));
            }
        }

        /// <summary>
        /// Card frame: a black shadow offset 3 px, a dark body, a 4 px accent stripe on the left
        /// edge, and a 1 px grey border.
        /// </summary>
        private void DrawModernCard(Rect rect, Color accentColor)
        {

            var shadowRect = new Rect(rect.x + 3, rect.y + 3, rect.width, rect.height);
            GUI.color = new Color(0, 0, 0, 0.3f * fadeAlpha);
            GUI.DrawTexture(shadowRect, bgTexture!);

            GUI.color = new Color(0.1f, 0.12f, 0.15f, 0.9f * fadeAlpha);
            GUI.DrawTexture(rect, bgTexture!);

            var accentRect = new Rect(rect.x, rect.y, 4, rect.height);
            // Only the accent color's RGB is used; its alpha is replaced by 0.8 * fadeAlpha, so a
            // translucent accent passed in does not dim the stripe further.
            GUI.color = new Color(accentColor.r, accentColor.g, accentColor.b, 0.8f * fadeAlpha);
            GUI.DrawTexture(accentRect, Texture2D.whiteTexture);

            DrawBorder(rect, new Color(0.3f, 0.3f, 0.4f, 0.5f * fadeAlpha), 1f);

            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a title with a tinted shadow offset 2 px and a 2 px separator 27 px below. It
        /// returns yOffset + 35, the header height assumed throughout the height estimate.
        /// </summary>
        private float DrawModernCategory(Rect viewRect, float yOffset, string title, Color color)
        {
            var titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft,
                normal = { textColor = new Color(color.r, color.g, color.b, fadeAlpha) }
            };

            GUI.color = new Color(color.r, color.g, color.b, 0.3f * fadeAlpha);
            GUI.Label(new Rect(12, yOffset + 2, viewRect.width - 20, 25), title, titleStyle);

            GUI.color = Color.white;
            GUI.Label(new Rect(10, yOffset, viewRect.width - 20, 25), title, titleStyle);

            var separatorRect = new Rect(10, yOffset + 27, viewRect.width - 20, 2);
            GUI.color = new Color(color.r, color.g, color.b, 0.4f * fadeAlpha);
            GUI.DrawTexture(separatorRect, Texture2D.whiteTexture);
            GUI.color = Color.white;

            return yOffset + 35f;
        }

        /// <summary>
        /// One 28 px chance row: a dark background, a bar proportional to the chance in a dimmed
        /// version of the color, the icon, the name, and the right-aligned percentage with one
        /// decimal. It returns 32 px including a 4 px gap.
        /// </summary>
        private float DrawModernChanceItem(Rect viewRect, float yOffset, string icon, string name, float chance, Color color)
        {
            var itemRect = new Rect(15, yOffset, viewRect.width - 30, 28);

            GUI.color = new Color(0.08f, 0.1f, 0.12f, 0.7f * fadeAlpha);
            GUI.DrawTexture(itemRect, bgTexture!);

            // Bar width is the row width times chance / 100; in a 370 px row, a 25% chance fills
            // 92.5 px.
            float barWidth = (viewRect.width - 30) * (chance / 100f);
            var barRect = new Rect(15, yOffset, barWidth, 28);
            GUI.color = new Color(color.r * 0.3f, color.g * 0.3f, color.b * 0.3f, 0.4f * fadeAlpha);
            GUI.DrawTexture(barRect, Texture2D.whiteTexture);

            var iconStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(1f, 1f, 1f, fadeAlpha) }
            };
            GUI.color = Color.white;
            GUI.Label(new Rect(itemRect.x + 8, itemRect.y, 30, itemRect.height), icon, iconStyle);

            var nameStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(color.r, color.g, color.b, fadeAlpha) }
            };
            GUI.Label(new Rect(itemRect.x + 10, itemRect.y, itemRect.width - 80, itemRect.height), name, nameStyle);

            var chanceStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = new Color(1f, 1f, 1f, fadeAlpha) }
            };
            GUI.Label(new Rect(itemRect.x, itemRect.y, itemRect.width - 10, itemRect.height),
                $"{chance:F1}%", chanceStyle);

            DrawBorder(itemRect, new Color(0.2f, 0.2f, 0.3f, 0.4f * fadeAlpha), 1f);

            return yOffset + 32f;
        }

        /// <summary>
        /// Footer strip in the bottom 50 px of the panel, with a 1 px blue top line and one
        /// centered line of run info.
        /// </summary>
        private void DrawFooterSection(Rect mainRect, int level)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;

            var footerRect = new Rect(mainRect.x, mainRect.y + mainRect.height - 50, mainRect.width, 50);

            GUI.color = new Color(0.12f, 0.15f, 0.2f, 0.8f * fadeAlpha);
            GUI.DrawTexture(footerRect, bgTexture!);

            var footerSeparator = new Rect(footerRect.x, footerRect.y, footerRect.width, 1);
            GUI.color = new Color(0.3f, 0.6f, 1f, 0.5f * fadeAlpha);
            GUI.DrawTexture(footerSeparator, Texture2D.whiteTexture);
            GUI.color = Color.white;

            string difficultyLabel = currentLanguage == "Korean" ? "난이도" :
                                    currentLanguage == "Russian" ? "Сложность" : "Difficulty";
            string levelLabel = currentLanguage == "Korean" ? "레벨" :
                               currentLanguage == "Russian" ? "Уровень" : "Level";
            string playersLabel = currentLanguage == "Korean" ? "플레이어" :
                                 currentLanguage == "Russian" ? "Игроки" : "Players";
            string seedLabel = "Seed";

            Color difficultyColor = REPODifficultyManager.GetDifficultyColor();
            string difficultyText = REPODifficultyManager.GetDifficultyText();
            string currentSeed = REPOSeedManager.CurrentSeed;

            var infoStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.8f, 0.9f, 1f, fadeAlpha) }
            };

            // Difficulty prints with one decimal against the configured cap. The player count
            // reads GameDirector.instance.PlayerList directly, so GameDirector.instance must be
            // non-null whenever the panel draws.
            string infoText = $"{difficultyLabel}: {difficultyText} ({REPODifficultyManager.CurrentDifficulty:F1}/{REPOConfig.DifficultyMaxCap.Value}) | " +
                           $"{levelLabel}: {level} | {seedLabel}: {currentSeed} | {playersLabel}: {GameDirector.instance.PlayerList.Count}";

            GUI.Label(new Rect(footerRect.x + 10, footerRect.y + 15, footerRect.width - 20, 30),
                infoText, infoStyle);
        }

        /// <summary>
        /// Maps each EventType to a colored circle; any other value gets a black one.
        /// </summary>
        private string GetEventIcon(EventType type) => type switch
        {
            EventType.VeryGood => "🟢",
            EventType.Good => "🟡",
            EventType.Neutral => "⚪",
            EventType.Bad => "🟠",
            EventType.VeryBad => "🔴",
            _ => "⚫"
        };

        /// <summary>
        /// Localized type names for the chance rows; a value outside the five known types prints
        /// "Unknown" in every language.
        /// </summary>
        private string GetEventTypeName(EventType type, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            return type switch
            {
                EventType.VeryGood => currentLanguage == "Korean" ? "매우 좋음" :
                                    currentLanguage == "Russian" ? "Очень Хорошо" : "Very Good",
                EventType.Good => currentLanguage == "Korean" ? "좋음" :
                                 currentLanguage == "Russian" ? "Хорошо" : "Good",
                EventType.Neutral => currentLanguage == "Korean" ? "중립" :
                                    currentLanguage == "Russian" ? "Нейтрально" : "Neutral",
                EventType.Bad => currentLanguage == "Korean" ? "나쁨" :
                                currentLanguage == "Russian" ? "Плохо" : "Bad",
                EventType.VeryBad => currentLanguage == "Korean" ? "매우 나쁨" :
                                    currentLanguage == "Russian" ? "Очень Плохо" : "Very Bad",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Localized category titles for the chance view; an unlisted category prints "Unknown".
        /// </summary>
        private string GetCategoryName(EventCategory category, bool isRu)
        {
            string currentLanguage = REPOConfig.UILanguage.Value;
            return category switch
            {
                EventCategory.LootModifier => currentLanguage == "Korean" ? "전리품" :
                                             currentLanguage == "Russian" ? "Лут" : "Loot",
                EventCategory.EnemyModifier => currentLanguage == "Korean" ? "적" :
                                              currentLanguage == "Russian" ? "Враги" : "Enemy",
                EventCategory.PlayerModifier => currentLanguage == "Korean" ? "플레이어" :
                                               currentLanguage == "Russian" ? "Игрок" : "Player",
                EventCategory.EnvironmentModifier => currentLanguage == "Korean" ? "환경" :
                                                    currentLanguage == "Russian" ? "Окружение" : "Environment",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Category header colors; DrawModernCategory keeps only their RGB and applies fadeAlpha
        /// itself.
        /// </summary>
        private Color GetCategoryColor(EventCategory category) => category switch
        {
            EventCategory.LootModifier => new Color(1f, 0.8f, 0.2f),
            EventCategory.EnemyModifier => new Color(1f, 0.3f, 0.3f),
            EventCategory.PlayerModifier => new Color(0.3f, 0.7f, 1f),
            EventCategory.EnvironmentModifier => new Color(0.5f, 1f, 0.5f),
            _ => Color.white
        };
    }
}
