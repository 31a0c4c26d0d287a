// Stand-in for the game's run, its rounds, extraction points, saves and shared helpers.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, LobbyMenu, MainMenu, Shop }

    public class MoonText
    {
        public string GetLocalizedString() => null;
    }

    public class MoonAttribute
    {
        public string text;
        public MoonText LocalizedText;
    }

    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public int levelsCompleted;
    public List<EnemySetup> enemiesSpawned = new List<EnemySetup>();
    private List<Level> levels = new List<Level>();
    private Level previousRunLevel;
    private bool levelIsShop;
    internal int moonLevel;
    private bool moonLevelChanged;
    private int cosmeticWorldObjectBadLuckCount;

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal) { }
    private void SetRunLevel() { }
    private int CalculateMoonLevel(int _levelsCompleted) => 0;
    public string MoonGetName(int _level) => null;
    public List<MoonAttribute> MoonGetAttributes(int _level) => new List<MoonAttribute>();
    public void ResetProgress() { }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public int gameMode;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public Camera MainCamera;
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    private void Update() { }
}

public class DataDirector : MonoBehaviour
{
    public enum Setting { RunsPlayed }

    public static DataDirector instance;

    public int SettingValueFetch(Setting _setting) => 0;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject enemyValuableSmall;
    public GameObject enemyValuableMedium;
    public GameObject enemyValuableBig;
    public GameObject prefabTeleportEffect;

    private void Awake() { instance = this; }
    public void PhysImpactEffect(Vector3 _position) { }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    private int haulGoal;
    private int extractionPoints;
    private List<GameObject> extractionPointList = new List<GameObject>();
    private ExtractionPoint extractionPointCurrent;

    private void StartRoundLogic(int value) { haulGoal = value; }
    private void RequestExtractionPointActivationRPC(int photonViewID) { }
    private void ExtractionPointActivateRPC(int photonViewID) { }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Warning, Surplus, TaxReturn, Extracting, Complete }

    public int haulGoal;
    public bool isLocked;
    public PhysGrabObject buttonGrabObject;
    private State currentState;
    private bool stateStart;
    private float stateTimer;
    private int extractionHaul;
    private bool isShop;
    private bool taxReturn;
    private float tubeSlamDownEval;

    private void Update() { }
    public void OnClick() { }
    private void StateWarning() { }
    private void StateExtracting() { }
    private void StateTaxReturn() { }
    private void StateComplete() { }
    public void HaulGoalSet(int value) { }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    private string saveFileCurrent;
    private string teamName;
    private bool teamNameChanged;

    public void SaveFileCreate() { }
    public void SaveFileSave() { }
    public void SaveFileDelete(string saveFileName) { }
    public int GetItemsUpgradesPurchased(string _itemName) => 0;
    public int GetItemsUpgradesPurchasedTotal(string _itemName) => 0;
    public void ItemAdd(string _itemName, ItemAttributes _itemAttributes = null, int _value = -1) { }
}

public class PunManager : MonoBehaviour
{
    // The game's part that the mod's prefixes take back: each level's unscaled bonus, on that
    // player (the controller's values on the local player alone).
    static PlayerAvatar Avatar(string _steamID) => SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
    static PlayerController Controller(string _steamID) => Avatar(_steamID) == PlayerAvatar.instance ? PlayerController.instance : null;

    public void UpdateHealthRightAway(string _steamID, int value)
    {
        var health = Avatar(_steamID)?.playerHealth;
        if (health == null) return;
        health.maxHealth += 20 * value;
        if (health.playerAvatar == PlayerAvatar.instance) health.Heal(20 * value, false);
    }
    public void UpdateEnergyRightAway(string _steamID, int value) { var c = Controller(_steamID); if (c) c.EnergyCurrent = c.EnergyStart += 10 * value; }
    public void UpdateExtraJumpRightAway(string _steamID, int value) { var c = Controller(_steamID); if (c) c.JumpExtra += value; }
    public void UpdateTumbleLaunchRightAway(string _steamID, int value) { var t = Avatar(_steamID)?.tumble; if (t) t.tumbleLaunch += value; }
    public void UpdateSprintSpeedRightAway(string _steamID, int value)
    {
        var c = Controller(_steamID);
        if (!c) return;
        c.SprintSpeed += value;
        c.SprintSpeedUpgrades += value;
        c.playerOriginalSprintSpeed += value;
    }
    public void UpdateGrabStrengthRightAway(string _steamID, int value) { var g = Avatar(_steamID)?.physGrabber; if (g) g.grabStrength += 0.2f * value; }
    public void UpdateGrabRangeRightAway(string _steamID, int value) { var g = Avatar(_steamID)?.physGrabber; if (g) g.grabRange += value; }
    public void UpdateThrowStrengthRightAway(string _steamID, int value) { var g = Avatar(_steamID)?.physGrabber; if (g) g.throwStrength += 0.3f * value; }
    public void UpdateCrouchRestRightAway(string _steamID, int value) { var a = Avatar(_steamID); if (a) a.upgradeCrouchRest += value; }
    public void UpdateTumbleWingsRightAway(string _steamID, int value) { var a = Avatar(_steamID); if (a) a.upgradeTumbleWings += value; }
    public void UpdateTumbleClimbRightAway(string _steamID, int value) { var a = Avatar(_steamID); if (a) a.upgradeTumbleClimb += value; }
    public void UpdateDeathHeadBatteryRightAway(string _steamID, int value) { var a = Avatar(_steamID); if (a) a.upgradeDeathHeadBattery += value; }
}

public class MoonUI : MonoBehaviour
{
    private bool debugDisable;

    private void Check() { }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    private void Awake() { instance = this; }
    private void NextLine() { }
}

public class SemiFunc
{
    public enum Rarity { Common, Rare, Epic, Legendary }
    public enum itemSecretShopType { None }
    public enum itemType { item_upgrade, player_upgrade, healthPack, power_crystal, grenade }

    static bool LevelIs(Level level) => level != null && RunManager.instance.levelCurrent == level;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsNotMasterClient() => IsMultiplayer() && !PhotonNetwork.IsMasterClient;
    public static bool MainMenuIsMultiplayer() => false;
    public static bool RunIsShop() => RunManager.instance != null && LevelIs(RunManager.instance.levelShop);
    public static bool RunIsLobby() => RunManager.instance != null && LevelIs(RunManager.instance.levelLobby);
    public static bool RunIsArena() => RunManager.instance != null && LevelIs(RunManager.instance.levelArena);
    public static bool MenuLevel() => RunManager.instance != null && (LevelIs(RunManager.instance.levelMainMenu) || LevelIs(RunManager.instance.levelLobbyMenu));
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null && !RunIsShop() && !RunIsLobby() && !RunIsArena() && !MenuLevel();
    public static int MoonLevel() => RunManager.instance.moonLevel;
    public static float RunGetDifficultyMultiplier1() => 0f;
    public static float RunGetDifficultyMultiplier2() => 0f;
    public static string DollarGetString(int _value) => _value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    public static void CameraShakeImpact(float _strength, float _time) { }
    public static Enemy EnemyGetFromIndex(int _enemyIndex) => null;
    public static void EnemyInvestigate(Vector3 _position, float _range, bool _pathfindOnly = false) { }
    public static List<LevelPoint> LevelPointsGetPlayerDistance(Vector3 _position, float _minDistance, float _maxDistance, bool _startRoomOnly = false) => new List<LevelPoint>();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string _steamID) => GameDirector.instance.PlayerList.Find(p => p.steamID == _steamID);
    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;
    public static List<PlayerAvatar> PlayerGetAll() => new List<PlayerAvatar>(GameDirector.instance.PlayerList);
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default) => new List<PlayerAvatar>();
    public static void MenuActionHostGame() { }
    public static void MenuActionSingleplayerGame() { }
    public static void ShopUpdateCost() { }
    public static int StatGetItemsPurchased(string _itemName) => 0;
    public static int StatGetRunCurrency() => StatsManager.instance.runStats.TryGetValue("currency", out int c) ? c : 0;
    public static void StatSetRunCurrency(int _value) => StatsManager.instance.runStats["currency"] = _value;
    public static void UIBigMessage(string _message, string _emoji, float _size, Color _colorMain, Color _colorFlash) => BigMessageUI.instance.BigMessage(_message, _emoji, _size, _colorMain, _colorFlash);
    public static float InputMovementY() => 0f;
    public static float InputScrollY() => 0f;
    public static bool NoTextInputsActive() => false;
    public static Vector2 UIMousePosToUIPos() => default;
    public static Vector2 UIMouseGetLocalPositionWithinRectTransform(RectTransform _rectTransform) => default;
    public static bool UIMouseHover(MenuPage _parentPage, RectTransform _rectTransform, string _menuID, float _xPadding = 0f, float _yPadding = 0f, MenuScrollBox _scrollBox = null, ScrollRect _scrollRect = null) => false;
}
