// Stand-in for the game's the shop and its upgrade stands.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public void ShopInitialize() { }
    public void GetAllItemsFromStatsManager() { }
    public void GetAllItemVolumesInScene() { }
}

public class UpgradeStand : MonoBehaviour
{
}

