// Stand-in for the ItemBundles plug-in (GUID SampleDev.ItemBundles), as src/ItemBundlesCompat.cs
// reaches it by reflection: the type ItemBundles.ItemBundles, its static Instance, and the shop's
// item dictionary and blacklist, which the host fills (`itembundles` command). Nothing more.
using System.Collections.Generic;

namespace ItemBundles
{
    public class ItemBundles
    {
        public static ItemBundles Instance { get; } = new ItemBundles();

        public Dictionary<string, Item> itemDictionaryShop = new Dictionary<string, Item>();
        public Dictionary<string, Item> itemDictionaryShopBlacklist = new Dictionary<string, Item>();
    }
}
