// Stand-in for Unity's object model: Object, GameObject, Component, Transform, MonoBehaviour messages, coroutines, and the frame driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextId;
        internal int id = NextId();
        internal static int NextId() => ++nextId;
        internal bool destroyed;
        string _name = "";

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject._name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject._name = value; else _name = value; }
        }

        public int GetInstanceID() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => id;

        internal static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // Outside a frame, a zero-delay Destroy takes effect at once here, so the object
            // already compares equal to null on the next line; Unity always waits until after the
            // current frame's update loop before it destroys anything.
            if (t <= 0f && !UnityHost.inFrame) UnityHost.DestroyNow(obj);
            else UnityHost.pendingDestroy.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) UnityHost.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => UnityHost.FindAll(typeof(T), false).Cast<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)UnityHost.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)UnityHost.Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)UnityHost.Clone(original, null, false, true);
            var t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t is not null) { t.position = position; t.rotation = rotation; }
            UnityHost.Activate(clone);
            return clone;
        }
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        bool _activeSelf = true;

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            var tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            tr.awoken = true;
            components.Add(tr);
            UnityHost.all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal void SetActiveRaw(bool value) => _activeSelf = value;
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            UnityHost.SyncTree(this);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var path = name.TrimStart('/');
                var first = path.Split('/')[0];
                foreach (var g in UnityHost.all.ToList())
                    if (g.activeInHierarchy && g.transform.parent is null && g.name == first)
                    {
                        var t = path.Contains('/') ? g.transform.Find(path.Substring(first.Length + 1)) : g.transform;
                        if (t && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return UnityHost.all.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var old = transform;
                var rt = new RectTransform { gameObject = this, awoken = true };
                rt.CopyFrom(old);
                rt._parent = old._parent;
                rt._children.AddRange(old._children);
                foreach (var c in rt._children) c._parent = rt;
                if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
                components[0] = rt;
                old.destroyed = true;
                return rt;
            }
            // Unity gives every Graphic and Canvas a RectTransform.
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) || typeof(Canvas).IsAssignableFrom(componentType)) AddComponent(typeof(RectTransform));
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.gameObject = this;
            components.Add(comp);
            if (comp is ParticleSystem && GetComponent<ParticleSystemRenderer>() is null) AddComponent(typeof(ParticleSystemRenderer));
            UnityHost.SyncComponent(comp);
            return comp;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Gather(typeof(T), includeInactive).Cast<T>().ToArray();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent(type);
                    if (c is not null) return c;
                }
            return null;
        }

        List<Component> Gather(Type type, bool includeInactive, List<Component> into = null)
        {
            into ??= new List<Component>();
            if (!includeInactive && !activeInHierarchy) return into;
            into.AddRange(GetComponents(type));
            foreach (var child in transform._children) child.gameObject.Gather(type, includeInactive, into);
            return into;
        }
    }

    public partial class Component
    {
        internal bool awoken, started, running;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; UnityHost.SyncComponent(this); }
        }
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) return null;
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            UnityHost.coroutines.Add(co);
            UnityHost.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine is not null) routine.done = true; }
    }

    public partial class Transform : IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal virtual void CopyFrom(Transform o) { localPosition = o.localPosition; localRotation = o.localRotation; localScale = o.localScale; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Enumeration runs over a copy of the child list, so every child is still visited when
        /// children are re-parented during the loop; Unity's enumerator reads the live list by
        /// index and skips some in that case.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
        public void SetSiblingIndex(int index)
        {
            if (_parent is null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t._parent) if (t == parent) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.IsChildOf(this)) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            UnityHost.SyncTree(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Scale is applied as the lossyScale before this transform's whole rotation, which agrees
        /// with Unity's matrix only while no rotated transform sits under a parent with non-uniform
        /// scale; InverseTransformPoint and the position and rotation setters rest on the same
        /// model.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal int steppedFrame = -1;
        internal bool done;
    }
    public sealed partial class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract partial class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }
    public partial class WaitForSecondsRealtime
    {
        float waitUntil;
        public WaitForSecondsRealtime(float time) { waitUntil = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < waitUntil;
    }

    public static class UnityHost
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        internal static readonly HashSet<string> pendingClicks = new HashSet<string>();
        internal static bool inFrame;
        static float fixedAccumulator;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static readonly List<string> ScreenText = new List<string>();
        /// <summary>The build's Resources folders: the assets that Resources.Load finds by path (the host fills it).</summary>
        public static readonly Dictionary<string, Object> ResourceAssets = new Dictionary<string, Object>();
        public static IReadOnlyList<GameObject> LiveObjects => all.ToList();

        public static void PressKey(KeyCode key) => Input.pending.Add(key);
        public static void TypeText(string text) => Input.pendingText += text;
        public static void ClickLabel(string label) { if (!ClickButton(label)) pendingClicks.Add(label); }

        /// <summary>
        /// Clicks a live, active UI Button whose text reads the label. "Setting > ON" takes the one
        /// beside the text "Setting"; "Setting > 0.25" moves that setting's slider to a quarter of its bar.
        /// </summary>
        static bool ClickButton(string label)
        {
            int cut = label.LastIndexOf(" > ");
            string context = cut < 0 ? null : label.Substring(0, cut), text = cut < 0 ? label : label.Substring(cut + 3);
            foreach (var go in all.ToArray())
            {
                var owner = go.transform.parent?.gameObject;
                if (!go.activeInHierarchy || context != null && (owner is null || !owner.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == context))) continue;
                if (go.GetComponent<UI.Button>() is UI.Button button && button.interactable && go.GetComponentsInChildren<TMPro.TMP_Text>().Any(t => t.text == text))
                    button.onClick.Invoke();
                else if (context != null && go.GetComponent<UI.Slider>() is UI.Slider slider && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float at))
                    slider.value = Mathf.Lerp(slider.minValue, slider.maxValue, at);
                else continue;
                return true;
            }
            return false;
        }

        internal static bool TakeClick(string text) => text is not null && pendingClicks.Remove(text);

        public static void Tick(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        static void Frame(float dt)
        {
            inFrame = true;
            try
            {
                Time.BeginFrame(dt);
                Input.BeginFrame();
                RunStarts();
                fixedAccumulator += Time.deltaTime;
                if (Time.fixedDeltaTime > 0f)
                {
                    float delta = Time.deltaTime;
                    while (fixedAccumulator >= Time.fixedDeltaTime)
                    {
                        fixedAccumulator -= Time.fixedDeltaTime;
                        Time.deltaTime = Time.fixedDeltaTime;
                        Broadcast("FixedUpdate");
                    }
                    Time.deltaTime = delta;
                }
                RunStarts();
                Broadcast("Update");
                StepCoroutines();
                Broadcast("LateUpdate");
                ScreenText.Clear();
                Broadcast("OnGUI");
            }
            finally { inFrame = false; }
            foreach (var p in pendingDestroy.ToList())
                if (p.at <= Time.time) { pendingDestroy.Remove(p); if (!Object.IsNull(p.obj)) DestroyNow(p.obj); }
            coroutines.RemoveAll(c => c.done);
        }

        public static void LoadScene()
        {
            foreach (var g in all.ToList()) if (!Object.IsNull(g) && g.transform.parent is null && !g.dontDestroyOnLoad) DestroyNow(g);
            Time.timeSinceLevelLoad = 0f;
        }

        static IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (var g in all.ToArray())
                foreach (var c in g.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.running) yield return mb;
        }

        static void RunStarts()
        {
            foreach (var mb in Behaviours())
                if (!mb.started && mb.running)
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
                }
        }

        static void Broadcast(string message)
        {
            foreach (var mb in Behaviours())
                if (mb.started && mb.running && !mb.destroyed) Send(mb, message);
        }

        internal static object Send(Component target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method is null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void SyncComponent(Component c)
        {
            if (c.destroyed || c.gameObject is null) return;
            bool active = c.gameObject.activeInHierarchy;
            if (active && !c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour) Send(c, "Awake");
                if (c.destroyed) return;
            }
            if (c is Behaviour b)
            {
                bool want = active && b.enabled;
                if (want != b.running)
                {
                    b.running = want;
                    if (b is MonoBehaviour) Send(b, want ? "OnEnable" : "OnDisable");
                }
            }
            if (!active && c is MonoBehaviour mb) StopAll(mb);
        }

        internal static void SyncTree(GameObject g)
        {
            if (Object.IsNull(g)) return;
            foreach (var c in g.components.ToArray()) SyncComponent(c);
            foreach (var child in g.transform._children.ToArray()) SyncTree(child.gameObject);
        }

        static void StopAll(MonoBehaviour mb)
        {
            foreach (var co in coroutines) if (co.owner == (object)mb) co.done = true;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject g)
            {
                var tree = g.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                foreach (var go in tree)
                    foreach (var c in go.components.ToArray()) Retire(c);
                g.transform._parent?._children.Remove(g.transform);
                g.transform._parent = null;
                foreach (var go in tree)
                {
                    foreach (var c in go.components) c.destroyed = true;
                    go.destroyed = true;
                    all.Remove(go);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
                Retire(c);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Retire(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.running)
            {
                b.running = false;
                if (b is MonoBehaviour) Send(b, "OnDisable");
            }
            if (c is MonoBehaviour mb)
            {
                StopAll(mb);
                if (mb.awoken) Send(mb, "OnDestroy");
            }
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var g in all.ToArray())
            {
                if (!includeInactive && !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool deferActivation = false)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)CloneMember.Invoke(original, null);
                copy.id = Object.NextId();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            if (parent is not null)
            {
                root.transform._parent = parent;
                parent._children.Add(root.transform);
                if (worldPositionStays) { root.transform.position = srcGo.transform.position; root.transform.rotation = srcGo.transform.rotation; }
            }
            else
            {
                root.transform.localPosition = srcGo.transform.position;
                root.transform.localRotation = srcGo.transform.rotation;
                root.transform.localScale = srcGo.transform.lossyScale;
            }
            var result = original is GameObject ? root : map[original];
            if (!deferActivation) Activate(result);
            return result;
        }

        internal static void Activate(Object clone)
        {
            var g = clone as GameObject ?? (clone as Component)?.gameObject;
            if (g is not null) SyncTree(g);
        }

        static readonly MethodInfo CloneMember = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, src.transform is RectTransform) { tag = src.tag };
            g.SetActiveRaw(src.activeSelf);
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.CopyFrom(src.transform);
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = g;
                g.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform._children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform._parent = g.transform;
                g.transform._children.Add(cg.transform);
            }
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Transform) return;
            var type = src.GetType();
            if (!fieldCache.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                fieldCache[type] = fields = list.ToArray();
            }
            // Every instance field is copied into the clone, private and unserialized ones
            // included, while Unity's Instantiate copies only serialized fields and leaves the
            // others at their constructor values.
            foreach (var f in fields) f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // An event field gets a fresh, empty event in the clone, so every listener of the
                // original is lost, persistent ones included; Unity copies the persistent
                // listeners to the clone.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array arr:
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case null: return null;
            }
            var type = value.GetType();
            // Any other class instance, such as a serializable settings object, ends up shared by
            // reference between original and clone here, while Unity gives the clone its own copy
            // of serialized ones.
            if (!type.IsGenericType) return value;
            var def = type.GetGenericTypeDefinition();
            if (def == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            return def == typeof(Dictionary<,>) || def == typeof(HashSet<>) ? Activator.CreateInstance(type, value) : value;
        }

        internal static void StepCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.steppedFrame == Time.frameCount) continue;
                if (Object.IsNull(co.owner)) { co.done = true; continue; }
                bool ready = co.wait switch
                {
                    WaitForSeconds => Time.time >= co.resumeAt,
                    CustomYieldInstruction cy => !cy.keepWaiting,
                    Coroutine other => other.done,
                    _ => true,
                };
                if (ready) Step(co);
            }
        }

        internal static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            co.wait = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) co.resumeAt = Time.time + ws.seconds;
                co.wait = y;
                return;
            }
        }
    }
}
