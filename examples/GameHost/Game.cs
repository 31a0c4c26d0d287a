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
using HarmonyLib;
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
        /// <summary>The file in which the room's master client keeps the events it sent (in its data folder).</summary>
        public static string HostEventsFile { get; private set; }
        const string SentEventsName = "sent-events.jsonl";
        static GameObject world;
        static Transform prefabs;
        static readonly List<(EnemySetup setup, int difficulty)> enemySetups = new List<(EnemySetup, int)>();
        static int spawned;

        // The game's data that the mod reads (sizes in ValuableVolume.Type order, prices in dollars).
        static readonly (string name, ValuableVolume.Type size, float min, float max)[] ValuableData =
        {
            ("Ring", ValuableVolume.Type.Tiny, 500f, 1000f), ("Vase", ValuableVolume.Type.Small, 1000f, 2000f),
            ("Clock", ValuableVolume.Type.Medium, 2000f, 4000f), ("Statue", ValuableVolume.Type.Big, 4000f, 7000f),
            ("Painting", ValuableVolume.Type.Wide, 3000f, 6000f), ("Lamp", ValuableVolume.Type.Tall, 2500f, 5000f),
            ("Wardrobe", ValuableVolume.Type.VeryTall, 6000f, 10000f),
        };
        static readonly (string name, int health, int difficulty)[] EnemyData = { ("Crawler", 100, 1), ("Watcher", 120, 1), ("Stalker", 200, 2), ("Brute", 400, 3) };
        static readonly (string name, SemiFunc.itemType type, float min, float max, int inShop)[] ItemData =
        {
            ("Item Upgrade Player Health", SemiFunc.itemType.item_upgrade, 4000f, 6000f, 2),
            ("Item Upgrade Player Energy", SemiFunc.itemType.item_upgrade, 3000f, 5000f, 2),
            ("Item Health Pack", SemiFunc.itemType.healthPack, 1500f, 2500f, 2),
            ("Item Power Crystal", SemiFunc.itemType.power_crystal, 1000f, 2000f, 2),
            ("Item Player Upgrade", SemiFunc.itemType.player_upgrade, 5000f, 8000f, 1),
            ("Item Grenade Explosive", SemiFunc.itemType.grenade, 1000f, 2000f, 0),
        };
        // The enemies' orbs (AssetManager's small, medium and big), valuables as the others.
        static readonly (string name, ValuableVolume.Type size, float min, float max)[] OrbData =
        {
            ("Enemy Valuable - Small", ValuableVolume.Type.Tiny, 1000f, 2000f), ("Enemy Valuable - Medium", ValuableVolume.Type.Small, 2000f, 4000f),
            ("Enemy Valuable - Big", ValuableVolume.Type.Medium, 4000f, 6000f),
        };
        // Where the truck's screen stands in a level; the players spawn in a row, 3 m apart, back
        // from the spot where an enemy spawned by a command stands (the origin).
        static readonly Vector3 TruckScreen = new Vector3(0f, 2f, -6f);
        const float PlayerSpacing = 3f;
        // Per level: picks per enemy difficulty, the valuables its director holds, volumes per size.
        static readonly int[] EnemyPicks = { 2, 1, 1 };
        const int LevelValuableAmount = 10, VolumesPerSize = 3, ShopVolumes = 10;
        // The upgrade kinds: the StatsManager count (playerUpgrade...) and the PunManager method (Update...RightAway).
        static readonly Dictionary<string, string> UpgradeMethods = new Dictionary<string, string>
        {
            ["Health"] = "Health", ["Stamina"] = "Energy", ["ExtraJump"] = "ExtraJump", ["Launch"] = "TumbleLaunch",
            ["Speed"] = "SprintSpeed", ["Strength"] = "GrabStrength", ["Range"] = "GrabRange", ["Throw"] = "ThrowStrength",
            ["CrouchRest"] = "CrouchRest", ["TumbleWings"] = "TumbleWings", ["TumbleClimb"] = "TumbleClimb", ["DeathHeadBattery"] = "DeathHeadBattery",
        };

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
            HostEventsFile = PhotonNetwork.SentEventsFile = Path.Combine(DataDir, SentEventsName);
            File.Delete(PhotonNetwork.SentEventsFile);

            world = new GameObject("Game");
            UnityEngine.Object.DontDestroyOnLoad(world);
            world.AddComponent<PhotonView>();
            RunManager run = RunManager.instance = world.AddComponent<RunManager>();
            run.levelMainMenu = NewLevel("Level - Main Menu");
            run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
            run.levelLobby = NewLevel("Level - Lobby");
            run.levelShop = NewLevel("Level - Shop");
            run.levelArena = NewLevel("Level - Arena");
            run.levelCurrent = run.levelMainMenu;
            GameManager.instance = world.AddComponent<GameManager>();
            GameDirector.instance = world.AddComponent<GameDirector>();
            DataDirector.instance = world.AddComponent<DataDirector>();
            StatsManager.instance = world.AddComponent<StatsManager>();
            Set(StatsManager.instance, "saveFileCurrent", "REPO_SAVE_HOST");
            ValuableDirector valuables = ValuableDirector.instance = world.AddComponent<ValuableDirector>();
            (valuables.tinyChance, valuables.smallChance, valuables.mediumChance, valuables.bigChance, valuables.wideChance, valuables.tallChance, valuables.veryTallChance) = (5, 5, 4, 3, 2, 2, 1);
            foreach (FieldInfo curve in typeof(ValuableDirector).GetFields().Where(f => f.FieldType == typeof(AnimationCurve)))
                curve.SetValue(ValuableDirector.instance, new AnimationCurve(new Keyframe(0f, curve.Name.StartsWith("totalMaxValue") ? 50000f : 4f)));
            EnemyDirector.instance = world.AddComponent<EnemyDirector>();
            LevelGenerator.Instance = world.AddComponent<LevelGenerator>();
            RoundDirector.instance = world.AddComponent<RoundDirector>();
            ShopManager.instance = world.AddComponent<ShopManager>();
            MenuManager.instance = world.AddComponent<MenuManager>();
            world.AddComponent<PunManager>();
            AddGameData();

            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<REPOConomyPlugin>();
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            UnityHost.Tick();
        }

        /// <summary>This process joins the room of the host process whose folder is given, as a
        /// client: the master client there is actor 1, and the events it sent are read from its data folder.</summary>
        public static void JoinRoom(string hostRoot)
        {
            HostEventsFile = Path.Combine(hostRoot, "data", SentEventsName);
            PhotonNetwork.CurrentRoom = new Photon.Realtime.Room(new Photon.Realtime.Player(1, "Host"));
            PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(2, "Player");
            PhotonNetwork.CurrentRoom.Players[2] = PhotonNetwork.LocalPlayer;
            GameManager.instance.gameMode = 1;
        }

        /// <summary>Another player joins this room: the game turns multiplayer, and the player's avatar spawns.</summary>
        public static PlayerAvatar Join(string name)
        {
            int actor = PhotonNetwork.CurrentRoom.Players.Keys.Max() + 1;
            PhotonNetwork.CurrentRoom.Players[actor] = new Photon.Realtime.Player(actor, name);
            GameManager.instance.gameMode = 1;
            return SpawnPlayer(name, joined: true);
        }

        static Level NewLevel(string name)
        {
            Level level = new Level();
            level.name = name;
            return level;
        }

        static Value NewValue(float min, float max) => new Value { valueMin = min, valueMax = max };

        static GameObject Prefab(string name) => Child(prefabs, name);

        static GameObject Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>A prefab in the build's Resources, under FOLDER/its name (where Resources.Load
        /// and PhotonNetwork.InstantiateRoomObject find it).</summary>
        static PrefabRef Resource(string folder, GameObject go)
        {
            string path = folder + "/" + go.name;
            UnityHost.ResourceAssets[path] = go;
            return new PrefabRef { Prefab = go, PrefabName = go.name, ResourcePath = path };
        }

        /// <summary>A valuable's prefab of this size and value range, in Resources under Valuables/.</summary>
        static PrefabRef ValuablePrefab(string name, ValuableVolume.Type size, float min, float max)
        {
            GameObject go = Prefab(name);
            AddValuable(go, min, max).volumeType = size;
            return Resource("Valuables", go);
        }

        /// <summary>The run's levels sharing one valuable preset; valuable, orb, enemy and item
        /// prefabs (under an inactive root: assets are not in the scene; in Resources by path); the
        /// AssetManager's orbs and teleport effect; the enemy setups per difficulty; the items in
        /// StatsManager.itemDictionary.</summary>
        static void AddGameData()
        {
            GameObject root = new GameObject("Prefabs");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            prefabs = root.transform;

            LevelValuables preset = new LevelValuables { name = "Valuables - Generic" };
            var bySize = new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall };
            foreach (var (name, size, min, max) in ValuableData)
                bySize[(int)size].Add(ValuablePrefab("Valuable " + name, size, min, max));
            GameObject[] orbs = OrbData.Select(o => ValuablePrefab(o.name, o.size, o.min, o.max).Prefab).ToArray();
            AssetManager assets = world.AddComponent<AssetManager>();
            (assets.enemyValuableSmall, assets.enemyValuableMedium, assets.enemyValuableBig) = (orbs[0], orbs[1], orbs[2]);
            assets.prefabTeleportEffect = Prefab("Teleport Effect");
            foreach (string name in new[] { "Level - Manor", "Level - Station", "Level - Museum" })
            {
                Level level = NewLevel(name);
                level.ValuablePresets.Add(preset);
                Get<List<Level>>(RunManager.instance, "levels").Add(level);
            }

            foreach (var (name, health, difficulty) in EnemyData)
            {
                GameObject go = EnemyObject(name, health);
                go.GetComponent<EnemyParent>().difficulty = (EnemyParent.Difficulty)(difficulty - 1);
                go.transform.SetParent(prefabs);
                go.SetActive(true);
                EnemySetup setup = new EnemySetup { name = "Enemy - " + name };
                setup.spawnObjects.Add(Resource("Enemies", go));
                enemySetups.Add((setup, difficulty));
            }

            foreach (var (name, type, min, max, inShop) in ItemData)
            {
                Item item = new Item { name = name, itemName = name, itemType = type, value = NewValue(min, max), maxAmountInShop = inShop };
                GameObject go = Prefab(name);
                go.AddComponent<ItemAttributes>().item = item;
                if (type == SemiFunc.itemType.grenade) go.AddComponent<ItemGrenadeExplosive>();
                item.prefab = Resource("Items", go);
                StatsManager.instance.itemDictionary[name] = item;
            }
        }

        /// <summary>Loads level n of the run (levelsCompleted = n - 1) as the game does: the run picks
        /// the level (the mod's SetRunLevel resolves its seed) and its moon, the scene's first frame (the
        /// mod starts the level: economy, modifiers), the scene's valuable volumes, then the
        /// generator's steps, the valuables, then the enemies (their orb seeds come after the
        /// valuable stream's reset), as the game generates over frames. A client generates nothing:
        /// the master client's valuables and enemies reach it over the network.</summary>
        public static void LoadLevel(int n)
        {
            RunManager run = RunManager.instance;
            ChangeScene(null);
            run.levelsCompleted = n - 1;
            new GameObject("Explosion").AddComponent<ParticleScriptExplosion>();
            new GameObject("Truck Screen").AddComponent<TruckScreenText>().transform.position = TruckScreen;
            if (!PhotonNetwork.IsMasterClient)
            {
                // The master client picks and generates the level; here it is the run's first.
                run.levelCurrent = Get<List<Level>>(run, "levels")[0];
                UnityHost.Tick();
                LevelGenerator.Instance.Generated = true;
                UnityHost.Tick(2);
                return;
            }
            Call(run, "SetRunLevel");
            int moon = (int)Call(run, "CalculateMoonLevel", run.levelsCompleted);
            Set(run, "moonLevelChanged", moon != Get<int>(run, "moonLevel"));
            Set(run, "moonLevel", moon);
            UnityHost.Tick();
            // The level's fog (the mod's FoggyVision example), then the environment's setup.
            (RenderSettings.fog, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance) = (true, 20f, 80f);
            Call(new GameObject("Environment").AddComponent<EnvironmentDirector>(), "Setup");

            Transform scene = new GameObject("Level").transform;
            for (int size = 0; size < 7; size++)
                for (int i = 0; i < VolumesPerSize; i++)
                {
                    GameObject volume = new GameObject($"Valuable Volume {(ValuableVolume.Type)size} {i + 1}");
                    volume.transform.SetParent(scene);
                    volume.transform.position = new Vector3(i * 4f, 0f, size * 4f);
                    volume.AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)size;
                }

            LevelGenerator generator = LevelGenerator.Instance;
            generator.Level = run.levelCurrent;
            RunToEnd(generator, "Generate");
            RunToEnd(generator, "TileGeneration");
            ValuableDirector director = ValuableDirector.instance;
            Set(director, "totalMaxAmount", LevelValuableAmount);
            // The other players' clients report ready as the director sets up (the game's ready
            // RPCs); the switch setup's count takes the master's own too (the game's VolumesAndSwitchSetup).
            int others = PhotonNetwork.CurrentRoom.PlayerCount - 1;
            Set(director, "valuableSpawnPlayerReady", others);
            Set(director, "cosmeticWorldObjectSpawnPlayerReady", others);
            Set(director, "switchSetupPlayerReady", others + 1);
            RunToEnd(director, "SetupHost");
            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
                if (!director.valuableList.Contains(valuable)) ValuableSpawned(valuable);
            RunToEnd(generator, "EnemySetup");
            SpawnLevelEnemies();
            Call(generator, "GenerateDone");
            generator.Generated = true;
            UnityHost.Tick(2);
            // The round starts with a haul goal of the vanilla 0.7 (the mod's LevelScalingMod) of the valuables' total.
            Call(RoundDirector.instance, "StartRoundLogic", Mathf.RoundToInt(director.valuableList.Sum(v => v.dollarValueCurrent) * 0.7f));
        }

        /// <summary>The level's director starts from the scene's setups (the mod shuffles them in
        /// place); the game's AmountSetup: the picks per difficulty through PickEnemies, then its
        /// postfixes; then a spawn for each entry of the enemy list.</summary>
        static void SpawnLevelEnemies()
        {
            EnemyDirector director = EnemyDirector.instance;
            var list = Get<List<EnemySetup>>(director, "enemyList");
            list.Clear();
            Get<List<EnemySetup>>(director, "enemyListCurrent").Clear();
            var byDifficulty = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
            for (int d = 0; d < 3; d++)
            {
                byDifficulty[d].Clear();
                byDifficulty[d].AddRange(enemySetups.Where(e => e.difficulty == d + 1).Select(e => e.setup));
                for (int i = 0; i < EnemyPicks[d]; i++) Call(director, "PickEnemies", byDifficulty[d]);
            }
            Set(director, "totalAmount", list.Count);
            director.AmountSetup();
            int spot = 0;
            foreach (EnemySetup setup in list.ToList())
                foreach (PrefabRef spawnObject in setup.spawnObjects)
                    EnemySpawned(UnityEngine.Object.Instantiate(spawnObject.Prefab, new Vector3(spot++ * 6f, 0f, 40f), Quaternion.identity));
        }

        /// <summary>The shop as the game opens it: the scene's item volumes, ShopInitialize, the items
        /// from the stats manager, the volumes, then an item on each volume, priced by
        /// ItemAttributes.GetValue.</summary>
        public static void LoadShop()
        {
            ChangeScene(RunManager.instance.levelShop);
            Transform scene = new GameObject("Shop").transform;
            for (int i = 0; i < ShopVolumes; i++)
            {
                GameObject volume = new GameObject("Item Volume " + (i + 1));
                volume.transform.SetParent(scene);
                volume.transform.position = new Vector3(i * 2f, 0f, 0f);
                volume.AddComponent<ItemVolume>();
            }
            ShopManager shop = ShopManager.instance;
            shop.totalCurrency = SemiFunc.StatGetRunCurrency();
            shop.ShopInitialize();
            shop.GetAllItemsFromStatsManager();
            shop.GetAllItemVolumesInScene();
            var stock = new[] { "potentialItemUpgrades", "potentialItemHealthPacks", "potentialItemConsumables", "potentialItems" }
                .SelectMany(f => Get<List<Item>>(shop, f)).ToList();
            var volumes = Get<List<ItemVolume>>(shop, "itemVolumes");
            for (int i = 0; i < volumes.Count && i < stock.Count; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(stock[i].prefab.Prefab, volumes[i].transform.position, Quaternion.identity);
                ItemAttributes attributes = go.GetComponent<ItemAttributes>();
                Set(attributes, "shopItem", true);
                Set(attributes, "itemName", stock[i].itemName);
                attributes.GetValue();
            }
            Transform stand = new GameObject("Upgrade Stand").AddComponent<UpgradeStand>().transform;
            stand.position = new Vector3(0f, 0f, 4f);
            foreach (Item upgrade in StatsManager.instance.itemDictionary.Values.Where(i => i.itemType == SemiFunc.itemType.item_upgrade))
                UnityEngine.Object.Instantiate(upgrade.prefab.Prefab, stand.position + new Vector3(stand.childCount, 0f, 0f), Quaternion.identity).transform.SetParent(stand);
            UnityHost.Tick(2);
        }

        /// <summary>An extraction with this haul: the point is clicked and walks through its states
        /// (the tax return where it applies) to completion, a frame each; its haul then goes to the
        /// run's haul and, in thousands, to its currency.</summary>
        public static void Extract(int haul, bool taxReturn = false)
        {
            ExtractionPoint point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            Set(RoundDirector.instance, "extractionPointCurrent", point);
            Set(point, "extractionHaul", haul);
            Set(point, "taxReturn", taxReturn);
            point.OnClick();
            foreach (var state in new[] { ExtractionPoint.State.Warning, ExtractionPoint.State.Extracting, ExtractionPoint.State.TaxReturn, ExtractionPoint.State.Complete })
            {
                if (state == ExtractionPoint.State.TaxReturn && !taxReturn) continue;
                Set(point, "currentState", state);
                Set(point, "stateStart", true);
                Call(point, "State" + state);
                UnityHost.Tick();
            }
            haul = Get<int>(point, "extractionHaul");
            var runStats = StatsManager.instance.runStats;
            runStats["totalHaul"] = runStats.GetValueOrDefault("totalHaul") + haul;
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + haul / 1000);
            UnityHost.Tick();
        }

        /// <summary>The items on the shop's shelves and their prices.</summary>
        public static List<(string name, int price)> ShopStock() =>
            UnityEngine.Object.FindObjectsOfType<ItemAttributes>().Where(a => !a.GetComponentInParent<UpgradeStand>()).Select(a => (a.item.itemName, Get<int>(a, "value"))).ToList();

        // The other plug-ins' stand-ins (stubs/Plugins) by GUID: the assembly BepInEx would load for each.
        static readonly Dictionary<string, string> PluginAssemblies = new Dictionary<string, string>
        {
            ["SampleDev.ItemBundles"] = "ItemBundles", ["samplemodder.moreupgrades"] = "MoreUpgrades",
            ["com.github.exampledev.PocketCartPlus"] = "com.github.exampledev.PocketCartPlus", ["MenuLib"] = "MenuLib",
        };

        /// <summary>Lists a plug-in as loaded, as BepInEx's chainloader would for another mod, and loads
        /// its assembly where it has a stand-in.</summary>
        public static void RegisterPlugin(string guid)
        {
            if (PluginAssemblies.TryGetValue(guid, out string assembly)) Assembly.Load(assembly);
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        }

        /// <summary>ItemBundles' shop dictionary, or its blacklist, holds these of the game's items.</summary>
        public static void SetItemBundles(bool blacklist, IEnumerable<string> items)
        {
            var bundles = global::ItemBundles.ItemBundles.Instance;
            var dictionary = blacklist ? bundles.itemDictionaryShopBlacklist : bundles.itemDictionaryShop;
            dictionary.Clear();
            foreach (string name in items) dictionary[name] = StatsManager.instance.itemDictionary[name];
        }

        /// <summary>MoreUpgrades has an upgrade for this game item, enabled or not.</summary>
        public static void SetMoreUpgrade(string item, bool enabled)
        {
            var upgrades = MoreUpgrades.Plugin.instance.upgradeItems;
            var upgrade = upgrades.Find(u => u.playerUpgrade.Item.name == item);
            if (upgrade == null)
                upgrades.Add(upgrade = new MoreUpgrades.Classes.UpgradeItem { playerUpgrade = new MoreUpgrades.Classes.PlayerUpgrade { Item = StatsManager.instance.itemDictionary[item] } });
            upgrade.config["Enabled"] = enabled;
        }

        public static void SetMoreUpgradesMultiplier(float multiplier) => MoreUpgrades.Classes.MoreUpgradesAPI.multiplier = multiplier;

        /// <summary>The next draws of PocketCartPlus' Rand.</summary>
        public static int[] PocketCartDraws(int count) => Enumerable.Range(0, count).Select(_ => PocketCartPlus.Plugin.Rand.Next(1000)).ToArray();

        public static void LoadLobby() { ChangeScene(RunManager.instance.levelLobby); UnityHost.Tick(2); }

        public static void MainMenu()
        {
            ChangeScene(RunManager.instance.levelMainMenu);
            MenuTemplates.Open(MenuPageIndex.Main);
            UnityHost.Tick(2);
        }

        /// <summary>Leaving the current level: the game's ChangeLevel (going to the main menu completes
        /// no level), then the new scene. Between two levels the run passes through its lobby, as the
        /// game's runs do.</summary>
        static void ChangeScene(Level next)
        {
            RunManager run = RunManager.instance;
            if (SemiFunc.RunIsLevel() && !IsMenuLevel(next))
            {
                ChangeScene(run.levelLobby);
                UnityHost.Tick();
            }
            bool toMenu = next == run.levelMainMenu;
            if (run.levelCurrent != run.levelMainMenu)
                run.ChangeLevel(!toMenu, false, toMenu ? RunManager.ChangeLevelType.MainMenu : RunManager.ChangeLevelType.Normal);
            if (SemiFunc.RunIsLevel()) Set(run, "previousRunLevel", run.levelCurrent);
            UnityHost.LoadScene();
            MenuTemplates.NewScene();
            // The scene's HUD: the big message's text, and the parent of the world-space popups.
            GameObject hud = new GameObject("HUD");
            hud.AddComponent<TMPro.TextMeshProUGUI>();
            hud.AddComponent<BigMessageUI>();
            new GameObject("World Space UI").AddComponent<WorldSpaceUIParent>();
            run.levelCurrent = next;
            spawned = 0;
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
            ValuableObject valuable = AddValuable(go, min, max);
            go.SetActive(true);
            ValuableSpawned(valuable);
            UnityHost.Tick();
            return valuable;
        }

        static ValuableObject AddValuable(GameObject go, float min, float max)
        {
            go.AddComponent<Rigidbody>();
            Set(go.AddComponent<PhysGrabObject>(), "isValuable", true);
            ValuableObject valuable = go.AddComponent<ValuableObject>();
            Set(valuable, "photonView", go.AddComponent<PhotonView>());
            valuable.valuePreset = NewValue(min, max);
            PhysGrabObjectImpactDetector detector = go.AddComponent<PhysGrabObjectImpactDetector>();
            detector.isValuable = true;
            Set(detector, "valuableObject", valuable);
            // Its colliders: the body's and a part's.
            go.AddComponent<Collider>();
            new GameObject("Part", typeof(Collider)).transform.SetParent(go.transform, false);
            return valuable;
        }

        static void ValuableSpawned(ValuableObject valuable)
        {
            ValuableDirector.instance.valuableList.Add(valuable);
            valuable.DollarValueSetLogic();
        }

        public static EnemyHealth SpawnEnemy(string name, int health)
        {
            GameObject go = EnemyObject(name, health);
            go.name += " " + ++spawned;
            go.SetActive(true);
            EnemyHealth enemyHealth = EnemySpawned(go);
            UnityHost.Tick();
            return enemyHealth;
        }

        /// <summary>An enemy built inactive, so that its Awake runs once it is complete.</summary>
        static GameObject EnemyObject(string name, int health)
        {
            GameObject go = new GameObject("Enemy - " + name);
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
            enemy.CenterTransform = body.transform;
            Set(parent, "Enemy", enemy);
            return go;
        }

        static EnemyHealth EnemySpawned(GameObject go)
        {
            EnemyParent parent = go.GetComponent<EnemyParent>();
            EnemyHealth enemyHealth = go.GetComponentInChildren<EnemyHealth>();
            EnemyDirector.instance.enemiesSpawned.Add(parent);
            parent.Spawn();
            Call(enemyHealth, "OnSpawn");
            return enemyHealth;
        }

        /// <summary>A player's avatar: the local player's, unless it joined or the local one is here already.</summary>
        public static PlayerAvatar SpawnPlayer(string name, bool joined = false)
        {
            bool local = !joined && !GameDirector.instance.PlayerList.Contains(PlayerAvatar.instance);
            GameObject go = new GameObject("Player " + name);
            go.SetActive(false);
            go.transform.position = new Vector3(0f, 0f, -PlayerSpacing * (GameDirector.instance.PlayerList.Count + 1));
            PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
            avatar.photonView = go.AddComponent<PhotonView>();
            Set(avatar, "playerName", name);
            Set(avatar, "steamID", "steam-" + name);
            Set(avatar, "isLocal", local);
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.physGrabber = go.AddComponent<PhysGrabber>();
            avatar.physGrabber.playerAvatar = avatar;
            PlayerTumble tumble = go.AddComponent<PlayerTumble>();
            tumble.playerAvatar = avatar;
            Set(avatar, "tumble", tumble);
            go.AddComponent<PlayerDeathHead>().playerAvatar = avatar;
            avatar.physGrabber.isLocal = local;
            if (local)
            {
                PlayerAvatar.instance = avatar;
                PlayerController.instance = go.AddComponent<PlayerController>();
                PlayerController.instance.playerAvatarScript = avatar;
                PhysGrabber.instance = avatar.physGrabber;
                // The local player's collision (standing, crouching), stand check and camera positions.
                PlayerCollision collision = Child(go.transform, "Collision").AddComponent<PlayerCollision>();
                collision.StandCollision = Child(collision.transform, "Stand Collision").transform;
                collision.CrouchCollision = Child(collision.transform, "Crouch Collision").transform;
                Child(go.transform, "Stand Check").AddComponent<PlayerCollisionStand>();
                Child(go.transform, "Camera Position").AddComponent<CameraPosition>().playerOffset = new Vector3(0f, 1.6f, 0f);
                Child(go.transform, "Camera Crouch Position").AddComponent<CameraCrouchPosition>().Position = 1f;
                Child(go.transform, "Camera Crawl Position").AddComponent<CameraCrawlPosition>().Position = 0.5f;
            }
            go.SetActive(true);
            GameDirector.instance.PlayerList.Add(avatar);
            // The game's start of a player: its late starts, the health fetch, the tumble setup.
            if (local)
                PlayerController.instance.StartCoroutine((IEnumerator)Call(PlayerController.instance, "LateStart"));
            avatar.StartCoroutine((IEnumerator)Call(avatar, "LateStart"));
            avatar.StartCoroutine((IEnumerator)Call(avatar.playerHealth, "Fetch"));
            avatar.StartCoroutine((IEnumerator)Call(avatar.physGrabber, "LateStart"));
            Call(tumble, "SetupDone");
            UnityHost.Tick();
            return avatar;
        }

        /// <summary>An impact on a valuable (light, medium or heavy) at its position.</summary>
        public static void Hit(ValuableObject valuable, string impact)
        {
            Call(valuable.GetComponent<PhysGrabObjectImpactDetector>(), "Impact" + char.ToUpper(impact[0]) + impact.Substring(1), 1f, valuable.transform.position);
            UnityHost.Tick();
        }

        /// <summary>A player grabs a valuable: the grabber holds it, then the object's and the grabber's grab starts.</summary>
        public static void Grab(PlayerAvatar player, ValuableObject valuable)
        {
            PhysGrabObject grabbed = valuable.GetComponent<PhysGrabObject>();
            player.physGrabber.grabbed = true;
            Set(player.physGrabber, "grabbedPhysGrabObject", grabbed);
            Call(grabbed, "GrabStarted", player.physGrabber);
            Call(player.physGrabber, "PhysGrabStarted");
            UnityHost.Tick();
        }

        /// <summary>A player lets go; true if the grabber still holds it.</summary>
        public static bool Release(PlayerAvatar player)
        {
            player.physGrabber.ReleaseObject();
            UnityHost.Tick();
            return player.physGrabber.grabbed;
        }

        /// <summary>A tumbling player's hurting impact: its hurt is set (time, damage), then the impact.</summary>
        public static void Tumble(PlayerAvatar player, int damage)
        {
            PlayerTumble tumble = player.GetComponent<PlayerTumble>();
            Call(tumble, "ImpactHurtSetRPC", 1f, damage);
            Call(tumble, "BreakImpact");
            UnityHost.Tick();
        }

        /// <summary>The shop's upgrade stand is pressed: its upgrades are rerolled; their names.</summary>
        public static List<string> Reroll()
        {
            UpgradeStand stand = UnityEngine.Object.FindObjectOfType<UpgradeStand>();
            Set(stand, "stateStart", true);
            Call(stand, "StatePressSucceed");
            UnityHost.Tick();
            return StandUpgrades();
        }

        public static List<string> StandUpgrades() =>
            UnityEngine.Object.FindObjectOfType<UpgradeStand>().GetComponentsInChildren<ItemAttributes>().Select(a => a.item.itemName).ToList();

        public static int EnemyHealthNow(EnemyHealth enemy) => Get<int>(enemy, "healthCurrent");
        public static int PlayerHealthNow(PlayerAvatar player) => Get<int>(player.playerHealth, "health");

        /// <summary>An upgrade bought (kind as in StatsManager's playerUpgrade... counts, e.g. Health,
        /// Stamina, Launch): PunManager applies one level to the player, then the count goes up.</summary>
        public static void BuyUpgrade(string kind, PlayerAvatar player)
        {
            string steamID = Get<string>(player, "steamID");
            var counts = (Dictionary<string, int>)typeof(StatsManager).GetField("playerUpgrade" + kind).GetValue(StatsManager.instance);
            PunManager pun = UnityEngine.Object.FindObjectOfType<PunManager>();
            Call(pun, "Update" + UpgradeMethods[kind] + "RightAway", steamID, 1);
            counts[steamID] = counts.TryGetValue(steamID, out int n) ? n + 1 : 1;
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

        /// <summary>The event that the room's master client sent as number n arrives, as sent.</summary>
        public static void Deliver(int n)
        {
            var sent = PhotonNetwork.ReadSentEvent(HostEventsFile, n);
            Receive(sent.Code, sent.Content);
        }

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

        public static object Call(object target, string method, params object[] args) => AccessTools.Method(target.GetType(), method).Invoke(target, args);
        public static void Set(object target, string field, object value) => Traverse.Create(target).Field(field).SetValue(value);
        public static T Get<T>(object target, string field) => Traverse.Create(target).Field<T>(field).Value;
    }
}
