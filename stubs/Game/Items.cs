// Stand-in for the game's shop items and hand-held items.
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public Value value;
    public PrefabRef prefab;
    public bool disabled;
    public int maxAmountInShop;
    public bool maxPurchase;
    public int maxPurchaseAmount;
    public int minPlayerCount;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string itemName;
    private bool shopItem;
    private int value;

    // A roll in the item's range, in thousands, through the shop's value getter of its kind.
    public void GetValue()
    {
        float price = Random.Range(item.value.valueMin, item.value.valueMax) / 1000f;
        ShopManager shop = ShopManager.instance;
        if (item.itemType == SemiFunc.itemType.item_upgrade) price = shop.UpgradeValueGet(price, item);
        else if (item.itemType == SemiFunc.itemType.healthPack) price = shop.HealthPackValueGet(price);
        else if (item.itemType == SemiFunc.itemType.power_crystal) price = shop.CrystalValueGet(price);
        value = Mathf.RoundToInt(price);
    }
}

public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemSecretShopType itemSecretShopType;
}

public class ItemBattery : MonoBehaviour
{
    public bool batteryActive;
    public bool autoDrain;
    public float batteryDrainRate;
    public float batteryLife = 100f;
    public int batteryBars;
    private int batteryLifeInt;
    private bool isCharging;

    private void Update() { }
    public void SetBatteryLife(int _life) { }
    private void RemoveFullBar(int _bars) { }
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public Sound soundNoAmmoClick;
    private ItemBattery itemBattery;

    private void Shoot() { }
    private void ShootRPC(PhotonMessageInfo _info = default) { }
    private void StateShooting(bool _fixedUpdate) { }
}

public class ItemGrenadeExplosive : MonoBehaviour
{
}
