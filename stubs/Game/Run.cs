// Stand-in for the game's the run, its rounds, extraction points, saves and shared helpers.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, LobbyMenu, MainMenu, Shop }
}

public class RoundDirector : MonoBehaviour
{
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Complete }
}

public class StatsManager : MonoBehaviour
{
}

public class PunManager : MonoBehaviour
{
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
}

public class SemiFunc : MonoBehaviour
{
    public enum Rarity { Common, Rare, Epic, Legendary }
    public enum itemSecretShopType { None }
    public enum itemType { item_upgrade, player_upgrade, healthPack, power_crystal }
}

public class MoonUI : MonoBehaviour
{
}

public class TruckScreenText : MonoBehaviour
{
}

public class GameManager : MonoBehaviour
{
}

public class DataDirector : MonoBehaviour
{
    public enum Setting { RunsPlayed }
}

public class AssetManager : MonoBehaviour
{
}
