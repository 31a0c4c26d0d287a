// Stand-in for the game's enemies and their director.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyState { Idle, Roaming, ChaseBegin, Chase, Spawn, Despawn }

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
    public int runsPlayed;
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private List<EnemySetup> enemyList = new List<EnemySetup>();
    private List<EnemySetup> enemyListCurrent = new List<EnemySetup>();
    private int totalAmount;
    private float despawnedTimeMultiplier = 1f;
    private float spawnIdlePauseTimer;

    private void Awake() { }
    private void Start() { }
    private void Update() { }
    public void AmountSetup() { }
    public void FirstSpawnPointAdd(EnemyParent _enemyParent) { }
    private void PickEnemies(List<EnemySetup> _enemiesList) { }
    /// <summary>
    /// Always null here, whereas the game's returns one of the EnemySetup entries picked for the
    /// level.
    /// </summary>
    private EnemySetup GetEnemy() => null;
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false) { }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public Difficulty difficulty;
    public float SpawnedTimeMin;
    public float SpawnedTimeMax;
    public float SpawnedTimer;
    public float DespawnedTimer;
    private Enemy Enemy;
    private bool SetupDone;
    private bool Spawned;
    private bool forceLeave;

    /// <summary>
    /// Awake is empty here, so the private Enemy field that Despawn reads is not looked up from the
    /// enemy's children as the game's Awake does.
    /// </summary>
    private void Awake() { }
    private void Update() { }
    public void Spawn() { }
    // The despawn of a dead enemy drops its orb (the one the mod's despawn prefix seeds), as the
    // mod's own extra orbs drop: sized by the enemy's difficulty, at its valuable spawn point; up to
    // spawnValuableMax per enemy.
    public void Despawn()
    {
        // Unlike the game's despawn, which also takes the enemy out of play, this one leaves the
        // enemy spawned and active. It changes no state, timer or object beyond adding to the orb
        // count and dropping the orb.
        EnemyHealth health = Enemy.GetComponent<EnemyHealth>();
        if (health.healthCurrent > 0 || health.spawnValuableCurrent >= health.spawnValuableMax) return;
        health.spawnValuableCurrent++;
        AssetManager assets = AssetManager.instance;
        GameObject orb = difficulty == Difficulty.Difficulty3 ? assets.enemyValuableBig : difficulty == Difficulty.Difficulty2 ? assets.enemyValuableMedium : assets.enemyValuableSmall;
        Vector3 at = (Enemy.CustomValuableSpawnTransform != null ? Enemy.CustomValuableSpawnTransform : Enemy.CenterTransform).position;
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject("Valuables/" + orb.name, at, Quaternion.identity);
        else Instantiate(orb, at, Quaternion.identity);
    }
    public void DespawnedTimerSet(float _time, bool _min = false) { }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public Transform CenterTransform;
    public Transform CustomValuableSpawnTransform;
    private PlayerAvatar TargetPlayerAvatar;
    private EnemyParent EnemyParent;
    private bool MasterClient;
    private bool HasHealth;
    private EnemyHealth Health;
    private bool HasRigidbody;
    private EnemyRigidbody Rigidbody;
    private bool HasNavMeshAgent;
    private EnemyNavMeshAgent NavMeshAgent;
    private EnemyStateStunned StateStunned;

    /// <summary>
    /// Only MasterClient is set here, whereas the game's Awake also finds the enemy's parts. So
    /// EnemyParent, Health, Rigidbody, NavMeshAgent and StateStunned are not set here, and
    /// HasHealth, HasRigidbody and HasNavMeshAgent are left false.
    /// </summary>
    private void Awake() { MasterClient = SemiFunc.IsMasterClientOrSingleplayer(); }
    private void Start() { }
    private void Update() { }
    public void SetChaseTarget(PlayerAvatar playerAvatar) { }
    public void DisableChase(float time) { }
    public bool IsStunned() => false;
    public void Freeze(float time) { }
    public void EnemyTeleported(Vector3 _teleportPosition) { }
    public void PlayerAdded(int photonID) { }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int spawnValuableMax;
    internal int spawnValuableCurrent;
    internal int healthCurrent;
    private bool dead;
    private bool deadImpulse;
    private float deathPitCooldown;
    private Enemy enemy;

    /// <summary>
    /// Awake and OnSpawn are empty here, whereas the game's set healthCurrent to health. So
    /// healthCurrent starts at 0, and any Hurt, even one of 0 damage, gives 0 - 0 &lt;= 0 and a
    /// death. Despawn's health check then never stops the drop.
    /// </summary>
    private void Awake() { }
    private void OnSpawn() { }
    // A kill is only seen through these: damage to zero health is a death, a death sends the death
    // RPCs, and the master client (or single player) then despawns the enemy's parent.
    public void Hurt(int _damage, Vector3 _hurtDirection) { healthCurrent -= _damage; if (healthCurrent <= 0 && !dead) Death(_hurtDirection); }
    public void Heal(int _healAmount) { }
    public void DeathPitCooldown() { }
    private void Death(Vector3 _deathDirection)
    {
        dead = true;
        DeathRPC();
        DeathImpulseRPC();
        if (SemiFunc.IsMasterClientOrSingleplayer()) GetComponentInParent<EnemyParent>().Despawn();
    }
    private void DeathRPC() { }
    private void DeathImpulseRPC() { }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    private NavMeshAgent Agent;
    private float DefaultSpeed;

    private void Awake() { }
    private void Update() { }
    public bool OnNavmesh(Vector3 _position, float _range, bool _checkPath) => false;
    public void ResetPath() { }
    public void Stop(float _time) { }
    public void Warp(Vector3 _position, bool _force = false) { }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    private Rigidbody rb;
    private PhysGrabObject physGrabObject;
    private float positionSpeed;
    private GrabForce grabForceNeeded;
    private PlayerAvatar onGrabbedPlayerAvatar;
    private PlayerAvatar onTouchPlayerAvatar;

    private void Update() { }
    public void FreezeForces(Vector3 _force, Vector3 _torque) { }
}

public class EnemyStateStunned : MonoBehaviour
{
    public void Set(float time) { }
}

public class EnemyVision : MonoBehaviour
{
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    private int VisionsToTrigger = 1;

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear) { }
}

public class EnemyOnScreen : MonoBehaviour
{
    public bool GetOnScreen(PlayerAvatar _playerAvatar) => false;
}

public class EnemyAnimal : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyBeamer : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyBirthdayBoy : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyBombThrower : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyBowtie : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyCeilingEye : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemyFloater : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemyHeadGrabber : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyHeartHugger : Enemy { private PlayerAvatar currentTarget; private void Update() { } }
public class EnemyHidden : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyOogly : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemyRunner : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemySlowMouth : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemySlowWalker : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemySpinny : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyThinMan : Enemy { private PlayerAvatar playerTarget; private void Update() { } }
public class EnemyTumbler : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemyUpscream : Enemy { private PlayerAvatar targetPlayer; private void Update() { } }
public class EnemyValuableThrower : Enemy { private PlayerAvatar playerTarget; private void Update() { } }

public class EnemyBangDirector : Enemy
{
    public static EnemyBangDirector instance;
    public List<Enemy> units = new List<Enemy>();
    private PlayerAvatar playerTarget;

    private void Update() { }
}

public class EnemyGnomeDirector : Enemy
{
    public static EnemyGnomeDirector instance;
    public List<Enemy> gnomes = new List<Enemy>();
    private PlayerAvatar playerTarget;

    private void Update() { }
}

public class EnemyElsa : Enemy
{
    private PlayerAvatar playerTarget;

    private void Update() { }
    public void OnHurt() { }
}

public class EnemyDuck : Enemy
{
    public enum State { Idle, SpawnBack }

    public State currentState;
    private PlayerAvatar playerTarget;

    private void Update() { }
    public void OnGrabbed() { }
    private void UpdateState(State _state) { }
}

public class EnemyRobe : Enemy
{
    private PlayerAvatar targetPlayer;
    private float overrideAgentLerp;

    private void Update() { }
    private void ChaseTimer() { }
    private void MoveTowardPlayer() { }
    private void StateTargetPlayer() { }
}

public class EnemyTick : Enemy
{
    public enum State { Scan, Suck }

    public State currentState;
    private PlayerAvatar playerTarget;
    private bool instantSuck;

    private void Update() { }
}

public class EnemyTricycle : Enemy
{
    public enum State { Idle, Leave }

    private PlayerAvatar playerTarget;
    private PlayerAvatar isBlockedByPlayerAvatar;

    private void Update() { }
    private void SetState(State newState) { }
    private void StateAttack() { }
    public void OnGrabbed() { }
}

public class EnemyShadow : MonoBehaviour
{
    public enum State { Idle }

    private PlayerAvatar playerTarget;

    private void Update() { }
    private void BendLogic() { }
    private void UpdateState(State _state) { }
}

public class EnemyHunter : MonoBehaviour
{
    public enum State { Idle, Attacking }

    public Enemy enemy;
    public State currentState;

    private void Update() { }
    private void UpdateState(State _state) { }
}
