// Stand-in for the game's valuables, their director, volumes and physics grabbing.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup
    {
    }
}

public class ValuableObject : MonoBehaviour
{
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall, Very_Tall = VeryTall }
}

public class PhysGrabObject : MonoBehaviour
{
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

public class PhysGrabber : MonoBehaviour
{
}

public class PhysGrabCart : MonoBehaviour
{
}

public class PhysGrabHinge : MonoBehaviour
{
}

public class WorldSpaceUIValueLost : MonoBehaviour
{
}

public class GrabForce : ScriptableObject
{
}

public class WorldSpaceUIParent : MonoBehaviour
{
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover }
}

public class MapValuable : MonoBehaviour
{
}

public class PhysAttribute : ScriptableObject
{
}
