// Stand-in for the Unity engine's host side, which the mod never calls: the live object table,
// scene loading (the old scene's objects go, the game builds the new one, then sceneLoaded), the
// frame (fixed step, physics step, Update, LateUpdate, deferred destroys) and a full reset for
// tests. The game itself cannot be had here; see README.md.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MelonLoader")]

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<(Object obj, float time)> Pending = new List<(Object, float)>();
        private static readonly List<string> SceneNames = new List<string>();

        public static string ActiveScene { get; private set; } = "";

        /// <summary>
        /// Builds a scene's objects, as a scene file would; the game stand-in sets it.
        /// </summary>
        public static Action<string> SceneBuilder;

        public static event Action<int, string> SceneLoaded;
        public static event Action FixedUpdate;
        public static event Action Update;
        public static event Action LateUpdate;

        internal static bool InScene(Object o, bool includeInactive)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return !(go is null) && go.sceneName != "" && (includeInactive || go.activeInHierarchy);
        }

        public static void LoadScene(string name)
        {
            foreach (Object o in Live.ToArray())
            {
                if (o is GameObject g && g.sceneName != "" && g.transform.parent is null)
                {
                    DestroyNow(g);
                }
            }
            if (!SceneNames.Contains(name))
            {
                SceneNames.Add(name);
            }
            ActiveScene = name;
            SceneBuilder?.Invoke(name);
            SceneLoaded?.Invoke(SceneNames.IndexOf(name), name);
        }

        /// <summary>
        /// Marks a hierarchy as an asset: it belongs to no scene and survives scene loads.
        /// </summary>
        public static void MarkAsset(GameObject root)
        {
            root.sceneName = "";
            foreach (Transform t in root.transform.children)
            {
                MarkAsset(t.gameObject);
            }
        }

        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.fixedDeltaTime = dt;
            FixedUpdate?.Invoke();
            Physics.Step(dt);
            Update?.Invoke();
            LateUpdate?.Invoke();
            var due = new List<Object>();
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                (Object o, float t) = Pending[i];
                if (t - dt > 0f)
                {
                    Pending[i] = (o, t - dt);
                    continue;
                }
                Pending.RemoveAt(i);
                due.Add(o);
            }
            foreach (Object o in due)
            {
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed)
            {
                return;
            }
            if (o is Transform tr)
            {
                o = tr.gameObject;
            }
            if (o is GameObject g)
            {
                foreach (Transform ch in g.transform.children.ToArray())
                {
                    DestroyNow(ch.gameObject);
                }
                g.transform.parent?.children.Remove(g.transform);
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                    Live.Remove(c);
                }
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// Drops every object, scene and subscriber, as a fresh start of the engine would.
        /// </summary>
        public static void Reset()
        {
            foreach (Object o in Live)
            {
                o.destroyed = true;
            }
            Live.Clear();
            Pending.Clear();
            SceneNames.Clear();
            ActiveScene = "";
            SceneBuilder = null;
            SceneLoaded = null;
            FixedUpdate = null;
            Update = null;
            LateUpdate = null;
            Physics.Ignored.Clear();
        }
    }
}
