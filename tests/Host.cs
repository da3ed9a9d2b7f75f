using System;
using System.IO;
using System.Linq;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using Xunit;

// The engine stand-in and HeightCore keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PochitaTrueForm.Tests
{
    /// <summary>
    /// Does the host's part for one test: a fresh engine and working folder (with an optional
    /// preferences file), the game, the mod loaded as the loader loads it, the main menu and then
    /// a level. The mod's log is captured. Disposing quits as the game does.
    /// </summary>
    public sealed class Host : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _out = Console.Out;
        private readonly string _oldDir = Environment.CurrentDirectory;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pochita-" + Guid.NewGuid().ToString("N"));
        public readonly MelonMod Mod;

        /// <summary>
        /// Settings without the chest starter, so the button toggles both ways.
        /// </summary>
        public const string NoStarter = "[PochitaTrueForm]\nStarterEnabled = false\n";

        public Host(string prefs = null, bool level = true)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "UserData"));
            Directory.SetCurrentDirectory(_dir);
            if (prefs != null)
            {
                File.WriteAllText(MelonPreferences.FilePath, prefs);
            }
            Console.SetOut(_log);
            Engine.Reset();
            Level.Start();
            Mod = Loader.Load(typeof(Core).Assembly);
            Engine.LoadScene("MainMenuScene");
            if (level)
            {
                Engine.LoadScene("Level1");
            }
        }

        public string Log => _log.ToString();

        /// <summary>
        /// A level with the player transformed by the button and grown to x1.2 (by default, once
        /// the height transition is over).
        /// </summary>
        public static Host Transformed(int wait = 70)
        {
            var h = new Host(NoStarter);
            Frames(1);
            Tap(false, "secondary");
            Frames(wait);
            return h;
        }

        public static void Frames(int n)
        {
            for (; n > 0; n--)
            {
                Engine.Frame(0.02f);
            }
        }

        /// <summary>
        /// A scene object by name, inactive ones too; null when there is none.
        /// </summary>
        public static GameObject Go(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;
        }

        public static T Get<T>(string name) where T : Component => Go(name).GetComponent<T>();

        public static int Count(string name) => UnityEngine.Object.FindObjectsOfType<Transform>(true).Count(t => t.name == name);

        public static void Tap(bool left, string button, int frames = 1)
        {
            Level.Press(left, button, true);
            Frames(frames);
            Level.Press(left, button, false);
            Frames(1);
        }

        /// <summary>
        /// The right hand takes the chest starter with the trigger and pulls it 0.3 m out, then
        /// waits (for the saws, by default) and lets go.
        /// </summary>
        public static void PullStarter(int wait = 25)
        {
            Vector3 handle = Go("DenjiStarterHandle").transform.position;
            Go("Physics RightHand").transform.position = handle + new Vector3(0.05f, 0f, 0.05f);
            Level.Press(false, "trigger", true);
            Frames(2);
            Go("Physics RightHand").transform.position = handle + new Vector3(0.05f, -0.1f, 0.3f);
            Frames(wait);
            Level.Press(false, "trigger", false);
            Frames(1);
        }

        private bool _quit;

        /// <summary>
        /// The game closes: OnDeinitializeMelon, then the preferences are saved.
        /// </summary>
        public void Quit()
        {
            if (!_quit)
            {
                _quit = true;
                Loader.Quit(Mod);
            }
        }

        public void Dispose()
        {
            Quit();
            Console.SetOut(_out);
            Directory.SetCurrentDirectory(_oldDir);
            Directory.Delete(_dir, true);
        }
    }
}
