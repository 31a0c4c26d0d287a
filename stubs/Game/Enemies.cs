// Stand-in for the game's enemies and their director.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Enemy : MonoBehaviour
{
}

public class EnemyAnimal : MonoBehaviour
{
}

public class EnemyBangDirector : MonoBehaviour
{
}

public class EnemyBeamer : MonoBehaviour
{
}

public class EnemyBirthdayBoy : MonoBehaviour
{
}

public class EnemyBombThrower : MonoBehaviour
{
}

public class EnemyBowtie : MonoBehaviour
{
}

public class EnemyCeilingEye : MonoBehaviour
{
}

public class EnemyDirector : MonoBehaviour
{
}

public class EnemyDuck : MonoBehaviour
{
    public enum State { Idle, SpawnBack }
}

public class EnemyElsa : MonoBehaviour
{
}

public class EnemyFloater : MonoBehaviour
{
}

public class EnemyGnomeDirector : MonoBehaviour
{
}

public class EnemyHeadGrabber : MonoBehaviour
{
}

public class EnemyHealth : MonoBehaviour
{
}

public class EnemyHeartHugger : MonoBehaviour
{
}

public class EnemyHidden : MonoBehaviour
{
}

public class EnemyHunter : MonoBehaviour
{
    public enum State { Idle, Attacking }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
}

public class EnemyOnScreen : MonoBehaviour
{
}

public class EnemyOogly : MonoBehaviour
{
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
}

public class EnemyRigidbody : MonoBehaviour
{
}

public class EnemyRobe : MonoBehaviour
{
}

public class EnemyRunner : MonoBehaviour
{
}

public class EnemyShadow : MonoBehaviour
{
    public enum State { Idle }
}

public class EnemySlowMouth : MonoBehaviour
{
}

public class EnemySlowWalker : MonoBehaviour
{
}

public class EnemySpinny : MonoBehaviour
{
}

public class EnemyThinMan : MonoBehaviour
{
}

public class EnemyTick : MonoBehaviour
{
    public enum State { Scan, Suck }
}

public class EnemyTricycle : MonoBehaviour
{
    public enum State { Idle, Leave }
}

public class EnemyTumbler : MonoBehaviour
{
}

public class EnemyUpscream : MonoBehaviour
{
}

public class EnemyValuableThrower : MonoBehaviour
{
}

public class EnemyVision : MonoBehaviour
{
}

public class EnemySetup : ScriptableObject
{
}

public enum EnemyState { Idle, Roaming, ChaseBegin, Chase, Spawn, Despawn }

public class EnemyStateStunned : MonoBehaviour
{
}
