// Stand-in for the game's level generation, rooms and the environment.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
}

public class RoomVolume : MonoBehaviour
{
}

public class EnvironmentDirector : MonoBehaviour
{
}

public class RoomVolumeCheck : MonoBehaviour
{
}

public class LevelPoint : MonoBehaviour
{
}

public class TruckDoor : MonoBehaviour
{
}

public class Module : MonoBehaviour
{
}

public class Trap : MonoBehaviour
{
}

public class DirtFinderMapDoor : MonoBehaviour
{
}

public class Level : ScriptableObject
{
}

public class LevelValuables : ScriptableObject
{
}
