// Stand-in for the MoreUpgrades plug-in (GUID samplemodder.moreupgrades), as MoreUpgradesCompat in
// src/OtherPatches.cs reaches it by reflection: Plugin.instance and its upgradeItems, each with the
// game item of its playerUpgrade and its settings read by GetConfig<T>, and MoreUpgradesAPI's item
// price multiplier. The host sets the upgrades and the multiplier (`moreupgrades` command).
using System.Collections.Generic;

namespace MoreUpgrades
{
    public class Plugin
    {
        public static Plugin instance = new Plugin();

        public List<Classes.UpgradeItem> upgradeItems = new List<Classes.UpgradeItem>();
    }
}

namespace MoreUpgrades.Classes
{
    public class UpgradeItem
    {
        public PlayerUpgrade playerUpgrade;
        /// <summary>Its settings by key ("Enabled": bool).</summary>
        public Dictionary<string, object> config = new Dictionary<string, object>();

        public T GetConfig<T>(string key) => (T)config[key];
    }

    /// <summary>The upgrade as the game knows it: its shop item.</summary>
    public class PlayerUpgrade
    {
        public Item Item;
    }

    public static class MoreUpgradesAPI
    {
        /// <summary>What ItemValueMultiplier answers for every item.</summary>
        public static float multiplier = 1f;

        public static float ItemValueMultiplier(Item item) => multiplier;
    }
}
