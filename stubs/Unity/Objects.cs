// Stand-in for Unity's object model: Object with Unity's null semantics, GameObject, Component,
// Transform with its hierarchy maths, lookups, Instantiate's deep copy and deferred Destroy.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            Engine.Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        private static bool IsNull(Object o) => o is null || o.destroyed;

        // As in Unity, a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object o) => o is Object other ? this == other : (o is null && IsNull(this));

        public override int GetHashCode() => Pointer.GetHashCode();

        public static void Destroy(Object o)
        {
            Destroy(o, 0f);
        }

        public static void Destroy(Object o, float t)
        {
            if (!IsNull(o))
            {
                Engine.Pending.Add((o, t));
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Unity's Instantiate throws an ArgumentException for a null original, and it can also
            // copy objects that are neither a GameObject nor a Component, such as a
            // ScriptableObject; here either case leaves src null and fails with a
            // NullReferenceException inside CloneTree.
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(src, map);
            // The copy is a new root at the original's world pose.
            copy.transform.localPosition = src.transform.position;
            copy.transform.localRotation = src.transform.rotation;
            copy.name = src.name + "(Clone)";
            foreach (Object o in map.Values)
            {
                if (o is Component c && !(c is Transform))
                {
                    Remap(c, map);
                }
            }
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.tag = src.tag;
            go.SetActive(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and leaves list and array fields shared with the original, whereas Unity's
                // Instantiate copies only serialized fields and gives serialized lists and arrays
                // their own copies.
                var k = (Component)c.MemberwiseClone();
                k.NewPointer();
                Engine.Live.Add(k);
                go.Attach(k);
                map[c] = k;
            }
            foreach (Transform ch in src.transform.children)
            {
                CloneTree(ch.gameObject, map).transform.SetParent(go.transform, false);
            }
            return go;
        }

        // Fields that point inside the copied hierarchy are pointed at the copies; the rest, such
        // as clips and materials, stay shared.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(c) is Object v && map.TryGetValue(v, out Object n))
                    {
                        f.SetValue(c, n);
                    }
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.Live)
            {
                if (o is T t && !o.destroyed && Engine.InScene(o, includeInactive))
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>(false);
            return all.Length > 0 ? all[0] : null;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class ScriptableObject : Object
    {
    }

    public enum PrimitiveType
    {
        Sphere,
        Cube,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal string sceneName;
        private bool _active = true;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            sceneName = Engine.ActiveScene;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(sceneName);

        public void SetActive(bool value)
        {
            _active = value;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
        }

        /// <summary>
        /// Unlike Unity, which runs Awake (and OnEnable on an active object) before AddComponent
        /// returns, this stub only constructs and attaches the component.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            list.AddRange(go.GetComponents<T>());
            foreach (Transform ch in go.transform.children)
            {
                Collect(ch.gameObject, includeInactive, list);
            }
        }

        public static GameObject Find(string name)
        {
            foreach (Object o in Engine.Live)
            {
                // Only whole names are compared here, whereas Unity's GameObject.Find treats a
                // name containing '/' as a path through the hierarchy.
                if (o is GameObject g && g.name == name && !g.destroyed && Engine.InScene(g, false))
                {
                    return g;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere)
            {
                go.AddComponent<SphereCollider>();
            }
            else
            {
                // Unity also gives every primitive a MeshFilter and gives a quad a MeshCollider;
                // this stub adds no MeshFilter and gives a quad a BoxCollider of size (1, 1, 0).
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public string tag => owner.tag;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so switching it calls nothing, whereas in Unity setting enabled runs
        /// OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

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

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent is null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = _parent is null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            _parent?.children.Remove(this);
            _parent = p;
            if (p is null)
            {
                gameObject.sceneName = gameObject.sceneName == "" ? Engine.ActiveScene : gameObject.sceneName;
            }
            else
            {
                p.children.Add(this);
                gameObject.sceneName = p.gameObject.sceneName;
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; !(t is null); t = t._parent)
            {
                if (ReferenceEquals(t, other))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class Resources
    {
        // Unlike FindObjectsOfType, assets and inactive objects are included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.Live)
            {
                if (o is T t && !o.destroyed)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }
    }

    public static class Application
    {
        /// <summary>
        /// Unity returns a per-application folder in the user's data directory; this stub returns
        /// the process's current working directory.
        /// </summary>
        public static string persistentDataPath => Environment.CurrentDirectory;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }
}
