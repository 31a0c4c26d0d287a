// Stand-in for the game's player avatar, its controller, health, cameras and parts.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public RoomVolumeCheck RoomVolumeCheck;
    private bool isLocal;
    internal bool isDisabled;
    internal bool deadSet;
    private bool spectating;
    private string playerName;
    internal string steamID;
    private Rigidbody rb;
    internal PlayerTumble tumble;
    internal float upgradeTumbleClimb;
    internal float upgradeTumbleWings;
    internal float upgradeDeathHeadBattery;
    internal float upgradeCrouchRest;
    private Vector3 clientPosition;
    private Vector3 clientPositionCurrent;
    private Quaternion clientRotation;
    private Quaternion clientRotationCurrent;
    private Vector3 LastNavmeshPosition;
    private float LastNavMeshPositionTimer;

    private void Start() { }
    private IEnumerator LateStart() { yield break; }
    private void Update() { }
    public void Revive(bool _revivedByTruck) => ReviveRPC(_revivedByTruck);
    // A revive: alive again, at full health.
    private void ReviveRPC(bool _revivedByTruck) { deadSet = isDisabled = GetComponent<PlayerDeathHead>().triggered = false; playerHealth.health = playerHealth.maxHealth; }
    public void FallDamageResetSet(float _time) { }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject meshParent;
    public bool isMenuAvatar;

    private void Start() { }
    private void Update() { }
    public void Revive() { }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public bool DebugDisableOvercharge;
    // The prefab's plain base values, before any upgrade.
    public float MoveSpeed = 1f;
    public float SprintSpeed = 2f;
    public float CrouchSpeed = 0.5f;
    public float SprintSpeedUpgrades;
    public float MoveFriction;
    public float JumpForce;
    public float CustomGravity;
    public float EnergyStart = 100f;
    public float EnergyCurrent = 100f;
    public float EnergySprintDrain;
    internal int JumpExtra;
    private bool JumpImpulse;
    private Vector3 VelocityRelative;
    private Vector3 VelocityRelativeNew;
    private float playerOriginalMoveSpeed;
    internal float playerOriginalSprintSpeed;
    private float playerOriginalCrouchSpeed;
    private float playerOriginalCustomGravity;
    private float sprintRechargeTime;
    private float sprintRechargeAmount;

    private void Start() { }
    // The game's part that the mod's postfixes build on: each upgrade level's unscaled bonus.
    private IEnumerator LateStart()
    {
        string id = playerAvatarScript.steamID;
        EnergyStart += 10f * StatsManager.instance.playerUpgradeStamina.GetValueOrDefault(id);
        EnergyCurrent = EnergyStart;
        int speed = StatsManager.instance.playerUpgradeSpeed.GetValueOrDefault(id);
        SprintSpeed += speed;
        SprintSpeedUpgrades += speed;
        playerOriginalSprintSpeed += speed;
        JumpExtra += StatsManager.instance.playerUpgradeExtraJump.GetValueOrDefault(id);
        yield break;
    }
    private void Update() { }
    private void FixedUpdate() { }
    public void AntiGravity(float _timer) { }
    public void ForceImpulse(Vector3 _force) { }
    public void MoveForce(Vector3 _direction, float _amount, float _time) { }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal int health = 100;
    internal int maxHealth = 100;

    private void Awake() { }
    // The game's part that the mod's postfix builds on: 100 HP and 20 per health upgrade.
    private IEnumerator Fetch()
    {
        health = maxHealth = 100 + 20 * StatsManager.instance.playerUpgradeHealth.GetValueOrDefault(playerAvatar.steamID);
        yield break;
    }
    private float invincibleTimer;

    private void Update() { invincibleTimer -= Time.deltaTime; }
    // A hit while invincible is ignored.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false) { if (invincibleTimer <= 0f && (health = Mathf.Max(health - damage, 0)) == 0) Death(); }
    // Another player's hurt and heal reach that player's Hurt and Heal (the game's RPCs), on that
    // player's own client: for a player other than the local one, a client that is not the master.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => OnOwnClient(() => Hurt(damage, savingGrace, enemyIndex));
    public void Heal(int healAmount, bool effect = true) { health = Mathf.Min(health + healAmount, maxHealth); }
    public void HealOther(int healAmount, bool effect) => OnOwnClient(() => Heal(healAmount, effect));
    public void InvincibleSet(float _time) { invincibleTimer = _time; }
    private void OnOwnClient(System.Action action)
    {
        Photon.Realtime.Player local = PhotonNetwork.LocalPlayer;
        if (playerAvatar != PlayerAvatar.instance) PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(0, playerAvatar.name);
        try { action(); } finally { PhotonNetwork.LocalPlayer = local; }
    }
    // A death: the avatar is dead and its death head triggered.
    public void Death() { playerAvatar.deadSet = playerAvatar.isDisabled = playerAvatar.GetComponent<PlayerDeathHead>().triggered = true; }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    private PhysGrabObject physGrabObject;
    private bool isTumbling;
    private float impactHurtTimer;
    internal int tumbleLaunch;

    private void SetupDone() { }
    private void BreakImpact() { }
    private void ImpactHurtSetRPC(float _time, int _damage) { impactHurtTimer = _time; playerAvatar.playerHealth.Hurt(_damage, false); }
    public void TumbleRequest(bool _isTumbling, bool _playerInput) { }
    public void TumbleForce(Vector3 _force) { }
    public void TumbleTorque(Vector3 _torque) { }
    public void TumbleOverrideTime(float _time) { }
}

public class PlayerCollision : MonoBehaviour
{
    public static PlayerCollision instance;
    public Transform StandCollision;
    public Transform CrouchCollision;

    private void Awake() { instance = this; }
}

public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;

    private void Awake() { instance = this; }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal bool triggered;

    private void Update() { }
}

public class FlashlightController : MonoBehaviour
{
    private Light spotlight;

    private void Update() { }
}

public class CameraZoom : MonoBehaviour
{
    public List<Camera> cams = new List<Camera>();

    private void Update() { }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Vector3 playerOffset;

    private void Awake() { instance = this; }
}

public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public float Position;

    private void Awake() { instance = this; }
}

public class CameraCrawlPosition : MonoBehaviour
{
    public float Position;
}

public class CameraShake : MonoBehaviour
{
    public float Strength;
    public float StrengthLossDelay;

    public void SetInstant() { }
    public void Shake(float _strength, float _time) { }
    public void ShakeDistance(float _strength, float _distanceMin, float _distanceMax, Vector3 _position, float _time) { }
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    private void LateUpdate() { }
}

public class AudioListenerFollow : MonoBehaviour
{
    private void Update() { }
}

public class InputManager : MonoBehaviour
{
    public float GetMovementX() => 0f;
    public float GetMovementY() => 0f;
}

public class MapToolController : MonoBehaviour
{
    private void Update() { }
}
