using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using GameHost;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOConomyMod.Tests
{
    /// <summary>
    /// Every test runs against the one plug-in that the host's start loaded into this process; the
    /// config entries a test sets go back to what they were when it ends.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "repoconomy-tests-" + Environment.ProcessId);
        protected readonly List<Action> restore = new List<Action>();

        static GameTest()
        {
            // A custom economy as a user would drop it in, before the plug-in loads.
            Directory.CreateDirectory(Path.Combine(Root, "config", "CustomEvents"));
            File.WriteAllText(Path.Combine(Root, "config", "CustomEvents", "test.json"),
                "[{\"id\":\"test_boom\",\"name_en\":\"Test Boom\",\"desc_en\":\"Everything sells.\",\"color\":[1,0.5,0],\"min\":40,\"max\":60,\"useDelta\":false}]");
            // Other mods listed as loaded, as BepInEx lists them before any plug-in starts.
            Game.RegisterPlugin("SampleDev.ItemBundles");
            Game.RegisterPlugin("samplemodder.moreupgrades");
            Game.RegisterPlugin("com.github.exampledev.PocketCartPlus");
            Game.Start(Root);
        }

        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>Only these modifiers stay enabled, and exactly count of them are picked.</summary>
        protected void EnableOnlyModifiers(int count, params string[] ids)
        {
            foreach (var entry in REPOConfig.ModifierEnables)
                Set(entry.Value, Array.Exists(ids, id => entry.Key == "Enable " + id));
            Set(REPOConfig.MinModifierCount, count);
            Set(REPOConfig.MaxModifierCount, count);
        }

        /// <summary>No modifier is picked at random; only these are forced on.</summary>
        protected void ForceOnlyModifiers(params string[] ids)
        {
            EnableOnlyModifiers(0);
            foreach (string id in ids) Set(REPOConfig.ForceModifier["Enable " + id], true);
        }

        /// <summary>Levels and shops take this seed as written, not remembered.</summary>
        protected void UseWrittenSeed(string seed)
        {
            Set(REPOConfig.SeedPersistence, false);
            Set(REPOConfig.RandomizeSeedEachLevel, false);
            Set(REPOConfig.UseCustomSeed, true);
            Set(REPOConfig.CustomSeedValue, seed);
        }

        /// <summary>Another player joins this room; the room, the local player and the game mode go back when the test ends.</summary>
        protected void Join(string name)
        {
            Player local = PhotonNetwork.LocalPlayer;
            restore.Add(() => (PhotonNetwork.CurrentRoom, PhotonNetwork.LocalPlayer, GameManager.instance.gameMode) = (new Room(local), local, 0));
            Game.Join(name);
        }

        /// <summary>What the console shows while the action runs (the mod's log goes there).</summary>
        protected static string ConsoleOf(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        public void Dispose()
        {
            for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
        }
    }
}
