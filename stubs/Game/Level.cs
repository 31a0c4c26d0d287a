// Stand-in for the game's levels, level generation, rooms and the environment.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public bool Generated;
    private int ModuleAmount;
    private int ExtractionAmount;

    private IEnumerator Generate() { yield break; }
    private IEnumerator StartRoomGeneration() { yield break; }
    private IEnumerator TileGeneration() => new TileGenerationRoutine { generator = this };
    private IEnumerator ModuleGeneration() { yield break; }
    private void PlayerSpawn() { }
    private IEnumerator EnemySetup() { yield break; }
    private void GenerateDone() { }

    // TileGeneration's coroutine written out in the layout of the game's compiled one, which the
    // mod's transpiler reads (debug or optimised build alike): the step in local 0 (read twice, so
    // it stays a local), the generator in local 1, ModuleAmount read against 3 in the first step,
    // ExtractionAmount read right after the step is set to -1.
    private sealed class TileGenerationRoutine : IEnumerator
    {
        public LevelGenerator generator;
        private int step;

        public object Current => null;
        public void Reset() { }

        public bool MoveNext()
        {
            int current = step;
            LevelGenerator owner = generator;
            if (current == 0)
            {
                step = current + 1;
                int rows = owner.ModuleAmount / 3;
                return true;
            }
            step = -1;
            int extractions = owner.ExtractionAmount;
            return false;
        }
    }
}

public class Module : MonoBehaviour
{
    private bool StartRoom;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public Module Module;

    public void SetExplored() { }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    private bool inTruck;
    private bool inExtractionPoint;
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
}

public class TruckDoor : MonoBehaviour
{
}

public class Trap : MonoBehaviour
{
}

public class DirtFinderMapDoor : MonoBehaviour
{
}

public class EnvironmentDirector : MonoBehaviour
{
    private Camera MainCamera;

    private void Setup() { }
    private void Update() { }
}
