// Stand-in for the game's valuables, their director, volumes and physics grabbing.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class PhysAttribute : ScriptableObject
{
    public float mass;
}

public class GrabForce : ScriptableObject
{
    public float amount;
}

public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup
    {
        public SemiFunc.Rarity rarity;
        public AnimationCurve chanceCurve;
    }

    public enum ValuableDebug { Normal, All, None }
    public enum CosmeticWorldObjectDebug { Normal, All }

    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    private bool setupComplete;
    private ValuableDebug valuableDebug;
    private CosmeticWorldObjectDebug cosmeticWorldObjectDebug;
    private float totalMaxValue;
    private int totalMaxAmount;
    private int tinyMaxAmount, smallMaxAmount, mediumMaxAmount, bigMaxAmount, wideMaxAmount, tallMaxAmount, veryTallMaxAmount;
    public AnimationCurve totalMaxValueCurve1, tinyMaxAmountCurve1, smallMaxAmountCurve1, mediumMaxAmountCurve1, bigMaxAmountCurve1, wideMaxAmountCurve1, tallMaxAmountCurve1, veryTallMaxAmountCurve1;
    public AnimationCurve totalMaxValueCurve2, tinyMaxAmountCurve2, smallMaxAmountCurve2, mediumMaxAmountCurve2, bigMaxAmountCurve2, wideMaxAmountCurve2, tallMaxAmountCurve2, veryTallMaxAmountCurve2;
    public int tinyChance, smallChance, mediumChance, bigChance, wideChance, tallChance, veryTallChance;
    private string tinyPath, smallPath, mediumPath, bigPath, widePath, tallPath, veryTallPath;
    private List<PrefabRef> tinyValuables = new List<PrefabRef>(), smallValuables = new List<PrefabRef>(), mediumValuables = new List<PrefabRef>(), bigValuables = new List<PrefabRef>(), wideValuables = new List<PrefabRef>(), tallValuables = new List<PrefabRef>(), veryTallValuables = new List<PrefabRef>();
    private List<ValuableVolume> tinyVolumes = new List<ValuableVolume>(), smallVolumes = new List<ValuableVolume>(), mediumVolumes = new List<ValuableVolume>(), bigVolumes = new List<ValuableVolume>(), wideVolumes = new List<ValuableVolume>(), tallVolumes = new List<ValuableVolume>(), veryTallVolumes = new List<ValuableVolume>();
    private int valuableTargetAmount;
    private int valuableSpawnPlayerReady;
    private int switchSetupPlayerReady;
    private int cosmeticWorldObjectTargetAmount;
    private int cosmeticWorldObjectSpawnPlayerReady;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    public int cosmeticWorldObjectsLevelLoop = 1;
    public AnimationCurve cosmeticWorldObjectsSpawnCurve;

    private IEnumerator SetupHost() { yield break; }
    private void SpawnValuable(PrefabRef _valuable, ValuableVolume _volume) => Instantiate(_valuable.Prefab, _volume.transform.position, _volume.transform.rotation);
    private void SpawnCosmeticWorldObject(SemiFunc.Rarity _rarity, int[] _volumeIndex, List<ValuableVolume>[] _volumes) { }
    public void VolumesAndSwitchSetup() { }
    public int CosmeticWorldObjectLevelLoopsGet() => 0;
    public int CosmeticWorldObjectLevelLoopsClampedGet() => 0;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall, Very_Tall = VeryTall }

    public Type VolumeType;
}

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public int dollarValueOverride;
    public bool discovered;
    public ValuableVolume.Type volumeType;
    public PhysAttribute physAttributePreset;
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;
    private Rigidbody rb;
    private RoomVolumeCheck roomVolumeCheck;

    private void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); rb = GetComponent<Rigidbody>(); }
    // The master client (or single player) sets a valuable's value as it starts, unless it has one.
    private void Start() { if (!dollarValueSet && SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic(); }
    private void Update() { }
    public void DollarValueSetLogic() { dollarValueCurrent = dollarValueOriginal = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax)); dollarValueSet = true; }
    public void Discover(ValuableDiscoverGraphic.State _state) { }
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover }
}

public class MapValuable : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public float massOriginal;
    public bool dead;
    public bool grabbedLocal;
    public Vector3 midPoint;
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private bool grabbed;
    private bool isValuable;
    private bool isEnemy;
    private bool isKinematic;
    private float impactHappenedTimer;
    private EnemyRigidbody enemyRigidbody;
    private PlayerAvatar lastPlayerGrabbing;

    private void Awake() { rb = GetComponent<Rigidbody>(); }
    private void Update() { }
    private void GrabStarted(PhysGrabber player) { }
    public void OverrideMass(float _mass, float _time = 0.1f) { }
    public void OverrideDrag(float _value, float _time = 0.1f) { }
    public void OverrideAngularDrag(float _value, float _time = 0.1f) { }
    public void OverrideZeroGravity(float _time = 0.1f) { }
    public void OverrideIndestructible(float _time = 0.1f) { }
    public void ResetIndestructible() { }
    public void DeathPitEffectCreate() { }
    public void Teleport(Vector3 _position, Quaternion _rotation) { }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;
    public bool inCart;
    private float breakForce;
    private Rigidbody rb;
    private ValuableObject valuableObject;

    // An impact breaks the valuable: a break takes a share of its original value off (heavy, medium,
    // light: levels 0, 1, 2 as the mod numbers them; the shares are this stand-in's, the mod names none),
    // and a worthless valuable is destroyed.
    private void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak) => BreakRPC(valueLost, _contactPoint, breakLevel, true);
    private void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue) { if ((valuableObject.dollarValueCurrent -= valueLost) <= 0f) DestroyObject(); }
    private void BreakHeavy(Vector3 _contactPoint, float minimumValue = 0f) => Break(valuableObject.dollarValueOriginal * 0.5f, _contactPoint, 0, false);
    private void BreakMedium(Vector3 _contactPoint) => Break(valuableObject.dollarValueOriginal * 0.25f, _contactPoint, 1, false);
    private void BreakLight(Vector3 _contactPoint) => Break(valuableObject.dollarValueOriginal * 0.1f, _contactPoint, 2, false);
    private void ImpactHeavy(float _force, Vector3 _contactPoint) => BreakHeavy(_contactPoint);
    private void ImpactMedium(float _force, Vector3 _contactPoint) => BreakMedium(_contactPoint);
    private void ImpactLight(float _force, Vector3 _contactPoint) => BreakLight(_contactPoint);
    public void DestroyObject(bool effects = true, bool _forced = false) => Destroy(gameObject);
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool grabbed;
    // The prefab's plain base values (the mod's long_reach comment: a range of 4, a strength of 2);
    // the throw strength holds the upgrades' bonus alone, as the mod's arm-strength modifiers read 0 as no upgrades.
    public float grabRange = 4f;
    public float grabStrength = 2f;
    public float throwStrength;
    private PhysGrabObject grabbedPhysGrabObject;
    private float grabDisableTimer;
    private bool toggleGrab;
    private float overrideOverchargeDisableTimer;
    private float physGrabBeamOverChargeAmount;
    private float physGrabBeamOverChargeFloat;
    private float physGrabBeamOverChargeTimer;
    private float physGrabBeamOverchargeDecreaseCooldown;
    private float physGrabBeamOverchargeInitialBoostCooldown;

    // The game's part that the mod's postfix builds on: each upgrade level's unscaled bonus.
    private IEnumerator LateStart()
    {
        string id = playerAvatar.steamID;
        grabStrength += 0.2f * StatsManager.instance.playerUpgradeStrength.GetValueOrDefault(id);
        grabRange += StatsManager.instance.playerUpgradeRange.GetValueOrDefault(id);
        throwStrength += 0.3f * StatsManager.instance.playerUpgradeThrow.GetValueOrDefault(id);
        yield break;
    }
    private void Update() { }
    private void FixedUpdate() { }
    private void PhysGrabStarted() { }
    public void PhysGrabOverCharge(float _amount, float _multiplier = 1f) { }
    public void ReleaseObject(int _releaseObjectViewID = -1, float _disableTimer = 0.1f) { grabbed = false; grabbedPhysGrabObject = null; }
    public void OverrideColorToPurple(float _time = 0.1f) { }
}

public class PhysGrabCart : MonoBehaviour
{
    private List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    private void ObjectsInCart() { }
}

public class PhysGrabHinge : MonoBehaviour
{
    public float drag;
    private float openForceNeeded;
    private HingeJoint joint;
    private bool broken;
    private bool dead;

    private void FixedUpdate() { }
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    private void Awake() { instance = this; }
    // A popup under this object, whose text is its value; it stays until the scene changes.
    public void ValueLostCreate(Vector3 _position, int _value)
    {
        GameObject popup = new GameObject("Value Lost");
        popup.transform.SetParent(transform);
        popup.transform.position = _position;
        popup.AddComponent<TextMeshProUGUI>();
        popup.AddComponent<WorldSpaceUIValueLost>().value = _value;
    }
}

public class WorldSpaceUIValueLost : MonoBehaviour
{
    internal int value;
    private Color textColor;

    private void Start() => GetComponent<TextMeshProUGUI>().text = "-$" + SemiFunc.DollarGetString(value);
}
