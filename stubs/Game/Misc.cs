// Stand-in for the game's sounds, hurt colliders, explosions and other small parts.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact { None, Light, Medium, Heavy }
}

public class ParticleScriptExplosion : MonoBehaviour
{
}

public class Sound : MonoBehaviour
{
}

public class PrefabRef
{
}

