// Stand-in for the Unity engine, the host part: what the Unity player does around the scripts (the frame loop,
// the messages, destruction, cloning), and its clock, dice, log and layers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// The player's loop. <see cref="Step()"/> runs one frame: pending Starts, the fixed steps (scripts, then the
    /// bodies), Update, LateUpdate, then what was destroyed during the frame goes.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        static readonly HashSet<Assembly> started = new HashSet<Assembly>();
        static readonly Dictionary<(Type, string, bool), MethodInfo> messages = new Dictionary<(Type, string, bool), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static float owed;
        internal static bool fixedStep;

        public static void Step(int frames)
        {
            for (var i = 0; i < frames; i++) Step();
        }

        public static void Step()
        {
            RunInitializers();
            // Each Step counts as exactly one fixed step of scaled time, whereas Unity measures
            // its frames by the wall clock. With timeScale 1, a frame adds 0.02 to owed, so one
            // FixedUpdate runs; with timeScale 2, it adds 0.04, so two run.
            Time.unscaledTime += Time.fixedDeltaTime;
            Time.frame = Time.fixedDeltaTime * Time.timeScale;
            Time.time += Time.frame;
            var scripts = InScene<MonoBehaviour>(false).OrderBy(c => Order(c.GetType())).ThenBy(c => c.id).ToList();
            foreach (var c in scripts)
                if (c.live && !c.started)
                {
                    c.started = true;
                    Send(c, "Start");
                }
            owed += Time.frame;
            while (owed >= Time.fixedDeltaTime - 1e-6f)
            {
                owed -= Time.fixedDeltaTime;
                fixedStep = true;
                Run(scripts, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                fixedStep = false;
            }
            Run(scripts, "Update");
            AudioSource.Advance(Time.frame);
            Run(scripts, "LateUpdate");
            while (pending.Count > 0)
            {
                var gone = pending.ToArray();
                pending.Clear();
                foreach (var o in gone) DestroyNow(o);
            }
        }

        /// <summary>Clears the scene, the Resources assets, the clock and the dice, as a fresh start of the player.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (go.transform.parent is null) DestroyNow(go);
            objects.Clear();
            pending.Clear();
            Resources.assets.Clear();
            started.Clear();
            owed = 0f;
            Time.time = Time.unscaledTime = Time.frame = 0f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            AudioListener.pause = false;
            Random.InitState(0);
        }

        /// <summary>The editor's part: takes the object out of the scene as a prefab asset, neither stepped, found nor woken.</summary>
        public static void MakeAsset(GameObject prefab)
        {
            prefab.transform.SetParent(null, true);
            prefab.asset = true;
            Refresh(prefab);
        }

        static void Run(List<MonoBehaviour> scripts, string message)
        {
            foreach (var c in scripts)
                if (c.live && c.started) Send(c, message);
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out var order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        /// <summary>The [RuntimeInitializeOnLoadMethod] methods of each newly loaded assembly that uses the engine, once.</summary>
        static void RunInitializers()
        {
            var engine = typeof(Host).Assembly;
            var calls = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!started.Add(assembly)) continue;
                if (assembly != engine && !assembly.GetReferencedAssemblies().Any(n => n.Name == engine.GetName().Name)) continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) calls.Add((m, a.loadType));
            }
            // All load types run together here, in the first Step that finds the assembly, while
            // Unity calls each type at its own point during startup.
            foreach (var (method, _) in calls.OrderBy(c => c.when)) Invoke(method, null, null);
        }

        /// <summary>Calls the named message on the object if its type, or a base of it, declares one, private ones too.</summary>
        internal static void Send(object target, string name, object arg = null, bool withArg = false)
        {
            var key = (target.GetType(), name, withArg);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = key.Item1; method == null && t != null && t != typeof(Object); t = t.BaseType)
                    method = Array.Find(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                        m => m.Name == name && (m.GetParameters().Length == 0 || withArg && m.GetParameters().Length == 1));
                messages[key] = method;
            }
            if (method != null) Invoke(method, target, method.GetParameters().Length == 0 ? null : new[] { arg });
        }

        static void Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown from a message and goes on with the other
                // scripts. Here the exception leaves Step with its original stack trace, so later
                // scripts and that frame's pending destroys are skipped.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>The live components of type T on the scene's objects, in the order they were made.</summary>
        internal static IEnumerable<T> InScene<T>(bool includeIdle) where T : Object
        {
            foreach (var go in objects.ToArray())
                if (!go.dead && go.inScene && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is T t && (includeIdle || c.live)) yield return t;
        }

        /// <summary>
        /// Brings each component of the object and those under it in line with whether it is active in the scene:
        /// Awake once on first being active, then OnEnable or OnDisable as it goes live or idle.
        /// </summary>
        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Refresh(c);
            foreach (var child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Refresh(Component c)
        {
            if (c.dead) return;
            var active = c.gameObject.inScene && c.gameObject.activeInHierarchy;
            if (!c.awoken && active)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            var on = !c.dead && active && (c is not Behaviour b || b.enabled);
            if (on == c.live) return;
            c.live = on;
            Send(c, on ? "OnEnable" : "OnDisable");
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.dead) return;
            switch (o)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToArray()) Kill(c);
                    go.components.Clear();
                    go.transform.Link(null);
                    go.dead = true;
                    objects.Remove(go);
                    break;
                // Destroying only a Transform silently does nothing here; Unity refuses it and
                // logs an error.
                case Transform:
                    break;
                case Component c:
                    Kill(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    o.dead = true;
                    break;
            }
        }

        static void Kill(Component c)
        {
            if (c.live)
            {
                c.live = false;
                Send(c, "OnDisable");
            }
            if (c.awoken) Send(c, "OnDestroy");
            c.dead = true;
        }

        /// <summary>
        /// A copy of an asset, or of a GameObject (or a component's object) with its components and children: the
        /// fields the editor would keep are copied, references into the copied hierarchy pointing at the copies.
        /// </summary>
        internal static Object Copy(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is not GameObject && original is not Component)
            {
                var copy = original.Duplicate();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var from = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Clone(from, map);
            root.name = from.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, c.GetType(), map, typeof(Component));
            if (worldPositionStays)
            {
                root.transform.localPosition = from.transform.position;
                root.transform.localRotation = from.transform.rotation;
                root.transform.localScale = from.transform.lossyScale;
            }
            root.transform.Reparent(parent, worldPositionStays);
            Refresh(root);
            return map[original];
        }

        static GameObject Clone(GameObject from, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.name) { layer = from.layer, hideFlags = from.hideFlags, active = from.activeSelf };
            map[from] = go;
            map[from.transform] = go.transform;
            go.transform.localPosition = from.transform.localPosition;
            go.transform.localRotation = from.transform.localRotation;
            go.transform.localScale = from.transform.localScale;
            foreach (var c in from.components)
                if (c is not Transform) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var child in from.transform.children) Clone(child.gameObject, map).transform.Link(go.transform);
            return go;
        }

        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, Type stop)
        {
            for (var t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied here even without [SerializeField], and so are
                    // auto-property backing fields. Unity's Instantiate copies only serialized
                    // fields, so in a Unity clone those private values start from the type's own
                    // initialisers.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var value = f.GetValue(from);
                    if (CopyValue(ref value, map)) f.SetValue(to, value);
                }
        }

        /// <summary>
        /// Objects point at their copies where copied; arrays, lists and [Serializable] classes are copied with their
        /// items; other classes are not the editor's to copy and are left as the new component made them.
        /// </summary>
        static bool CopyValue(ref object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string:
                    return true;
                case Object o:
                    value = map.TryGetValue(o, out var copy) ? copy : o;
                    return true;
                case Array a when a.Rank == 1:
                    var items = (Array)a.Clone();
                    for (var i = 0; i < items.Length; i++)
                    {
                        var item = items.GetValue(i);
                        if (CopyValue(ref item, map)) items.SetValue(item, i);
                    }
                    value = items;
                    return true;
            }
            var type = value.GetType();
            if (type.IsValueType) return true;
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var items = (IList)Activator.CreateInstance(type);
                foreach (var entry in list)
                {
                    var item = entry;
                    if (CopyValue(ref item, map)) items.Add(item);
                }
                value = items;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Namespace?.StartsWith("System") == true) return false;
            var made = Activator.CreateInstance(type, true);
            CopyFields(value, made, type, map, typeof(object));
            value = made;
            return true;
        }
    }

    public static class Time
    {
        internal static float frame;

        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime => Host.fixedStep ? fixedDeltaTime : frame;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        /// <summary>
        /// The dice always start from seed 0 here, so runs repeat exactly, while Unity seeds its
        /// generator differently on each start.
        /// </summary>
        static System.Random dice = new System.Random(0);

        public static void InitState(int seed) => dice = new System.Random(seed);
        /// <summary>
        /// This never returns 1, because NextDouble stays below it; Unity's Random.value can return
        /// both 0 and 1.
        /// </summary>
        public static float value => (float)dice.NextDouble();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only the first nine layer slots are known here, so a name that Unity would find on a
        /// later layer gives -1.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "RCCP_WheelCollider" };

        public static int NameToLayer(string layerName) => layerName is null ? -1 : Array.IndexOf(names, layerName);
    }
}
