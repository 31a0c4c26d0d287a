// The host's part: loads the plug-in as BepInEx would and plays the game's moments that the mod hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOConomyMod;
using UnityEngine;

namespace GameHost
{
    public static class Game
    {
        public static REPOConomyPlugin Plugin { get; private set; }
        public static string ConfigDir { get; private set; }
        public static string DataDir { get; private set; }
        static GameObject world;
        static int spawned;

        /// <summary>Sets the folders, builds the game's managers and loads the plug-in (once per process).</summary>
        public static void Start(string root)
        {
            if (Plugin != null) return;
            ConfigDir = Path.Combine(root, "config");
            DataDir = Path.Combine(root, "data");
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(DataDir);
            Paths.ConfigPath = ConfigDir;
            Application.persistentDataPath = DataDir;

            world = new GameObject("Game");
            UnityEngine.Object.DontDestroyOnLoad(world);
            RunManager run = RunManager.instance = world.AddComponent<RunManager>();
            run.levelMainMenu = NewLevel("Level - Main Menu");
            run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
            run.levelLobby = NewLevel("Level - Lobby");
            run.levelShop = NewLevel("Level - Shop");
            run.levelArena = NewLevel("Level - Arena");
            run.levelCurrent = run.levelMainMenu;
            GameManager.instance = world.AddComponent<GameManager>();
            GameDirector.instance = world.AddComponent<GameDirector>();
            StatsManager.instance = world.AddComponent<StatsManager>();
            Set(StatsManager.instance, "saveFileCurrent", "REPO_SAVE_HOST");
            ValuableDirector.instance = world.AddComponent<ValuableDirector>();
            foreach (FieldInfo curve in typeof(ValuableDirector).GetFields().Where(f => f.FieldType == typeof(AnimationCurve)))
                curve.SetValue(ValuableDirector.instance, new AnimationCurve(new Keyframe(0f, curve.Name.StartsWith("totalMaxValue") ? 50000f : 4f)));
            EnemyDirector.instance = world.AddComponent<EnemyDirector>();
            LevelGenerator.Instance = world.AddComponent<LevelGenerator>();
            RoundDirector.instance = world.AddComponent<RoundDirector>();
            ShopManager.instance = world.AddComponent<ShopManager>();
            MenuManager.instance = world.AddComponent<MenuManager>();
            world.AddComponent<PunManager>();

            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<REPOConomyPlugin>();
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            UnityHost.Tick();
        }

        static Level NewLevel(string name)
        {
            Level level = new Level();
            level.name = name;
            return level;
        }

        /// <summary>Loads level n of the run (levelsCompleted = n - 1) and generates it as the game does.</summary>
        public static void LoadLevel(int n)
        {
            ChangeScene(NewLevel("Level - Facility " + n));
            RunManager.instance.levelsCompleted = n - 1;
            // The level's first frame comes before its generation, as the scene loads.
            UnityHost.Tick();
            LevelGenerator.Instance.Level = RunManager.instance.levelCurrent;
            RunToEnd(LevelGenerator.Instance, "Generate");
            RunToEnd(LevelGenerator.Instance, "TileGeneration");
            RunToEnd(ValuableDirector.instance, "SetupHost");
            Call(LevelGenerator.Instance, "GenerateDone");
            LevelGenerator.Instance.Generated = true;
            UnityHost.Tick(2);
        }

        public static void LoadShop()
        {
            ChangeScene(RunManager.instance.levelShop);
            ShopManager.instance.ShopInitialize();
            UnityHost.Tick(2);
        }

        public static void LoadLobby() { ChangeScene(RunManager.instance.levelLobby); UnityHost.Tick(2); }

        public static void MainMenu()
        {
            ChangeScene(RunManager.instance.levelMainMenu);
            MenuTemplates.Open(MenuPageIndex.Main);
            UnityHost.Tick(2);
        }

        /// <summary>Leaving the current level: the game's ChangeLevel, then the new scene. Between two
        /// levels the run passes through its lobby, as the game's runs do.</summary>
        static void ChangeScene(Level next)
        {
            RunManager run = RunManager.instance;
            if (SemiFunc.RunIsLevel() && !IsMenuLevel(next))
            {
                ChangeScene(run.levelLobby);
                UnityHost.Tick();
            }
            if (run.levelCurrent != run.levelMainMenu) run.ChangeLevel(true, false);
            UnityHost.LoadScene();
            MenuTemplates.NewScene();
            run.levelCurrent = next;
            ValuableDirector.instance.valuableList.Clear();
            EnemyDirector.instance.enemiesSpawned.Clear();
            GameDirector.instance.PlayerList.Clear();
        }

        static bool IsMenuLevel(Level level) => level == RunManager.instance.levelShop || level == RunManager.instance.levelLobby
            || level == RunManager.instance.levelMainMenu || level == RunManager.instance.levelLobbyMenu || level == RunManager.instance.levelArena;

        public static ValuableObject SpawnValuable(string name, float min, float max)
        {
            // Built inactive and then switched on, as a prefab's fields are set before its Awake.
            GameObject go = new GameObject("Valuable " + name + " " + ++spawned);
            go.SetActive(false);
            go.AddComponent<PhysGrabObject>();
            ValuableObject valuable = go.AddComponent<ValuableObject>();
            valuable.valuePreset = new Value();
            valuable.valuePreset.valueMin = min;
            valuable.valuePreset.valueMax = max;
            go.SetActive(true);
            ValuableDirector.instance.valuableList.Add(valuable);
            valuable.DollarValueSetLogic();
            UnityHost.Tick();
            return valuable;
        }

        public static EnemyHealth SpawnEnemy(string name, int health)
        {
            GameObject go = new GameObject("Enemy - " + name + " " + ++spawned);
            go.SetActive(false);
            EnemyParent parent = go.AddComponent<EnemyParent>();
            parent.enemyName = name;
            GameObject body = new GameObject("Enemy");
            body.transform.SetParent(go.transform);
            Enemy enemy = body.AddComponent<Enemy>();
            EnemyHealth enemyHealth = body.AddComponent<EnemyHealth>();
            enemyHealth.health = health;
            Set(enemyHealth, "healthCurrent", health);
            Set(enemyHealth, "enemy", enemy);
            Set(enemy, "Health", enemyHealth);
            Set(enemy, "HasHealth", true);
            Set(enemy, "EnemyParent", parent);
            Set(parent, "Enemy", enemy);
            go.SetActive(true);
            EnemyDirector.instance.enemiesSpawned.Add(parent);
            parent.Spawn();
            Call(enemyHealth, "OnSpawn");
            UnityHost.Tick();
            return enemyHealth;
        }

        public static PlayerAvatar SpawnPlayer(string name)
        {
            GameObject go = new GameObject("Player " + name);
            go.SetActive(false);
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.photonView = go.AddComponent<PhotonView>();
            Set(avatar, "playerName", name);
            Set(avatar, "steamID", "steam-" + name);
            Set(avatar, "isLocal", GameDirector.instance.PlayerList.Count == 0);
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            if (GameDirector.instance.PlayerList.Count == 0)
            {
                PlayerAvatar.instance = avatar;
                PlayerController.instance = go.AddComponent<PlayerController>();
                PlayerController.instance.playerAvatarScript = avatar;
            }
            go.SetActive(true);
            GameDirector.instance.PlayerList.Add(avatar);
            UnityHost.Tick();
            return avatar;
        }

        public static int EnemyHealthNow(EnemyHealth enemy) => Get<int>(enemy, "healthCurrent");
        public static int PlayerHealthNow(PlayerAvatar player) => Get<int>(player.playerHealth, "health");

        /// <summary>An upgrade bought: the game's StatsManager count goes up and PunManager applies it.</summary>
        public static void BuyUpgrade(string kind, PlayerAvatar player)
        {
            string steamID = Get<string>(player, "steamID");
            var field = typeof(StatsManager).GetField("playerUpgrade" + kind);
            var counts = (Dictionary<string, int>)field.GetValue(StatsManager.instance);
            counts[steamID] = counts.TryGetValue(steamID, out int n) ? n + 1 : 1;
            UnityEngine.Object.FindObjectOfType<PunManager>().GetType()
                .GetMethod("Update" + kind + "RightAway")
                .Invoke(UnityEngine.Object.FindObjectOfType<PunManager>(), new object[] { steamID, counts[steamID] });
            UnityHost.Tick();
        }

        public static void SetConfig(string section, string key, string value)
        {
            Plugin.Config[section, key].SetSerializedValue(value);
        }

        /// <summary>What the screen shows: the IMGUI text of the last frame and the live TextMeshPro texts.</summary>
        public static List<string> Screen()
        {
            var lines = new List<string>(UnityHost.ScreenText);
            foreach (var go in UnityHost.LiveObjects.Where(g => g.activeInHierarchy))
                foreach (var t in go.GetComponents<TMPro.TMP_Text>())
                    if (!string.IsNullOrWhiteSpace(t.text)) lines.Add(t.text);
            return lines;
        }

        /// <summary>An event as another player would send it.</summary>
        public static void Receive(byte code, object content) => PhotonNetwork.Deliver(new EventData { Code = code, CustomData = content, Sender = 2 });

        static void RunToEnd(object target, string method)
        {
            var routine = (IEnumerator)Call(target, method);
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);

        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
    }
}
