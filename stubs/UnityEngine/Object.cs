// Stand-in for the game engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform): the hierarchy, the life of behaviours and the cloning that
// Instantiate does. Nothing is drawn; Engine is the stand-in's own frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }

        // A destroyed object compares equal to null, as in the engine.
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x && y ? ReferenceEquals(a, b) : x == y; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        // The object goes at the end of the frame; until then it still compares unequal to null.
        public static void Destroy(Object o)
        {
            if (o) Engine.s_doomed.Add(o);
        }

        /// <summary>
        /// A Transform passed here is only marked destroyed while its GameObject lives on, unlike
        /// Unity, which refuses to destroy a Transform and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c && !(c is Transform)) c.Kill();
            else o.m_destroyed = true;
        }

        // There is only one scene here, so nothing is unloaded.
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, go => go.transform.SetParent(parent, worldPositionStays));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, go => { go.transform.position = position; go.transform.rotation = rotation; });

        // Clones the whole hierarchy: references inside it point at the clones, references outside
        // stay, and serialized plain classes, arrays and lists are copied deep.
        static T Clone<T>(T original, Action<GameObject> place) where T : Object
        {
            // Anything that is neither a GameObject nor a Component, such as a ScriptableObject or
            // a Material, fails this cast here, unlike Unity, which can instantiate any Object.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(Same.Instance);
            GameObject copy = Tree(source, null, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            copy.name = source.name + "(Clone)";
            place(copy);
            Engine.Wake(copy);
            return (T)map[original];
        }

        static GameObject Tree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType()) { layer = source.layer };
            go.m_active = source.m_active;
            map[source] = go;
            map[source.transform] = go.transform;
            if (!(parent is null)) { go.transform.m_parent = parent; parent.m_children.Add(go.transform); }
            foreach (Component c in source.m_components.Where(c => !(c is Transform))) map[c] = go.Add(c.GetType());
            foreach (Transform child in source.transform.m_children) Tree(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>
        /// Private script fields marked SerializeField are not copied here, unlike Unity, which
        /// clones them along with the public ones.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    // Scripts keep their public fields; the engine's own classes keep all their state.
                    if (!f.IsNotSerialized && (f.IsPublic || t.Assembly == typeof(Object).Assembly) && Serialized(f.FieldType))
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        static bool Serialized(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Serialized(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0])
            || t.IsSerializable && !t.FullName.StartsWith("System.")
            || t.IsValueType && t.Assembly == typeof(Object).Assembly;

        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Object) return v;
            if (v is Array a)
            {
                Array n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
                return n;
            }
            if (v is IList list)
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                map[v] = n;
                foreach (object x in list) n.Add(Copy(x, map));
                return n;
            }
            object copy = Activator.CreateInstance(v.GetType(), true);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }

        sealed class Same : IEqualityComparer<object>
        {
            public static readonly Same Instance = new Same();
            bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent is null || transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning an object off calls no OnDisable here, and turning it on calls no OnEnable,
        /// unlike Unity; only a first Awake is delivered.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Add(type);
            Engine.Wake(c);
            return c;
        }

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Register(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects up the chain are searched too, unlike Unity, whose default call skips
        /// components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.m_parent)
                foreach (T c in t.gameObject.m_components.OfType<T>()) return c;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Hierarchy().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Hierarchy()
            => new[] { this }.Concat(transform.m_children.ToArray().SelectMany(t => t.gameObject.Hierarchy()));

        internal void Kill()
        {
            if (m_destroyed) return;
            GameObject[] all = Hierarchy().ToArray();
            foreach (Component c in all.SelectMany(go => go.m_components).ToArray()) Engine.Call(c, "OnDestroy");
            foreach (GameObject go in all)
            {
                go.m_destroyed = true;
                foreach (Component c in go.m_components) c.m_destroyed = true;
            }
            transform.m_parent?.m_children.Remove(transform);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Only OnDestroy is called here; Unity calls OnDisable on an enabled behaviour first.
        /// </summary>
        internal void Kill()
        {
            Engine.Call(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag here, unlike Unity, which calls OnEnable or
        /// OnDisable on the behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance gets no Awake or OnEnable here, unlike Unity, which calls both on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => m_parent;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
            Engine.Wake(gameObject);
        }

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Transform root => m_parent is null ? this : m_parent.root;
        public Vector3 lossyScale => m_parent is null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent is null ? q : m_parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((m_parent is null ? p : m_parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; !(t is null); t = t.m_parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    /// <summary>
    /// The stand-in's own frame loop, which the engine runs by itself in the game: behaviours wake
    /// once in an active hierarchy and get FixedUpdate and Update each frame. Their methods are
    /// private, so they are found by name.
    /// </summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> s_doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Add(b);
            if (c is Collider collider) Physics.s_colliders.Add(collider);
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.Hierarchy().SelectMany(g => g.m_components).ToArray()) Wake(c);
        }

        /// <summary>
        /// Start is never called in this stub, unlike Unity, which calls it before a behaviour's
        /// first Update.
        /// </summary>
        internal static void Wake(Component c)
        {
            if (c is MonoBehaviour b && !b.m_awoken && b && b.gameObject.activeInHierarchy)
            {
                b.m_awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void Call(Component c, string method)
        {
            if (!(c is MonoBehaviour b) || !b.m_awoken || b.m_destroyed) return;
            Type type = b.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>Runs frames of Time.fixedDeltaTime for the given seconds; everyFrame plays the player's input.</summary>
        public static void Run(float seconds, Action everyFrame = null)
        {
            // Each frame runs FixedUpdate exactly once and never LateUpdate, unlike Unity, where
            // the number of fixed steps per frame varies with elapsed time.
            for (int frame = Mathf.RoundToInt(seconds / Time.fixedDeltaTime); frame > 0; frame--)
            {
                Time.deltaTime = Time.fixedDeltaTime;
                Time.time += Time.deltaTime;
                everyFrame?.Invoke();
                foreach (string method in new[] { "FixedUpdate", "Update" })
                    foreach (MonoBehaviour b in s_behaviours.ToArray())
                        if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, method);
                EndOfFrame();
            }
        }

        static void EndOfFrame()
        {
            while (s_doomed.Count > 0)
            {
                Object[] doomed = s_doomed.ToArray();
                s_doomed.Clear();
                foreach (Object o in doomed) Object.DestroyImmediate(o);
            }
            s_behaviours.RemoveAll(b => !b);
        }

        /// <summary>The live behaviours of a type, as the stand-in's way to look into the scene.</summary>
        public static T[] All<T>() => s_behaviours.Where(b => b).OfType<T>().ToArray();

        /// <summary>Destroys every object that has woken and starts time again from zero.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b && b.m_awoken) Object.Destroy(b.transform.root.gameObject);
            EndOfFrame();
            s_behaviours.Clear();
            Physics.s_colliders.Clear();
            Time.time = 0f;
        }
    }
}
