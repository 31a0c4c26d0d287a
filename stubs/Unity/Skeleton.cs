// Stand-in for Unity's engine types (UnityEngine and sub-namespaces, TMPro): type skeleton.
// Members live in the other files of this folder.
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class GameObject : Object { }
    public partial class ScriptableObject : Object { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Quaternion { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct LayerMask { }
    public static partial class Mathf { }
    public static partial class Random { }
    public static partial class Time { }
    public static partial class Input { }
    public static partial class Debug { }
    public static partial class Application { }
    public static partial class GUI { }
    public static partial class GUILayout { }
    public static partial class Physics { }
    public static partial class Resources { }
    public static partial class Screen { }
    public static partial class RenderSettings { }
    public partial class GUIStyle { }
    public partial class GUIContent { }
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class AssetBundle : Object { }
    public partial class Renderer : Component { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class ParticleSystem : Component { }
    public partial class Light : Behaviour { }
    public partial class Camera : Behaviour { }
    public partial class AudioSource : Behaviour { }
    public partial class AudioListener : Behaviour { }
    public partial class Canvas : Behaviour { }
    public partial class Rigidbody : Component { }
    public partial class Collider : Component { }
    public partial class HingeJoint : Component { }
    public partial class YieldInstruction { }
    public partial class Coroutine : YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { }
    public partial class CustomYieldInstruction { }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction { }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    /// <summary>
    /// Acceleration is 3 here, unlike Unity, where it is 5, so a mode stored as a number maps
    /// differently.
    /// </summary>
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
}
namespace UnityEngine.Events { public delegate void UnityAction(); public delegate void UnityAction<T0>(T0 arg0); }
namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour { }
    public partial class Image : Graphic { }
    public partial class Selectable : Behaviour { }
    public partial class Button : Selectable { }
    public partial class Slider : Selectable { }
    public partial class ScrollRect : Behaviour { }
    public partial class RectMask2D : Behaviour { }
}
namespace UnityEngine.AI { public partial class NavMeshAgent : Behaviour { } public static partial class NavMesh { } public partial struct NavMeshHit { } }
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.Graphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
    /// <summary>
    /// Members count up from 0 here, unlike TextMeshPro, where each value combines a horizontal and
    /// a vertical alignment flag, so numbers cast to this enum name other members.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline, MidlineLeft, MidlineRight }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
}
// src only names these namespaces in usings; a type must exist for a namespace to exist.
namespace UnityEngine.SceneManagement { internal static class Placeholder { } }
namespace UnityEngine.Playables { internal static class Placeholder { } }
namespace UnityEngine.Localization { internal static class Placeholder { } }
namespace UnityEngine.Localization.Settings { internal static class Placeholder { } }
namespace UnityEngine.Localization.Components { internal static class Placeholder { } }
namespace Unity.Collections.LowLevel.Unsafe { internal static class Placeholder { } }
