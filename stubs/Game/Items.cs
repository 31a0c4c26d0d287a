// Stand-in for the game's shop items and hand-held items.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public void GetValue() { }
}

public class ItemBattery : MonoBehaviour
{
}

public class ItemGun : MonoBehaviour
{
}

public class ItemVolume : MonoBehaviour
{
}

public class Item : ScriptableObject
{
}

public class ItemGrenadeExplosive : MonoBehaviour
{
}
