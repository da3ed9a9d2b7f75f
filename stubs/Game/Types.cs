// Stand-in for the game's own types (the player rig, its hands and controllers, health, pouches,
// enemies and the chainsaw), in the namespaces the mod names, with the members it uses. The game
// cannot be had here; its methods do the plain thing and keep what they were told.
using System.Runtime.CompilerServices;
using Il2CppHurricaneVR.Framework.Core.Player;
using Il2CppHurricaneVR.Framework.Core.ScriptableObjects;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;

namespace Il2Cpp
{
    public class HVRHexaBodyInputs : MonoBehaviour
    {
        public HVRController LeftController;
        public HVRController RightController;
    }

    public class ChainsawManager : MonoBehaviour
    {
        public AudioClip chainsawStartSound, chainsawStopSound, chainsawIdle, chainsawRevved;
        public AudioSource audioSourceA, audioSourceB;
        public ParticleSystem smokeParticleSystem;
        public bool isRunning;
        public bool isRevved;

        public void StartChainsaw()
        {
            isRunning = true;
        }

        public void StopChainsaw()
        {
            isRunning = false;
        }
    }

    public class PullStartHandleManager : MonoBehaviour
    {
    }

    public class PlayerStats : ScriptableObject
    {
        public float health = 100f;
    }

    public class PlayerHealthManager : MonoBehaviour
    {
        public float health = 100f;
        public float startHealth = 100f;
        public float healthBarCurrentValue = 100f;
        public PlayerStats playerStats;

        // Each hit lowers health by its damage; the mod patches all four.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByBullet(float damage)
        {
            Damage(damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BittenByZombie(float damage)
        {
            Damage(damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitByZombie(float damage)
        {
            Damage(damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitDetected(float damage)
        {
            Damage(damage);
        }

        private void Damage(float damage)
        {
            health = Mathf.Max(0f, health - damage);
            healthBarCurrentValue = health;
        }
    }

    public class PlayerBodyIK : MonoBehaviour
    {
        public float pelvisOffsetFromCamera = 0.75f;
        public float cameraToUpperChestDistance = 0.3f;
        public float cameraToPelvisDistance = 0.7f;
        public AnimationCurve pelvisHeightFromBumperCurve = new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(1f, 1f));
        public AnimationCurve middleChestHeightFromPelvisCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 0.3f));
    }

    public class HVRHexaBodyHands : MonoBehaviour
    {
        public PDStrength Strength, OneHandedClimbStrength, TwoHandedClimbStrength;
        public HVRHandStrengthHandler StrengthHandler;
    }

    public class PunchForceManager : MonoBehaviour
    {
        public float forceMultiplier = 1f;
    }

    public class SpawnMagOnSocketGrab : MonoBehaviour
    {
        public GameObject currentlySpawnedMag;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawningMag()
        {
            currentlySpawnedMag = Level.NewMag(transform);
        }
    }

    public class WristPouchManager : MonoBehaviour
    {
        public GameObject currentlySpawnedAmmo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawningMag()
        {
            currentlySpawnedAmmo = Level.NewMag(transform);
        }
    }

    public class PlayerJointsBugResolver : MonoBehaviour
    {
        public int timesEnabled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceEnableJoints()
        {
            timesEnabled++;
        }
    }
}

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
        public bool isDead;
        public GameObject upperChest;
        public GameObject pelvisGo;
        public bool unbalanced;
        public int staggers;

        public void ForceUnbalance(bool value)
        {
            unbalanced = value;
        }

        public void StartStaggering()
        {
            staggers++;
        }
    }
}

namespace Il2CppHexabodyVR.PlayerController
{
    public class HexaHandsBase : MonoBehaviour
    {
        public Transform Shoulder;
        public ConfigurableJoint Joint;
        public Rigidbody RigidBody;
        public float DistanceThreshold = 0.3f;
        public float DownDistanceThreshold = 0.2f;
        public float StuckForce = 500f;
        public float DownMaxAllowedForce = 800f;
    }

    public class HexaBodyPlayer4 : MonoBehaviour
    {
        public Rigidbody LocoBall, Knee, Head, Pelvis;
        public SphereCollider LocoCollider;
        public Collider FenderCollider, KneeCollider, ChestCollider, NeckCollider, PelvisCollider;
        public Transform Camera, LeftController, RightController;
        public HexaHandsBase LeftHand, RightHand;
        public ConfigurableJoint JointLegTorso, JointLegBall, JointHead;
        public Joint _leftArmJoint, _rightArmJoint;
        public JointDrive _legYDrive = new JointDrive { positionSpring = 40000f, positionDamper = 2000f, maximumForce = 20000f };
        public float CameraHeight = 1.6f;
        public float EyeHeight = 1.6f;
        public float PlayerWaistHeight = 0.95f;
        public float BumperOffset = 0.1f;
        public float TipToesOffset = 0.05f;
        public float CameraCeilingOffset = 0.1f;
        public float PelvisMaxOffset = 0.2f;
        public float DefaultArmLength = 0.65f;
        public float ArmLength = 0.65f;
        public float GroundedRayLength = 0.2f;
        public float AirCrouchMaxHeight = 0.5f;
        public float FloorOffsetAdjustment = 0.02f;
        public float MinCameraHeight = 0.5f;
        public float CameraMoveThreshold = 0.05f;
        public float WalkSpeed = 2f;
        public float RunSpeed = 4f;
        public float CalibratedHeight = 1.75f;
        public float _originalLocoRadius = 0.15f;
        public float _originalBumperRadius = 0.2f;
        public float _ballMass, _kneeMass, _headMass, _pelvisMass;

        public float CombinedMass => _ballMass + _kneeMass + _headMass + _pelvisMass;

        public void CalibrateHeight(float height)
        {
            CalibratedHeight = height;
        }

        public void SetArmLength(float length)
        {
            ArmLength = length;
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType
    {
        Oculus,
        Vive
    }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType = HVRControllerType.Oculus;
        public HVRButtonState TriggerButtonState, GripButtonState, SecondaryButtonState;
        public HVRButtonState JoystickButtonState, TrackpadButtonState, MenuButtonState;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public bool IsGrabbing;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Player
{
    public class HVRJointHand : MonoBehaviour
    {
        public float ArmLength = 0.7f;
        public float MaxTargetDistance = 0.8f;
    }

    public class HVRHandStrengthHandler : MonoBehaviour
    {
        public PDStrength CurrentStrength;
        public float JointMaxForce, JointMaxTorque;

        // The handler drives the hand joint with the strength it is given.
        public void UpdateStrength(PDStrength strength)
        {
            CurrentStrength = strength;
            JointMaxForce = strength.MaxForce;
            JointMaxTorque = strength.MaxTorque;
        }
    }
}

namespace Il2CppHurricaneVR.Framework.Core.ScriptableObjects
{
    public class PDStrength : ScriptableObject
    {
        public float MaxForce = 500f;
        public float MaxTorque = 50f;
    }
}
