// Stand-in for UnityEngine (objects, game objects, components, the transform hierarchy, time, screen).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppObjectBase
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new();
        internal bool Dead;
        internal bool KeepOnLoad;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // Unity's rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Dead, bn = b is null || b.Dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// Destroys at once here, unlike Unity, where Destroy takes effect only after the current
        /// Update loop and DestroyImmediate is the immediate form.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.Dead) return;
            o.OnDestroy();
        }

        internal virtual void OnDestroy() { Dead = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object o) { if (o is not null) o.KeepOnLoad = true; }

        // Scene objects (on active game objects, or any with includeInactive); no assets.
        internal static IEnumerable<T> Scene<T>(bool includeInactive) => Live.ToArray().OfType<T>().Where(o =>
            o is GameObject g ? includeInactive || g.activeInHierarchy
            : o is Component c && c.gameObject is not null && (includeInactive || c.gameObject.activeInHierarchy));

        public static T[] FindObjectsOfType<T>() where T : Object => Scene<T>(false).ToArray();
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => Scene<T>(includeInactive).FirstOrDefault();
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; internal set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// scripts when activation changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform.
                var old = transform;
                t.CopyFrom(old);
                Components[Components.IndexOf(old)] = t;
                t.gameObject = this;
                transform = t;
                old.Dead = true;
                Live.Remove(old);
                return c;
            }
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => Walk<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk<T>(includeInactive).ToArray();

        private IEnumerable<T> Walk<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Components.ToArray()) if (c is T t) yield return t;
            foreach (var ch in transform.Children.ToArray())
                foreach (var t in ch.gameObject.Walk<T>(includeInactive)) yield return t;
        }

        internal override void OnDestroy()
        {
            foreach (var ch in transform.Children.ToArray()) ch.gameObject.OnDestroy();
            transform.parent?.Children.Remove(transform);
            foreach (var c in Components.ToArray()) c.Remove();
            base.OnDestroy();
        }

        internal static IEnumerable<GameObject> Roots => Live.OfType<GameObject>().Where(g => g.transform.parent is null);

        // "name" finds any active object so named; "a/b/c" walks down from an active root "a".
        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var p = path.TrimStart('/');
            var cut = p.IndexOf('/');
            if (cut < 0 && !path.StartsWith("/"))
                return Live.OfType<GameObject>().FirstOrDefault(g => g.name == p && g.activeInHierarchy);
            var root = cut < 0 ? p : p.Substring(0, cut);
            foreach (var g in Roots.ToArray())
            {
                if (g.name != root) continue;
                var t = cut < 0 ? g.transform : g.transform.Find(p.Substring(cut + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive type gets the same Mesh.Cube and a BoxCollider here, while Unity
            // gives each type its own mesh and, for example, a sphere a SphereCollider.
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            g.AddComponent<BoxCollider>();
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name { get => gameObject is null ? base.name : gameObject.name; set { if (gameObject is null) base.name = value; else gameObject.name = value; } }

        public T GetComponent<T>() => gameObject is null ? default : gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject is null ? default : gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject is null ? Array.Empty<T>() : gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroy()
        {
            // Unity refuses this with a logged error telling the caller to destroy the game object
            // instead; here the call returns silently.
            if (this is Transform) return;   // a transform goes only with its game object
            Remove();
        }

        internal void Remove()
        {
            gameObject?.Components.Remove(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this only flips the value; Unity also calls OnEnable or OnDisable on the
        /// behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
        internal bool isActiveAndEnabled => enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        internal void CopyFrom(Transform o)
        {
            localPosition = o.localPosition; localRotation = o.localRotation; localScale = o.localScale;
            _parent = o._parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(o)] = this;
            Children.AddRange(o.Children);
            foreach (var c in Children) c._parent = this;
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
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        // A local box as the world-axis box around its eight transformed corners.
        internal Bounds ToWorld(Bounds local)
        {
            Vector3 a = local.min, b = local.max;
            var w = new Bounds(TransformPoint(a), Vector3.zero);
            for (var i = 1; i < 8; i++)
                w.Encapsulate(TransformPoint(new Vector3((i & 1) != 0 ? b.x : a.x, (i & 2) != 0 ? b.y : a.y, (i & 4) != 0 ? b.z : a.z)));
            return w;
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        public Vector3 TransformPoint(Vector3 p) => TransformVector(p, true);
        internal Vector3 TransformVector(Vector3 v, bool point = false)
        {
            var local = localRotation * Vector3.Scale(localScale, v) + (point ? localPosition : Vector3.zero);
            return _parent is null ? local : _parent.TransformVector(local, point);
        }

        public Vector3 InverseTransformPoint(Vector3 p) => InverseTransformVector(p, true);
        internal Vector3 InverseTransformVector(Vector3 v, bool point = false)
        {
            var local = _parent is null ? v : _parent.InverseTransformVector(v, point);
            var r = Quaternion.Inverse(localRotation) * (point ? local - localPosition : local);
            return new Vector3(r.x / localScale.x, r.y / localScale.y, r.z / localScale.z);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.IsChildOf(this)) return;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c is not null; c = c._parent) if (ReferenceEquals(c, t)) return true;
            return false;
        }

        // A child by name, or a path "a/b" of names below this transform (inactive ones included).
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, while Unity's Screen.width and Screen.height are read-only and follow the
        /// real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Only holds the time; Unity's version derives from CustomYieldInstruction and does the
    /// waiting itself through keepWaiting.
    /// </summary>
    public sealed class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;
        public AnimationCurve(params Keyframe[] keys) { _keys = keys.OrderBy(k => k.time).ToArray(); }

        // Straight lines between the keys, flat beyond the ends.
        public float Evaluate(float t)
        {
            // Unity instead interpolates along each key's in and out tangents, which this Keyframe
            // does not have.
            if (_keys.Length == 0) return 0f;
            if (t <= _keys[0].time) return _keys[0].value;
            for (var i = 1; i < _keys.Length; i++)
                if (t <= _keys[i].time)
                {
                    Keyframe a = _keys[i - 1], b = _keys[i];
                    return b.time > a.time ? a.value + (b.value - a.value) * (t - a.time) / (b.time - a.time) : b.value;
                }
            return _keys[^1].value;
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
}
