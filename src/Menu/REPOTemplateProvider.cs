/*
 * Loads an asset bundle from the plugin DLL's folder at most once and serves its GameObjects by
 * name as menu page templates. Finds the game's TMP font and a live text's material in existing
 * menus and applies both to every TMP text under a given object. GetPage builds a case-insensitive
 * cache on its first call after a successful load. GetGameFont and ApplyGameFont share the static
 * font state: a found font is cached, and a missing one is searched for again on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace REPOConomyMod.Menu
{
    public static class REPOTemplateProvider
    {
        private const string BundleFileName = "REPOConomyAssets.bundle";
        private const string AssetPrefix = "assets/legacyrepo/";

        private static AssetBundle _bundle;
        private static bool _loadAttempted;
        private static TMP_FontAsset _gameFont;
        private static TMP_Text _gameFontSample;   // live text whose shared material is reused
        private static bool _fontLookupDone;

        /// <summary>
        /// Reading this triggers the one-time load attempt.
        /// </summary>
        public static bool IsLoaded
        {
            get { TryLoad(); return _bundle != null; }
        }

        public static void TryLoad()
        {
            // The flag is set before trying, so a missing or failed bundle is attempted only once;
            // later callers just see a null bundle.
            if (_loadAttempted) return;   
            _loadAttempted = true;
            try
            {
                // Falls back to the current directory when no folder can be derived from the DLL
                // path.
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                var bundlePath = Path.Combine(pluginDir, BundleFileName);
                if (!File.Exists(bundlePath))
                {
                    REPOConomyPlugin.Logger.LogWarning($"[Templates] {BundleFileName} not found next to the DLL - falling back to game templates.");
                    return;
                }
                _bundle = AssetBundle.LoadFromFile(bundlePath);
                if (_bundle == null)
                {
                    REPOConomyPlugin.Logger.LogError("[Templates] Failed to load the legacy menu bundle - falling back to game templates.");
                    return;
                }
                REPOConomyPlugin.Logger.LogInfo("[Bundle] Loaded succesfully!");
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogError($"[Templates] Bundle load failed: {e.Message}");
                _bundle = null;
            }
        }

        /// <summary>
        /// Null until the first GetPage call that finds a loaded bundle.
        /// </summary>
        private static Dictionary<string, GameObject> _pageCache;

        public static GameObject GetPage(string pageName)
        {
            TryLoad();
            if (_bundle == null) return null;
            if (_pageCache == null)
            {
                _pageCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // If loading throws, the cache stays empty but non-null, so later lookups
                    // return null without reloading. On duplicate names the first asset loaded
                    // wins.
                    foreach (var go in _bundle.LoadAllAssets<GameObject>())
                    {
                        if (go != null && !_pageCache.ContainsKey(go.name)) _pageCache[go.name] = go;
                    }
                }
                catch (Exception e) { REPOConomyPlugin.Logger.LogWarning($"[Templates] LoadAllAssets failed: {e.Message}"); }
                REPOConomyPlugin.Logger.LogInfo($"[Templates] Page cache: {_pageCache.Count} pages ({string.Join(", ", _pageCache.Keys)})");
            }
            // found stays null when no page matches the name, ignoring case.
            _pageCache.TryGetValue(pageName, out var found);
            return found;
        }

        public static TMP_FontAsset GetGameFont()
        {
            // NO caching of a null result (the menu may not be built yet - retry until it is).
            if (_fontLookupDone) return _gameFont;
            try
            {
                // Prefer the mod's persistent menu host.
                if (MenuHolder.instance != null)
                {
                    // Includes inactive texts; the first one with a font supplies both font and
                    // material sample.
                    var t = MenuHolder.instance.GetComponentInChildren<TMP_Text>(true);
                    if (t != null && t.font != null) { _gameFont = t.font; _gameFontSample = t; _fontLookupDone = true; }
                }
                // ...else any live game menu TMP.
                if (!_fontLookupDone && MenuManager.instance != null)
                {
                    // Pages are scanned in list order and the search stops at the first usable
                    // text.
                    foreach (var mp in MenuManager.instance.menuPages)
                    {
                        if (mp.menuPage == null) continue;
                        var t = mp.menuPage.GetComponentInChildren<TMP_Text>(true);
                        if (t != null && t.font != null) { _gameFont = t.font; _gameFontSample = t; _fontLookupDone = true; break; }
                    }
                }
            }
            catch (Exception e) { REPOConomyPlugin.Logger.LogWarning($"[Templates] Font lookup failed: {e.Message}"); }
            return _gameFont;
        }

        public static void ApplyGameFont(GameObject root)
        {
            if (root == null) return;
            var gameFont = GetGameFont();
            if (gameFont == null) { REPOConomyPlugin.Logger.LogWarning("[Templates] ApplyGameFont: gameFont NULL - skip"); _fontLookupDone = false; return; } // retry next build
            Material liveMat = null;
            // Null when no sample text was found or the lookup failed; then only the font is
            // applied.
            try { liveMat = _gameFontSample != null ? _gameFontSample.fontSharedMaterial : null; }
            catch (Exception ex) { REPOConomyPlugin.Logger.LogWarning($"[Templates] fontSharedMaterial lookup failed: {ex.Message}"); }
            var tmps = root.GetComponentsInChildren<TMP_Text>(true);
            foreach (var t in tmps)
            {
                // Each text is wrapped separately so one failure does not stop the rest.
                try
                {
                    if (t.font != gameFont) { t.font = gameFont; }
                    if (liveMat != null && t.fontSharedMaterial != liveMat) { t.fontSharedMaterial = liveMat; }
                    // Regenerates the mesh even for inactive objects and forces the text to be
                    // parsed again with the new font.
                    t.ForceMeshUpdate(true, true);
                }
                catch (Exception e) { REPOConomyPlugin.Logger.LogWarning($"[Templates] TMP '{t.name}' font/material apply FAIL: {e.Message}"); }
            }
        }
    }
}
