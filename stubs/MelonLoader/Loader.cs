// Stand-in for MelonLoader, which cannot be had here: the mod base class, its logger, the
// assembly attributes, coroutines, and the loader's own part (Loader), which loads a mod as
// MelonLoader does and forwards the engine's scene loads and frames to its hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>
    /// The game a melon is made for; named with no game, as here, it is universal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text)
            {
                Console.WriteLine("[" + _name + "] " + text);
            }

            public void Warning(string text)
            {
                Console.WriteLine("[" + _name + "] [WARNING] " + text);
            }

            public void Error(string text)
            {
                Console.WriteLine("[" + _name + "] [ERROR] " + text);
            }
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<(IEnumerator routine, float wait)> Running = new List<(IEnumerator, float)>();

        /// <summary>
        /// Runs the routine up to its first yield now, then one step a frame after Update;
        /// WaitForSeconds waits scaled time.
        /// </summary>
        public static object Start(IEnumerator routine)
        {
            Running.Add((routine, 0f));
            Advance(Running.Count - 1);
            return routine;
        }

        /// <summary>
        /// Removes the routine that Start returned; it takes no more steps.
        /// </summary>
        public static void Stop(object coroutineToken)
        {
            Running.RemoveAll(e => e.routine == coroutineToken);
        }

        internal static void Step()
        {
            for (int i = Running.Count - 1; i >= 0; i--)
            {
                (IEnumerator r, float wait) = Running[i];
                if (wait - Time.deltaTime > 0f)
                {
                    Running[i] = (r, wait - Time.deltaTime);
                    continue;
                }
                Advance(i);
            }
        }

        private static void Advance(int i)
        {
            IEnumerator r = Running[i].routine;
            bool more;
            try
            {
                more = r.MoveNext();
            }
            catch (Exception e)
            {
                Console.WriteLine("[MelonLoader] [ERROR] coroutine: " + e);
                more = false;
            }
            if (more)
            {
                Running[i] = (r, r.Current is WaitForSeconds w ? w.seconds : 0f);
            }
            else
            {
                Running.RemoveAt(i);
            }
        }

        internal static void Clear()
        {
            Running.Clear();
        }
    }

    /// <summary>
    /// The loader's own part, which the host drives: it loads a mod the way MelonLoader does and
    /// hands the engine's scene loads and frames on to it.
    /// </summary>
    public static class Loader
    {
        private static readonly HashSet<Assembly> Patched = new HashSet<Assembly>();

        /// <summary>
        /// Reads the assembly's MelonInfo, creates that type, applies the assembly's Harmony
        /// patches (once per process), loads the preferences file and calls OnInitializeMelon.
        /// Returns null, with an error line, for an assembly that is not a melon.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || assembly.GetCustomAttribute<MelonGameAttribute>() == null
                || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
            {
                Console.WriteLine("[MelonLoader] [ERROR] " + assembly.GetName().Name + " has no MelonInfo and MelonGame for a MelonMod");
                return null;
            }
            MelonPreferences.Load();
            MelonCoroutines.Clear();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            if (Patched.Add(assembly))
            {
                new Harmony(assembly.GetName().Name).PatchAll(assembly);
            }
            Engine.SceneLoaded += mod.OnSceneWasLoaded;
            Engine.FixedUpdate += mod.OnFixedUpdate;
            Engine.Update += mod.OnUpdate;
            Engine.Update += MelonCoroutines.Step;
            Engine.LateUpdate += mod.OnLateUpdate;
            Console.WriteLine("[MelonLoader] loaded " + info.Name + " v" + info.Version + " by " + info.Author);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>
        /// The game is closing: OnDeinitializeMelon, then every preference is saved.
        /// </summary>
        public static void Quit(MelonMod mod)
        {
            Engine.SceneLoaded -= mod.OnSceneWasLoaded;
            Engine.FixedUpdate -= mod.OnFixedUpdate;
            Engine.Update -= mod.OnUpdate;
            Engine.Update -= MelonCoroutines.Step;
            Engine.LateUpdate -= mod.OnLateUpdate;
            mod.OnDeinitializeMelon();
            MelonPreferences.Save();
            Console.WriteLine("[MelonLoader] quit; preferences saved to " + MelonPreferences.FilePath);
        }
    }
}
