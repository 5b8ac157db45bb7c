// Stand-in for UnityEngine's core: objects with Unity's null rule, game objects with their
// components and hierarchy, behaviours with coroutines, and the clock. The host's frame loop calls
// Engine.Frame, which advances Time, runs Update on active behaviours, steps coroutines, lays out
// the canvases and carries out Destroy at the end of the frame.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> live = new();
        internal bool destroyed;
        string name_ = "";

        public Object() { lock (live) live.Add(this); }
        public Object(nint pointer) : this() { }

        public string name { get => NameOf(); set => Rename(value); }
        internal virtual string NameOf() => name_;
        internal virtual void Rename(string value) => name_ = value;
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());

        /// <summary>
        /// Does nothing here; Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// Takes effect at the end of the frame.
        public static void Destroy(Object target)
        {
            if (target is null) return;
            Engine.pendingDestroy.Add(target);
        }

        public static void DestroyImmediate(Object target)
        {
            if (target is null || target.destroyed) return;
            target.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            lock (live) live.RemoveReference(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            lock (live)
                return live.OfType<T>().Where(o => !o.destroyed && (includeInactive || o.ActiveForFind)).ToArray();
        }

        internal virtual bool ActiveForFind => true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// Unlike Unity, only game objects and components can be copied, the copy keeps the
        /// original's name with no "(Clone)" suffix, and worldPositionStays is never used.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("only game objects and components are instantiated here");
            GameObject copy = source.Clone(parent);
            if (original is GameObject) return (T)(Object)copy;
            int index = source.components.IndexOf((Component)(Object)original);
            return (T)(Object)copy.components[index];
        }
    }

    static class ReferenceLists
    {
        /// Removes the item itself: List.Remove goes by Equals, under which destroyed objects are all equal.
        internal static void RemoveReference<T>(this List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool activeSelf_ = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
        }
        public GameObject(string name, params Il2CppSystem.Type[] types) : this(name)
        {
            foreach (var t in types) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal override bool ActiveForFind => activeInHierarchy;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Always the default Scene here, whose name is empty and which always reports loaded,
        /// rather than the scene the object belongs to.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene => default;

        /// <summary>
        /// Only sets the flag: Unity would also call OnEnable or OnDisable on the behaviours, which
        /// does not happen here.
        /// </summary>
        public void SetActive(bool value) => activeSelf_ = value;

        public T AddComponent<T>() where T : Component => (T)AddComponentInternal(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponentInternal(type.Managed);

        internal Component AddComponentInternal(Type type)
        {
            // A RectTransform takes the place of the plain Transform, as in the engine.
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                if (type.IsInstanceOfType(components[0])) return components[0];
                Transform old = (Transform)components[0];
                Transform replacement = (Transform)Create(type);
                replacement.TakeOver(old);
                components[0] = replacement;
                old.destroyed = true;
                return replacement;
            }
            Component c = Create(type);
            components.Add(c);
            c.Attached();
            return c;
        }

        Component Create(Type type)
        {
            ConstructorInfo pointer = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(nint) });
            Component c = pointer != null
                ? (Component)pointer.Invoke(new object[] { (nint)0 })
                : (Component)Activator.CreateInstance(type, true)!;
            c.gameObject_ = this;
            c.name = name;
            return c;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Il2CppSystem.Type type) => components.FirstOrDefault(c => !c.destroyed && type.Managed.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Looks through inactive objects too, whereas Unity's overload without includeInactive
        /// returns only components on active objects.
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

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Component> GetComponents(Il2CppSystem.Type type) =>
            components.Where(c => !c.destroyed && type.Managed.IsInstanceOfType(c)).ToArray();
        /// <summary>
        /// Returns Component[] here, where Unity's generic GetComponents&lt;T&gt; returns T[].
        /// </summary>
        public Component[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).ToArray();

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in components.ToArray()) c.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }

        /// A deep copy of this object and its children, fields of its components included.
        internal GameObject Clone(Transform parent)
        {
            Dictionary<Object, Object> map = new();
            GameObject copy = CloneTree(parent, map);
            foreach (var (from, to) in map)
                if (from is Component c) ((Component)to).CopyFieldsFrom(c, map);
            return copy;
        }

        GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new(name);
            copy.activeSelf_ = activeSelf_;
            copy.layer = layer;
            map[this] = copy;
            if (transform.GetType() != typeof(Transform)) copy.AddComponentInternal(transform.GetType());
            map[transform] = copy.transform;
            foreach (Component c in components.Skip(1).Where(c => !c.destroyed))
            {
                Component cc = copy.Create(c.GetType());
                copy.components.Add(cc);
                map[c] = cc;
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }

        public static GameObject Find(string name)
        {
            // Matches the name only; Unity also accepts a path with '/' and walks the hierarchy.
            lock (live) return live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        }
    }

    public partial class Component : Object
    {
        internal GameObject gameObject_;
        public Component() { }
        public Component(nint pointer) : base(pointer) { }

        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject_.transform;
        internal override string NameOf() => gameObject_ != null ? gameObject_.name : base.NameOf();
        internal override void Rename(string value) { if (gameObject_ != null) gameObject_.name = value; else base.Rename(value); }
        public string tag => gameObject_.tag;
        public T GetComponent<T>() => gameObject_.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => gameObject_.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject_.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject_.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject_.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject_.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject_.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject_.GetComponentInParent<T>();
        internal override bool ActiveForFind => gameObject_ != null && gameObject_.activeInHierarchy && (this is not Behaviour b || b.enabled);

        internal virtual void Attached() { }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            if (gameObject_ != null && !ReferenceEquals(gameObject_.components.FirstOrDefault(), this)) gameObject_.components.RemoveReference(this);
        }

        /// Copies public and serialized fields, pointing references inside the copied tree at their copies.
        internal virtual void CopyFieldsFrom(Component source, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsClass && !typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(this, value);
                }
        }
    }

    public partial class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(nint pointer) : base(pointer) { }
        /// <summary>
        /// A plain flag: setting it does not call OnEnable or OnDisable as in Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal float wakeAt;
        internal bool endOfFrame;
        internal Coroutine waitingFor;
        internal bool done;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) : base(pointer) { }

        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            Coroutine c = new() { owner = this };
            c.stack.Push(routine.Managed);
            Engine.coroutines.Add(c);
            Engine.Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.coroutines.Where(c => c.owner == this)) c.done = true;
        }

        /// <summary>
        /// Awake runs at once even on an inactive object; Unity waits until the object is first
        /// active.
        /// </summary>
        internal override void Attached() => Engine.Awake(this);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Never applied: time and deltaTime here advance by the host's delta whatever timeScale
        /// is, whereas Unity scales them, so the unscaled values equal the scaled ones.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>
        /// Settable and empty by default here; in Unity it is a read-only path given by the
        /// platform.
        /// </summary>
        public static string persistentDataPath { get; set; } = "";
        public static bool runInBackground { get; set; }
        /// <summary>
        /// A fixed value here, not the project's version as in Unity.
        /// </summary>
        public static string version => "1.0";
        public static bool isFocused => true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    /// The engine's frame: the host calls Frame once per frame.
    public static class Engine
    {
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<Object> pendingDestroy = new();
        static readonly HashSet<MonoBehaviour> started = new();
        static readonly Dictionary<Type, MethodInfo> updates = new();

        /// Runs at the start of each frame, before behaviours (the host's systems hang here).
        public static event Action BeforeUpdate;
        /// Runs after behaviours and coroutines, before end-of-frame waits resume.
        public static event Action LateUpdate;

        internal static void Awake(MonoBehaviour b) => Invoke(b, "Awake");

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;

            BeforeUpdate?.Invoke();
            MonoBehaviour[] behaviours;
            lock (Object.live) behaviours = Object.live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                // Only Awake, Start and Update are looked up on behaviours; Unity's other
                // messages, such as OnEnable, LateUpdate and OnDestroy, are never called here.
                if (started.Add(b)) Invoke(b, "Start");
                Invoke(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.endOfFrame) Step(c);
            LateUpdate?.Invoke();
            Canvas.ForceUpdateCanvases();
            foreach (Coroutine c in coroutines.ToArray())
                if (c.endOfFrame) { c.endOfFrame = false; Step(c); }
            coroutines.RemoveAll(c => c.done);
            foreach (Object o in pendingDestroy.ToArray()) Object.DestroyImmediate(o);
            pendingDestroy.Clear();
        }

        static void Invoke(MonoBehaviour b, string method)
        {
            MethodInfo m;
            lock (updates)
                if (!updates.TryGetValue(b.GetType(), out m) || method != "Update")
                {
                    m = Find(b.GetType(), method);
                    if (method == "Update") updates[b.GetType()] = m;
                }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine($"{b.GetType().Name}.{method}: {ex.InnerException}"); }
        }

        static MethodInfo Find(Type type, string method)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Step(Coroutine c)
        {
            if (c.done) return;
            // Coroutines stop only when their owner is destroyed; Unity also stops them when the
            // owner's game object is deactivated.
            if (c.owner == null) { c.done = true; return; }
            if (c.waitingFor != null && !c.waitingFor.done) return;
            c.waitingFor = null;
            if (Time.time < c.wakeAt) return;
            try
            {
                while (c.stack.Count > 0)
                {
                    IEnumerator top = c.stack.Peek();
                    if (!top.MoveNext()) { c.stack.Pop(); continue; }
                    switch (top.Current)
                    {
                        case IEnumerator nested: c.stack.Push(nested); continue;
                        case Il2CppSystem.Collections.IEnumerator nested: c.stack.Push(nested.Managed); continue;
                        case WaitForSeconds w: c.wakeAt = Time.time + w.seconds; return;
                        case WaitForSecondsRealtime w: c.wakeAt = Time.time + w.seconds; return;
                        case WaitForEndOfFrame: c.endOfFrame = true; return;
                        case Coroutine other: c.waitingFor = other; return;
                        default: return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"coroutine failed: {ex}");
                c.stack.Clear();
            }
            if (c.stack.Count == 0) c.done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "";
        public bool isLoaded => true;
    }
}
