/* Stand-in for UnityEngine's object model: objects that compare equal to null once destroyed,
 * GameObjects with components and a transform hierarchy, Instantiate copying a whole hierarchy,
 * Destroy, scenes, Resources, Time and a frame loop (Loop) that the host steps. Messages (Awake,
 * OnEnable, OnDisable, Update, OnGUI) are found by name, as Unity does. */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Base of every engine object. A destroyed one equals null and is false.</summary>
    public class Object
    {
        string _name = "";
        internal bool _dead;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !(o is null) && !o._dead;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && _dead;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Only the name is returned here. Unity's ToString also appends the object's type in
        /// parentheses, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>Copies the object's whole hierarchy with its components.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only GameObjects and components can be copied here, and anything else throws. Unity
            // also instantiates other objects, such as materials and meshes.
            GameObject src = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Instantiate copies GameObjects and components");
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy.Tree(src, map);
            Copy.FixFields(map);
            Transform st = src.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            if (worldPositionStays || parent == null) { copy.transform.position = st.position; copy.transform.rotation = st.rotation; }
            copy.name = src.name + "(Clone)";
            GameObject.Refresh(copy);
            return (T)map[original];
        }

        /// <summary>Destroys the object at the end of the frame, or t seconds later.</summary>
        public static void Destroy(Object o, float t = 0f)
        {
            if (o) Loop.Pending.Add((o, Time.time + t));
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            // No OnDestroy message is sent for a destroyed GameObject or behaviour, unlike Unity.
            // Destroying a Transform is silently ignored here, while Unity logs an error.
            if (o is GameObject g) g.Kill();
            else if (o is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else if (!(o is Component)) o._dead = true;
        }

        /// <summary>Keeps the object's root through scene loads.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g) g.transform.root.gameObject._keep = true;
        }

        /// <summary>
        /// The sort argument is ignored, so results come in GameObject creation order and then
        /// component order. Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            GameObject.All.Where(g => !g.IsAsset && (inactive == FindObjectsInactive.Include || g.activeInHierarchy))
                .SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    /// <summary>An object in a scene (or a prefab): a name, a layer, a transform and components.</summary>
    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool _keep, _asset;
        bool _active = true;
        public int layer;

        public GameObject(string name = "New Game Object") : this(name, true) { }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !IsAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => transform.root.gameObject._asset;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Refresh(this);
        }

        internal void SetActiveSilently(bool value) => _active = value;
        internal void Attach(Component c) { c._go = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            Refresh(this);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        /// <summary>
        /// Inactive parents are searched too here. Unity's GetComponentInParent without
        /// includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>This object and every object below it, parents first.</summary>
        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.Tree()));

        /// <summary>Sends Awake, OnEnable and OnDisable to behaviours whose live state changed.</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (GameObject g in root.Tree().ToList())
                foreach (var b in g.Components.OfType<MonoBehaviour>().ToList())
                {
                    if (b._dead) continue;
                    bool active = g.activeInHierarchy;
                    if (active && !b._awake) { b._awake = true; Loop.Send(b, "Awake"); }
                    bool live = active && b.enabled;
                    if (live == b._live) continue;
                    b._live = live;
                    Loop.Send(b, live ? "OnEnable" : "OnDisable");
                }
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour b && b._live) { b._live = false; Loop.Send(b, "OnDisable"); }
            Components.Remove(c);
            c._dead = true;
        }

        internal void Kill()
        {
            if (_dead) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Kill();
            foreach (Component c in Components.ToList()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null, false);
            _dead = transform._dead = true;
            All.Remove(this);
        }
    }

    /// <summary>A part attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (_go != null) GameObject.Refresh(_go); }
        }
    }

    /// <summary>A scripted component: it gets Awake, OnEnable, OnDisable, Update and OnGUI.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _live;
    }

    /// <summary>Position, rotation and scale, relative to the parent.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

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
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? l : _parent.TransformPoint(l);
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 l = (_parent == null ? w : _parent.InverseTransformPoint(w)) - localPosition;
            l = Quaternion.Inverse(localRotation) * l;
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!_dead) GameObject.Refresh(gameObject);
        }

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform t) => this == t || _parent != null && _parent.IsChildOf(t);
    }

    /// <summary>Frame time.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Prefabs and assets by path, registered by the game stand-in.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Registers an asset; a GameObject becomes a prefab, outside every scene.</summary>
        public static void Add(string path, Object asset)
        {
            // Unity has no Resources.Add; its loadable assets come from Resources folders in the
            // build.
            if (asset is GameObject g) g._asset = true;
            Assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    /// <summary>The host's frame loop: Update and OnGUI on every live behaviour, then pending destroys.</summary>
    public static class Loop
    {
        internal static readonly List<(Object obj, float due)> Pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs once after each frame (input is cleared here).</summary>
        public static event Action EndOfFrame;

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 30f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            // Only Update and OnGUI are sent each frame. Unity also sends Start before a
            // behaviour's first Update and runs FixedUpdate and LateUpdate, none of which happen
            // here.
            var live = GameObject.All.ToList().SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => b._live).ToList();
            foreach (var b in live) if (b._live) Send(b, "Update");
            GUI.Drawn.Clear();
            foreach (var b in live) if (b._live) Send(b, "OnGUI");
            foreach (var p in Pending.Where(p => p.due <= Time.time).ToList())
            {
                Pending.Remove(p);
                Object.DestroyImmediate(p.obj);
            }
            EndOfFrame?.Invoke();
        }

        /// <summary>Calls a message method if the behaviour's class has one; an exception is printed, as Unity logs it.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            Type t = b.GetType();
            if (!Methods.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type k = t; m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(t, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {t.Name}.{message}: {e.InnerException}"); }
        }
    }

    /// <summary>Copies hierarchies for Instantiate.</summary>
    static class Copy
    {
        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject Tree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name, false) { layer = src.layer };
            map[src] = g;
            var t = new Transform { localPosition = src.transform.localPosition, localRotation = src.transform.localRotation, localScale = src.transform.localScale };
            g.Attach(t);
            map[src.transform] = t;
            g.SetActiveSilently(src.activeSelf);
            foreach (Component c in src.Components.Skip(1))
            {
                // MemberwiseClone copies every field, private and [NonSerialized] ones included.
                // Unity's Instantiate copies only serialized fields, so other fields of a Unity
                // copy start from their initial values.
                var k = (Component)Clone.Invoke(c, null);
                if (k is MonoBehaviour b) b._awake = b._live = false;
                g.Attach(k);
                map[c] = k;
            }
            foreach (Transform child in src.transform.Children)
                Tree(child.gameObject, map).transform.SetParent(t, false);
            return g;
        }

        internal static void FixFields(Dictionary<Object, Object> map)
        {
            foreach (var k in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
                FixObject(k, typeof(Component), map);
        }

        static void FixObject(object o, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly) f.SetValue(o, Fix(f.GetValue(o), map));
        }

        static object Fix(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object u: return map.TryGetValue(u, out Object m) ? m : u;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Fix(na.GetValue(i), map), i);
                    return na;
            }
            Type t = v.GetType();
            // A List field, like any other collection that is not an array, ends up shared between
            // the original and the copy here. Unity gives each copy its own serialized List.
            if (t.IsClass && t != typeof(string) && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !(v is IEnumerable))
            {
                object n = Clone.Invoke(v, null);
                FixObject(n, typeof(object), map);
                return n;
            }
            return v;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded scene.</summary>
    public struct Scene
    {
        public string name;
    }

    /// <summary>Loads scenes: what is not kept is destroyed, then sceneLoaded is raised.</summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string name)
        {
            // No OnDestroy is sent to the objects unloaded here, and sceneLoaded is raised before
            // this returns, unlike Unity.
            foreach (GameObject g in GameObject.All.Where(g => g.transform.parent == null && !g._keep && !g._asset).ToList())
                g.Kill();
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }
    }
}
