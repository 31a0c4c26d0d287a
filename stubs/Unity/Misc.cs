// Stand-in for Unity's physics (a sphere overlap finds the live colliders within its radius), rendering, audio, particles, navigation, resources and the other engine pieces: plain state holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        /// <summary>
        /// Always returns 0, whatever names are given, unlike Unity, which returns a mask with one
        /// bit set for each named layer.
        /// </summary>
        public static int GetMask(params string[] layerNames) => 0;
    }

    public static partial class Physics
    {
        /// <summary>
        /// Always reports no hit, unlike Unity, which casts the ray against the colliders in the
        /// scene.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
        /// <summary>
        /// A collider counts only if its transform position lies within the radius, so a large
        /// collider whose centre is outside is missed, unlike Unity, which tests the collider's
        /// volume.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) => UnityHost.FindAll(typeof(Collider), false).Cast<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public partial class Rigidbody
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// The force and mode are ignored, so velocity never changes here, unlike Unity, which
        /// applies the force to the body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { }
    }

    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public PhysicsMaterial material { get; set; }
        /// <summary>
        /// Zero-sized box at the transform position, unlike Unity, which gives the collider's
        /// world-space bounding box.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public partial class HingeJoint
    {
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public partial class Light
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public partial class Camera
    {
        public static Camera main => (Camera)UnityHost.FindAll(typeof(Camera), false).FirstOrDefault(c => ((Camera)c).enabled && ((Camera)c).gameObject.tag == "MainCamera");
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public Color backgroundColor { get; set; }
    }

    public partial class AudioSource
    {
        public bool mute { get; set; }
    }

    public partial class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public enum AudioReverbPreset { Generic, Hallway }
    public class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float ambientIntensity { get; set; } = 1f;
    }

    public partial class Renderer
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
    }

    public class SpriteRenderer : Renderer { }

    public partial class Material
    {
        public Material(Shader shader) { }
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// True only for "_Color", unlike Unity, which checks the properties of the material's
        /// shader.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color";
    }

    public partial class Shader
    {
        /// <summary>
        /// Always null, unlike Unity, which returns the named shader when one exists.
        /// </summary>
        public static Shader Find(string name) => null;
    }

    public partial class Texture2D
    {
        public Texture2D(int width, int height) { }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public partial class ParticleSystem
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.cullingMode; set => ps.cullingMode = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            internal ParticleSystem ps;
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.velocityEnabled; set => ps.velocityEnabled = value; }
            public MinMaxCurve y { get => ps.velocityY; set => ps.velocityY = value; }
        }

        MinMaxCurve startSize, startSpeed, startLifetime, rateOverTime, velocityY;
        MinMaxGradient startColor;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace;
        ParticleSystemCullingMode cullingMode;
        ParticleSystemShapeType shapeType;
        Vector3 shapeScale = Vector3.one;
        bool velocityEnabled;

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ShapeModule shape => new ShapeModule { ps = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { ps = this };
    }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object => UnityHost.ResourceAssets.TryGetValue(path, out Object asset) ? asset as T : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => UnityHost.FindAll(typeof(T), true).Concat(ScriptableObject.instances.Where(o => !o.destroyed)).OfType<T>().Distinct().ToArray();
    }

    public partial class ScriptableObject
    {
        internal static readonly List<ScriptableObject> instances = new List<ScriptableObject>();
        public ScriptableObject() { instances.Add(this); }
    }

    public partial class AssetBundle
    {
        /// <summary>
        /// Always null, unlike Unity, which returns null only when loading fails.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}

namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position;
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Never finds a point, unlike Unity, which returns true with the nearest navmesh point
            // within maxDistance.
            hit = default;
            return false;
        }
    }

    public partial class NavMeshAgent
    {
        public float speed { get; set; } = 3.5f;
        /// <summary>
        /// Moves the transform and returns true without checking the navmesh, unlike Unity, which
        /// returns false when the position is not near one.
        /// </summary>
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; return true; }
        public void ResetPath() { }
    }
}
