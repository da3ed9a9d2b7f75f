using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppActiveRagdoll;
using MelonLoader;
using UnityEngine;

namespace PochitaTrueForm.Example
{
    /// <summary>
    /// Does the host's part and no more: the game starts, the loader loads the mod from its
    /// MelonInfo, the main menu loads, then each line of standard input is one command (see
    /// README.md). The mod's log goes to standard output.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Level.Start();
            // Core's assembly is the mod under test; the returned mod is only kept so it can be
            // handed to Loader.Quit once input ends.
            MelonMod mod = Loader.Load(typeof(Core).Assembly);
            Engine.LoadScene("MainMenuScene");
            string line;
            // ReadLine gives null at end of input, so piping a script file ends the session
            // without a "quit" line.
            while ((line = Console.ReadLine()) != null)
            {
                // Everything from the first '#' on is dropped, so "frames 10 # settle" yields the
                // words frames and 10.
                int hash = line.IndexOf('#');
                // RemoveEmptyEntries makes runs of spaces count as one separator and drops leading
                // and trailing spaces.
                string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A blank or comment-only line yields no words and is skipped.
                if (w.Length == 0)
                {
                    continue;
                }
                if (w[0] == "quit")
                {
                    break;
                }
                // Every exception type is caught, including FormatException from number parsing
                // and InvalidOperationException from Level when no player exists, so one failing
                // command leaves later lines running.
                try
                {
                    Run(w);
                }
                catch (Exception e)
                {
                    // The echoed line is the raw input trimmed, comment included, followed by the
                    // exception message.
                    Console.WriteLine("> " + line.Trim() + ": " + e.Message);
                }
            }
            Loader.Quit(mod);
        }

        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "scene":
                    // Name with zero numbers joins every word after "scene", so scene names
                    // containing spaces work.
                    Engine.LoadScene(Name(w, 0));
                    break;
                case "frames":
                    // Each step is 0.02 s of game time, so "frames 50" advances one second; a zero
                    // or negative count runs no frames.
                    for (int i = int.Parse(Arg(w, 1), CultureInfo.InvariantCulture); i > 0; i--)
                    {
                        Engine.Frame(0.02f);
                    }
                    break;
                case "press":
                case "release":
                    // Press and release share Level.Press, and down is true only for "press", e.g.
                    // "press left trigger" then "release left trigger".
                    Level.Press(Side(Arg(w, 1)), Arg(w, 2), w[0] == "press");
                    break;
                case "grab":
                    // Only the words on and off are accepted; anything else throws before
                    // Level.Grab is called.
                    Level.Grab(Side(Arg(w, 1)), Arg(w, 2) == "on" ? true : Arg(w, 2) == "off" ? false : throw new ArgumentException("on or off"));
                    break;
                case "move":
                    // The last three words are x y z and the words before them are the name, so in
                    // "move Left Wall 1 2 3" the name is "Left Wall" and the vector is read from
                    // index 3.
                    Find(Name(w, 3)).position = Vector(w, w.Length - 3);
                    break;
                case "turn":
                    // Quaternion.Euler takes the three numbers as degrees about x, y and z.
                    Find(Name(w, 3)).rotation = Quaternion.Euler(Vector(w, w.Length - 3));
                    break;
                case "enemy":
                    Level.AddEnemy(Name(w, 3), Vector(w, w.Length - 3));
                    break;
                case "kill":
                    // Only objects carrying StickHealth count as enemies; any other named object
                    // throws "not an enemy".
                    StickHealth e = Find(Name(w, 0)).GetComponent<StickHealth>();
                    (e ?? throw new ArgumentException("not an enemy")).isDead = true;
                    break;
                case "wall":
                    // Exactly three numbers from index 1 are read; any extra words are ignored.
                    Level.AddWall(Vector(w, 1));
                    break;
                case "hit":
                    // Invariant culture makes "12.5" parse the same on every system locale.
                    Level.Hit(Arg(w, 1), float.Parse(Arg(w, 2), CultureInfo.InvariantCulture));
                    break;
                case "respawn":
                    Level.Respawn();
                    break;
                case "mag":
                    Level.SpawnMags();
                    break;
                case "show":
                    Show(Find(Name(w, 0)));
                    break;
                default:
                    throw new ArgumentException("unknown command");
            }
        }

        private static string Arg(string[] w, int i)
        {
            // The message names the missing word's index, e.g. "missing argument 2" for "press
            // left".
            return i < w.Length ? w[i] : throw new ArgumentException("missing argument " + i);
        }

        // The words after the command, less the last `numbers` ones, make the name.
        private static string Name(string[] w, int numbers)
        {
            // At least one name word must remain after the numbers: "move 1 2 3" has four words,
            // which is not more than 1 + 3, so it throws.
            return w.Length > 1 + numbers ? string.Join(" ", w.Skip(1).Take(w.Length - 1 - numbers))
                : throw new ArgumentException(numbers > 0 ? "missing name or x y z" : "missing name");
        }

        private static Vector3 Vector(string[] w, int at)
        {
            float F(int i) => float.Parse(Arg(w, i), CultureInfo.InvariantCulture);
            // An index below 1 would read the command word as x; callers passing w.Length - 3
            // reach this when a line has fewer than four words, and missing words after at are
            // caught by Arg.
            return at < 1 ? throw new ArgumentException("missing x y z") : new Vector3(F(at), F(at + 1), F(at + 2));
        }

        private static bool Side(string s)
        {
            // True means the left hand, false the right, matching the bool that Level.Press and
            // Level.Grab take.
            return s == "left" ? true : s == "right" ? false : throw new ArgumentException("left or right");
        }

        // Scene objects, inactive ones too.
        private static Transform Find(string name)
        {
            // Passing true includes inactive objects; names are matched exactly, and when names
            // repeat, the first object returned is used.
            return UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name)
                ?? throw new ArgumentException("no object named " + name);
        }

        private static void Show(Transform t)
        {
            // Position and rotation are in world space, rotation is shown as Euler degrees, and
            // lossyScale is the scale including the parents'.
            Console.WriteLine(t.name + " pos=" + t.position.ToString("F3") + " rot=" + t.rotation.eulerAngles.ToString("F1")
                + " scale=" + t.lossyScale.ToString("F3") + " active=" + t.gameObject.activeInHierarchy);
            // Transform is skipped because its state is already on the first line.
            foreach (Component c in t.GetComponents<Component>().Where(c => !(c is Transform)))
            {
                // Only public instance fields are listed; properties are not read.
                var fields = c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Select(f => f.Name + "=" + Text(f.GetValue(c)));
                Console.WriteLine("  " + c.GetType().Name + ": " + string.Join(", ", fields));
            }
        }

        private static string Text(object v)
        {
            switch (v)
            {
                case null:
                    return "null";
                case UnityEngine.Object o:
                    // Unity's bool conversion is false for a destroyed object that is still
                    // referenced, so such fields print "destroyed" instead of failing on .name.
                    return o ? o.name : "destroyed";
                case float f:
                    // Float is matched before the general struct case, so 0.12345f prints as
                    // "0.123".
                    return f.ToString("0.###", CultureInfo.InvariantCulture);
                case Vector3 p:
                    return p.ToString("F3");
                case string s:
                    return s;
                // String is matched before IEnumerable because strings are enumerable; collections
                // print only their count, e.g. "[3]".
                case IEnumerable list:
                    return "[" + list.Cast<object>().Count() + "]";
                case ValueType s when !s.GetType().IsPrimitive && !s.GetType().IsEnum:
                    // Structs other than primitives and enums, such as button states, expand into
                    // their public fields, e.g. {Active=True}, recursing through Text.
                    return "{" + string.Join(" ", s.GetType().GetFields().Select(f => f.Name + "=" + Text(f.GetValue(s)))) + "}";
                default:
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
