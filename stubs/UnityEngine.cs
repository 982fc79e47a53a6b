// Stand-in for the Unity engine's core (UnityEngine): maths, objects, components, transforms, time,
// a frame loop, scene reset and layers. Not Unity: a plain replacement so the plug-in can run outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public override string ToString() => "(" + Vector3.F(x) + ", " + Vector3.F(y) + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Approximate, as in Unity.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + F(x) + ", " + F(y) + ", " + F(z) + ")";

        // Two decimals, never "-0.00".
        internal static string F(float v)
        {
            string s = v.ToString("F2", CultureInfo.InvariantCulture);
            return s == "-0.00" ? "0.00" : s;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double h = degrees * Math.PI / 360.0;
            Vector3 a = axis.normalized * (float)Math.Sin(h);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(h));
        }

        // Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.forward, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            // From the rotation matrix whose columns are r, u, f.
            float tr = r.x + u.y + f.z, k;
            if (tr > 0f) { k = (float)Math.Sqrt(tr + 1f) * 2f; return new Quaternion((u.z - f.y) / k, (f.x - r.z) / k, (r.y - u.x) / k, k / 4f); }
            if (r.x > u.y && r.x > f.z) { k = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f; return new Quaternion(k / 4f, (u.x + r.y) / k, (f.x + r.z) / k, (u.z - f.y) / k); }
            if (u.y > f.z) { k = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f; return new Quaternion((u.x + r.y) / k, k / 4f, (f.y + u.z) / k, (f.x - r.z) / k); }
            k = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / k, (f.y + u.z) / k, k / 4f, (r.y - u.x) / k);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-20f) return q;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents { get => size * 0.5f; set => size = value * 2f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public void Expand(float amount) { size += new Vector3(amount, amount, amount); }

        public void SetMinMax(Vector3 lo, Vector3 hi) { center = (lo + hi) * 0.5f; size = hi - lo; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        // Math.Round rounds halves to even, as Unity does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        static System.Random _r = new System.Random();
        public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : _r.Next(min, maxExclusive);
        /// <summary>
        /// max is never returned, since NextDouble stays below 1, unlike Unity, whose float Range
        /// includes both ends.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_r.NextDouble() * (max - min);
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    // ---- objects ----

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool _destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object equals null, as in Unity.
        static bool Dead(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool da = Dead(a), db = Dead(b);
            return da || db ? da && db : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Dead(this);
        public override int GetHashCode() => _id;

        // Destroys at once: a GameObject with its children and components, a Component alone.
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame and sends OnDestroy; here the
            // object reads as null at once and no message is sent. Unity also logs an error for a
            // Transform, which this stub skips silently.
            if (Dead(obj)) return;
            if (obj is GameObject g) g.Kill();
            else if (obj is Transform) return;   // a Transform goes only with its GameObject
            else if (obj is Component c) c.Kill();
            else obj._destroyed = true;
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            // Unity accepts only root objects and warns otherwise; this stub marks the root of
            // whatever object it is given, so that whole tree is kept.
            GameObject g = obj as GameObject ?? (obj as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject._keep = true;
        }

        // Components of live, active GameObjects (disabled behaviours included), in creation order.
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Comps.Where(c => c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Activator only builds the object: no Awake or OnEnable runs, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        // Live objects and components, in creation order.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<Component> Comps = new List<Component>();

        internal readonly List<Component> _comps = new List<Component>();
        internal bool _keep;
        bool _active = true;
        Transform _tr;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _tr = (Transform)Attach(rect ? typeof(RectTransform) : typeof(Transform));
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => _tr;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (_tr._parent == null || _tr._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            if (value) Wake();
        }

        // Runs Awake on behaviours added while the object was inactive.
        internal void Wake()
        {
            if (_destroyed || !activeInHierarchy) return;
            foreach (Component c in _comps.ToArray())
                if (c is MonoBehaviour mb && !mb._awoken && !mb._destroyed) MonoBehaviour.RunAwake(mb);
            foreach (Transform ch in _tr._children.ToArray()) ch.gameObject.Wake();
        }

        Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _comps.Add(c);
            Comps.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(_tr) ? _tr : null;
            Component c = Attach(type);
            if (c is MonoBehaviour mb && activeInHierarchy) MonoBehaviour.RunAwake(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _comps) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type) => _comps.FirstOrDefault(type.IsInstanceOfType);

        void Collect<T>(List<T> into, bool inactive, bool first)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (Component c in _comps)
                if (c is T t) { into.Add(t); if (first) return; }
            foreach (Transform ch in _tr._children.ToArray())
            {
                ch.gameObject.Collect(into, inactive, first);
                if (first && into.Count > 0) return;
            }
        }

        // Self first, then depth-first through the children.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(l, includeInactive, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(l, includeInactive, false);
            return l.ToArray();
        }

        // Self, then up the parents.
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _tr; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only the whole name matches; Unity also takes a path such as parent/child, which here
        /// finds nothing unless an object bears that exact name.
        /// </summary>
        public static GameObject Find(string name) =>
            All.FirstOrDefault(g => !g._destroyed && g.name == name && g.activeInHierarchy);

        internal void Kill()
        {
            foreach (Transform ch in _tr._children.ToArray()) ch.gameObject.Kill();
            foreach (Component c in _comps) { c._destroyed = true; Comps.Remove(c); }
            _comps.Clear();
            _tr._parent?._children.Remove(_tr);
            _destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go != null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);

        internal void Kill()
        {
            _go?._comps.Remove(this);
            GameObject.Comps.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // A parameterless method of that name, any visibility, the most derived one first.
        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, name)] = m;
        }

        // Exceptions are not caught: they surface to the caller.
        internal static void Send(MonoBehaviour mb, string name) =>
            Message(mb.GetType(), name)?.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);

        /// <summary>
        /// Awake and Update are the only messages this stub ever sends; Unity also sends OnEnable,
        /// Start, OnDisable and OnDestroy, so code in those never runs here.
        /// </summary>
        internal static void RunAwake(MonoBehaviour mb)
        {
            mb._awoken = true;
            Send(mb, "Awake");
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == null) p = null;   // a destroyed parent counts as none
            Vector3 wp = position;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            gameObject.Wake();
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? l : _parent.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 s = localScale, v = Quaternion.Inverse(localRotation) * (l - localPosition);
            return new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    // ---- time and the frame loop ----

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The stand-in's own frame loop (not in Unity): advances the clock, fires Tick, then runs
    // Update on every enabled behaviour of an active object.
    public static class Frame
    {
        public static event Action Tick;

        public static void Step(float dt)
        {
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            Tick?.Invoke();
            // An exception in one Update stops the whole step, so later behaviours miss this
            // frame; Unity logs it and goes on with the rest.
            foreach (Component c in GameObject.Comps.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
                    MonoBehaviour.Send(mb, "Update");
        }
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["UI"] = 5, ["Props"] = 6,
            ["Room"] = 8, ["InteractableObject"] = 9, ["Railing"] = 10, ["Colliders"] = 11,
            ["PlaceableShipObjects"] = 26, ["PlacementBlocker"] = 27,
        };

        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        /// <summary>
        /// Layers come from this fixed table, whereas Unity reads the project's layer settings; a
        /// name not listed gives -1, as an undefined layer does in Unity.
        /// </summary>
        public static int NameToLayer(string name) => name != null && Layers.TryGetValue(name, out int l) ? l : -1;
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A fresh scene: every object not kept by DontDestroyOnLoad goes.
        public static void LoadScene(string sceneName)
        {
            // sceneName is ignored and no scene content is loaded; Unity's LoadScene completes at
            // the next frame, while here the unkept root objects are destroyed at once.
            foreach (GameObject g in GameObject.All.ToArray())
                if (!g._destroyed && g.transform.parent == null && !g._keep) Object.Destroy(g);
        }
    }
}
