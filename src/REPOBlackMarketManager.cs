/*
 * Runs a Black Market where the host spends run currency on reserves. Each reserve blocks one
 * specific modifier, economy or shop economy the next time a roll would pick it. Reserve counts,
 * per-save discovery sets and per-category purchase counters are held in static collections tied
 * to one save key. They are loaded lazily from a pipe-delimited text file and written back on
 * commit. Purchases and consumptions stay in memory, flagged as uncommitted, until the run flow
 * calls a Commit method to save them or a Discard method to reload the file. A MonoBehaviour
 * singleton handles the hotkey and builds the native popup pages, and each state change is pushed
 * to clients, who only see synced text and id lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using REPOConomyMod.Menu;
using REPOConomyMod.Stats;
using UnityEngine;

namespace REPOConomyMod
{
    /// <summary>
    /// The component holds only UI state such as timers, the open-page flag and IMGUI styles. All
    /// reserve data is static, so the static query and consume methods work even when no instance
    /// exists yet.
    /// </summary>
    public sealed class REPOBlackMarketManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and by EnsureInstance. The static hint and hotkey entry points reach the
        /// timers and pages through this reference.
        /// </summary>
        public static REPOBlackMarketManager Instance;

        /// <summary>
        /// Position and size of the IMGUI window; DrawWindow and ClampWindowToScreen read and
        /// adjust it.
        /// </summary>
        private Rect windowRect = new Rect(90f, 90f, 560f, 620f);
        private Vector2 scrollPosition;
        private bool showMenu;
        /// <summary>
        /// IMGUI sub-view flags. DrawWindow checks them in order modifier, economy, shop, and at
        /// most one is meant to be true. HandleHotkeyTick clears all three when the player leaves
        /// the shop.
        /// </summary>
        private bool selectingModifier;
        private bool selectingEconomy;
        private bool selectingShopEconomy;
        /// <summary>
        /// Seconds left for the shop hint and the status line. Update counts both down with
        /// unscaled time, so they also run out while the game is paused.
        /// </summary>
        private float hintTimer;
        private float statusTimer;
        private string statusText = string.Empty;
        /// <summary>
        /// Frame on which the hotkey last toggled the menu; it stops a second tick in the same
        /// frame from toggling again.
        /// </summary>
        private int lastHotkeyFrame = -1;

        /// <summary>
        /// Maps each modifier id to the number of reserves still waiting to block it. The comparer
        /// ignores case, so ids that differ only in case share one count. TryConsume removes a key
        /// when its count reaches zero, so stored counts stay positive.
        /// </summary>
        private static readonly Dictionary<string, int> PendingModifierBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> PendingEconomyBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> PendingShopEconomyBlocks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display texts of blocks that fired, newest first, capped at five by RecordBlock.
        /// BeginLevelRoll and BeginShopRoll clear them at the start of each roll.
        /// </summary>
        private static readonly List<string> RecentLevelBlocks = new List<string>();
        private static readonly List<string> RecentShopBlocks = new List<string>();
        /// <summary>
        /// Ids of recently blocked entries, without duplicates and capped at five, exposed through
        /// the ...ForDisplay getters.
        /// </summary>
        private static readonly List<string> RecentBlockedModifierIds = new List<string>();
        private static readonly List<string> RecentBlockedEconomyIds = new List<string>();
        private static readonly List<string> RecentBlockedShopIds = new List<string>();
        /// <summary>
        /// Per-save discovery sets, persisted as SM, SE and SS lines. They decide whether a
        /// selection row shows its name or a locked "???" entry when per-save unlocks are on.
        /// </summary>
        private static readonly HashSet<string> SeenModifiersThisSave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> SeenEconomiesThisSave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> SeenShopThisSave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by each purchase and cleared by CommitShopPurchasesForRunStart or by any reload.
        /// While it is set, the purchases exist only in memory.
        /// </summary>
        private static bool hasUncommittedShopPurchases;
        /// <summary>
        /// Set whenever a reserve is consumed. It lets DiscardUncommittedConsumedBlocks restore the
        /// saved counts if the level is not completed.
        /// </summary>
        private static bool hasUncommittedConsumedBlocks;
        /// <summary>
        /// Lifetime purchase counts per category for this save. They are the exponent in
        /// GetEscalatedCost and are persisted as P lines.
        /// </summary>
        private static int totalModifierPurchases;
        private static int totalEconomyPurchases;
        private static int totalShopEconomyPurchases;
        /// <summary>
        /// Save key whose data currently fills the static collections. GetCurrentSaveKey never
        /// returns an empty key, so this empty start value makes the first
        /// EnsureLoadedForCurrentSave call load from disk.
        /// </summary>
        private static string loadedSaveKey = string.Empty;
        /// <summary>
        /// Client-side copy of the host's status text, filled by ApplySyncedStatusText.
        /// </summary>
        private static string syncedStatusText = string.Empty;
        private const string LockedHint = "You have not unlocked this yet.\nKeep playing to discover it.";

        /// <summary>
        /// Records that a modifier was seen in this save. The save data is loaded first, so a later
        /// load cannot wipe the new entry. The file is written only when the id is new, and that
        /// write also stores any reserve changes not yet committed. Blank ids are ignored, and
        /// errors are swallowed so discovery tracking never interrupts the caller.
        /// </summary>
        public static void NoteModifierSeen(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                EnsureLoadedForCurrentSave();
                if (SeenModifiersThisSave.Add(id)) SaveForCurrentSave();
            }
            catch { }
        }

        /// <summary>
        /// Same flow as NoteModifierSeen, for the economy discovery set.
        /// </summary>
        public static void NoteEconomySeen(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                EnsureLoadedForCurrentSave();
                if (SeenEconomiesThisSave.Add(id)) SaveForCurrentSave();
            }
            catch { }
        }

        /// <summary>
        /// Same flow as NoteModifierSeen, for the shop economy discovery set.
        /// </summary>
        public static void NoteShopSeen(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            try
            {
                EnsureLoadedForCurrentSave();
                if (SeenShopThisSave.Add(id)) SaveForCurrentSave();
            }
            catch { }
        }

        /// <summary>
        /// Reads the per-save unlock setting. If the config cannot be read it returns true, so
        /// per-save tracking is the default.
        /// </summary>
        private static bool PerSaveUnlocksOn()
        {
            try { return REPOConfig.PerSaveUnlocks.Value; }
            catch { return true; }
        }

        /// <summary>
        /// Decides whether a modifier row is unlocked. A blank id, a missing stats manager or any
        /// exception counts as seen, so rows fall back to visible instead of hidden. With per-save
        /// unlocks off, profile-wide discovery from the stats manager decides. Otherwise the
        /// per-save set decides, after making sure it belongs to the current save.
        /// </summary>
        private static bool WasModifierSeenThisSave(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) return true;
                if (!PerSaveUnlocksOn())
                {
                    // Profile-based unlock: defer to the stats manager.
                    var stats = REPOStatsManager.EnsureInstance();
                    if (stats == null) { return true; }
                    return stats.IsModifierDiscovered(id);
                }
                EnsureLoadedForCurrentSave();
                return SeenModifiersThisSave.Contains(id);
            }
            catch { return true; }
        }

        /// <summary>
        /// Economy version of WasModifierSeenThisSave, with the same fallbacks to true.
        /// </summary>
        private static bool WasEconomySeenThisSave(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) return true;
                if (!PerSaveUnlocksOn())
                {
                    var stats = REPOStatsManager.EnsureInstance();
                    if (stats == null) { return true; }
                    return stats.IsEconomyDiscovered(id);
                }
                EnsureLoadedForCurrentSave();
                return SeenEconomiesThisSave.Contains(id);
            }
            catch { return true; }
        }

        /// <summary>
        /// Shop economy version of WasModifierSeenThisSave, with the same fallbacks to true.
        /// </summary>
        private static bool WasShopSeenThisSave(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) return true;
                if (!PerSaveUnlocksOn())
                {
                    var stats = REPOStatsManager.EnsureInstance();
                    if (stats == null) { return true; }
                    return stats.IsShopEconomyDiscovered(id);
                }
                EnsureLoadedForCurrentSave();
                return SeenShopThisSave.Contains(id);
            }
            catch { return true; }
        }

        /// <summary>
        /// Read-only check that never consumes a reserve. It loads the current save first so the
        /// answer matches that save's data.
        /// </summary>
        public static bool IsModifierBlocked(string eventId)
        {
            EnsureLoadedForCurrentSave();
            return GetCount(PendingModifierBlocks, eventId) > 0;
        }

        public static bool IsEconomyBlocked(string economyId)
        {
            EnsureLoadedForCurrentSave();
            return GetCount(PendingEconomyBlocks, economyId) > 0;
        }

        public static bool IsShopEconomyBlocked(string shopEconomyId)
        {
            EnsureLoadedForCurrentSave();
            return GetCount(PendingShopEconomyBlocks, shopEconomyId) > 0;
        }

        /// <summary>
        /// Called when a roll would select this modifier. If a reserve exists, one is removed and
        /// the method returns true, which tells the caller to skip the entry. For example, a count
        /// of 2 leaves 1. The block's text goes to the level recent list, its id to the recent ids,
        /// and the change is marked uncommitted so it can be rolled back. With no reserve, it
        /// returns false and changes nothing.
        /// </summary>
        public static bool TryConsumeModifierBlock(string eventId, string displayName = null)
        {
            if (!TryConsume(PendingModifierBlocks, eventId)) return false;
            RecordLevelBlock("Modifier blocked: " + FirstNonEmpty(displayName, eventId));
            RecordRecentId(RecentBlockedModifierIds, eventId);
            hasUncommittedConsumedBlocks = true;
            SyncToClients();
            return true;
        }

        /// <summary>
        /// Economy version of TryConsumeModifierBlock. The text goes to the level recent list
        /// because economies roll with the level.
        /// </summary>
        public static bool TryConsumeEconomyBlock(string economyId, string displayName = null)
        {
            if (!TryConsume(PendingEconomyBlocks, economyId)) return false;
            RecordLevelBlock("Economy blocked: " + FirstNonEmpty(displayName, economyId));
            RecordRecentId(RecentBlockedEconomyIds, economyId);
            hasUncommittedConsumedBlocks = true;
            SyncToClients();
            return true;
        }

        /// <summary>
        /// Shop economy version. The text goes to the shop recent list, which BeginShopRoll clears
        /// and the shop hint shows.
        /// </summary>
        public static bool TryConsumeShopEconomyBlock(string shopEconomyId, string displayName = null)
        {
            if (!TryConsume(PendingShopEconomyBlocks, shopEconomyId)) return false;
            RecordShopBlock("Shop economy blocked: " + FirstNonEmpty(displayName, shopEconomyId));
            RecordRecentId(RecentBlockedShopIds, shopEconomyId);
            hasUncommittedConsumedBlocks = true;
            SyncToClients();
            return true;
        }

        /// <summary>
        /// Clients cannot see the host's dictionaries, so they return the last text the host
        /// pushed. The host builds the text from its live state.
        /// </summary>
        public static string GetActiveEventsStatusText()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return syncedStatusText ?? string.Empty;
            }

            EnsureLoadedForCurrentSave();
            return BuildBlackMarketStatusText();
        }

        /// <summary>
        /// True only while an instance exists, the 12-second timer set by ShowShopHint is still
        /// running, and the current level is a shop.
        /// </summary>
        public static bool IsShopHintVisible()
        {
            return Instance != null && Instance.hintTimer > 0f && IsShopAvailable();
        }

        /// <summary>
        /// Hint text with a fixed order of precedence: a challenge message first, then the client
        /// message, then the host's hotkey prompt. Any language other than Korean or Russian gets
        /// English.
        /// </summary>
        public static string GetShopHintText(bool includeBought = true)
        {
            string language = REPOConfig.UILanguage.Value;
            if (ChallengeManager.HasActiveChallenge)
            {
                switch (language)
                {
                    case "Korean": return "도전 모드에서는 암시장을 사용할 수 없습니다.";
                    case "Russian": return "Чёрный рынок отключён в режиме челленджа.";
                    default: return "Black Market is disabled in Challenge mode.";
                }
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                switch (language)
                {
                    case "Korean": return "암시장 사용 가능. 호스트에게 열어 달라고 하세요.";
                    case "Russian": return "Чёрный рынок доступен. Попросите хоста открыть его.";
                    default: return "Black Market available. Ask the host to open it.";
                }
            }

            EnsureLoadedForCurrentSave();
            string key = REPOConfig.BlackMarketHotkey.Value.ToString().ToUpperInvariant();
            string baseText;
            switch (language)
            {
                case "Korean": baseText = key + " 키를 눌러 암시장을 여세요."; break;
                case "Russian": baseText = "Нажмите " + key + ", чтобы открыть Чёрный рынок."; break;
                default: baseText = "Press " + key + " to open the Black Market."; break;
            }

            // With includeBought false, the caller gets only the hotkey prompt, without reserve
            // details.
            if (!includeBought) return baseText;
            // Only shop reserves are listed, on one line joined by " | ", because this hint is
            // shown in the shop.
            string reserveText = BuildReserveDetails(false, includeLevel: false, includeShop: true);
            string blockedLabel;
            switch (language)
            {
                case "Korean": blockedLabel = "\n이번 상점에서 차단됨: "; break;
                case "Russian": blockedLabel = "\nЗаблокировано в этом магазине: "; break;
                default: blockedLabel = "\nBlocked this shop: "; break;
            }
            // RecordBlock inserts at the front, so Take(2) gives the two newest shop blocks.
            string recentShopBlocks = RecentShopBlocks.Count > 0 ? (blockedLabel + string.Join("; ", RecentShopBlocks.Take(2).ToArray())) : string.Empty;
            // With no pending shop reserves the hint is just the prompt, so recent shop blocks
            // appear only while reserves remain.
            if (string.IsNullOrWhiteSpace(reserveText)) return baseText;
            return baseText + "\n" + reserveText + recentShopBlocks;
        }

        /// <summary>
        /// Text the network handler sends to clients. It adds challenge lines in front of the Black
        /// Market status.
        /// </summary>
        public static string GetHostStatusTextForSync()
        {
            EnsureLoadedForCurrentSave();
            return BuildSyncedStatusText();
        }

        /// <summary>
        /// Same host/client split as GetActiveEventsStatusText, using the lobby text.
        /// </summary>
        public static string GetLobbyStatusText()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return syncedLobbyStatusText ?? string.Empty;
            }

            EnsureLoadedForCurrentSave();
            return BuildLobbyStatusText();
        }

        /// <summary>
        /// Client-side receiver; null becomes an empty string so the getters never return null.
        /// </summary>
        public static void ApplySyncedStatusText(string status)
        {
            syncedStatusText = status ?? string.Empty;
        }

        /// <summary>
        /// Overload that also receives the lobby text, with the same null handling.
        /// </summary>
        public static void ApplySyncedStatusText(string status, string lobbyStatus)
        {
            syncedStatusText = status ?? string.Empty;
            syncedLobbyStatusText = lobbyStatus ?? string.Empty;
        }

        /// <summary>
        /// Reserves are consumed one at a time through TryConsume while the level rolls, so after
        /// generation only a sync is needed.
        /// </summary>
        public static void ConsumePendingBlocksAfterGeneration()
        {
            SyncToClients();
        }

        /// <summary>
        /// Clears the level recent lists before a new roll. A sync is sent only if something
        /// visible was cleared, so an idle roll sends no network message.
        /// </summary>
        public static void BeginLevelRoll()
        {
            bool hadVisibleRecent = RecentLevelBlocks.Count > 0 || RecentBlockedModifierIds.Count > 0 || RecentBlockedEconomyIds.Count > 0;
            RecentLevelBlocks.Clear();
            RecentBlockedModifierIds.Clear();
            RecentBlockedEconomyIds.Clear();
            if (hadVisibleRecent)
            {
                SyncToClients();
            }
        }

        /// <summary>
        /// Shop counterpart of BeginLevelRoll.
        /// </summary>
        public static void BeginShopRoll()
        {
            bool hadVisibleRecent = RecentShopBlocks.Count > 0 || RecentBlockedShopIds.Count > 0;
            RecentShopBlocks.Clear();
            RecentBlockedShopIds.Clear();
            if (hadVisibleRecent)
            {
                SyncToClients();
            }
        }

        public static void ConsumePendingShopEconomyBlocksAfterGeneration()
        {
            SyncToClients();
        }

        /// <summary>
        /// Called when the shop hint should appear.
        /// </summary>
        public static void ShowShopHint()
        {
            EnsureInstance();
            // Purchases still uncommitted from an earlier visit are dropped by reloading the file.
            // A reload also clears both uncommitted flags, so uncommitted consumptions are dropped
            // as well.
            if (hasUncommittedShopPurchases) ReloadForCurrentSave();
            else EnsureLoadedForCurrentSave();
            SyncToClients();
            if (Instance != null) Instance.hintTimer = 12f;
        }

        /// <summary>
        /// Writes purchases to disk at run start. It does nothing when no purchase is pending, so
        /// calling it repeatedly costs nothing.
        /// </summary>
        public static void CommitShopPurchasesForRunStart()
        {
            if (!hasUncommittedShopPurchases) return;
            hasUncommittedShopPurchases = false;
            SaveForCurrentSave();
            SyncToClients();
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Shop purchases committed for run start.");
        }

        /// <summary>
        /// Writes the reduced reserve counts once a level is completed, which makes those
        /// consumptions permanent.
        /// </summary>
        public static void CommitConsumedBlocksAfterLevelCompleted()
        {
            if (!hasUncommittedConsumedBlocks) return;
            hasUncommittedConsumedBlocks = false;
            SaveForCurrentSave();
            SyncToClients();
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Consumed reserves committed after level completion.");
        }

        /// <summary>
        /// Reloads the last saved file, undoing both purchases and consumptions made since then.
        /// The currency spent is not changed here.
        /// </summary>
        public static void DiscardUncommittedRunChanges()
        {
            if (!hasUncommittedShopPurchases && !hasUncommittedConsumedBlocks) return;
            ReloadForCurrentSave();
            SyncToClients();
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Uncommitted reserve changes discarded.");
        }

        /// <summary>
        /// Runs only when consumptions are pending. The reload restores the whole file and clears
        /// both flags, so uncommitted purchases are also dropped.
        /// </summary>
        public static void DiscardUncommittedConsumedBlocks()
        {
            if (!hasUncommittedConsumedBlocks) return;
            ReloadForCurrentSave();
            SyncToClients();
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Uncommitted consumed reserves restored.");
        }

        public static void DeleteForCurrentSaveAndReset(string reason)
        {
            DeleteForSaveAndReset(GetCurrentSaveKey(), reason);
        }

        /// <summary>
        /// Deletes one save's Black Market file. A blank key falls back to the current save.
        /// </summary>
        public static void DeleteForSaveAndReset(string saveKey, string reason)
        {
            string safeKey = string.IsNullOrWhiteSpace(saveKey) ? GetCurrentSaveKey() : saveKey;
            string path = GetSavePath(safeKey);

            // In-memory state is cleared only when the key matches the loaded or current save, so
            // deleting another save's file leaves live data alone. The seen sets are left as they
            // are. Setting loadedSaveKey stops the next EnsureLoadedForCurrentSave from reading
            // the file again.
            if (string.Equals(loadedSaveKey, safeKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(GetCurrentSaveKey(), safeKey, StringComparison.OrdinalIgnoreCase))
            {
                PendingModifierBlocks.Clear();
                PendingEconomyBlocks.Clear();
                PendingShopEconomyBlocks.Clear();
                RecentLevelBlocks.Clear();
                RecentShopBlocks.Clear();
                RecentBlockedModifierIds.Clear();
                RecentBlockedEconomyIds.Clear();
                RecentBlockedShopIds.Clear();
                totalModifierPurchases = 0;
                totalEconomyPurchases = 0;
                totalShopEconomyPurchases = 0;
                hasUncommittedShopPurchases = false;
                hasUncommittedConsumedBlocks = false;
                loadedSaveKey = safeKey;
            }

            try
            {
                // A delete failure is logged, not thrown, and the reset and sync still happen.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Failed to delete save data: " + ex.Message);
            }

            SyncToClients();
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Save data reset for " + safeKey + ". Reason: " + reason);
        }

        /// <summary>
        /// Reuses an existing component in the scene if there is one. Otherwise it creates a new
        /// GameObject marked DontDestroyOnLoad so it survives scene changes.
        /// </summary>
        public static void EnsureInstance()
        {
            if (Instance != null) return;
            Instance = UnityEngine.Object.FindObjectOfType<REPOBlackMarketManager>();
            if (Instance != null) return;
            GameObject go = new GameObject("REPOBlackMarketManager");
            Instance = go.AddComponent<REPOBlackMarketManager>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            REPOConomyPlugin.Logger?.LogInfo("[BlackMarket] Manager instance restored.");
        }

        /// <summary>
        /// Entry point called each frame from outside this class. It creates the instance on demand
        /// before handling input.
        /// </summary>
        public static void TickHotkeyFromGame()
        {
            EnsureInstance();
            Instance?.HandleHotkeyTick();
        }

        /// <summary>
        /// Claims the singleton and builds the textures that EnsureStyles later assigns to panel
        /// backgrounds.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            CreateTextures();
        }

        /// <summary>
        /// Timers may go slightly below zero; every check uses "&gt; 0", so that is harmless.
        /// </summary>
        private void Update()
        {
            if (hintTimer > 0f) hintTimer -= Time.unscaledDeltaTime;
            if (statusTimer > 0f) statusTimer -= Time.unscaledDeltaTime;
        }

        /// <summary>
        /// Order matters: the feature switch, then challenge mode, which force-closes any page,
        /// then the shop check, then Escape, then the hotkey toggle. Leaving the shop resets every
        /// page and IMGUI flag so nothing stays open on the next level.
        /// </summary>
        private void HandleHotkeyTick()
        {
            if (REPOConfig.EnableBlackMarketShop == null || !REPOConfig.EnableBlackMarketShop.Value)
            {
                return;
            }

            if (ChallengeManager.HasActiveChallenge)
            {
                if (blackMarketPageOpen)
                {
                    CloseNativeMenu();
                }
                return;
            }

            // Logs readiness once per instance, the first time a shop is detected.
            if (!readyLogged && IsShopAvailable())
            {
                readyLogged = true;
                REPOConomyPlugin.Logger.LogInfo(string.Format("[BlackMarket] Ready in shop. Hotkey={0}, enabled={1}",
                    REPOConfig.BlackMarketHotkey.Value, REPOConfig.EnableBlackMarketShop.Value));
            }

            if (!IsShopAvailable())
            {
                // Logs a hotkey press outside a shop, but does nothing else.
                if (Input.GetKeyDown(REPOConfig.BlackMarketHotkey.Value))
                {
                    REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Hotkey pressed, but shop state is not active yet.");
                }
                blackMarketPageOpen = false;
                showMenu = false;
                selectingModifier = false;
                selectingEconomy = false;
                selectingShopEconomy = false;
                return;
            }

            // Escape closes the pages only while a Black Market page is open, so it does not reach
            // the game's own menus otherwise.
            if (blackMarketPageOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                CloseNativeMenu();
                return;
            }

            if (Input.GetKeyDown(REPOConfig.BlackMarketHotkey.Value))
            {
                // GetKeyDown stays true for the whole frame. If the tick runs twice in one frame,
                // this guard stops the menu from opening and then closing again.
                if (lastHotkeyFrame == Time.frameCount) return;
                lastHotkeyFrame = Time.frameCount;

                if (blackMarketPageOpen)
                {
                    CloseNativeMenu();
                }
                else
                {
                    OpenNativeMenu();
                    hintTimer = 0f;
                    REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Native menu opened.");
                }
            }
        }

        private void OnGUI()
        {
        }

        /// <summary>
        /// Builds the main page: balance, an explanation line, reserve counts, three category
        /// buttons and Close. Challenge mode or a menu system that is not ready aborts early. Other
        /// pages are closed first so this page is not stacked on top of them.
        /// </summary>
        private void OpenNativeMenu()
        {
            if (ChallengeManager.HasActiveChallenge) { return; }
            if (MenuManager.instance == null || MenuHolder.instance == null)
            {
                ShowStatus("Menu is not ready yet.");
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Native menu unavailable: MenuManager/MenuHolder is null.");
                return;
            }

            CloseAllNativePages();
            EnsureLoadedForCurrentSave();
            blackMarketPageOpen = true;

            // Title is chosen by language; a null page means the UI factory failed, and the player
            // sees an error popup.
            activePage = REPOUIFactory.CreatePopupPage(Lang() == "Russian" ? "Чёрный рынок" : Lang() == "Korean" ? "블랙마켓" : "Black Market",
                false, 1f, new Vector2(40f, 0f));
            if (activePage == null)
            {
                MenuManager.instance.PagePopUp("Black Market", Color.red, "Failed to create Black Market page.", "OK", false);
                return;
            }

            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            int currency = GetCurrency();
            int modifierMin = GetModifierMinPrice();
            int economyMin = GetEconomyMinPrice();
            int shopMin = GetShopEconomyMinPrice();

            AddPopupLabel(activePage, TrMoney("Баланс: ", "Currency: ", "잔액: ", currency), 18f, new Color32(255, 210, 64, 255));
            AddPopupLabel(activePage, isHost
                ? (Lang() == "Russian" ? "Резервы блокируют следующие роллы. Тратятся только при срабатывании." : Lang() == "Korean" ? "예약은 다음 롤을 차단합니다. 실제로 막을 때만 소모됩니다." : "Buy reserves that block exact next rolls. A reserve is spent only when it actually prevents that modifier or economy.")
                : (Lang() == "Russian" ? "Клиентам только просмотр. Попросите хоста купить услуги черного рынка." : Lang() == "Korean" ? "클라이언트는 읽기 전용입니다. 호스트에게 구매를 요청하세요." : "Client access is read-only. Only the host can buy Black Market services."), 12f, Color.white);
            // These count distinct reserved ids, not total reserves. On clients they come from the
            // synced lists.
            int modifierCount = GetBlockedModifierIdsForDisplay().Count;
            int economyCount = GetBlockedEconomyIdsForDisplay().Count;
            int shopCount = GetBlockedShopIdsForDisplay().Count;
            if (modifierCount > 0 || economyCount > 0 || shopCount > 0)
            {
                AddPopupLabel(activePage, Lang() == "Russian"
                    ? string.Format("Резервы: модов {0}, экономик {1}, шоп {2}", modifierCount, economyCount, shopCount)
                    : Lang() == "Korean"
                        ? string.Format("예약: 수정자 {0}, 경제 {1}, 상점 {2}", modifierCount, economyCount, shopCount)
                        : string.Format("Reserves: {0} modifier, {1} economy, {2} shop economy", modifierCount, economyCount, shopCount),
                    11f, new Color32(150, 220, 255, 255));
            }

            // Each category button shows that category's minimum price and is enabled only when
            // the host can afford it. The item actually chosen may cost more. OpenDeferred lets
            // the current page close one frame before the sub-page is built.
            AddPurchaseButton(activePage, Lang() == "Russian" ? "Мод - от $" + FormatMoney(modifierMin) : Lang() == "Korean" ? "수정자 - $" + FormatMoney(modifierMin) + "부터" : "Modifier - from $" + FormatMoney(modifierMin), isHost && currency >= modifierMin,
                () => OpenDeferred(OpenModifierNativeMenu),
                modifierMin);
            AddPurchaseButton(activePage, Lang() == "Russian" ? "Экономика - от $" + FormatMoney(economyMin) : Lang() == "Korean" ? "경제 - $" + FormatMoney(economyMin) + "부터" : "Economy - from $" + FormatMoney(economyMin), isHost && currency >= economyMin,
                () => OpenDeferred(OpenEconomyNativeMenu),
                economyMin);
            AddPurchaseButton(activePage, Lang() == "Russian" ? "Рынок - от $" + FormatMoney(shopMin) : Lang() == "Korean" ? "상점 - $" + FormatMoney(shopMin) + "부터" : "Shop Economy - from $" + FormatMoney(shopMin), isHost && currency >= shopMin,
                () => OpenDeferred(OpenShopEconomyNativeMenu),
                shopMin);
            AddPopupButton(activePage, Lang() == "Russian" ? "Закрыть" : Lang() == "Korean" ? "닫기" : "Close", CloseNativeMenu);
            ShowNativePage(activePage);
        }

        /// <summary>
        /// Modifier selection page. Choices are grouped into sections in TierOrder. Discovered
        /// entries get priced buttons coloured by tier. Undiscovered entries from every tier are
        /// collected into one trailing "???" section, so locked names never appear. A tier with no
        /// discovered entries gets no header.
        /// </summary>
        private void OpenModifierNativeMenu()
        {
            REPOUIFactory.CloseAllSettingsPages();
            blackMarketPageOpen = true;
            string title = Lang() == "Russian" ? "Блок мода" : Lang() == "Korean" ? "수정자 차단" : "Block Modifier";
            var page = CreateSelectionPage(title, SubtitleModifier());
            if (page == null) { return; }

            int currency = GetCurrency();
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            List<GameEvent> choices = GetModifierChoices();
            var locked = new List<GameEvent>();
            foreach (EventType tier in TierOrder)
            {
                // Within a tier, rows are sorted by English name, falling back to the id.
                var bucket = choices.Where(e => e != null && e.eventType == tier).OrderBy(e => FirstNonEmpty(e.name_en, e.id), StringComparer.OrdinalIgnoreCase).ToList();
                var discovered = new List<GameEvent>();
                foreach (var c in bucket)
                {
                    if (IsModifierDiscovered(c.id)) discovered.Add(c); else locked.Add(c);
                }
                if (discovered.Count == 0) continue;
                AddPopupLabel(page, TierHeader(tier), 17f, REPOEventManager.GetEventColor(tier));
                foreach (GameEvent gameEvent in discovered)
                {
                    GameEvent local = gameEvent;
                    // The price is fixed when the page is built, and the button charges that
                    // value. Reopening the page after a purchase shows the raised price.
                    int itemCost = GetModifierBlockPrice(local);
                    bool itemAffordable = isHost && currency >= itemCost;
                    // Shows " xN" when reserves for this entry already exist, since purchases
                    // stack.
                    string extra = GetCount(PendingModifierBlocks, local.id) > 0 ? string.Format(" x{0}", GetCount(PendingModifierBlocks, local.id)) : string.Empty;
                    string rowName = RowModifierName(local);
                    // A click passes through AddPurchaseButton's host and affordability checks.
                    // BuyAndReturnDeferred then closes the pages, buys one frame later, reopens
                    // the main menu and shows this confirmation text.
                    AddPurchaseButton(page, "$" + FormatMoney(itemCost) + " — " + rowName + extra, itemAffordable,
                        () => BuyAndReturnDeferred(() => BuyModifierBlock(local, itemCost),
                            Lang() == "Russian" ? ("Куплен резерв модификатора:\n" + rowName) : Lang() == "Korean" ? ("수정자 예약 구매됨:\n" + rowName) : ("Modifier reserve bought:\n" + rowName)),
                        itemCost,
                        REPOEventManager.GetEventColor(tier),
                        !itemAffordable,
                        true);
                }
            }

            if (locked.Count > 0)
            {
                AddPopupLabel(page, "???", 17f, Color.gray);
                foreach (GameEvent g in locked.OrderBy(e => FirstNonEmpty(e.name_en, e.id), StringComparer.OrdinalIgnoreCase))
                {
                    // Locked rows have no action and count as unaffordable, so a click shows the
                    // locked hint instead of a currency message.
                    AddPurchaseButton(page, "???", false, () => { }, 0, Color.gray, false, true, LockedHintText());
                }
            }

            // Back returns to the main page through the same deferred path.
            AddPopupButton(page, Lang() == "Russian" ? "Назад" : Lang() == "Korean" ? "뒤로" : "Back", () => OpenDeferred(OpenNativeMenu));
            ShowNativePage(page);
        }

        /// <summary>
        /// Economy version of the selection page. The tier comes from GetEconomyTier's fixed name
        /// sets, and the price uses GetEconomyBlockPrice, which has no demand factor.
        /// </summary>
        private void OpenEconomyNativeMenu()
        {
            REPOUIFactory.CloseAllSettingsPages();
            blackMarketPageOpen = true;
            string title = Lang() == "Russian" ? "Блок экономики" : Lang() == "Korean" ? "경제 차단" : "Block Economy";
            var page = CreateSelectionPage(title, SubtitleEconomy());
            if (page == null) { return; }

            int currency = GetCurrency();
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            List<EconomyChoice> choices = GetEconomyChoices();
            var locked = new List<EconomyChoice>();
            foreach (EventType tier in TierOrder)
            {
                // Custom and unlisted economies fall into the Neutral section.
                var bucket = choices.Where(c => c != null && GetEconomyTier(c.id) == tier)
                    .OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase).ToList();
                var discovered = new List<EconomyChoice>();
                foreach (var c in bucket)
                {
                    if (IsEconomyDiscovered(c.id)) discovered.Add(c); else locked.Add(c);
                }
                if (discovered.Count == 0) continue;
                AddPopupLabel(page, TierHeader(tier), 17f, REPOEventManager.GetEventColor(tier));
                foreach (EconomyChoice economy in discovered)
                {
                    EconomyChoice local = economy;
                    int itemCost = GetEconomyBlockPrice(local.id);
                    bool itemAffordable = isHost && currency >= itemCost;
                    string extra = GetCount(PendingEconomyBlocks, local.id) > 0 ? string.Format(" x{0}", GetCount(PendingEconomyBlocks, local.id)) : string.Empty;
                    string rowName = RowEconomyName(local);
                    AddPurchaseButton(page, "$" + FormatMoney(itemCost) + " — " + rowName + extra, itemAffordable,
                        () => BuyAndReturnDeferred(() => BuyEconomyBlock(local, itemCost),
                            Lang() == "Russian" ? ("Куплен резерв экономики:\n" + rowName) : Lang() == "Korean" ? ("경제 예약 구매됨:\n" + rowName) : ("Economy reserve bought:\n" + rowName)),
                        itemCost,
                        REPOEventManager.GetEventColor(tier),
                        !itemAffordable,
                        true);
                }
            }

            if (locked.Count > 0)
            {
                AddPopupLabel(page, "???", 17f, Color.gray);
                foreach (EconomyChoice lockedChoice in locked.OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                {
                    AddPurchaseButton(page, "???", false, () => { }, 0, Color.gray, false, true, LockedHintText());
                }
            }

            AddPopupButton(page, Lang() == "Russian" ? "Назад" : Lang() == "Korean" ? "뒤로" : "Back", () => OpenDeferred(OpenNativeMenu));
            ShowNativePage(page);
        }

        /// <summary>
        /// Shop economy version of the selection page. The tier comes from the GetShopTier switch,
        /// and the price is keyed by the enum type, not the id string.
        /// </summary>
        private void OpenShopEconomyNativeMenu()
        {
            REPOUIFactory.CloseAllSettingsPages();
            blackMarketPageOpen = true;
            string title = Lang() == "Russian" ? "Блок рынка" : Lang() == "Korean" ? "상점 차단" : "Block Shop Economy";
            var page = CreateSelectionPage(title, SubtitleShop());
            if (page == null) { return; }

            int currency = GetCurrency();
            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            List<ShopEconomyChoice> choices = GetShopEconomyChoices();
            var locked = new List<ShopEconomyChoice>();
            foreach (EventType tier in TierOrder)
            {
                var bucket = choices.Where(c => c != null && GetShopTier(c.type) == tier)
                    .OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase).ToList();
                var discovered = new List<ShopEconomyChoice>();
                foreach (var c in bucket)
                {
                    if (IsShopEconomyDiscovered(c.id)) discovered.Add(c); else locked.Add(c);
                }
                if (discovered.Count == 0) continue;
                AddPopupLabel(page, TierHeader(tier), 17f, REPOEventManager.GetEventColor(tier));
                foreach (ShopEconomyChoice economy in discovered)
                {
                    ShopEconomyChoice local = economy;
                    int itemCost = GetShopEconomyBlockPrice(local.type);
                    bool itemAffordable = isHost && currency >= itemCost;
                    string extra = GetCount(PendingShopEconomyBlocks, local.id) > 0 ? string.Format(" x{0}", GetCount(PendingShopEconomyBlocks, local.id)) : string.Empty;
                    string rowName = RowShopName(local);
                    AddPurchaseButton(page, "$" + FormatMoney(itemCost) + " — " + rowName + extra, itemAffordable,
                        () => BuyAndReturnDeferred(() => BuyShopEconomyBlock(local, itemCost),
                            Lang() == "Russian" ? ("Куплен резерв рынка:\n" + rowName) : Lang() == "Korean" ? ("상점 예약 구매됨:\n" + rowName) : ("Shop economy reserve bought:\n" + rowName)),
                        itemCost,
                        REPOEventManager.GetEventColor(tier),
                        !itemAffordable,
                        true);
                }
            }

            if (locked.Count > 0)
            {
                AddPopupLabel(page, "???", 17f, Color.gray);
                foreach (ShopEconomyChoice lockedChoice in locked.OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                {
                    AddPurchaseButton(page, "???", false, () => { }, 0, Color.gray, false, true, LockedHintText());
                }
            }

            AddPopupButton(page, Lang() == "Russian" ? "Назад" : Lang() == "Korean" ? "뒤로" : "Back", () => OpenDeferred(OpenNativeMenu));
            ShowNativePage(page);
        }


        /// <summary>
        /// Subtitle shows the cheapest possible modifier price from GetModifierMinPrice.
        /// </summary>
        private static string SubtitleModifier()
        {
            switch (Lang())
            {
                case "Russian": return "Страшное или частое — дороже (от $" + FormatMoney(GetModifierMinPrice()) + ")";
                case "Korean": return "무섭거나 흔할수록 비쌈 ($" + FormatMoney(GetModifierMinPrice()) + "부터)";
                default: return "Scary or common = pricier (from $" + FormatMoney(GetModifierMinPrice()) + ")";
            }
        }

        /// <summary>
        /// Subtitle shows the cheapest possible economy price from GetEconomyMinPrice.
        /// </summary>
        private static string SubtitleEconomy()
        {
            switch (Lang())
            {
                case "Russian": return "Страшное блокировать дороже (от $" + FormatMoney(GetEconomyMinPrice()) + ")";
                case "Korean": return "차단하기 무서울수록 비쌈 ($" + FormatMoney(GetEconomyMinPrice()) + "부터)";
                default: return "Scary to block = pricier (from $" + FormatMoney(GetEconomyMinPrice()) + ")";
            }
        }

        /// <summary>
        /// Subtitle shows the cheapest possible shop economy price from GetShopEconomyMinPrice.
        /// </summary>
        private static string SubtitleShop()
        {
            switch (Lang())
            {
                case "Russian": return "Болезненнее для кошелька — дороже (от $" + FormatMoney(GetShopEconomyMinPrice()) + ")";
                case "Korean": return "지갑에 아플수록 비쌈 ($" + FormatMoney(GetShopEconomyMinPrice()) + "부터)";
                default: return "Painful for wallet = pricier (from $" + FormatMoney(GetShopEconomyMinPrice()) + ")";
            }
        }

        /// <summary>
        /// Creates a selection page with the shared subtitle and stacking note. On failure it shows
        /// a popup and returns null, and each caller returns early.
        /// </summary>
        private REPOPopupPage CreateSelectionPage(string title, string subtitle)
        {
            REPOPopupPage page = REPOUIFactory.CreatePopupPage(title, false, 1f, new Vector2(40f, 0f));
            if (page == null)
            {
                MenuManager.instance.PagePopUp("Black Market", Color.red, Lang() == "Russian" ? "Не вышло создать страницу." : Lang() == "Korean" ? "페이지를 만들지 못했습니다." : "Failed to create selection page.", "OK", false);
                return null;
            }

            AddPopupLabel(page, subtitle, 17f, new Color32(255, 210, 64, 255));
            AddPopupLabel(page, Lang() == "Russian" ? "Покупки копятся. Резерв тратится только когда именно эта позиция должна выпасть." : Lang() == "Korean" ? "구매가 누적됩니다. 해당 항목이 나올 때만 예약이 소모됩니다." : "Purchases stack. One reserve is consumed only when this exact entry would roll.", 12f, Color.white);
            return page;
        }

        /// <summary>
        /// Adds a wrapped, left-aligned label. Small text (12 or less) uses a width of 280, larger
        /// text 235. The height grows to fit the wrapped text plus 6 and never shrinks below its
        /// current height; for example, a preferred height of 40 gives 46.
        /// </summary>
        private static void AddPopupLabel(REPOPopupPage page, string text, float fontSize, Color color)
        {
            REPOLabel label = REPOUIFactory.CreateLabel(text, page.menuScrollBox.scroller, Vector2.zero);
            if (label?.labelTMP != null)
            {
                label.labelTMP.fontSize = fontSize;
                label.labelTMP.color = color;
                label.labelTMP.enableWordWrapping = true;
                label.labelTMP.overflowMode = TMPro.TextOverflowModes.Overflow;
                label.labelTMP.alignment = TMPro.TextAlignmentOptions.Left;
                float width = fontSize <= 12f ? 280f : 235f;
                Vector2 size = label.labelTMP.GetPreferredValues(text ?? string.Empty, width, 0f);
                label.rectTransform.sizeDelta = new Vector2(width, Mathf.Max(label.rectTransform.sizeDelta.y, size.y + 6f));
                label.labelTMP.rectTransform.sizeDelta = label.rectTransform.sizeDelta;
            }
            page.AddElementToScrollView(label.rectTransform, Vector2.zero, 2f, 1f);
            page.scrollView.UpdateElements();
        }

        /// <summary>
        /// Adds a native menu button to the page's scroll view. The scale is reset to one after
        /// adding so the scroll view does not leave the button resized.
        /// </summary>
        private static MenuButton AddPopupButton(REPOPopupPage page, string text, Action onClick)
        {
            MenuButton button = REPOUIFactory.CreateMenuButtonNative(text, onClick, page.menuScrollBox.scroller);
            RectTransform rt = button != null ? button.GetComponent<RectTransform>() : null;
            if (rt != null)
            {
                page.AddElementToScrollView(rt, Vector2.zero, 1f, 1f);
                rt.localScale = Vector3.one;
            }
            page.scrollView.UpdateElements();
            return button;
        }

        /// <summary>
        /// The click wrapper checks again at click time: non-hosts get a host-only popup, and
        /// unaffordable or locked rows get lockedMessage or a "need $cost" message. Only then does
        /// onClick run. For colour, unaffordable means red with strikethrough, ignoring the other
        /// arguments. Otherwise normalColor wins, then green unless allowDefaultGameColor is set,
        /// in which case only the strikethrough style is applied.
        /// </summary>
        private static void AddPurchaseButton(REPOPopupPage page, string text, bool canAfford, Action onClick,
            int cost, Color? normalColor = null, bool strikeThrough = false, bool allowDefaultGameColor = false, string lockedMessage = null)
        {
            MenuButton button = AddPopupButton(page, text, () =>
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    MenuManager manager = MenuManager.instance;
                    manager?.PagePopUp("Black Market", Color.red, Lang() == "Russian" ? "Только хост может открывать вкладки черного рынка." : Lang() == "Korean" ? "호스트만 블랙마켓 탭을 열 수 있습니다." : "Only the host can open this Black Market tab.", "OK", false);
                    return;
                }
                if (!canAfford)
                {
                    MenuManager manager = MenuManager.instance;
                    manager?.PagePopUp(Lang() == "Russian" ? "Чёрный рынок" : Lang() == "Korean" ? "블랙마켓" : "Black Market", Color.red,
                        string.IsNullOrWhiteSpace(lockedMessage)
                            ? (Lang() == "Russian" ? ("Не хватает валюты.\nНужно $" + FormatMoney(cost) + ".") : Lang() == "Korean" ? ("자금이 부족합니다.\n$" + FormatMoney(cost) + " 필요.") : ("Not enough currency.\nNeed $" + FormatMoney(cost) + "."))
                            : lockedMessage,
                        "OK", false);
                    return;
                }
                onClick?.Invoke();
            });
            if (!canAfford)
            {
                ApplyButtonColor(button, new Color(1f, 0.22f, 0.18f), true);
                return;
            }

            if (normalColor.HasValue)
            {
                ApplyButtonColor(button, normalColor.Value, strikeThrough);
                return;
            }

            if (!allowDefaultGameColor)
            {
                ApplyButtonColor(button, new Color(0.25f, 0.95f, 0.35f), strikeThrough);
                return;
            }

            ApplyButtonTextStyle(button, null, strikeThrough);
        }

        /// <summary>
        /// Switches the button to custom colours. Hover blends 35% toward white and click blends
        /// 45% toward yellow, and the label text takes the normal colour. The strikethrough flag is
        /// added or removed so a reused button loses an old strike.
        /// </summary>
        private static void ApplyButtonColor(MenuButton button, Color color, bool strikeThrough = false)
        {
            if (button == null) return;
            button.customColors = true;
            button.colorNormal = color;
            button.colorHover = Color.Lerp(color, Color.white, 0.35f);
            button.colorClick = Color.Lerp(color, new Color(1f, 0.9f, 0.25f), 0.45f);
            var text = button.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (text != null)
            {
                text.color = color;
                if (strikeThrough) text.fontStyle |= TMPro.FontStyles.Strikethrough;
                else text.fontStyle &= ~TMPro.FontStyles.Strikethrough;
            }
        }

        /// <summary>
        /// Changes only the label. A null colour keeps the game's default text colour.
        /// </summary>
        private static void ApplyButtonTextStyle(MenuButton button, Color? color = null, bool strikeThrough = false)
        {
            if (button == null) return;
            var text = button.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (text == null) return;
            if (color.HasValue) text.color = color.Value;
            if (strikeThrough) text.fontStyle |= TMPro.FontStyles.Strikethrough;
            else text.fontStyle &= ~TMPro.FontStyles.Strikethrough;
        }

        /// <summary>
        /// Refreshes the layout and selectable elements after every row has been added, then opens
        /// the page.
        /// </summary>
        private static void ShowNativePage(REPOPopupPage page)
        {
            page.scrollView.UpdateElements();
            page.ReinitializeSelectableElements();
            page.OpenPage(true);
        }

        /// <summary>
        /// Grey-blue base colour, used when no category-specific colour applies.
        /// </summary>
        private static Color GetLockedChoiceColor()
        {
            return new Color(0.62f, 0.68f, 0.78f);
        }

        /// <summary>
        /// Returns null for undiscovered modifiers, so the caller keeps its default colour.
        /// Discovered ones get the stats manager's colour, falling back to the event's own colour.
        /// </summary>
        private static Color? GetModifierChoiceColor(GameEvent gameEvent)
        {
            if (gameEvent == null) return null;
            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats != null && stats.IsModifierDiscovered(gameEvent.id))
            {
                return stats.GetModifierColor(gameEvent.id, gameEvent.color);
            }
            return null;
        }

        /// <summary>
        /// Uses the plugin's per-id economy colour as the fallback, then the stats colour if the
        /// economy is discovered; undiscovered gives null.
        /// </summary>
        private static Color? GetEconomyChoiceColor(EconomyChoice choice)
        {
            if (choice == null) return null;
            Color lockedColor = REPOConomyPlugin.GetEconomyColorForId(choice.id, GetLockedChoiceColor());
            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats != null && stats.IsEconomyDiscovered(choice.id))
            {
                return stats.GetEconomyColor(choice.id, lockedColor);
            }
            return null;
        }

        /// <summary>
        /// The id is parsed case-insensitively into the enum to choose a fallback colour.
        /// Unparsable ids keep the grey-blue colour.
        /// </summary>
        private static Color? GetShopEconomyChoiceColor(ShopEconomyChoice choice)
        {
            if (choice == null) return null;
            Color lockedColor = GetLockedChoiceColor();
            ShopEconomyType parsedType;
            if (Enum.TryParse(choice.id, true, out parsedType) ) lockedColor = ShopEconomyManager.GetShopEconomyColor(parsedType);
            REPOStatsManager stats = REPOStatsManager.EnsureInstance();
            if (stats != null && stats.IsShopEconomyDiscovered(choice.id))
            {
                return stats.GetShopEconomyColor(choice.id, lockedColor);
            }
            return null;
        }

        /// <summary>
        /// Closes the pages now but keeps the open flag set, so the hotkey and Escape still treat
        /// the menu as open during the gap frame. The action runs on the next frame.
        /// </summary>
        private void OpenDeferred(Action openAction)
        {
            CloseAllNativePages();
            blackMarketPageOpen = true;
            StartCoroutine(OpenDeferredCoroutine(openAction));
        }

        private System.Collections.IEnumerator OpenDeferredCoroutine(Action openAction)
        {
            yield return null;
            openAction?.Invoke();
        }

        /// <summary>
        /// Closes the pages, then the coroutine buys, reopens the main page so balance and counts
        /// are current, and shows the confirmation popup.
        /// </summary>
        private void BuyAndReturnDeferred(Action buyAction, string popupText)
        {
            CloseAllNativePages();
            blackMarketPageOpen = true;
            StartCoroutine(BuyAndReturnDeferredCoroutine(buyAction, popupText));
        }

        /// <summary>
        /// The one-frame waits let page closing finish before the purchase and the rebuild. The
        /// 0.35-second wait uses realtime so it still runs out while the game is paused.
        /// </summary>
        private System.Collections.IEnumerator BuyAndReturnDeferredCoroutine(Action buyAction, string popupText)
        {
            yield return null;
            buyAction?.Invoke();
            yield return null;
            OpenNativeMenu();
            yield return new WaitForSecondsRealtime(0.35f);
            MenuManager manager = MenuManager.instance;
            manager?.PagePopUp(Lang() == "Russian" ? "Чёрный рынок" : Lang() == "Korean" ? "블랙마켓" : "Black Market", Color.yellow, popupText, "OK", false);
        }

        /// <summary>
        /// Full close: clears activePage and the open flag so the next hotkey press opens the menu
        /// again.
        /// </summary>
        private void CloseNativeMenu()
        {
            CloseAllNativePages();
            activePage = null;
            blackMarketPageOpen = false;
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Native menu closed.");
        }

        /// <summary>
        /// Closes settings pages and every page added on top. A failure while closing is logged,
        /// and the method still returns normally.
        /// </summary>
        private static void CloseAllNativePages()
        {
            REPOUIFactory.CloseAllSettingsPages();
            try
            {
                MenuManager.instance?.PageCloseAllAddedOnTop();
            }
            catch (Exception ex)
            {
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Failed to close added pages: " + ex.Message);
            }
        }

        /// <summary>
        /// IMGUI hint banner. It is hidden once its timer expires or while the IMGUI window is
        /// shown.
        /// </summary>
        private void DrawHint()
        {
            if (hintTimer <= 0f || showMenu) return;
            string key = REPOConfig.BlackMarketHotkey.Value.ToString().ToUpperInvariant();
            Rect hint = new Rect(Screen.width / 2f - 250f, 32f, 500f, 70f);
            GUI.Box(hint, GUIContent.none, panelStyle);
            GUI.Label(new Rect(hint.x + 18f, hint.y + 10f, hint.width - 36f, 24f), "REPOConomyPlus Black Market", titleStyle);
            GUI.Label(new Rect(hint.x + 18f, hint.y + 38f, hint.width - 36f, 22f), "Host can press " + key + " to buy next-roll economy, shop economy, and modifier blocks.", smallStyle);
        }

        /// <summary>
        /// IMGUI window body. The top 72 pixels are the header and the only drag area. A selection
        /// flag, if set, replaces the main actions.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            GUI.DrawTexture(new Rect(0f, 0f, windowRect.width, 72f), headerTexture);
            GUI.Label(new Rect(22f, 12f, windowRect.width - 44f, 26f), "REPOCONOMY PLUS BLACK MARKET", titleStyle);
            GUI.Label(new Rect(22f, 40f, windowRect.width - 44f, 22f), "Expensive one-time services for the next generated level.", subtitleStyle);

            bool isHost = SemiFunc.IsMasterClientOrSingleplayer();
            int currency = GetCurrency();

            EnsureLoadedForCurrentSave();
            GUILayout.Space(78);
            GUILayout.BeginVertical(panelStyle);
            GUILayout.Label("Currency: $" + FormatMoney(currency), bodyStyle);
            GUILayout.Label(isHost ? "Only the host can buy. Blocks are consumed after the next level is generated." : "Client access is read-only. Ask the host to buy black market services.", smallStyle);
            // Unlike the native page, which counts distinct ids, this line sums the stacked
            // counts.
            if (PendingModifierBlocks.Count > 0 || PendingEconomyBlocks.Count > 0 || PendingShopEconomyBlocks.Count > 0)
            {
                GUILayout.Label(string.Format("Reserves: {0} modifier, {1} economy, {2} shop economy",
                    SumCounts(PendingModifierBlocks), SumCounts(PendingEconomyBlocks), SumCounts(PendingShopEconomyBlocks)), smallStyle);
            }
            if (statusTimer > 0f && !string.IsNullOrWhiteSpace(statusText))
            {
                GUILayout.Label(statusText, subtitleStyle);
            }
            GUILayout.EndVertical();

            GUILayout.Space(8);

            if (selectingModifier)
            {
                DrawModifierSelection(isHost, currency);
            }
            else if (selectingEconomy)
            {
                DrawEconomySelection(isHost, currency);
            }
            else if (selectingShopEconomy)
            {
                DrawShopEconomySelection(isHost, currency);
            }
            else
            {
                DrawMainActions(isHost, currency);
            }

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Close", buttonStyle, GUILayout.Height(34f)))
            {
                showMenu = false;
            }
            // Resets GUI.enabled so a disabled state from the sub-views does not carry over to the
            // next window.
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUI.DragWindow(new Rect(0f, 0f, windowRect.width, 72f));
        }

        /// <summary>
        /// Main IMGUI actions use only the escalated base cost, without tier, demand or level
        /// factors. Each button is disabled when the player is not the host, cannot afford it, or
        /// the category has no choices. GUI.enabled is reset after each button so the disabled
        /// state does not spread.
        /// </summary>
        private void DrawMainActions(bool isHost, int currency)
        {
            int modifierCost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketModifierBlockCost.Value), totalModifierPurchases);
            int economyCost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketEconomyBlockCost.Value), totalEconomyPurchases);
            int shopEconomyCost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketShopEconomyBlockCost.Value), totalShopEconomyPurchases);

            GUILayout.BeginVertical(panelStyle);
            GUILayout.Label("Services", titleStyle);
            GUILayout.Label("Buy reserves for exact events. A reserve is spent only when it actually prevents that roll.", smallStyle);
            GUILayout.Space(6f);

            GUI.enabled = isHost && currency >= modifierCost && GetModifierChoices().Count > 0;
            if (GUILayout.Button("Block Modifier - $" + FormatMoney(modifierCost), dangerButtonStyle, GUILayout.Height(44f)))
            {
                selectingModifier = true;
                scrollPosition = Vector2.zero;
            }
            GUI.enabled = true;
            GUILayout.Label("Prevents one enabled modifier from appearing in the next level.", smallStyle);

            GUILayout.Space(8f);
            GUI.enabled = isHost && currency >= economyCost && GetEconomyChoices().Count > 0;
            if (GUILayout.Button("Block Economy - $" + FormatMoney(economyCost), dangerButtonStyle, GUILayout.Height(44f)))
            {
                selectingEconomy = true;
                scrollPosition = Vector2.zero;
            }
            GUI.enabled = true;
            GUILayout.Label("Prevents one enabled economy from being selected for the next level.", smallStyle);

            GUILayout.Space(8f);
            GUI.enabled = isHost && currency >= shopEconomyCost && GetShopEconomyChoices().Count > 0;
            if (GUILayout.Button("Block Shop Economy - $" + FormatMoney(shopEconomyCost), dangerButtonStyle, GUILayout.Height(44f)))
            {
                selectingShopEconomy = true;
                scrollPosition = Vector2.zero;
            }
            GUI.enabled = true;
            GUILayout.Label("Prevents one enabled shop economy from being selected in the next shop.", smallStyle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Flat-priced modifier list for the IMGUI view. A click buys and returns to the main
        /// actions.
        /// </summary>
        private void DrawModifierSelection(bool isHost, int currency)
        {
            int cost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketModifierBlockCost.Value), totalModifierPurchases);
            List<GameEvent> choices = GetModifierChoices();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", buttonStyle, GUILayout.Width(110f), GUILayout.Height(30f)))
            {
                selectingModifier = false;
            }
            GUILayout.Label("Choose modifier to block - $" + FormatMoney(cost), titleStyle);
            GUILayout.EndHorizontal();

            if (choices.Count == 0)
            {
                GUILayout.Label("No enabled modifier choices are available.", bodyStyle);
                return;
            }

            scrollPosition = GUILayout.BeginScrollView(scrollPosition, panelStyle, GUILayout.Height(390f));
            foreach (GameEvent gameEvent in choices)
            {
                // Enablement is set per row because the following GUI.enabled = true resets it.
                GUI.enabled = isHost && currency >= cost;
                string name = FirstNonEmpty(gameEvent.name_en, gameEvent.id);
                int count = GetCount(PendingModifierBlocks, gameEvent.id);
                string suffix = count > 0 ? string.Format(" x{0}", count) : string.Empty;
                if (GUILayout.Button(name + suffix, choiceButtonStyle, GUILayout.Height(34f)))
                {
                    BuyModifierBlock(gameEvent, cost);
                    selectingModifier = false;
                }
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Economy counterpart of DrawModifierSelection.
        /// </summary>
        private void DrawEconomySelection(bool isHost, int currency)
        {
            int cost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketEconomyBlockCost.Value), totalEconomyPurchases);
            List<EconomyChoice> choices = GetEconomyChoices();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", buttonStyle, GUILayout.Width(110f), GUILayout.Height(30f)))
            {
                selectingEconomy = false;
            }
            GUILayout.Label("Choose economy to block - $" + FormatMoney(cost), titleStyle);
            GUILayout.EndHorizontal();

            if (choices.Count == 0)
            {
                GUILayout.Label("No enabled economy choices are available.", bodyStyle);
                return;
            }

            scrollPosition = GUILayout.BeginScrollView(scrollPosition, panelStyle, GUILayout.Height(390f));
            foreach (EconomyChoice economy in choices)
            {
                GUI.enabled = isHost && currency >= cost;
                int count = GetCount(PendingEconomyBlocks, economy.id);
                string suffix = count > 0 ? string.Format(" x{0}", count) : string.Empty;
                if (GUILayout.Button(economy.name + suffix, choiceButtonStyle, GUILayout.Height(34f)))
                {
                    BuyEconomyBlock(economy, cost);
                    selectingEconomy = false;
                }
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Shop economy counterpart of DrawModifierSelection.
        /// </summary>
        private void DrawShopEconomySelection(bool isHost, int currency)
        {
            int cost = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketShopEconomyBlockCost.Value), totalShopEconomyPurchases);
            List<ShopEconomyChoice> choices = GetShopEconomyChoices();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Back", buttonStyle, GUILayout.Width(110f), GUILayout.Height(30f)))
            {
                selectingShopEconomy = false;
            }
            GUILayout.Label("Choose shop economy to block - $" + FormatMoney(cost), titleStyle);
            GUILayout.EndHorizontal();

            if (choices.Count == 0)
            {
                GUILayout.Label("No enabled shop economy choices are available.", bodyStyle);
                return;
            }

            scrollPosition = GUILayout.BeginScrollView(scrollPosition, panelStyle, GUILayout.Height(390f));
            foreach (ShopEconomyChoice economy in choices)
            {
                GUI.enabled = isHost && currency >= cost;
                int count = GetCount(PendingShopEconomyBlocks, economy.id);
                string suffix = count > 0 ? string.Format(" x{0}", count) : string.Empty;
                if (GUILayout.Button(economy.name + suffix, choiceButtonStyle, GUILayout.Height(34f)))
                {
                    BuyShopEconomyBlock(economy, cost);
                    selectingShopEconomy = false;
                }
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Spends first, so nothing is recorded if the host check or the funds check fails. Then
        /// the reserve count and the lifetime purchase count both go up, which raises later prices.
        /// The purchase is flagged uncommitted until run start and synced.
        /// </summary>
        private void BuyModifierBlock(GameEvent gameEvent, int cost)
        {
            if (gameEvent == null) { return; }
            if (!TrySpend(cost)) { return; }
            AddCount(PendingModifierBlocks, gameEvent.id);
            totalModifierPurchases++;
            hasUncommittedShopPurchases = true;
            SyncToClients();
            ShowStatus(Lang() == "Russian" ? string.Format("Куплен резерв модификатора: {0} x{1}", RowModifierName(gameEvent), GetCount(PendingModifierBlocks, gameEvent.id)) : Lang() == "Korean" ? string.Format("수정자 예약 구매됨: {0} x{1}", RowModifierName(gameEvent), GetCount(PendingModifierBlocks, gameEvent.id)) : string.Format("Modifier reserve bought: {0} x{1}", RowModifierName(gameEvent), GetCount(PendingModifierBlocks, gameEvent.id)));
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Bought modifier reserve: " + gameEvent.id);
        }

        /// <summary>
        /// Economy purchase, with the same order as BuyModifierBlock.
        /// </summary>
        private void BuyEconomyBlock(EconomyChoice choice, int cost)
        {
            if (choice == null) { return; }
            if (!TrySpend(cost)) { return; }
            AddCount(PendingEconomyBlocks, choice.id);
            totalEconomyPurchases++;
            hasUncommittedShopPurchases = true;
            SyncToClients();
            ShowStatus(Lang() == "Russian" ? string.Format("Куплен резерв экономики: {0} x{1}", RowEconomyName(choice), GetCount(PendingEconomyBlocks, choice.id)) : Lang() == "Korean" ? string.Format("경제 예약 구매됨: {0} x{1}", RowEconomyName(choice), GetCount(PendingEconomyBlocks, choice.id)) : string.Format("Economy reserve bought: {0} x{1}", RowEconomyName(choice), GetCount(PendingEconomyBlocks, choice.id)));
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Bought economy reserve: " + choice.id);
        }

        /// <summary>
        /// Shop economy purchase, with the same order as BuyModifierBlock.
        /// </summary>
        private void BuyShopEconomyBlock(ShopEconomyChoice choice, int cost)
        {
            if (choice == null) { return; }
            if (!TrySpend(cost)) { return; }
            AddCount(PendingShopEconomyBlocks, choice.id);
            totalShopEconomyPurchases++;
            hasUncommittedShopPurchases = true;
            SyncToClients();
            ShowStatus(Lang() == "Russian" ? string.Format("Куплен резерв рынка: {0} x{1}", RowShopName(choice), GetCount(PendingShopEconomyBlocks, choice.id)) : Lang() == "Korean" ? string.Format("상점 예약 구매됨: {0} x{1}", RowShopName(choice), GetCount(PendingShopEconomyBlocks, choice.id)) : string.Format("Shop economy reserve bought: {0} x{1}", RowShopName(choice), GetCount(PendingShopEconomyBlocks, choice.id)));
            REPOConomyPlugin.Logger.LogInfo("[BlackMarket] Bought shop economy reserve: " + choice.id);
        }

        /// <summary>
        /// Host-only spend. It fails with a status message when the player is not the host or has
        /// less than the cost.
        /// </summary>
        private bool TrySpend(int cost)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                ShowStatus(Lang() == "Russian" ? "Только хост может покупать услуги черного рынка." : Lang() == "Korean" ? "호스트만 블랙마켓 서비스를 구매할 수 있습니다." : "Only the host can buy black market services.");
                return false;
            }

            int currency = GetCurrency();
            if (currency < cost)
            {
                ShowStatus(Lang() == "Russian" ? ("Не хватает валюты. Нужно $" + FormatMoney(cost) + ".") : Lang() == "Korean" ? ("자금이 부족합니다. $" + FormatMoney(cost) + " 필요.") : ("Not enough currency. Need $" + FormatMoney(cost) + ".")); 
                return false;
            }

            // For example, currency 120 and cost 45 give 75. The Max guard keeps the value from
            // going negative.
            int newCurrency = Mathf.Max(0, currency - cost);
            SemiFunc.StatSetRunCurrency(newCurrency);
            // Also updates the shop's cached total and asks the shop to refresh, so the shop's
            // numbers match the new run currency.
            if (ShopManager.instance != null)
            {
                ShopManager.instance.totalCurrency = newCurrency;
                SemiFunc.ShopUpdateCost();
            }
            return true;
        }

        /// <summary>
        /// Falls back to the shop's total, then to 0, if the run stat call throws.
        /// </summary>
        private static int GetCurrency()
        {
            try
            {
                return SemiFunc.StatGetRunCurrency();
            }
            catch
            {
                return ShopManager.instance != null ? ShopManager.instance.totalCurrency : 0;
            }
        }

        /// <summary>
        /// A modifier is offered only if it has an id, its "Enable &lt;id&gt;" flag is on, its
        /// category is enabled and it is unlocked for the pool. The list is sorted by tier, then by
        /// English name.
        /// </summary>
        private static List<GameEvent> GetModifierChoices()
        {
            if (REPOEventManager.AllEvents == null) return new List<GameEvent>();
            return REPOEventManager.AllEvents
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.id))
                .Where(e => IsModifierEnabled(e.id))
                .Where(e => IsModifierCategoryEnabled(e.category))
                .Where(REPOEventManager.IsModifierRewardUnlockedForPool)
                .OrderBy(e => e.eventType)
                .ThenBy(e => FirstNonEmpty(e.name_en, e.id), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds economy choices from every enum value except NotAssigned. Each needs its "Enable
        /// &lt;id&gt;" flag. Challenge-reward economies also need their challenge unlock, and
        /// milestone rewards need the level-100 unlock. Custom economies use the "Enable Custom
        /// &lt;id&gt;" flag. The result is sorted by English name.
        /// </summary>
        public static List<EconomyChoice> GetEconomyChoices()
        {
            List<EconomyChoice> choices = new List<EconomyChoice>();
            foreach (REPOConomyPlugin.EconomyType type in Enum.GetValues(typeof(REPOConomyPlugin.EconomyType)))
            {
                if (type == REPOConomyPlugin.EconomyType.NotAssigned) continue;
                string id = type.ToString();
                if (!IsVanillaEconomyEnabled(id)) continue;
                if (ChallengeManager.IsChallengeRewardEconomy(type) && !ChallengeManager.IsRewardEconomyUnlocked(type)) continue;
                if (LevelMilestoneRewardManager.IsRewardEconomy(type) && !LevelMilestoneRewardManager.IsLevel100Unlocked()) continue;
                choices.Add(new EconomyChoice { id = id, name = FirstNonEmpty(REPOConomyPlugin.GetEconomyNameForId(id, "English"), id) });
            }

            foreach (CustomEconomyData custom in CustomEconomyLoader.CustomEvents)
            {
                if (custom == null || string.IsNullOrWhiteSpace(custom.id)) continue;
                string flag = "Enable Custom " + custom.id;
                ConfigEntry<bool> enabled;
                if (!REPOConfig.EconomyEnables.TryGetValue(flag, out enabled) || !enabled.Value) continue;
                choices.Add(new EconomyChoice { id = custom.id, name = FirstNonEmpty(custom.name_en, custom.id) });
            }

            return choices.OrderBy(e => e.name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Same filters for shop economies, using the "Enable Shop &lt;id&gt;" flags. A missing
        /// flag table or entry excludes the economy.
        /// </summary>
        public static List<ShopEconomyChoice> GetShopEconomyChoices()
        {
            List<ShopEconomyChoice> choices = new List<ShopEconomyChoice>();
            foreach (ShopEconomyType type in Enum.GetValues(typeof(ShopEconomyType)))
            {
                if (type == ShopEconomyType.NotAssigned) continue;
                if (ChallengeManager.IsChallengeRewardShopEconomy(type) && !ChallengeManager.IsRewardShopEconomyUnlocked(type)) continue;
                if (LevelMilestoneRewardManager.IsRewardShopEconomy(type) && !LevelMilestoneRewardManager.IsLevel100Unlocked()) continue;
                string id = type.ToString();
                string flag = "Enable Shop " + id;
                ConfigEntry<bool> enabled;
                if (REPOConfig.ShopEconomyEnables == null || !REPOConfig.ShopEconomyEnables.TryGetValue(flag, out enabled) || !enabled.Value) continue;
                choices.Add(new ShopEconomyChoice
                {
                    id = id,
                    name = ShopEconomyManager.GetShopEconomyName(type, "English"),
                    type = type
                });
            }
            return choices.OrderBy(e => e.name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A missing flag table or entry counts as disabled.
        /// </summary>
        private static bool IsModifierEnabled(string id)
        {
            string flag = "Enable " + id;
            ConfigEntry<bool> enabled;
            return REPOConfig.ModifierEnables != null && REPOConfig.ModifierEnables.TryGetValue(flag, out enabled) && enabled.Value;
        }

        /// <summary>
        /// Categories outside the four toggled ones are always allowed.
        /// </summary>
        private static bool IsModifierCategoryEnabled(EventCategory category)
        {
            switch (category)
            {
                case EventCategory.LootModifier: return REPOConfig.EnableLootModifiers.Value;
                case EventCategory.EnemyModifier: return REPOConfig.EnableEnemyModifiers.Value;
                case EventCategory.PlayerModifier: return REPOConfig.EnablePlayerModifiers.Value;
                case EventCategory.EnvironmentModifier: return REPOConfig.EnableEnvironmentModifiers.Value;
                default: return true;
            }
        }

        private static bool IsVanillaEconomyEnabled(string id)
        {
            string flag = "Enable " + id;
            ConfigEntry<bool> enabled;
            return REPOConfig.EconomyEnables != null && REPOConfig.EconomyEnables.TryGetValue(flag, out enabled) && enabled.Value;
        }

        /// <summary>
        /// Shows a status line for five seconds in the IMGUI window.
        /// </summary>
        private void ShowStatus(string text)
        {
            statusText = text;
            statusTimer = 5f;
        }

        // Resolved once at class load; null if the field does not exist.
        private static readonly FieldInfo RunManagerLevelIsShopField =
            typeof(RunManager).GetField("levelIsShop", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Prefers the game's shop check. If that is false, it reads RunManager.levelIsShop by
        /// reflection. A missing instance or field, a non-bool value or an exception all give
        /// false.
        /// </summary>
        private static bool IsShopAvailable()
        {
            if (SemiFunc.RunIsShop())
            {
                return true;
            }

            // Fallback: RunManager.levelIsShop.
            try
            {
                if (RunManager.instance != null && RunManagerLevelIsShopField != null)
                {
                    object raw = RunManagerLevelIsShopField.GetValue(RunManager.instance);
                    if (raw is bool) return (bool)raw;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Total stacked reserves across all three categories; zero means the lobby text is empty.
        /// </summary>
        private static int GetPendingBlockCount()
        {
            return SumCounts(PendingModifierBlocks) + SumCounts(PendingEconomyBlocks) + SumCounts(PendingShopEconomyBlocks);
        }

        private static int GetLevelPendingBlockCount()
        {
            return SumCounts(PendingModifierBlocks) + SumCounts(PendingEconomyBlocks);
        }

        private static int GetShopPendingBlockCount()
        {
            return SumCounts(PendingShopEconomyBlocks);
        }

        /// <summary>
        /// Negative values count as zero, so a bad stored value cannot lower the total.
        /// </summary>
        private static int SumCounts(Dictionary<string, int> counts)
        {
            if (counts == null) return 0;
            return counts.Values.Sum(v => Mathf.Max(0, v));
        }

        // ---------- Synced status text ----------

        private static string BuildSyncedStatusText()
        {
            // A challenge line is added only when a challenge is active with a positive target,
            // plus a warning when its progress is blocked.
            List<string> lines = new List<string>();
            ChallengeDefinition challenge = ChallengeManager.ActiveChallenge;
            if (challenge != null && ChallengeManager.ActiveTarget > 0)
            {
                lines.Add(string.Format("Challenge: {0} to level {1}", challenge.name, ChallengeManager.ActiveTarget));
                if (ChallengeManager.ActiveChallengeProgressBlocked)
                {
                    lines.Add("Challenge progress will not count. Start a fresh run from level 1.");
                }
            }

            string blackMarketText = BuildBlackMarketStatusText();
            if (!string.IsNullOrWhiteSpace(blackMarketText))
            {
                lines.Add(blackMarketText);
            }

            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Empty when no reserves exist. Otherwise a summary line with all three totals, followed
        /// by one detail line per category.
        /// </summary>
        private static string BuildLobbyStatusText()
        {
            if (GetPendingBlockCount() == 0)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();
            lines.Add(Lang() == "Russian"
                ? string.Format("Резервы чёрного рынка: модов {0}, экономик {1}, экономики магазина {2}", SumCounts(PendingModifierBlocks), SumCounts(PendingEconomyBlocks), SumCounts(PendingShopEconomyBlocks))
                : Lang() == "Korean"
                    ? string.Format("블랙마켓 예약: 수정자 {0}, 경제 {1}, 상점 {2}", SumCounts(PendingModifierBlocks), SumCounts(PendingEconomyBlocks), SumCounts(PendingShopEconomyBlocks))
                    : string.Format("Black Market reserves: {0} modifier, {1} economy, {2} shop economy",
                        SumCounts(PendingModifierBlocks), SumCounts(PendingEconomyBlocks), SumCounts(PendingShopEconomyBlocks)));
            string reserveDetails = BuildReserveDetails(true);
            if (!string.IsNullOrWhiteSpace(reserveDetails))
            {
                lines.Add(reserveDetails);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Covers only level reserves (modifiers and economies) and recent level blocks; shop data
        /// is shown elsewhere. It returns empty when both are absent, so the status disappears
        /// between runs.
        /// </summary>
        private static string BuildBlackMarketStatusText()
        {
            int pendingLevelCount = GetLevelPendingBlockCount();
            if (pendingLevelCount == 0 && RecentLevelBlocks.Count == 0)
            {
                return string.Empty;
            }

            string language = REPOConfig.UILanguage.Value;
            List<string> lines = new List<string>();
            if (pendingLevelCount > 0)
            {
                int modCount = SumCounts(PendingModifierBlocks);
                int ecoCount = SumCounts(PendingEconomyBlocks);
                string reservePrefix;
                switch (language)
                {
                    case "Korean": reservePrefix = string.Format("암시장 예약: 변경자 {0}, 경제 {1}", modCount, ecoCount); break;
                    case "Russian": reservePrefix = string.Format("Резервы Чёрного рынка: модификаторов {0}, экономик {1}", modCount, ecoCount); break;
                    default: reservePrefix = string.Format("Black Market reserves: {0} modifier, {1} economy", modCount, ecoCount); break;
                }
                lines.Add(reservePrefix);
                string reserveDetails = BuildReserveDetails(true, true, false);
                if (!string.IsNullOrWhiteSpace(reserveDetails))
                {
                    lines.Add(reserveDetails);
                }
            }

            if (RecentLevelBlocks.Count > 0)
            {
                string blockedPrefix;
                switch (language)
                {
                    case "Korean": blockedPrefix = "차단됨: "; break;
                    case "Russian": blockedPrefix = "Заблокировано: "; break;
                    default: blockedPrefix = "Blocked: "; break;
                }
                // Shows the three newest blocks.
                lines.Add(blockedPrefix + string.Join("; ", RecentLevelBlocks.Take(3).ToArray()));
            }

            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Builds "Label: name xN, name xN" per category, skipping categories with no positive
        /// counts. For example, two modifier reserves and one economy reserve produce two entries,
        /// joined by newlines when multiline is true and by " | " otherwise.
        /// </summary>
        private static string BuildReserveDetails(bool multiline, bool includeLevel = true, bool includeShop = true)
        {
            string language = REPOConfig.UILanguage.Value;
            string modifierLabel;
            switch (language)
            {
                case "Korean": modifierLabel = "변경자"; break;
                case "Russian": modifierLabel = "Модификаторы"; break;
                default: modifierLabel = "Modifiers"; break;
            }
            string economyLabel;
            switch (language)
            {
                case "Korean": economyLabel = "경제"; break;
                case "Russian": economyLabel = "Экономики"; break;
                default: economyLabel = "Economy"; break;
            }
            string shopLabel;
            switch (language)
            {
                case "Korean": shopLabel = "상점"; break;
                case "Russian": shopLabel = "Экономики магазина"; break;
                default: shopLabel = "Shop Economy"; break;
            }

            List<string> parts = new List<string>();
            if (includeLevel)
            {
                AddReserveDetail(parts, modifierLabel, PendingModifierBlocks, GetModifierDisplayName);
                AddReserveDetail(parts, economyLabel, PendingEconomyBlocks, GetEconomyDisplayName);
            }
            if (includeShop)
            {
                AddReserveDetail(parts, shopLabel, PendingShopEconomyBlocks, GetShopEconomyDisplayName);
            }

            return multiline ? string.Join("\n", parts.ToArray()) : string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Skips blank keys and non-positive counts, and sorts items by resolved display name so
        /// the order is stable for players.
        /// </summary>
        private static void AddReserveDetail(List<string> parts, string label, Dictionary<string, int> counts, Func<string, string> nameResolver)
        {
            if (counts == null) return;
            string[] items = counts.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) && kvp.Value > 0)
                .OrderBy(kvp => nameResolver(kvp.Key), StringComparer.OrdinalIgnoreCase)
                .Select(kvp => string.Format("{0} x{1}", nameResolver(kvp.Key), kvp.Value))
                .ToArray();
            if (items.Length > 0)
            {
                parts.Add(label + ": " + string.Join(", ", items));
            }
        }

        /// <summary>
        /// Uses the localized name first, then the English name, then the id. An unknown id returns
        /// the id itself.
        /// </summary>
        private static string GetModifierDisplayName(string id)
        {
            GameEvent gameEvent = REPOEventManager.AllEvents?.FirstOrDefault(e => string.Equals(e.id, id, StringComparison.OrdinalIgnoreCase));
            if (gameEvent != null)
            {
                try
                {
                    string local = gameEvent.GetName();
                    if (!string.IsNullOrWhiteSpace(local)) return local;
                }
                catch { }
                return FirstNonEmpty(gameEvent.name_en, id);
            }
            return FirstNonEmpty(id);
        }

        /// <summary>
        /// Uses the current language, then English, then the id.
        /// </summary>
        private static string GetEconomyDisplayName(string id)
        {
            try
            {
                string local = REPOConomyPlugin.GetEconomyNameForId(id, Lang());
                if (string.IsNullOrWhiteSpace(local)) local = REPOConomyPlugin.GetEconomyNameForId(id, "English");
                if (!string.IsNullOrWhiteSpace(local)) return local;
            }
            catch { }
            return FirstNonEmpty(REPOConomyPlugin.GetEconomyNameForId(id, "English"), id);
        }

        /// <summary>
        /// The id is parsed case-insensitively into the enum. An id that is not an enum name is
        /// returned unchanged.
        /// </summary>
        private static string GetShopEconomyDisplayName(string id)
        {
            ShopEconomyType parsedType;
            try
            {
                if (Enum.TryParse(id, true, out parsedType))
                {
                    string local = ShopEconomyManager.GetShopEconomyName(parsedType, Lang());
                    if (string.IsNullOrWhiteSpace(local)) local = ShopEconomyManager.GetShopEconomyName(parsedType, "English");
                    if (!string.IsNullOrWhiteSpace(local)) return local;
                }
            }
            catch { }
            if (Enum.TryParse(id, true, out parsedType))
            {
                return ShopEconomyManager.GetShopEconomyName(parsedType, "English");
            }
            return id;
        }

        /// <summary>
        /// Single point through which every state change reaches clients.
        /// </summary>
        private static void SyncToClients()
        {
            REPOConomyNetworkHandler.SyncBlackMarketToClients();
        }


        /// <summary>
        /// Compound growth: base × (1 + p/100)^n, rounded up. For example, base 100 at 5% after 3
        /// purchases gives 100 × 1.157625 = 115.76, which becomes 116. With escalation disabled, p
        /// ≤ 0 or no purchases, the base is returned unchanged. The result is never negative.
        /// </summary>
        private static int GetEscalatedCost(int baseCost, int categoryPurchases)
        {
            try
            {
                if (REPOConfig.BlackMarketBuyEnabled != null && !REPOConfig.BlackMarketBuyEnabled.Value)
                {
                    return Mathf.Max(0, baseCost);
                }
                float percent = REPOConfig.BlackMarketBuyPercentPerPurchase != null
                    ? REPOConfig.BlackMarketBuyPercentPerPurchase.Value : 5f;
                if (percent <= 0f || categoryPurchases <= 0)
                {
                    return Mathf.Max(0, baseCost);
                }
                float factor = Mathf.Pow(1f + percent / 100f, (float)categoryPurchases);
                return Mathf.Max(0, Mathf.CeilToInt(baseCost * factor));
            }
            catch { return Mathf.Max(0, baseCost); }
        }

        /// <summary>
        /// Price factor by danger tier. With tier pricing off it is 1. A missing config entry uses
        /// the default for its tier: 2, 1.5, 1, 0.7 or 0.5 from VeryBad to VeryGood.
        /// </summary>
        public static float GetDangerTierMultiplier(EventType type)
        {
            bool enabled = true;
            try { enabled = REPOConfig.BlackMarketTierEnabled == null || REPOConfig.BlackMarketTierEnabled.Value; }
            catch { }
            if (!enabled) return 1f;
            try
            {
                switch (type)
                {
                    case EventType.VeryBad: return REPOConfig.BlackMarketTierVeryBad != null ? REPOConfig.BlackMarketTierVeryBad.Value : 2.0f;
                    case EventType.Bad: return REPOConfig.BlackMarketTierBad != null ? REPOConfig.BlackMarketTierBad.Value : 1.5f;
                    case EventType.Neutral: return REPOConfig.BlackMarketTierNeutral != null ? REPOConfig.BlackMarketTierNeutral.Value : 1.0f;
                    case EventType.Good: return REPOConfig.BlackMarketTierGood != null ? REPOConfig.BlackMarketTierGood.Value : 0.7f;
                    case EventType.VeryGood: return REPOConfig.BlackMarketTierVeryGood != null ? REPOConfig.BlackMarketTierVeryGood.Value : 0.5f;
                    default: return 1f;
                }
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Linear level factor 1 + p/100 × level, with the level at least 1. For example, 3.5% at
        /// level 10 gives 1.35.
        /// </summary>
        public static float GetLevelMultiplier()
        {
            try
            {
                if (REPOConfig.BlackMarketLevelEnabled != null && !REPOConfig.BlackMarketLevelEnabled.Value) return 1f;
                float percent = REPOConfig.BlackMarketLevelPercentPerLevel != null
                    ? REPOConfig.BlackMarketLevelPercentPerLevel.Value : 3.5f;
                int level = 1;
                try { level = Mathf.Max(1, REPOConomyPlugin.GetCurrentLevel()); }
                catch { }
                return 1f + (percent / 100f) * level;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Id lookup after trimming, ignoring case. Ids in "Enable Custom ..." flag form and
        /// unknown ids are Neutral. Sets are checked VeryBad, Bad, VeryGood, Good, so an id listed
        /// twice gets the first match.
        /// </summary>
        public static EventType GetEconomyTier(string economyId)
        {
            if (string.IsNullOrWhiteSpace(economyId)) return EventType.Neutral;
            string id = economyId.Trim();
            if (id.StartsWith("Enable Custom ", StringComparison.OrdinalIgnoreCase)) return EventType.Neutral;
            if (VeryBadEconomies.Contains(id)) return EventType.VeryBad;
            if (BadEconomies.Contains(id)) return EventType.Bad;
            if (VeryGoodEconomies.Contains(id)) return EventType.VeryGood;
            if (GoodEconomies.Contains(id)) return EventType.Good;
            return EventType.Neutral;
        }

        /// <summary>
        /// Fixed tier for each shop economy type; any type not listed is Neutral.
        /// </summary>
        public static EventType GetShopTier(ShopEconomyType type)
        {
            switch (type)
            {
                case ShopEconomyType.Monopoly:
                case ShopEconomyType.EconomicCrisis:
                case ShopEconomyType.MarketManipulation:
                case ShopEconomyType.ScarcityPanic:
                case ShopEconomyType.HyperInflation:
                case ShopEconomyType.ContractorStrike:
                case ShopEconomyType.LogisticMeltdown:
                case ShopEconomyType.PatentLockdown:
                    return EventType.VeryBad;
                case ShopEconomyType.Inflation:
                case ShopEconomyType.LuxuryTax:
                case ShopEconomyType.SupplyShortage:
                case ShopEconomyType.ImportTax:
                case ShopEconomyType.PremiumPricing:
                case ShopEconomyType.DemandSurge:
                case ShopEconomyType.UpgradeTax:
                case ShopEconomyType.MedicalCrisis:
                case ShopEconomyType.CrystalScarcity:
                case ShopEconomyType.BureaucraticFees:
                case ShopEconomyType.EnergySurcharge:
                case ShopEconomyType.InsuranceHike:
                case ShopEconomyType.CounterfeitClampdown:
                case ShopEconomyType.SecurityTax:
                case ShopEconomyType.BlackoutTariff:
                case ShopEconomyType.TightBudget:
                    return EventType.Bad;
                case ShopEconomyType.BlackFriday:
                case ShopEconomyType.ClearanceSale:
                case ShopEconomyType.VaultLiquidation:
                case ShopEconomyType.CenturionSupply:
                    return EventType.VeryGood;
                case ShopEconomyType.HappyHour:
                case ShopEconomyType.Charity:
                case ShopEconomyType.MemberDiscount:
                case ShopEconomyType.FlashSale:
                case ShopEconomyType.LoyaltyReward:
                case ShopEconomyType.BulkDiscount:
                case ShopEconomyType.SeasonalSale:
                case ShopEconomyType.GrandOpening:
                case ShopEconomyType.UpgradeDiscount:
                case ShopEconomyType.HealthcareSubsidy:
                case ShopEconomyType.CouponStorm:
                case ShopEconomyType.SupplierFestival:
                case ShopEconomyType.TechRebate:
                case ShopEconomyType.MedBayDonations:
                case ShopEconomyType.CrystalOverflow:
                case ShopEconomyType.PawnshopDeals:
                case ShopEconomyType.SurplusCrates:
                case ShopEconomyType.LoyaltyWeekend:
                case ShopEconomyType.ContractorDiscount:
                case ShopEconomyType.ReverseAuction:
                case ShopEconomyType.CollectorsVaultSale:
                case ShopEconomyType.HazardPayMarket:
                case ShopEconomyType.AdrenalineClearance:
                case ShopEconomyType.BlackoutWholesale:
                case ShopEconomyType.DuplicateDiscount:
                case ShopEconomyType.JudgementLiquidation:
                    return EventType.Good;
                default:
                    return EventType.Neutral;
            }
        }

        /// <summary>
        /// Ratio of the event's tier weight to the average tier weight, clamped. For example, a
        /// tier weight of 10 against an average of 20 gives 0.5. A missing event, an average of
        /// zero or less, demand pricing turned off, or an exception all give 1.
        /// </summary>
        public static float GetDemandMultiplier(GameEvent gameEvent)
        {
            try
            {
                if (gameEvent == null) return 1f;
                bool sharedPool = false;
                try { sharedPool = REPOConfig.EnableSharedPool.Value; }
                catch { }
                float groupWeight, averageWeight;
                if (sharedPool)
                {
                    groupWeight = REPOEventManager.GetSharedPoolWeight(gameEvent.eventType);
                    float sum = 0f; int count = 0;
                    // Shared pool: the average is taken over every EventType value, whether or not
                    // any event uses it.
                    foreach (EventType t in Enum.GetValues(typeof(EventType)))
                    {
                        sum += REPOEventManager.GetSharedPoolWeight(t);
                        count++;
                    }
                    averageWeight = count > 0 ? sum / count : 0f;
                }
                else
                {
                    groupWeight = REPOEventManager.GetEventWeight(gameEvent.eventType);
                    float sum = 0f; int count = 0;
                    HashSet<EventType> counted = new HashSet<EventType>();
                    if (REPOEventManager.AllEvents != null)
                    {
                        foreach (GameEvent item in REPOEventManager.AllEvents)
                        {
                            ConfigEntry<bool> enabled;
                            // A tier is added to the set before the enabled test. Its weight is
                            // therefore judged by the first event of that tier in AllEvents and
                            // counts only if that event is enabled.
                            if (item != null && counted.Add(item.eventType)
                                && REPOConfig.ModifierEnables.TryGetValue("Enable " + item.id, out enabled)
                                && enabled != null && enabled.Value)
                            {
                                sum += REPOEventManager.GetEventWeight(item.eventType);
                                count++;
                            }
                        }
                    }
                    averageWeight = count > 0 ? sum / count : 0f;
                }
                if (averageWeight <= 0f) return 1f;
                bool demandEnabled = true;
                try { demandEnabled = REPOConfig.BlackMarketDemandEnabled == null || REPOConfig.BlackMarketDemandEnabled.Value; }
                catch { }
                if (!demandEnabled) return 1f;
                float clampMin = 0.5f, clampMax = 2.5f;
                try
                {
                    clampMin = REPOConfig.BlackMarketDemandMin != null ? REPOConfig.BlackMarketDemandMin.Value : 0.5f;
                    clampMax = REPOConfig.BlackMarketDemandMax != null ? REPOConfig.BlackMarketDemandMax.Value : 2.5f;
                }
                catch { }
                // Swaps the bounds if they are configured the wrong way round, so the clamp still
                // works.
                if (clampMin > clampMax) { float swap = clampMax; clampMax = clampMin; clampMin = swap; }
                return Mathf.Clamp(groupWeight / averageWeight, clampMin, clampMax);
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Modifier price = escalated base × tier × demand × level, rounded up, at least 1. For
        /// example, base 100, VeryBad 2.0, demand 1.2 and level factor 1.35 give 324.
        /// </summary>
        public static int GetModifierBlockPrice(GameEvent gameEvent)
        {
            float tier = GetDangerTierMultiplier(gameEvent != null ? gameEvent.eventType : EventType.Neutral);
            float demand = GetDemandMultiplier(gameEvent);
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketModifierBlockCost.Value), totalModifierPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * tier * demand * GetLevelMultiplier()));
        }

        /// <summary>
        /// Uses fixed factors 0.5 × 0.5, equal to the default VeryGood multiplier and the default
        /// demand floor; configured values are not read. For example, base 100 with a level factor
        /// of 1.035 gives 25.875, which becomes 26.
        /// </summary>
        public static int GetModifierMinPrice()
        {
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketModifierBlockCost.Value), totalModifierPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * 0.5f * 0.5f * GetLevelMultiplier()));
        }

        /// <summary>
        /// Economy price = escalated base × tier × level, with no demand factor, at least 1.
        /// </summary>
        public static int GetEconomyBlockPrice(string economyId)
        {
            float tier = GetDangerTierMultiplier(GetEconomyTier(economyId));
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketEconomyBlockCost.Value), totalEconomyPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * tier * GetLevelMultiplier()));
        }

        /// <summary>
        /// Fixed 0.5 factor, the default VeryGood multiplier.
        /// </summary>
        public static int GetEconomyMinPrice()
        {
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketEconomyBlockCost.Value), totalEconomyPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * 0.5f * GetLevelMultiplier()));
        }

        /// <summary>
        /// Shop price keyed by enum type, with the same formula as economies.
        /// </summary>
        public static int GetShopEconomyBlockPrice(ShopEconomyType type)
        {
            float tier = GetDangerTierMultiplier(GetShopTier(type));
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketShopEconomyBlockCost.Value), totalShopEconomyPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * tier * GetLevelMultiplier()));
        }

        public static int GetShopEconomyMinPrice()
        {
            int baseEscalated = GetEscalatedCost(GetConfiguredBaseCost(REPOConfig.BlackMarketShopEconomyBlockCost.Value), totalShopEconomyPurchases);
            return Mathf.Max(1, Mathf.CeilToInt(baseEscalated * 0.5f * GetLevelMultiplier()));
        }

        /// <summary>
        /// Configured values of 10000 or more are divided by 1000 and rounded up; for example,
        /// 25000 becomes 25 and 12345 becomes 13. Smaller values are kept, and negative ones become
        /// 0. Prices are then displayed with a K suffix by FormatMoney.
        /// </summary>
        private static int GetConfiguredBaseCost(int configuredCost)
        {
            if (configuredCost >= 10000) return Mathf.Max(1, Mathf.CeilToInt(configuredCost / 1000f));
            return Mathf.Max(0, configuredCost);
        }

        /// <summary>
        /// A missing table, blank key or absent entry gives 0, and negative stored values read as
        /// 0.
        /// </summary>
        private static int GetCount(Dictionary<string, int> counts, string key)
        {
            if (counts == null || string.IsNullOrWhiteSpace(key)) return 0;
            int count;
            return counts.TryGetValue(key, out count) ? Mathf.Max(0, count) : 0;
        }

        /// <summary>
        /// Returns a copy: live keys on the host, synced ids on clients. Callers can change the
        /// list without touching internal state.
        /// </summary>
        public static List<string> GetBlockedModifierIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(PendingModifierBlocks.Keys);
            return new List<string>(SyncedBlockedModifiers);
        }

        public static List<string> GetBlockedEconomyIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(PendingEconomyBlocks.Keys);
            return new List<string>(SyncedBlockedEconomies);
        }

        public static List<string> GetBlockedShopIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(PendingShopEconomyBlocks.Keys);
            return new List<string>(SyncedBlockedShop);
        }

        public static List<string> GetRecentBlockedModifierIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(RecentBlockedModifierIds);
            return new List<string>(SyncedRecentBlockedModifiers);
        }

        public static List<string> GetRecentBlockedEconomyIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(RecentBlockedEconomyIds);
            return new List<string>(SyncedRecentBlockedEconomies);
        }

        public static List<string> GetRecentBlockedShopIdsForDisplay()
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return new List<string>(RecentBlockedShopIds);
            return new List<string>(SyncedRecentBlockedShop);
        }

        /// <summary>
        /// Client receiver that replaces the three lists, dropping blank entries. Errors are
        /// swallowed, which may leave the lists partly filled.
        /// </summary>
        public static void ApplySyncedBlockedLists(string[] modifiers, string[] economies, string[] shop)
        {
            try
            {
                SyncedBlockedModifiers.Clear();
                SyncedBlockedEconomies.Clear();
                SyncedBlockedShop.Clear();
                if (modifiers != null) SyncedBlockedModifiers.AddRange(modifiers.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (economies != null) SyncedBlockedEconomies.AddRange(economies.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (shop != null) SyncedBlockedShop.AddRange(shop.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            catch { }
        }

        /// <summary>
        /// Same as ApplySyncedBlockedLists, for the recent-blocked lists.
        /// </summary>
        public static void ApplySyncedRecentBlockedLists(string[] modifiers, string[] economies, string[] shop)
        {
            try
            {
                SyncedRecentBlockedModifiers.Clear();
                SyncedRecentBlockedEconomies.Clear();
                SyncedRecentBlockedShop.Clear();
                if (modifiers != null) SyncedRecentBlockedModifiers.AddRange(modifiers.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (economies != null) SyncedRecentBlockedEconomies.AddRange(economies.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (shop != null) SyncedRecentBlockedShop.AddRange(shop.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            catch { }
        }

        /// <summary>
        /// Discovery wrapper; the seen-this-save logic handles both the per-save and the profile
        /// modes.
        /// </summary>
        private static bool IsModifierDiscovered(string id)
        {
            return WasModifierSeenThisSave(id);
        }

        private static bool IsEconomyDiscovered(string id)
        {
            return WasEconomySeenThisSave(id);
        }

        private static bool IsShopEconomyDiscovered(string id)
        {
            return WasShopSeenThisSave(id);
        }

        /// <summary>
        /// Falls back to English if the config cannot be read.
        /// </summary>
        private static string Lang()
        {
            try { return REPOConfig.UILanguage.Value; } catch { return "English"; }
        }

        /// <summary>
        /// Chooses the prefix by language and adds the formatted amount.
        /// </summary>
        private static string TrMoney(string ru, string en, string ko, int amount)
        {
            string lang = Lang();
            string prefix = lang == "Russian" ? ru : lang == "Korean" ? ko : en;
            return prefix + "$" + FormatMoney(amount);
        }

        /// <summary>
        /// Localized section header; unknown tiers show the enum name.
        /// </summary>
        private static string TierHeader(EventType tier)
        {
            string lang = "English";
            try { lang = REPOConfig.UILanguage.Value; } catch { }
            bool ru = lang == "Russian";
            bool ko = lang == "Korean";
            switch (tier)
            {
                case EventType.VeryBad: return ru ? "Очень плохо" : ko ? "매우 나쁨" : "Very Bad";
                case EventType.Bad: return ru ? "Плохо" : ko ? "나쁨" : "Bad";
                case EventType.Neutral: return ru ? "Нейтрально" : ko ? "중립" : "Neutral";
                case EventType.Good: return ru ? "Хорошо" : ko ? "좋음" : "Good";
                case EventType.VeryGood: return ru ? "Очень хорошо" : ko ? "매우 좋음" : "Very Good";
                default: return tier.ToString();
            }
        }

        /// <summary>
        /// Localized name first, then the English name, then the id; a null event gives an empty
        /// string.
        /// </summary>
        private static string RowModifierName(GameEvent e)
        {
            try
            {
                if (e == null) return string.Empty;
                string local = e.GetName();
                if (!string.IsNullOrWhiteSpace(local)) return local;
            }
            catch { }
            return FirstNonEmpty(e != null ? e.name_en : null, e != null ? e.id : null);
        }

        /// <summary>
        /// Current-language name, then English, then the stored name or id.
        /// </summary>
        private static string RowEconomyName(EconomyChoice c)
        {
            try
            {
                if (c == null) return string.Empty;
                string local = REPOConomyPlugin.GetEconomyNameForId(c.id, Lang());
                if (string.IsNullOrWhiteSpace(local)) local = REPOConomyPlugin.GetEconomyNameForId(c.id, "English");
                if (!string.IsNullOrWhiteSpace(local)) return local;
            }
            catch { }
            return c != null ? (c.name ?? c.id ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Same fallback chain as RowEconomyName, keyed by the enum type.
        /// </summary>
        private static string RowShopName(ShopEconomyChoice c)
        {
            try
            {
                if (c == null) return string.Empty;
                string local = ShopEconomyManager.GetShopEconomyName(c.type, Lang());
                if (string.IsNullOrWhiteSpace(local)) local = ShopEconomyManager.GetShopEconomyName(c.type, "English");
                if (!string.IsNullOrWhiteSpace(local)) return local;
            }
            catch { }
            return c != null ? (c.name ?? c.id ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Locked-row message for each language; English uses the LockedHint constant.
        /// </summary>
        private static string LockedHintText()
        {
            string lang = "English";
            try { lang = REPOConfig.UILanguage.Value; } catch { }
            switch (lang)
            {
                case "Russian": return "Это пока не открыто.\nИграй дальше, чтобы обнаружить.";
                case "Korean": return "아직 잠금 해제되지 않았습니다.\n플레이를 계속하여 발견하세요.";
                default: return LockedHint;
            }
        }

        /// <summary>
        /// Holds an economy's id (enum name or custom id) and its English name.
        /// </summary>
        public sealed class EconomyChoice
        {
            public string id;
            public string name;
        }

        /// <summary>
        /// Stores the enum type next to the id string, so pricing and naming avoid parsing the id
        /// again.
        /// </summary>
        public sealed class ShopEconomyChoice
        {
            public string id;
            public string name;
            public ShopEconomyType type;
        }

        /// <summary>
        /// Adds one to the count, starting from 0 for a new key. Blank keys are ignored.
        /// </summary>
        private static void AddCount(Dictionary<string, int> counts, string key)
        {
            if (counts == null || string.IsNullOrWhiteSpace(key)) return;
            counts[key] = GetCount(counts, key) + 1;
        }

        /// <summary>
        /// Removes one reserve and reports whether one existed.
        /// </summary>
        private static bool TryConsume(Dictionary<string, int> counts, string key)
        {
            // Make sure the current save's reserves are loaded before consuming one.
            EnsureLoadedForCurrentSave();
            int count = GetCount(counts, key);
            if (count <= 0) return false;
            // The key is removed at one, so the dictionaries never hold zero entries that would
            // show in counts or be saved.
            if (count == 1) counts.Remove(key);
            else counts[key] = count - 1;
            return true;
        }

        private static void RecordLevelBlock(string text)
        {
            RecordBlock(RecentLevelBlocks, text);
        }

        private static void RecordShopBlock(string text)
        {
            RecordBlock(RecentShopBlocks, text);
        }

        /// <summary>
        /// Newest first, capped at five. The same text can appear more than once.
        /// </summary>
        private static void RecordBlock(List<string> list, string text)
        {
            if (list == null || string.IsNullOrWhiteSpace(text)) return;
            list.Insert(0, text);
            while (list.Count > 5) list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// An id already in the list keeps its position instead of moving to the front. The cap
        /// stays at five.
        /// </summary>
        private static void RecordRecentId(List<string> list, string id)
        {
            if (list == null || string.IsNullOrWhiteSpace(id)) return;
            if (!list.Contains(id)) list.Insert(0, id);
            while (list.Count > 5) list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// Loads only when the save key changes, comparing without case. Switching saves replaces
        /// the in-memory state without writing the previous save first.
        /// </summary>
        private static void EnsureLoadedForCurrentSave()
        {
            string key = GetCurrentSaveKey();
            if (string.Equals(loadedSaveKey, key, StringComparison.OrdinalIgnoreCase)) return;
            LoadForCurrentSave(key);
        }

        /// <summary>
        /// Forces a reload from disk and clears both uncommitted flags. This is how uncommitted
        /// changes are undone.
        /// </summary>
        private static void ReloadForCurrentSave()
        {
            LoadForCurrentSave(GetCurrentSaveKey());
            hasUncommittedShopPurchases = false;
            hasUncommittedConsumedBlocks = false;
        }

        /// <summary>
        /// Clears the data first, so a missing file leaves the new save with no reserves or
        /// discoveries. The recent-blocked id lists are left as they are.
        /// </summary>
        private static void LoadForCurrentSave(string key)
        {
            PendingModifierBlocks.Clear();
            PendingEconomyBlocks.Clear();
            PendingShopEconomyBlocks.Clear();
            RecentLevelBlocks.Clear();
            RecentShopBlocks.Clear();
            SeenModifiersThisSave.Clear();
            SeenEconomiesThisSave.Clear();
            SeenShopThisSave.Clear();
            totalModifierPurchases = 0;
            totalEconomyPurchases = 0;
            totalShopEconomyPurchases = 0;
            loadedSaveKey = key;

            string path = GetSavePath(key);
            if (!File.Exists(path)) return;

            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Each line has the form kind|id|count; lines with fewer than three parts, a
                    // non-numeric count or a count of zero or less are skipped. P lines set the
                    // purchase totals, SM, SE and SS lines add seen ids, and M, E and S lines set
                    // reserve counts, so "M|abc|2" stores 2 reserves for abc.
                    string[] parts = line.Split(new char[] { '|' });
                    int count;
                    if (parts.Length >= 3 && int.TryParse(parts[2], out count) && count > 0)
                    {
                        if (parts[0] == "P")
                        {
                            if (string.Equals(parts[1], "M", StringComparison.OrdinalIgnoreCase)) totalModifierPurchases = count;
                            else if (string.Equals(parts[1], "E", StringComparison.OrdinalIgnoreCase)) totalEconomyPurchases = count;
                            else if (string.Equals(parts[1], "S", StringComparison.OrdinalIgnoreCase)) totalShopEconomyPurchases = count;
                        }
                        else if (string.Equals(parts[0], "SM", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parts[1]))
                        {
                            SeenModifiersThisSave.Add(parts[1]);
                        }
                        else if (string.Equals(parts[0], "SE", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parts[1]))
                        {
                            SeenEconomiesThisSave.Add(parts[1]);
                        }
                        else if (string.Equals(parts[0], "SS", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parts[1]))
                        {
                            SeenShopThisSave.Add(parts[1]);
                        }
                        else
                        {
                            // Reserve kinds are matched case-sensitively, unlike the SM, SE and SS
                            // kinds. An unknown kind is skipped.
                            Dictionary<string, int> counts = parts[0] == "M" ? PendingModifierBlocks : parts[0] == "E" ? PendingEconomyBlocks : parts[0] == "S" ? PendingShopEconomyBlocks : null;
                            if (counts != null && !string.IsNullOrWhiteSpace(parts[1])) counts[parts[1]] = count;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Failed to load reserves: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the whole in-memory state under the current key and records that key as loaded.
        /// </summary>
        private static void SaveForCurrentSave()
        {
            string key = GetCurrentSaveKey();
            loadedSaveKey = key;
            string path = GetSavePath(key);
            try
            {
                // Creates the BlackMarket folder on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                List<string> lines = new List<string>();
                AppendLines(lines, "M", PendingModifierBlocks);
                AppendLines(lines, "E", PendingEconomyBlocks);
                AppendLines(lines, "S", PendingShopEconomyBlocks);
                AppendSeenLines(lines, "SM", SeenModifiersThisSave);
                AppendSeenLines(lines, "SE", SeenEconomiesThisSave);
                AppendSeenLines(lines, "SS", SeenShopThisSave);
                AppendPurchaseCounter(lines, "M", totalModifierPurchases);
                AppendPurchaseCounter(lines, "E", totalEconomyPurchases);
                AppendPurchaseCounter(lines, "S", totalShopEconomyPurchases);

                // An empty state deletes the file, so a missing file means an empty save.
                if (lines.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }

                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception e)
            {
                REPOConomyPlugin.Logger.LogWarning("[BlackMarket] Failed to save reserves: " + e.Message);
            }
        }

        /// <summary>
        /// Writes one line per id with a positive count.
        /// </summary>
        private static void AppendLines(List<string> lines, string prefix, Dictionary<string, int> counts)
        {
            foreach (KeyValuePair<string, int> item in counts)
            {
                if (!string.IsNullOrWhiteSpace(item.Key) && item.Value > 0)
                {
                    lines.Add(string.Format("{0}|{1}|{2}", prefix, item.Key, item.Value));
                }
            }
        }

        /// <summary>
        /// Seen ids are written with a count of 1, because the loader skips counts of zero or less.
        /// </summary>
        private static void AppendSeenLines(List<string> lines, string prefix, HashSet<string> seen)
        {
            foreach (string id in seen)
            {
                if (!string.IsNullOrWhiteSpace(id)) lines.Add(prefix + "|" + id + "|1");
            }
        }

        /// <summary>
        /// Only non-zero totals are written, which matches the loader's positive-count rule.
        /// </summary>
        private static void AppendPurchaseCounter(List<string> lines, string category, int count)
        {
            if (count > 0) lines.Add(string.Format("P|{0}|{1}", category, count));
        }

        /// <summary>
        /// Reads the private saveFileCurrent field of StatsManager by reflection and makes it safe
        /// as a file name. When the field is missing, blank or unreadable, it uses "active_run".
        /// </summary>
        private static string GetCurrentSaveKey()
        {
            try
            {
                object value = typeof(StatsManager).GetField("saveFileCurrent", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(StatsManager.instance);
                string saveName = value as string;
                if (!string.IsNullOrWhiteSpace(saveName)) return SanitizeFileName(saveName);
            }
            catch { }
            return "active_run";
        }

        /// <summary>
        /// Public access to the same key for callers outside this class.
        /// </summary>
        public static string GetCurrentSaveKeyForChallenge()
        {
            return GetCurrentSaveKey();
        }

        /// <summary>
        /// Each save gets its own file:
        /// &lt;persistentDataPath&gt;/REPOConomyPlus/BlackMarket/&lt;key&gt;.txt.
        /// </summary>
        private static string GetSavePath(string saveKey)
        {
            return Path.Combine(Application.persistentDataPath, "REPOConomyPlus", "BlackMarket", saveKey + ".txt");
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'. A result that is blank
        /// becomes "active_run".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return string.IsNullOrWhiteSpace(value) ? "active_run" : value;
        }

        /// <summary>
        /// Keeps an 8-pixel margin. The Max guard stops the range from inverting when the window is
        /// larger than the screen.
        /// </summary>
        private void ClampWindowToScreen()
        {
            windowRect.x = Mathf.Clamp(windowRect.x, 8f, Mathf.Max(8f, Screen.width - windowRect.width - 8f));
            windowRect.y = Mathf.Clamp(windowRect.y, 8f, Mathf.Max(8f, Screen.height - windowRect.height - 8f));
        }

        /// <summary>
        /// GUI.skin can only be read during OnGUI, so the styles are built lazily there. A null
        /// windowStyle means they have not been built yet.
        /// </summary>
        private void EnsureStyles()
        {
            if (windowStyle != null) return;
            windowStyle = new GUIStyle(GUI.skin.window);
            windowStyle.padding = new RectOffset(14, 14, 12, 12);
            windowStyle.normal.background = panelTexture;
            titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 20;
            titleStyle.fontStyle = FontStyle.Bold;
            titleStyle.normal.textColor = new Color(1f, 0.72f, 0.18f);
            titleStyle.alignment = TextAnchor.MiddleLeft;
            titleStyle.wordWrap = true;
            subtitleStyle = new GUIStyle(GUI.skin.label);
            subtitleStyle.fontSize = 15;
            subtitleStyle.fontStyle = FontStyle.Bold;
            subtitleStyle.normal.textColor = new Color(0.45f, 0.95f, 1f);
            subtitleStyle.wordWrap = true;
            bodyStyle = new GUIStyle(GUI.skin.label);
            bodyStyle.fontSize = 16;
            bodyStyle.normal.textColor = Color.white;
            bodyStyle.wordWrap = true;
            smallStyle = new GUIStyle(GUI.skin.label);
            smallStyle.fontSize = 13;
            smallStyle.normal.textColor = new Color(0.82f, 0.88f, 0.95f);
            smallStyle.wordWrap = true;
            buttonStyle = BuildButtonStyle(new Color(0.16f, 0.28f, 0.35f), Color.white);
            dangerButtonStyle = BuildButtonStyle(new Color(0.55f, 0.14f, 0.08f), new Color(1f, 0.82f, 0.32f));
            choiceButtonStyle = BuildButtonStyle(new Color(0.13f, 0.18f, 0.24f), Color.white);
            panelStyle = new GUIStyle(GUI.skin.box);
            panelStyle.padding = new RectOffset(12, 12, 10, 10);
            panelStyle.normal.background = panelTexture;
        }

        /// <summary>
        /// Hover is 18% lighter and pressed is 18% darker than the base colour, with word-wrapped,
        /// centered bold text.
        /// </summary>
        private GUIStyle BuildButtonStyle(Color background, Color text)
        {
            GUIStyle style = new GUIStyle(GUI.skin.button);
            style.fontSize = 15;
            style.fontStyle = FontStyle.Bold;
            style.normal.background = MakeTexture(background);
            style.normal.textColor = text;
            style.hover.background = MakeTexture(Color.Lerp(background, Color.white, 0.18f));
            style.hover.textColor = Color.white;
            style.active.background = MakeTexture(Color.Lerp(background, Color.black, 0.18f));
            style.active.textColor = text;
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = true;
            return style;
        }

        /// <summary>
        /// Solid panel and header backgrounds, created once in Awake.
        /// </summary>
        private void CreateTextures()
        {
            panelTexture = MakeTexture(new Color(0.035f, 0.045f, 0.06f, 0.94f));
            headerTexture = MakeTexture(new Color(0.14f, 0.05f, 0.02f, 0.96f));
        }

        /// <summary>
        /// A 1x1 texture that Unity stretches to fill any rectangle with a solid colour.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, or an empty string if
        /// there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Adds a "K" to the game's dollar formatting, so values are shown in thousands.
        /// </summary>
        private static string FormatMoney(int value)
        {
            return SemiFunc.DollarGetString(value) + "K";
        }

        /// <summary>
        /// True while any Black Market page is shown or about to open. Escape and the hotkey toggle
        /// depend on it.
        /// </summary>
        private bool blackMarketPageOpen = false;
        private REPOPopupPage activePage;

        private GUIStyle windowStyle;
        private GUIStyle titleStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle smallStyle;
        private GUIStyle buttonStyle;
        private GUIStyle dangerButtonStyle;
        private GUIStyle choiceButtonStyle;
        private GUIStyle panelStyle;
        private Texture2D panelTexture;
        private Texture2D headerTexture;
        /// <summary>
        /// Ensures the shop-ready message is logged only once per instance.
        /// </summary>
        private bool readyLogged;
        /// <summary>
        /// Client copy of the host's lobby text.
        /// </summary>
        private static string syncedLobbyStatusText = string.Empty;

        /// <summary>
        /// Economy ids priced at the VeryBad tier; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> VeryBadEconomies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CrashAndBurn", "MarketKraken", "CommonCrash", "FlashCrash", "EtherCrash", "CometCrash", "CrystalCrash", "EchoCrash",
            "Deflation", "MysticDeflation", "LateDeflation", "DeflationDip", "BearTrap", "MarketDrain", "PennyPinch", "DumpsterDive",
            "FoolsGold", "CoinDecay", "TaxAudit", "TaxFrenzy", "ScamSeason", "SupplyShortage", "SupplyGlut", "AssetDump",
            "HoardersHavoc", "BlackoutSale"
        };

        /// <summary>
        /// Economy ids priced at the Bad tier.
        /// </summary>
        private static readonly HashSet<string> BadEconomies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SuddenDrop", "PanicSale", "PriceCascade", "BargainHunt", "FalseDemand", "SilentDip", "InflationEbb", "BargainBlitz",
            "Clearance", "BubbleBurst", "CrystalBubble", "SpeculationBubble", "PanicBuying", "CollectorsVoid", "VoidMarket", "AuroraBust"
        };

        /// <summary>
        /// Economy ids priced at the Good tier.
        /// </summary>
        private static readonly HashSet<string> GoodEconomies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Inflation", "SyntheticDemand", "InflationSpike", "PriceSpike"
        };

        /// <summary>
        /// Economy ids priced at the VeryGood tier.
        /// </summary>
        private static readonly HashSet<string> VeryGoodEconomies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TreasureRush", "GoldenHour", "RareBoom", "MarketBoom", "BullRun", "ExtraProfit", "CenturionMarket", "CloneLotteryJackpot",
            "LuxuryHunt", "ResourceRush", "EchoOfWealth", "GlitchedGoldrush", "JackpotMirage", "CryptoSurge", "PriceSurge", "DemandSpike",
            "MarketRebound", "ConsumerConfidence"
        };

        /// <summary>
        /// Client-side copies of the host's reserve and recent-block id lists, replaced each time a
        /// sync arrives.
        /// </summary>
        private static readonly List<string> SyncedBlockedModifiers = new List<string>();
        private static readonly List<string> SyncedBlockedEconomies = new List<string>();
        private static readonly List<string> SyncedBlockedShop = new List<string>();
        private static readonly List<string> SyncedRecentBlockedModifiers = new List<string>();
        private static readonly List<string> SyncedRecentBlockedEconomies = new List<string>();
        private static readonly List<string> SyncedRecentBlockedShop = new List<string>();

        /// <summary>
        /// Section order on the selection pages. Choices whose tier is not in this array get no
        /// section at all.
        /// </summary>
        private static readonly EventType[] TierOrder = new EventType[] { EventType.VeryBad, EventType.Bad, EventType.Neutral, EventType.Good, EventType.VeryGood };
    }
}
