// Stand-in for the game's levels: when a scene other than the menus loads, it builds everything
// the mod looks up by name (a new rig each level, a camera, a shop stand) and, once, the chainsaw
// prefab asset. It also does the game's side of the example's and the tests' commands: buttons,
// grabs, enemies, walls, hits, respawn and mags.
using System;
using Il2CppActiveRagdoll;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.Player;
using Il2CppHurricaneVR.Framework.Core.ScriptableObjects;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;
using UnityEngine.Animations;
using Object = UnityEngine.Object;

namespace Il2Cpp
{
    public static class Level
    {
        public const string RigName = "Hexa4Rig26.10.23";
        private static GameObject _prefab;

        /// <summary>
        /// The game starts: from now on it builds each level that loads.
        /// </summary>
        public static void Start()
        {
            Engine.SceneBuilder = Build;
        }

        private static GameObject Make(string name, Transform parent, float x, float y, float z)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(x, y, z);
            return go;
        }

        private static T Box<T>(GameObject go, float x, float y, float z) where T : Collider, new()
        {
            T c = go.AddComponent<T>();
            if (c is BoxCollider b)
            {
                b.size = new Vector3(x, y, z);
            }
            else if (c is SphereCollider s)
            {
                s.radius = x;
            }
            else if (c is CapsuleCollider k)
            {
                k.radius = x;
                k.height = y;
            }
            return c;
        }

        private static Rigidbody Body(GameObject go, float mass, float drag)
        {
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = drag;
            return rb;
        }

        // A joint holding go to the other body where they stand now.
        private static ConfigurableJoint Link(GameObject go, Rigidbody to, bool locked)
        {
            ConfigurableJoint j = go.AddComponent<ConfigurableJoint>();
            j.connectedBody = to;
            j.autoConfigureConnectedAnchor = false;
            j.connectedAnchor = to.transform.InverseTransformPoint(go.transform.position);
            j.xMotion = locked ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Limited;
            j.linearLimit = new SoftJointLimit { limit = 0.05f, contactDistance = 0.01f };
            j.projectionDistance = 0.1f;
            j.xDrive = j.yDrive = j.zDrive = new JointDrive { positionSpring = 2000f, positionDamper = 100f, maximumForce = 3000f };
            j.angularXDrive = j.angularYZDrive = j.slerpDrive = new JointDrive { positionSpring = 500f, positionDamper = 20f, maximumForce = float.MaxValue };
            j.breakForce = 10000f;
            return j;
        }

        private static void Build(string scene)
        {
            if (scene == "MainMenuScene" || scene == "IntroScene")
            {
                return;
            }
            if (_prefab == null)
            {
                _prefab = BuildPrefab();
            }
            Transform rig = new GameObject(RigName).transform;
            HVRHexaBodyInputs inputs = rig.gameObject.AddComponent<HVRHexaBodyInputs>();
            rig.gameObject.AddComponent<PlayerHealthManager>().playerStats = new PlayerStats { name = "PlayerStats" };
            rig.gameObject.AddComponent<PlayerJointsBugResolver>();
            rig.gameObject.AddComponent<PlayerBodyIK>();

            GameObject hexa = Make("HexaBody", rig, 0f, 0f, 0f);
            HexaBodyPlayer4 b = hexa.AddComponent<HexaBodyPlayer4>();
            GameObject pelvis = Make("PlayerHexaPelvis", hexa.transform, 0f, 0.9f, 0f);
            b.Pelvis = Body(pelvis, 10f, 5f);
            b.PelvisCollider = Box<CapsuleCollider>(pelvis, 0.15f, 0.5f, 0f);
            b.ChestCollider = Box<BoxCollider>(pelvis, 0.35f, 0.4f, 0.2f);
            GameObject knee = Make("Knee", hexa.transform, 0f, 0.45f, 0f);
            b.Knee = Body(knee, 5f, 5f);
            b.KneeCollider = Box<SphereCollider>(knee, 0.1f, 0f, 0f);
            b.FenderCollider = Box<CapsuleCollider>(knee, 0.2f, 0.4f, 0f);
            Make("FenderPoint", knee.transform, 0f, 0.35f, 0.1f);
            GameObject loco = Make("LocoBall", hexa.transform, 0f, 0.15f, 0f);
            b.LocoBall = Body(loco, 10f, 5f);
            b.LocoCollider = Box<SphereCollider>(loco, 0.15f, 0f, 0f);
            GameObject head = Make("HexaHead", hexa.transform, 0f, 1.55f, 0f);
            b.Head = Body(head, 3f, 0f);
            b.NeckCollider = Box<SphereCollider>(head, 0.1f, 0f, 0f);
            b.JointLegTorso = Link(knee, b.Pelvis, false);
            b.JointLegBall = Link(knee, b.LocoBall, false);
            b.JointHead = Link(head, b.Pelvis, false);
            b._ballMass = 10f;
            b._kneeMass = 5f;
            b._headMass = 3f;
            b._pelvisMass = 10f;

            GameObject cam = Make("Camera", rig, 0f, 1.6f, 0f);
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            b.Camera = cam.transform;
            GameObject lc = Make("LeftController", rig, -0.3f, 1.1f, 0.3f);
            GameObject rc = Make("RightController", rig, 0.3f, 1.1f, 0.3f);
            inputs.LeftController = lc.AddComponent<HVRController>();
            inputs.RightController = rc.AddComponent<HVRController>();
            b.LeftController = lc.transform;
            b.RightController = rc.transform;

            // The visible body, whose arm bones hang from locked joints.
            GameObject upper = Make("PhysicalUpperbody", rig, 0f, 0f, 0f);
            Body(Make("PlayerPelvis", upper.transform, 0f, 0.95f, 0f), 8f, 5f);
            GameObject chest = Make("PlayerUpperChest", upper.transform, 0f, 1.3f, 0f);
            Rigidbody chestRb = Body(chest, 8f, 5f);
            Box<BoxCollider>(chest, 0.35f, 0.3f, 0.2f);
            b.LeftHand = Arm(rig, chest.transform, chestRb, "L", -1f);
            b.RightHand = Arm(rig, chest.transform, chestRb, "R", 1f);
            b._leftArmJoint = b.LeftHand.Joint;
            b._rightArmJoint = b.RightHand.Joint;
            Transform le = rig.Find("PhysicalUpperbody/PlayerUpperChest/CollarboneL/LShoulderPoint/LElbowPoint");
            Transform re = rig.Find("PhysicalUpperbody/PlayerUpperChest/CollarboneR/RShoulderPoint/RElbowPoint");
            Bar(rig, "HealthBar", le, new Vector3(0.0548749f, -1.6601223f, 0.44340134f));
            Bar(rig, "SlowmoBar", le, new Vector3(0.0548749f, -1.669122f, 0.46640015f));
            Bar(rig, "MissionProgressCanvas", re, new Vector3(0.13179398f, 0.01147771f, 0.03440094f));

            GameObject pouch = Make("HipPouch", pelvis.transform, 0.2f, 0.9f, 0.1f);
            pouch.AddComponent<SpawnMagOnSocketGrab>().TrySpawningMag();
            GameObject wrist = Make("WristPouch", le, -0.3f, 1.15f, 0.2f);
            wrist.AddComponent<WristPouchManager>().TrySpawningMag();

            GameObject stand = Make("ShopStand", null, 2f, 0f, 2f);
            GameObject shown = Object.Instantiate(_prefab);
            shown.name = "Chainsaw";
            shown.transform.SetParent(stand.transform, false);
        }

        private static HexaHandsBase Arm(Transform rig, Transform chest, Rigidbody chestRb, string side, float sx)
        {
            GameObject collar = Make("Collarbone" + side, chest, 0.1f * sx, 1.4f, 0f);
            Body(collar, 1f, 0f);
            Link(collar, chestRb, true);
            GameObject shoulder = Make(side + "ShoulderPoint", collar.transform, 0.2f * sx, 1.4f, 0f);
            Rigidbody shoulderRb = Body(shoulder, 1.5f, 0f);
            Link(shoulder, collar.GetComponent<Rigidbody>(), true);
            GameObject elbow = Make(side + "ElbowPoint", shoulder.transform, 0.3f * sx, 1.2f, 0.1f);
            Body(elbow, 1f, 0f);
            Link(elbow, shoulderRb, true);

            GameObject hand = Make(sx < 0f ? "Physics LeftHand" : "Physics RightHand", rig, 0.3f * sx, 1.1f, 0.3f);
            Rigidbody handRb = Body(hand, 1f, 0f);
            Box<BoxCollider>(hand, 0.08f, 0.04f, 0.15f);
            hand.AddComponent<HVRHandGrabber>();
            hand.AddComponent<HVRJointHand>();
            hand.AddComponent<PunchForceManager>();
            HexaHandsBase h = hand.AddComponent<HexaHandsBase>();
            h.Shoulder = shoulder.transform;
            h.RigidBody = handRb;
            h.Joint = Link(hand, chestRb, false);
            HVRHexaBodyHands hb = hand.AddComponent<HVRHexaBodyHands>();
            hb.Strength = new PDStrength();
            hb.OneHandedClimbStrength = new PDStrength { MaxForce = 800f };
            hb.TwoHandedClimbStrength = new PDStrength { MaxForce = 1200f };
            hb.StrengthHandler = hand.AddComponent<HVRHandStrengthHandler>();
            hb.StrengthHandler.UpdateStrength(new PDStrength());
            return h;
        }

        // A wrist readout held on its elbow point by a ParentConstraint.
        private static void Bar(Transform rig, string name, Transform elbow, Vector3 offset)
        {
            Vector3 p = elbow.position + elbow.rotation * offset;
            Make(name, rig, p.x, p.y, p.z).AddComponent<ParentConstraint>();
        }

        private static GameObject BuildPrefab()
        {
            var saw = new GameObject("Chainsaw");
            ChainsawManager m = saw.AddComponent<ChainsawManager>();
            saw.AddComponent<Rigidbody>().mass = 4f;
            saw.AddComponent<HVRGrabbable>();
            m.chainsawStartSound = new AudioClip { name = "ChainsawStart" };
            m.chainsawStopSound = new AudioClip { name = "ChainsawStop" };
            m.chainsawIdle = new AudioClip { name = "ChainsawIdle" };
            m.chainsawRevved = new AudioClip { name = "ChainsawRevved" };
            m.audioSourceA = saw.AddComponent<AudioSource>();
            m.audioSourceA.clip = m.chainsawIdle;
            m.audioSourceB = saw.AddComponent<AudioSource>();
            m.audioSourceB.clip = m.chainsawRevved;
            Part(saw.transform, "Body", 0f, 0f, 0f, 0.12f, 0.2f, 0.3f);
            GameObject bar = Part(saw.transform, "bar", 0f, 0f, 0.35f, 0.03f, 0.08f, 0.45f);
            Part(bar.transform, "ChainsawChain", 0f, 0f, 0.35f, 0.04f, 0.1f, 0.47f);
            m.smokeParticleSystem = Make("ExhaustSmoke", saw.transform, 0f, 0.1f, -0.1f).AddComponent<ParticleSystem>();
            GameObject handle = Part(saw.transform, "PullStartHandle", 0.08f, 0.1f, -0.05f, 0.1f, 0.03f, 0.03f);
            handle.AddComponent<HVRGrabbable>();
            handle.AddComponent<Rigidbody>().mass = 0.1f;
            handle.AddComponent<ConfigurableJoint>();
            handle.AddComponent<PullStartHandleManager>();
            Make("CableEndPoint", handle.transform, 0.08f, 0.1f, -0.03f);
            Make("PullStartCable", saw.transform, 0.06f, 0.1f, -0.05f).AddComponent<LineRenderer>();
            Engine.MarkAsset(saw);
            return saw;
        }

        private static GameObject Part(Transform parent, string name, float x, float y, float z, float sx, float sy, float sz)
        {
            GameObject go = Make(name, parent, x, y, z);
            Box<BoxCollider>(go, sx, sy, sz);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal static GameObject NewMag(Transform pouch)
        {
            return Make("Mag", pouch, pouch.position.x, pouch.position.y, pouch.position.z);
        }

        // ---- the game's side of the host's commands ----

        public static HVRController Controller(bool left)
        {
            HVRHexaBodyInputs inputs = Object.FindObjectOfType<HVRHexaBodyInputs>();
            if (inputs == null)
            {
                throw new InvalidOperationException("no player in this scene");
            }
            return left ? inputs.LeftController : inputs.RightController;
        }

        /// <summary>
        /// Holds or lets go of a button: trigger, grip, secondary, joystick, menu or trackpad.
        /// </summary>
        public static void Press(bool left, string button, bool down)
        {
            HVRController c = Controller(left);
            switch (button)
            {
                case "trigger": c.TriggerButtonState.Active = down; break;
                case "grip": c.GripButtonState.Active = down; break;
                case "secondary": c.SecondaryButtonState.Active = down; break;
                case "joystick": c.JoystickButtonState.Active = down; break;
                case "menu": c.MenuButtonState.Active = down; break;
                case "trackpad": c.TrackpadButtonState.Active = down; break;
                default: throw new ArgumentException("unknown button " + button);
            }
        }

        public static void Grab(bool left, bool on)
        {
            Controller(left);
            GameObject hand = GameObject.Find(left ? "Physics LeftHand" : "Physics RightHand");
            hand.GetComponent<HVRHandGrabber>().IsGrabbing = on;
        }

        /// <summary>
        /// An enemy standing at the point, with pelvis and upper chest bodies.
        /// </summary>
        public static StickHealth AddEnemy(string name, Vector3 at)
        {
            GameObject root = Make(name, null, at.x, at.y, at.z);
            StickHealth e = root.AddComponent<StickHealth>();
            e.pelvisGo = Make("Pelvis", root.transform, at.x, at.y + 0.9f, at.z);
            Body(e.pelvisGo, 10f, 5f);
            Box<CapsuleCollider>(e.pelvisGo, 0.15f, 0.4f, 0f);
            e.upperChest = Make("UpperChest", root.transform, at.x, at.y + 1.3f, at.z);
            Body(e.upperChest, 10f, 5f);
            Box<BoxCollider>(e.upperChest, 0.35f, 0.3f, 0.2f);
            return e;
        }

        public static BoxCollider AddWall(Vector3 centre)
        {
            return Box<BoxCollider>(Make("Wall", null, centre.x, centre.y, centre.z), 4f, 4f, 0.2f);
        }

        /// <summary>
        /// The game deals damage through one of its hit methods: bullet, bite, zombie or melee.
        /// </summary>
        public static void Hit(string kind, float damage)
        {
            PlayerHealthManager hm = Object.FindObjectOfType<PlayerHealthManager>();
            if (hm == null)
            {
                throw new InvalidOperationException("no player in this scene");
            }
            switch (kind)
            {
                case "bullet": hm.HitByBullet(damage); break;
                case "bite": hm.BittenByZombie(damage); break;
                case "zombie": hm.HitByZombie(damage); break;
                case "melee": hm.HitDetected(damage); break;
                default: throw new ArgumentException("unknown hit " + kind);
            }
        }

        public static void Respawn()
        {
            foreach (PlayerJointsBugResolver r in Object.FindObjectsOfType<PlayerJointsBugResolver>())
            {
                r.ForceEnableJoints();
            }
        }

        public static void SpawnMags()
        {
            foreach (SpawnMagOnSocketGrab p in Object.FindObjectsOfType<SpawnMagOnSocketGrab>())
            {
                p.TrySpawningMag();
            }
            foreach (WristPouchManager p in Object.FindObjectsOfType<WristPouchManager>())
            {
                p.TrySpawningMag();
            }
        }
    }
}
