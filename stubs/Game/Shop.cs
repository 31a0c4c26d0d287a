// Stand-in for the game's shop and its upgrade stands (a press rerolls the upgrades a stand holds).
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCurrency;
    private float itemValueMultiplier = 1f;
    private int itemConsumablesAmount;
    private List<Item> potentialItems = new List<Item>();
    private List<Item> potentialItemConsumables = new List<Item>();
    private List<Item> potentialItemUpgrades = new List<Item>();
    private List<Item> potentialItemHealthPacks = new List<Item>();
    private Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();
    private List<ItemVolume> itemVolumes = new List<ItemVolume>();
    private Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>> secretItemVolumes = new Dictionary<SemiFunc.itemSecretShopType, List<ItemVolume>>();

    private void Update() { }
    public void ShopInitialize() { }
    public void GetAllItemsFromStatsManager() { }
    public void GetAllItemVolumesInScene() { }
    public float UpgradeValueGet(float _value, Item _item) => _value;
    public float HealthPackValueGet(float _value) => _value;
    public float CrystalValueGet(float _value) => _value;
}

public class UpgradeStand : MonoBehaviour
{
    public class CachedUpgrade
    {
        public Item itemData;
        public Vector3 position;
    }

    private bool stateStart;
    private List<CachedUpgrade> cachedUpgrades = new List<CachedUpgrade>();

    // A press rerolls the upgrades the stand holds (its children): each is cached and destroyed,
    // then a new one drawn in its place, excluding the one it had (kept where none is drawn).
    private void StatePressSucceed()
    {
        if (!stateStart) return;
        stateStart = false;
        CacheAndDestroyUpgrades();
        SpawnNewUpgrades();
    }

    private void CacheAndDestroyUpgrades()
    {
        cachedUpgrades.Clear();
        foreach (ItemAttributes upgrade in GetComponentsInChildren<ItemAttributes>())
        {
            cachedUpgrades.Add(new CachedUpgrade { itemData = upgrade.item, position = upgrade.transform.position });
            Destroy(upgrade.gameObject);
        }
    }

    private void SpawnNewUpgrades()
    {
        var displayed = new Dictionary<string, int>();
        var selected = new Dictionary<string, int>();
        foreach (CachedUpgrade cached in cachedUpgrades) displayed[cached.itemData.name] = displayed.GetValueOrDefault(cached.itemData.name) + 1;
        foreach (CachedUpgrade cached in cachedUpgrades)
        {
            Item item = GetWeightedUpgradeExcluding(cached.itemData, displayed, selected) ?? cached.itemData;
            selected[item.name] = selected.GetValueOrDefault(item.name) + 1;
            Instantiate(item.prefab.Prefab, cached.position, Quaternion.identity).transform.SetParent(transform);
        }
    }
    private Item GetWeightedUpgradeExcluding(Item excludeItem, Dictionary<string, int> displayedCounts, Dictionary<string, int> selectedDuringReroll) => null;
}
