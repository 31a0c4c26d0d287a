// The start: reads one command per line (standard input, or the file named as the first argument)
// and plays that game moment; see the README for the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using Photon.Pun;
using REPOConomyMod;
using UnityEngine;

// Data root for Game.Start: GAMEHOST_DIR when set, otherwise a gamehost-data folder under the
// current directory.
string root = Environment.GetEnvironmentVariable("GAMEHOST_DIR") ?? Path.Combine(Directory.GetCurrentDirectory(), "gamehost-data");
// With a file argument, commands come from that file and the loop ends at its last line; without
// one, it ends when standard input closes.
TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
// The other plug-ins BepInEx loads from its plugins folder before this one starts (GUIDs, comma-separated).
foreach (string guid in (Environment.GetEnvironmentVariable("GAMEHOST_PLUGINS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    // Each listed plug-in is registered ahead of Game.Start, in the order given; empty entries and
    // surrounding spaces are dropped, so "a, ,b" registers a and b.
    Game.RegisterPlugin(guid);
    Console.WriteLine($"[host] plug-in {guid} loaded");
}
Game.Start(root);
Console.WriteLine($"[host] config: {Game.ConfigDir}  data: {Game.DataDir}");
// GAMEHOST_JOIN names the folder of a host process whose room this one joins as a client.
string joinRoot = Environment.GetEnvironmentVariable("GAMEHOST_JOIN");
if (joinRoot != null)
{
    // Runs only when GAMEHOST_JOIN is set and after Game.Start, so this process enters the other
    // folder's room as a client.
    Game.JoinRoom(joinRoot);
    Console.WriteLine($"[host] joined the room of {joinRoot} as a client");
}

// Commands name enemies, players and valuables by their 1-based place in these lists: "hurt enemy
// 2 5" uses enemies[1], and a number past the end raises an error that the catch below prints.
var enemies = new List<EnemyHealth>();
var players = new List<PlayerAvatar>();
var valuables = new List<ValuableObject>();
// Events sent during start-up and joining are counted as already printed, but the RPC count starts
// at zero, so RPCs sent before the first command are printed after it.
int sentShown = PhotonNetwork.SentEvents.Count, rpcsShown = 0;
// The valuables and items printed already, by a command or as they appeared.
var shown = new HashSet<object>(ReferenceEqualityComparer.Instance);
string line;
while ((line = input.ReadLine()) != null)
{
    // Words are split on single spaces with empty entries dropped, so runs of spaces act as one.
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped before the echo, so they do not appear in
    // the output.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        // Guarded cases are tried before the plain case with the same word: "hurt enemy …" hits
        // enemies, and any other second word, such as "hurt player 1 10", hurts players[0] by 10.
        switch (w[0])
        {
            case "level": // the level's enemies and valuables are then numbered as if spawned by commands
                // Clear runs before the scene's own enemies and valuables are added, so in the new
                // level #1 is the first of them and no earlier object.
                Game.LoadLevel(int.Parse(w[1])); Clear(); Status(); Stock();
                // Each spawned enemy's health component is taken from its children.
                enemies.AddRange(EnemyDirector.instance.enemiesSpawned.Select(e => e.GetComponentInChildren<EnemyHealth>()));
                valuables.AddRange(ValuableDirector.instance.valuableList);
                break;
            case "shop": Game.LoadShop(); Clear(); Status(); Stock(); Console.WriteLine("[host] upgrade stand: " + string.Join(", ", Game.StandUpgrades())); break;
            case "lobby": Game.LoadLobby(); Clear(); Status(); break;
            case "menu": Game.MainMenu(); Clear(); break;
            case "valuable":
                // The two numbers are the value range, e.g. "valuable Vase 100 200"; the new
                // valuable is marked shown so it is not reported again as appeared.
                var v = Game.SpawnValuable(w[1], float.Parse(w[2]), float.Parse(w[3]));
                valuables.Add(v);
                shown.Add(v);
                Console.WriteLine($"[host] valuable {w[1]} #{valuables.Count}: range {w[2]}-{w[3]}, value {v.dollarValueCurrent:F0}");
                break;
            case "enemy":
                var e = Game.SpawnEnemy(w[1], int.Parse(w[2]));
                enemies.Add(e);
                Console.WriteLine($"[host] enemy {w[1]} #{enemies.Count}: health {Game.EnemyHealthNow(e)}/{e.health}");
                break;
            // A name already in the list only prints that player's upgrades; no second avatar is
            // spawned.
            case "player" when players.Find(x => Game.Get<string>(x, "playerName") == w[1]) is PlayerAvatar known:
                Upgrades(known);
                break;
            case "player":
                var p = Game.SpawnPlayer(w[1]);
                players.Add(p);
                Console.WriteLine($"[host] player {w[1]} #{players.Count}: health {Game.PlayerHealthNow(p)}");
                Upgrades(p);
                break;
            case "join":
                var jp = Game.Join(w[1]);
                players.Add(jp);
                Console.WriteLine($"[host] player {w[1]} #{players.Count} joined: {PhotonNetwork.CurrentRoom.PlayerCount} players in the room");
                break;
            case "hurt" when w[1] == "enemy":
                var he = enemies[int.Parse(w[2]) - 1];
                he.Hurt(int.Parse(w[3]), Vector3.zero);
                // A frame is ticked before the enemy's health is read, unlike the player hurt
                // below.
                UnityHost.Tick();
                Console.WriteLine($"[host] enemy #{w[2]} health {Game.EnemyHealthNow(he)}/{he.health}");
                break;
            case "hurt":
                var hp = players[int.Parse(w[2]) - 1];
                hp.playerHealth.Hurt(int.Parse(w[3]), false);
                Console.WriteLine($"[host] player #{w[2]} health {Game.PlayerHealthNow(hp)}");
                break;
            case "hit":
                // Values before the hit, with null for valuables already destroyed (the Unity bool
                // test fails for them).
                var before = valuables.Select(x => x ? x.dollarValueCurrent : (float?)null).ToList();
                int hit = int.Parse(w[1]) - 1;
                Game.Hit(valuables[hit], w[2]);
                // Prints the hit valuable every time, plus any other that was destroyed or changed
                // value; ones destroyed before the hit are skipped.
                for (int i = 0; i < valuables.Count; i++)
                    if (before[i] != null && (i == hit || !valuables[i] || valuables[i].dollarValueCurrent != before[i]))
                        Console.WriteLine($"[host] valuable #{i + 1} " + (valuables[i] ? $"value {before[i]:F0} -> {valuables[i].dollarValueCurrent:F0}" : "destroyed"));
                break;
            case "grab":
                Game.Grab(players[int.Parse(w[1]) - 1], valuables[int.Parse(w[2]) - 1]);
                Console.WriteLine($"[host] player #{w[1]} holds valuable #{w[2]}");
                break;
            // Release returns true when the player is still holding, printed as "still holds it".
            case "release": Console.WriteLine($"[host] player #{w[1]} " + (Game.Release(players[int.Parse(w[1]) - 1]) ? "still holds it" : "let go")); break;
            case "tumble":
                var tp = players[int.Parse(w[1]) - 1];
                Game.Tumble(tp, int.Parse(w[2]));
                Console.WriteLine($"[host] player #{w[1]} health {Game.PlayerHealthNow(tp)}");
                break;
            case "revive":
                var rp = players[int.Parse(w[1]) - 1];
                rp.Revive(false);
                Console.WriteLine($"[host] player #{w[1]} health {Game.PlayerHealthNow(rp)}");
                break;
            case "reroll": Console.WriteLine("[host] upgrade stand: " + string.Join(", ", Game.Reroll())); break;
            case "heal":
                var pp = players[int.Parse(w[1]) - 1];
                pp.playerHealth.Heal(int.Parse(w[2]));
                Console.WriteLine($"[host] player #{w[1]} health {Game.PlayerHealthNow(pp)}");
                break;
            case "upgrade":
                // The player number is optional: "upgrade Health" applies to player #1, "upgrade
                // Health 2" to player #2.
                var up = players[(w.Length > 2 ? int.Parse(w[2]) : 1) - 1];
                Game.BuyUpgrade(w[1], up);
                Upgrades(up);
                break;
            // The word must name a KeyCode member, e.g. "key Return"; a frame is ticked so the key
            // press takes effect.
            case "key": UnityHost.PressKey(Enum.Parse<KeyCode>(w[1])); UnityHost.Tick(); break;
            // The text is rebuilt with single spaces, so extra spaces in the input are not typed.
            case "type": UnityHost.TypeText(string.Join(' ', w.Skip(1))); UnityHost.Tick(); break;
            case "click": UnityHost.ClickLabel(string.Join(' ', w.Skip(1))); UnityHost.Tick(); break;
            case "frames": UnityHost.Tick(int.Parse(w[1])); break;
            case "config":
                // config [Section] Key = Value, as the line stands in the .cfg file
                var m = System.Text.RegularExpressions.Regex.Match(line, @"\[(.+?)\]\s*(.+?)\s*=\s*(.*)$");
                // The regex reads the whole line: "config [General] Rate = 1.5" gives section
                // General, key Rate and value 1.5.
                Game.SetConfig(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value.Trim());
                // Echoes the value read back from the plug-in's config, in its serialized form.
                Console.WriteLine($"[host] [{m.Groups[1].Value}] {m.Groups[2].Value} = {Game.Plugin.Config[m.Groups[1].Value, m.Groups[2].Value].GetSerializedValue()}");
                break;
            // Newlines inside a screen text are shown as " | " so each text stays on one output
            // line.
            case "screen": foreach (var s in Game.Screen()) Console.WriteLine("[screen] " + s.Replace("\n", " | ")); break;
            case "status": Status(); break;
            case "plugin": Game.RegisterPlugin(w[1]); Console.WriteLine($"[host] plug-in {w[1]} listed as loaded"); break;
            case "itembundles":
                // Only the word blacklist passes true; any other word passes false. The rest is
                // split on commas, so "Big Box, Small Box" gives two names.
                Game.SetItemBundles(w[1] == "blacklist", Names(w.Skip(2)));
                Console.WriteLine($"[host] ItemBundles {w[1]}: {string.Join(", ", Names(w.Skip(2)))}");
                break;
            case "moreupgrades" when w[1] == "multiplier": Game.SetMoreUpgradesMultiplier(float.Parse(w[2])); Console.WriteLine($"[host] MoreUpgrades multiplier {w[2]}"); break;
            case "moreupgrades":
                // Only "on" enables; the upgrade name is every word after the second, joined with
                // spaces.
                Game.SetMoreUpgrade(string.Join(' ', w.Skip(2)), w[1] == "on");
                Console.WriteLine($"[host] MoreUpgrades upgrade {string.Join(' ', w.Skip(2))} {w[1]}");
                break;
            case "pocketcart": Console.WriteLine("[host] PocketCartPlus Rand draws " + string.Join(' ', Game.PocketCartDraws(3))); break;
            case "challenge" when w[1] == "clear": ChallengeManager.ClearActiveChallenge(); Stats(); break;
            case "challenge": ChallengeManager.StartChallenge(w[1], int.Parse(w[2])); Stats(); break;
            // The tax flag is set only when the third word is exactly "tax".
            case "extract": Game.Extract(int.Parse(w[1]), w.Length > 2 && w[2] == "tax"); Stats(); break;
            case "stats": Stats(); break;
            case "deliver":
                // Each number after the command is delivered in turn; Status prints once at the
                // end.
                foreach (string n in w.Skip(1)) Game.Deliver(int.Parse(n));
                Status();
                break;
            default: Console.WriteLine("[host] unknown command: " + w[0]); break;
        }
    }
    catch (Exception ex)
    {
        // Shows the inner exception's message when there is one; the loop goes on with the next
        // line.
        Console.WriteLine("[host] error: " + (ex.InnerException ?? ex).Message);
        // GAMEHOST_TRACE adds the full exception with its stack trace.
        if (Environment.GetEnvironmentVariable("GAMEHOST_TRACE") != null) Console.WriteLine(ex);
    }
    // Prints only events sent since the last command, each with its index in the sent list.
    for (; sentShown < PhotonNetwork.SentEvents.Count; sentShown++)
        Console.WriteLine($"[sent] event {PhotonNetwork.SentEvents[sentShown].Code} to {PhotonNetwork.SentEvents[sentShown].Receivers} #{sentShown}");
    for (; rpcsShown < PhotonNetwork.SentRpcs.Count; rpcsShown++)
        Console.WriteLine($"[sent] rpc {PhotonNetwork.SentRpcs[rpcsShown].Method} to {PhotonNetwork.SentRpcs[rpcsShown].Target}");
    // After every command, whether it succeeded or not, valuables and items not yet in shown are
    // printed once as appeared, even if another command made them.
    foreach (var av in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
        if (shown.Add(av)) Console.WriteLine($"[host] appeared: valuable {Place(av)}, value {av.dollarValueCurrent:F0}");
    foreach (var ai in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
        if (shown.Add(ai)) Console.WriteLine($"[host] appeared: item {Place(ai)}, value {Game.Get<int>(ai, "value")}");
}

// An object's name and place.
string Place(Component c) => $"{c.name.Replace("(Clone)", "")} at {c.transform.position.x:0.#},{c.transform.position.y:0.#},{c.transform.position.z:0.#}";

// Item names, comma-separated.
string[] Names(IEnumerable<string> words) => string.Join(' ', words).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

// Called on each scene change: the lists are emptied, so numbering restarts at #1 and every object
// counts as not yet shown.
void Clear() { enemies.Clear(); players.Clear(); valuables.Clear(); shown.Clear(); }

// What the level or shop holds: its valuables and enemies, or the items on the shelves.
void Stock()
{
    // In the shop, the shelf items are marked shown so the appeared check does not print them
    // again.
    if (SemiFunc.RunIsShop())
    {
        shown.UnionWith(UnityEngine.Object.FindObjectsOfType<ItemAttributes>());
        Console.WriteLine("[host] shop: " + string.Join(", ", Game.ShopStock().Select(i => $"{i.name} ${i.price}K")));
        return;
    }
    // Level stats are read from private fields with Game.Get, together with the truck screen's
    // position.
    Console.WriteLine($"[host] seed {REPOSeedManager.CurrentSeed}, modules {Game.Get<int>(LevelGenerator.Instance, "ModuleAmount")}, extractions {Game.Get<int>(LevelGenerator.Instance, "ExtractionAmount")}, moon {Game.Get<int>(RunManager.instance, "moonLevel")}, {Place(TruckScreenText.instance)}");
    // The level's valuables are marked shown, since they are printed in this list.
    shown.UnionWith(ValuableDirector.instance.valuableList);
    Console.WriteLine("[host] valuables: " + string.Join(", ", ValuableDirector.instance.valuableList.Select(v => $"{v.name.Replace("(Clone)", "")}@{v.transform.position.x:F0},{v.transform.position.z:F0} ${v.dollarValueCurrent:F0}")));
    Console.WriteLine("[host] enemies: " + string.Join(", ", EnemyDirector.instance.enemiesSpawned.Select(p => $"{p.enemyName} {p.GetComponentInChildren<EnemyHealth>().health}hp")));
}

// What a player's upgrades have set: the fields the game and the mod change per level.
void Upgrades(PlayerAvatar p)
{
    // Only the local player's avatar has a PlayerController; for other players c is null, and
    // energy, jumps and sprint are left out.
    var c = p == PlayerController.instance?.playerAvatarScript ? PlayerController.instance : null;
    var g = p.physGrabber;
    Console.WriteLine($"[host] player {p.name}: max health {Game.Get<int>(p.playerHealth, "maxHealth")}"
        + (c ? $", energy {c.EnergyStart:0.##}, extra jumps {Game.Get<int>(c, "JumpExtra")}, sprint {c.SprintSpeed:0.##}" : "")
        + $", grab strength {g.grabStrength:0.##}, range {g.grabRange:0.##}, throw {g.throwStrength:0.##}, tumble launch {Game.Get<int>(p.GetComponent<PlayerTumble>(), "tumbleLaunch")}"
        + $", climb {Game.Get<float>(p, "upgradeTumbleClimb"):0.##}, wings {Game.Get<float>(p, "upgradeTumbleWings"):0.##}, head battery {Game.Get<float>(p, "upgradeDeathHeadBattery"):0.##}, crouch rest {Game.Get<float>(p, "upgradeCrouchRest"):0.##}");
}

void Stats()
{
    // EnsureInstance supplies the stats manager whose stats record is read here.
    var st = REPOConomyMod.Stats.REPOStatsManager.EnsureInstance().stats;
    // Shows "none" when no challenge is active, then the run mark, the blocked flag and each
    // completed tier as id:tier.
    Console.WriteLine($"[host] challenge {(ChallengeManager.ActiveChallenge?.id ?? "none")} to {ChallengeManager.ActiveTarget}, run marked {st.activeChallengeRunStarted}, blocked {ChallengeManager.ActiveChallengeProgressBlocked}, tiers {string.Join(",", st.challengeCompletedTiers.Select(t => t.Key + ":" + t.Value))}");
    Console.WriteLine($"[host] stats: levels played {st.totalLevelsPlayed}, max level {st.maxLevelReached}, haul {st.totalHaulCollected} (max single {st.maxSingleHaul}), economies {st.totalEconomiesTriggered} ({string.Join(",", st.economyOccurrences.Select(e => e.Key + ":" + e.Value))}), modifiers {st.totalModifiersTriggered}");
}

void Status()
{
    // Prints "none" for the economy when the mod has none this level; the percent range is printed
    // either way.
    Console.WriteLine($"[host] level {REPOConomyPlugin.GetCurrentLevel()} ({RunManager.instance.levelCurrent.name}), economy {(REPOConomyPlugin.HasEconomy ? REPOConomyPlugin.GetEconomyName() : "none")} {REPOConomyPlugin.MinPercent:F0}%..{REPOConomyPlugin.MaxPercent:F0}%, difficulty {REPODifficultyManager.CurrentDifficulty:F1}");
    Console.WriteLine("[host] modifiers: " + string.Join(", ", REPOEventManager.ActiveEvents.Select(ev => ev.id)));
    // Reserves lists blocked modifier, economy and shop ids, in that order.
    Console.WriteLine($"[host] seed {REPOSeedManager.CurrentSeed}, shop {REPOConomyPlugin.CurrentShopEconomy} x{REPOConomyPlugin.ShopPriceMultiplier:0.##}, upgrades x{REPOConfig.GlobalUpgradesMultiplier.Value:0.##}, map value x{REPOConfig.MapValueMultiplier.Value:0.##}, reserves: "
        + string.Join(", ", REPOBlackMarketManager.GetBlockedModifierIdsForDisplay().Concat(REPOBlackMarketManager.GetBlockedEconomyIdsForDisplay()).Concat(REPOBlackMarketManager.GetBlockedShopIdsForDisplay())));
    // Reads the haul goal from a private field with Game.Get, and the fog and ambient light from
    // RenderSettings.
    Console.WriteLine($"[host] haul goal {Game.Get<int>(RoundDirector.instance, "haulGoal")}, fog {(RenderSettings.fog ? "on" : "off")} {RenderSettings.fogStartDistance:0.#}-{RenderSettings.fogEndDistance:0.#}, ambient light {RenderSettings.ambientIntensity:0.##}");
}
