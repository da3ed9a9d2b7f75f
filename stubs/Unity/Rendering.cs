// Stand-in for Unity's rendering, audio, particle and constraint components. Nothing is drawn or
// heard here: they keep the state the mod sets, so a run or a test can read it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum StereoTargetEyeMask
    {
        None,
        Both
    }

    public enum AudioRolloffMode
    {
        Linear = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear
    }

    public class Shader : Object
    {
        // The shaders this stand-in renderer has, with the colour and float properties each one
        // declares.
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_Color" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Standard", new[] { "_Color", "_Glossiness" } },
        };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        internal string[] properties;

        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out string[] props))
            {
                return null;
            }
            if (!Loaded.TryGetValue(name, out Shader s) || s == null)
            {
                s = new Shader { name = name, properties = props };
                Loaded[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new System.ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public Color color
        {
            get => values.TryGetValue("_Color", out object c) ? (Color)c : new Color(1f, 1f, 1f, 1f);
            set => values["_Color"] = value;
        }

        public bool HasProperty(string property) => System.Array.IndexOf(shader.properties, property) >= 0;

        public void SetColor(string property, Color c)
        {
            values[property] = c;
        }

        public void SetFloat(string property, float f)
        {
            values[property] = f;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material material
        {
            // Returns the shared material itself, so a change made through it reaches every
            // renderer that shares it. Unity instead gives the renderer its own copy of the
            // material the first time this is read.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        // A unit mesh around the transform.
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public int numCornerVertices;
        public int numCapVertices;
        private Vector3[] _points = new Vector3[2];

        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }

        public void SetPosition(int index, Vector3 p)
        {
            _points[index] = p;
        }

        public Vector3 GetPosition(int index) => _points[index];
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 1f;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        public static Camera[] allCameras => System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled);
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public float pitch = 1f;
        public bool isPlaying;

        /// <summary>
        /// Each clip played over the source, with its volume, in order.
        /// </summary>
        public readonly List<(AudioClip clip, float volume)> oneShots = new List<(AudioClip, float)>();

        public void Play()
        {
            isPlaying = enabled && clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            oneShots.Add((c, volumeScale));
        }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour)
        {
            // Both arguments are ignored and only this system's flag is cleared. Child systems
            // keep playing, whereas Unity stops them too when withChildren is true.
            isPlaying = false;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.Animations
{
    public class ParentConstraint : Behaviour
    {
    }
}
