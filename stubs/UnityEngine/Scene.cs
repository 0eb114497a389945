// Stand-in for the Unity engine: the scene's objects, their components and their transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52 }

    public enum PrimitiveType { Quad = 5 }

    public class Object
    {
        static int made;
        internal int id = ++made;
        internal bool dead;
        string label = "";

        public virtual string name { get => label; set => label = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A copy with its own identity; kinds holding arrays or tables copy those too.</summary>
        internal virtual Object Duplicate()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++made;
            copy.dead = false;
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj is not null && !obj.dead) Host.pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => Host.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Host.Copy(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Host.Copy(original, parent, worldPositionStays);

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var c in Host.InScene<Object>(true))
                if (c is T t) return t;
            return null;
        }

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || a is null && b.dead || b is null && a.dead;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o) || o is null && dead;
        public override int GetHashCode() => id;
        /// <summary>
        /// Gives the short type name, as in "Quad (GameObject)", whereas Unity writes the type's
        /// full name with its namespace.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        internal bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            Host.objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal bool inScene
        {
            get
            {
                var t = transform;
                while (t.parent is not null) t = t.parent;
                return !t.gameObject.asset;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Host.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            Host.Refresh(c);
            return c;
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Gather(found, includeInactive);
            return found.ToArray();
        }

        void Gather<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
                if (c is T t) found.Add(t);
            foreach (var child in transform.children) child.gameObject.Gather(found, includeInactive);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>Calls the named method on each component of the object, private ones too.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray())
                if (!c.dead) Host.Send(c, methodName, value, true);
        }

        /// <summary>The built-in quad: a unit square facing -z, drawn with the default material, with its mesh collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }

    public class Component : Object
    {
        internal bool awoken, live, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObject.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                Host.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            Host.Send(made, "Awake");
            Host.Send(made, "OnEnable");
            return made;
        }
    }

    /// <summary>A local pose under its parent; world values are composed through the parents.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        Transform up_;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => up_; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => up_ is null ? localPosition : up_.TransformPoint(localPosition);
            set => localPosition = up_ is null ? value : up_.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up_ is null ? localRotation : up_.rotation * localRotation;
            set => localRotation = up_ is null ? value : Quaternion.Inverse(up_.rotation) * value;
        }

        public Vector3 lossyScale => up_ is null ? localScale : Vector3.Scale(up_.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent, worldPositionStays);
            Host.Refresh(gameObject);
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            Vector3 at = position, size = lossyScale;
            var aim = rotation;
            Link(parent);
            if (worldPositionStays)
            {
                position = at;
                rotation = aim;
                var above = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(size.x / above.x, size.y / above.y, size.z / above.z);
            }
        }

        internal void Link(Transform parent)
        {
            up_?.children.Remove(this);
            up_ = parent;
            parent?.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return up_ is null ? q : up_.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(localRotation) * ((up_ is null ? p : up_.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.up_)
                if (t == parent) return true;
            return false;
        }

        /// <summary>The child of that name, or down a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.children.Find(c => c.name == part)) is null) return null;
            return t;
        }
    }

    /// <summary>Assets by path, as the build's Resources folders hold them.</summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out var asset) && !asset.dead ? asset as T : null;

        /// <summary>The editor's part: puts an asset under a path; a GameObject becomes a prefab, out of the scene.</summary>
        public static void Put(string path, Object asset)
        {
            if (asset is GameObject prefab) Host.MakeAsset(prefab);
            assets[path] = asset;
        }
    }
}
