// Stand-in for Unity's physics: rigidbodies that move by their velocity in the fixed step (no
// gravity or contacts), kinematic moves, remembered collision ignores, sphere casts against the
// colliders' world bounds, and joints that keep their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        VelocityChange = 2
    }

    public enum RigidbodyInterpolation
    {
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        ContinuousSpeculative = 3
    }

    public enum QueryTriggerInteraction
    {
        Collide = 2
    }

    public enum ConfigurableJointMotion
    {
        Locked,
        Limited,
        Free
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        internal Vector3? movePosition;
        internal Quaternion? moveRotation;

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public void MovePosition(Vector3 p)
        {
            movePosition = p;
        }

        public void MoveRotation(Quaternion r)
        {
            moveRotation = r;
        }

        // The mod only adds velocity changes.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic)
            {
                return;
            }
            // The mode argument is never read. Every call adds the vector straight to the
            // velocity, with no division by mass and no time step. That matches Unity only for
            // ForceMode.VelocityChange; Unity would scale the Force, Acceleration and Impulse
            // modes.
            linearVelocity += force;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // The world bounds of a local box, through the transform's rotation and scale.
        protected Bounds LocalBox(Vector3 center, Vector3 size)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var c = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(c, size)));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => LocalBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        // The capsule runs along its local y axis.
        public override Bounds bounds => LocalBox(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }

    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
    }

    public struct SoftJointLimit
    {
        public float limit;
        public float contactDistance;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = float.PositiveInfinity;
        public float breakTorque = float.PositiveInfinity;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        public Vector3 targetPosition;
        public SoftJointLimit linearLimit;
        public float projectionDistance = 0.1f;
        public JointDrive xDrive, yDrive, zDrive, angularXDrive, angularYZDrive, slerpDrive;
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        internal static readonly HashSet<(IntPtr, IntPtr)> Ignored = new HashSet<(IntPtr, IntPtr)>();

        private static (IntPtr, IntPtr) Pair(Collider a, Collider b)
        {
            return a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                Ignored.Add(Pair(a, b));
            }
            else
            {
                Ignored.Remove(Pair(a, b));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains(Pair(a, b));

        // Transforms are always in step with the bodies here, so there is nothing to push.
        public static void SyncTransforms()
        {
        }

        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.movePosition.HasValue)
                {
                    rb.transform.position = rb.movePosition.Value;
                }
                if (rb.moveRotation.HasValue)
                {
                    rb.transform.rotation = rb.moveRotation.Value;
                }
                rb.movePosition = null;
                rb.moveRotation = null;
                // Only the linear velocity moves a body in this stub: angularVelocity is never
                // applied to the rotation, whereas Unity turns the body by it.
                if (!rb.isKinematic && rb.linearVelocity.sqrMagnitude > 0f)
                {
                    rb.transform.position += rb.linearVelocity * dt;
                    rb.linearVelocity *= Mathf.Clamp01(1f - rb.drag * dt);
                }
            }
        }

        /// <summary>
        /// Sweeps a sphere against every enabled collider's world bounds. As in Unity, a collider
        /// the sphere already overlaps gives distance 0 and point zero.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            // The layerMask and query arguments are ignored here, so colliders on every layer are
            // tested alike. Unity filters hits by the layer mask.
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled)
                {
                    continue;
                }
                Bounds b = c.bounds;
                Vector3 lo = b.min - Vector3.one * radius;
                Vector3 hi = b.max + Vector3.one * radius;
                float enter = 0f, exit = maxDistance;
                bool miss = false;
                for (int k = 0; k < 3 && !miss; k++)
                {
                    float o = k == 0 ? origin.x : (k == 1 ? origin.y : origin.z);
                    float v = k == 0 ? d.x : (k == 1 ? d.y : d.z);
                    float l = k == 0 ? lo.x : (k == 1 ? lo.y : lo.z);
                    float h = k == 0 ? hi.x : (k == 1 ? hi.y : hi.z);
                    if (Mathf.Abs(v) < 1e-8f)
                    {
                        miss = o < l || o > h;
                        continue;
                    }
                    float t1 = (l - o) / v, t2 = (h - o) / v;
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                    miss = enter > exit;
                }
                if (miss)
                {
                    continue;
                }
                Vector3 centre = origin + d * enter;
                Vector3 point = enter <= 0f ? Vector3.zero : Vector3.Min(Vector3.Max(centre, b.min), b.max);
                hits.Add(new RaycastHit { distance = enter, point = point, collider = c });
            }
            return hits.ToArray();
        }
    }
}
