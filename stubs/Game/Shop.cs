// Stand-in for the game's shop and its upgrade stands.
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

    private void StatePressSucceed() { }
    private void CacheAndDestroyUpgrades() { }
    private void SpawnNewUpgrades() { }
    private Item GetWeightedUpgradeExcluding(Item excludeItem, Dictionary<string, int> displayedCounts, Dictionary<string, int> selectedDuringReroll) => null;
}
