using System;
using System.Collections.Generic;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core.Player;
using MelonLoader;
using UnityEngine;

namespace PochitaTrueForm
{
    /// <summary>
    /// Scales the whole player rig (HexaBodyPlayer4) when a level loads:
    /// limb proportions, physics thresholds, speeds, reach.
    ///
    /// Everything — including the whole arm hierarchy — sits under the rig,
    /// so one pivot scale moves it all as a unit, and attachments are
    /// translated outward instead of being blown up in place.
    /// </summary>
    public class HeightCore
    {
        internal static MelonLogger.Instance Logger;

        private static MelonPreferences_Category _cat;
        private static MelonPreferences_Entry<bool> _enabled;
        private static MelonPreferences_Entry<float> _scale;
        private static MelonPreferences_Entry<bool> _scaleSpeed;
        private static MelonPreferences_Entry<float> _applyDelay;

        internal static HexaBodyPlayer4 Body;

        /// <summary>
        /// This is the total size factor the rig is at, where 1 means unscaled.
        /// </summary>
        internal static float Current = 1f;

        // Per-joint original (unscaled) anchors, keyed by the joint's
        // native pointer.
        internal static readonly Dictionary<IntPtr, (Vector3 anchor, Vector3 connectedAnchor)> OrigAnchors
            = new Dictionary<IntPtr, (Vector3, Vector3)>();

        // Original interpolation / solver state per rigidbody, keyed by ptr.
        private static readonly Dictionary<IntPtr, (RigidbodyInterpolation interp, int iters, int vIters)>
            OrigRb = new Dictionary<IntPtr, (RigidbodyInterpolation, int, int)>();

        public static void Init(MelonLogger.Instance logger)
        {
            Logger = logger;
            Instance = new HeightCore();
            _cat = MelonPreferences.CreateCategory("PochitaHeight", "Pochita Height");
            _enabled = _cat.CreateEntry("Enabled", true, "Enabled",
                "Scale the player when a level loads");
            _scale = _cat.CreateEntry("Scale", 2.0f, "Scale",
                "Player size multiplier (2 = twice as big)");
            _scaleSpeed = _cat.CreateEntry("ScaleWalkSpeed", true, "Scale walk speed",
                "Walk/run speed grows with size");
            _applyDelay = _cat.CreateEntry("ApplyDelay", 1.0f, "Apply delay",
                "Seconds to wait after a level loads before scaling");
            // The extra entries are created in the same category before saving, so the file holds
            // them all.
            Extras.CreateEntries(_cat);
            _cat.SaveToFile(false);
        }

        /// <summary>
        /// The per-frame work: the diagnostics, the body watchdog and the wrist bars while big.
        /// </summary>
        internal void OnFrame()
        {
            LogArmDiag();
            WatchBody();
            Extras.FollowBars();
        }

        private float _diagTimer;
        private float _badTime;
        private float _cooldown;

        private void LogArmDiag()
        {
            // Cheap reads, reported only every 3 s so the log stays readable.
            static string Side(HexaHandsBase h, Transform ctrl)
            {
                if (h == null || ctrl == null) return "-";
                Vector3 s = h.transform.position;
                float reach = Vector3.Distance(s, ctrl.position);
                float sh = h.Shoulder != null ? Vector3.Distance(s, h.Shoulder.position) : -1f;
                float cs = h.Shoulder != null ? Vector3.Distance(ctrl.position, h.Shoulder.position) : -1f;
                var j = h.Joint;
                string tgt = j != null ? j.targetPosition.magnitude.ToString("F2") : "?";
                return $"hand-ctrl={reach:F2} hand-shoulder={sh:F2} ctrl-shoulder={cs:F2} target={tgt}";
            }

            // Unscaled time keeps the 3 s interval on wall-clock time, whatever the game's time
            // scale.
            _diagTimer += Time.unscaledDeltaTime;
            if (_diagTimer < 3f) return;
            _diagTimer = 0f;
            var b = Body;
            if (b == null || !b) return;
            try
            {
                string cam = "-";
                if (b.Camera != null && b.LocoBall != null && b.LocoCollider != null)
                {
                    // The floor is taken as the bottom of the loco ball in world units. A ball at
                    // y 0.3 with radius 0.15 and y scale 2 puts the floor at 0.0.
                    float floor = b.LocoBall.position.y - b.LocoCollider.radius
                                  * b.LocoCollider.transform.lossyScale.y;
                    float camH = b.Camera.position.y - floor;
                    cam = $"cam={camH:F2} hexaCamH={b.CameraHeight:F2} eye={b.EyeHeight:F2}";
                }
                Logger.Msg($"[diag x{Current}] {cam} | L: {Side(b.LeftHand, b.LeftController)} | R: {Side(b.RightHand, b.RightController)}");
                LogArmJointStretch(b);
            }
            catch (Exception e)
            {
                Logger.Warning("diag: " + e.Message);
                _diagTimer = -1000f;          // stop trying after a failure
            }
        }

        /// <summary>
        /// Reports, for every arm joint under the body, how far its two anchors
        /// have drifted apart in world space.  A bone joint (shoulder, elbow,
        /// collarbone) is a point constraint, so healthy values sit near zero.
        /// </summary>
        private void LogArmJointStretch(HexaBodyPlayer4 b)
        {
            // The search starts from the rig parent, the same root that Rescale scales. Only
            // active joints are reported here.
            var parent = b.transform.parent != null ? b.transform.parent : b.transform;
            var sb = new System.Text.StringBuilder();
            foreach (var j in parent.GetComponentsInChildren<ConfigurableJoint>(false))
            {
                if (j == null) continue;
                string n = j.gameObject.name;
                if (!(n.Contains("Shoulder") || n.Contains("Elbow") || n.Contains("Collarbone"))) continue;

                // The live anchors are read, since they are the ones the physics engine holds
                // together.
                Vector3 aWorld = j.transform.TransformPoint(j.anchor);
                Vector3 bWorld = j.connectedBody != null
                    ? j.connectedBody.transform.TransformPoint(j.connectedAnchor)
                    : j.connectedAnchor;
                float stretch = Vector3.Distance(aWorld, bWorld);
                string otherName = j.connectedBody != null ? j.connectedBody.name : "world";
                sb.Append($"{n}->{otherName}={stretch:F3} ");
            }
            if (sb.Length > 0) Logger.Msg($"[stretch x{Current}] " + sb);
        }

        // The cached player, looked up again once it has been destroyed.
        internal static HexaBodyPlayer4 FindBody()
        {
            // The null check comes first. WasCollected catches a freed native object, and the
            // Unity bool test catches a destroyed one. If neither is the case, the cached player
            // is returned. Otherwise a new search runs, which returns null when no player exists.
            if (Body != null && !Body.WasCollected && Body) return Body;
            Body = UnityEngine.Object.FindObjectOfType<HexaBodyPlayer4>();
            return Body;
        }

        /// <summary>
        /// Applies <paramref name="target"/> size to the body right now.
        /// Safe to call while a level is loaded; a no-op if the target equals
        /// the size the rig is already at.
        /// </summary>
        internal static void SetScale(HexaBodyPlayer4 body, float target)
        {
            // Sizes at or below 0.01 are ignored, which rules out zero and negative scales.
            if (target <= 0.01f) return;
            // r is relative to the size the rig is already at, because every step of Rescale
            // multiplies live values. For example, going from x2 to x3 gives r = 1.5, and from x2
            // back to x1 gives r = 0.5.
            float r = target / Current;
            if (Mathf.Approximately(r, 1f)) return;
            float prev = Current;
            try
            {
                // Current is set before Rescale runs, because SmoothBody, CaptureBodyPose and the
                // log lines read it and must see the new size.
                Current = target;          // read by anything that lands mid-rescale
                Instance.Rescale(body, r);
                Logger.Msg($"Player scale set to x{target}");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to scale player: " + e);
                // Nothing partial: restore the factor only if the rig is still
                // at the size we started from, otherwise the next apply would
                // scale an already-scaled rig.
                var t = body != null && body.transform.parent != null ? body.transform.parent : body?.transform;
                // Current reverts to the previous factor only if the root's y scale still equals
                // that factor. Otherwise the rig is taken as already resized, and Current keeps
                // the target so the next ratio is computed from the size the rig is really at.
                if (t == null || Mathf.Approximately(t.localScale.y, prev)) Current = prev;
            }
        }

        internal static HeightCore Instance;

        private void Rescale(HexaBodyPlayer4 body, float r)
        {
            // The arms are hierarchy descendants, so one pivot scale moves the
            // entire arm chain as a unit and keeps every attachment together.
            Transform root = body.transform.parent != null ? body.transform.parent : body.transform;

            // Armor bars ride the wrist with live local offsets; capture them
            // around the pivot scale (child-local positions are in parent units).
            try { Extras.BeforeScale(root, Mathf.Approximately(Current / r, 1f)); }
            catch (Exception e) { Logger.Warning("Wrist bars (before): " + e.Message); }

            // ---- 1. Scale the whole rig -------------------------------------
            // Pivot off the floor under the locomotion ball so the feet stay put.
            Vector3 pivot = body.transform.position;
            if (body.LocoBall != null)
            {
                pivot = body.LocoBall.position;
                if (body.LocoCollider != null)
                    pivot.y -= body.LocoCollider.radius * body.LocoCollider.transform.lossyScale.y;
            }
            // The root's offset from the floor pivot is scaled, so the feet stay on the floor. A
            // root 0.5 above the pivot at r = 2 ends 1.0 above it.
            root.position = pivot + (root.position - pivot) * r;
            // This multiplies onto whatever scale the root already has, which is why Current holds
            // the total size and r only the step.
            root.localScale = root.localScale * r;

            // ---- 2. Scale the body's own dimension parameters ----------------
            body.EyeHeight               *= r;
            body.PlayerWaistHeight       *= r;
            body.BumperOffset            *= r;
            body.TipToesOffset           *= r;
            body.CameraCeilingOffset     *= r;
            body.PelvisMaxOffset         *= r;
            body.DefaultArmLength        *= r;
            body.GroundedRayLength       *= r;
            body.AirCrouchMaxHeight      *= r;
            body.FloorOffsetAdjustment   *= r;
            body.MinCameraHeight         *= r;
            body.CameraMoveThreshold     *= r;
            // The setting is read at each rescale, so only steps taken while it is on change the
            // speeds.
            if (_scaleSpeed.Value) { body.WalkSpeed *= r; body.RunSpeed *= r; }

            // ---- 3. Bake the scale into the colliders themselves ------------
            // See BakeHexaColliders.
            BakeHexaColliders(root, body, r);
            // Transform changes are pushed to the physics engine now, so the joint and collider
            // work below sees the moved and rescaled rig.
            Physics.SyncTransforms();

            // ---- 4. Surgical joint anchor scaling ----------------------------
            // Joints owned by the player controller keep their anchors; every
            // other joint records its original anchors once and gets them
            // multiplied by r.
            var skipped = HexaOwnedJoints(body);
            int changed = 0;
            foreach (var joint in root.GetComponentsInChildren<Joint>(true))
            {
                if (joint == null) continue;
                Vector3 pre = joint.anchor, preConn = joint.connectedAnchor;
                if (skipped.Contains(joint.Pointer))
                {
                    // Surgical: put back pre-scale anchors.
                    joint.anchor = pre;
                    // When auto-configure is on, the engine computes the connected anchor itself,
                    // so it is not written.
                    if (!joint.autoConfigureConnectedAnchor) joint.connectedAnchor = preConn;
                    continue;
                }
                // Record once per rig object, keyed by pointer.
                if (!OrigAnchors.ContainsKey(joint.Pointer))
                    OrigAnchors[joint.Pointer] = (pre, preConn);
                // Auto-configure is switched off so the engine does not recompute the connected
                // anchor and overwrite the scaled value.
                joint.autoConfigureConnectedAnchor = false;
                joint.anchor = pre * r;
                // With no connected body, the connected anchor is a fixed world point, so it is
                // left as it is.
                if (joint.connectedBody != null) joint.connectedAnchor = preConn * r;
                changed++;
            }
            Logger.Msg($"Scaled anchors of {changed} ragdoll joints");

            // ---- 5. Scale arm reach components directly ----------------------
            // Scale the components that define reach: ArmLength,
            // MaxTargetDistance, DistanceThreshold, DownDistanceThreshold.
            ScaleArms(root, body, r);

            // Body IK rig: scale its distance parameters and curves by the
            // same factor.  PlayerBodyIK components are hierarchy descendants.
            ScaleBodyIK(root, r);
            // Everything not owned by the player controller.
            ScaleRagdollJoints(root, body, r);

            // The smoothing and the rest pose run after every joint, arm and IK change, so the
            // captured pose is the scaled layout.
            SmoothBody(root);
            CaptureBodyPose(root);

            // Waist pouch magazines are baked into the body model with fixed
            // positions and only stick to the rig in the intro cinematic.
            try { Extras.FixPouchMags(root); } catch (Exception e) { Logger.Warning("Pouch mags: " + e.Message); }

            // Each extra has its own try block, so one failure neither skips the others nor aborts
            // the rescale.
            try { Extras.ApplyMass(body, Logger); } catch (Exception e) { Logger.Warning("Weight: " + e.Message); }
            try { Extras.ApplyStrength(root, Logger); } catch (Exception e) { Logger.Warning("Strength: " + e.Message); }
            try { Extras.AfterScale(Logger); } catch (Exception e) { Logger.Warning("Wrist bars: " + e.Message); }
            // The rig's internal proportions just changed, so its own recorded
            // eye/shoulder distances are stale.  Recompute them so anything
            // that reads the body state sees the new proportions instead of
            // the pre-scale ones.
            body.CalibrateHeight(body.CalibratedHeight);
            body.SetArmLength(body.DefaultArmLength);
            // The moved bodies are stopped so the rescale leaves no leftover momentum. Kinematic
            // bodies are skipped.
            foreach (var b in root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (b == null || b.isKinematic) continue;
                b.linearVelocity = Vector3.zero;
                b.angularVelocity = Vector3.zero;
            }
        }

        // ---- surgical helpers -------------------------------------------------

        /// <summary>
        /// Bakes the rig's scale into the player controller's own colliders.
        ///
        /// Each collider's transform gets its local scale divided by r, so it
        /// keeps its world scale; its child attachment points get r× their
        /// local offset and scale, the collider geometry (radius, height,
        /// size, centre) gets r×, and every owned joint anchored on that
        /// transform or connected to its rigidbody gets r× anchors.
        /// </summary>
        private void BakeHexaColliders(Transform rig, HexaBodyPlayer4 body, float r)
        {
            Collider[] set =
            {
                body.LocoCollider, body.FenderCollider, body.KneeCollider,
                body.ChestCollider, body.NeckCollider,  body.PelvisCollider
            };
            var done = new HashSet<IntPtr>();
            var joints = rig.GetComponentsInChildren<Joint>(true);
            var owned = HexaOwnedJoints(body);
            var log = "";
            foreach (var c in set)
            {
                if (c == null) continue;
                // The rig scale is undone on this transform, so its world scale stays as before
                // and the growth is moved into its child offsets, the collider geometry and the
                // joint anchors instead.
                var t = c.transform;
                // Several of these colliders can share one transform. Without this check that
                // transform would be divided by r twice and its children and anchors multiplied
                // twice.
                if (!done.Add(t.Pointer)) continue;
                log += t.name + " ";

                // 1. Undo the rig scale on the collider's own transform.
                t.localScale = t.localScale / r;

                // 2. Child attachment points.
                for (int i = 0; i < t.childCount; i++)
                {
                    var ch = t.GetChild(i);
                    // Child positions are in this transform's units, which no longer grow.
                    // Multiplying by r moves them out with the rig: 0.1 at r = 2 becomes 0.2.
                    ch.localPosition = ch.localPosition * r;
                    ch.localScale = ch.localScale * r;
                }

                // 3. The collider geometry itself.
                foreach (var col in t.GetComponents<Collider>())
                {
                    // The geometry grows by r in place of the transform. A sphere of radius 0.2 at
                    // r = 2 becomes 0.4 in world units.
                    var sc = col.TryCast<SphereCollider>();
                    if (sc != null) { sc.radius *= r; sc.center *= r; continue; }
                    var cc = col.TryCast<CapsuleCollider>();
                    if (cc != null) { cc.radius *= r; cc.height *= r; cc.center *= r; continue; }
                    var bc = col.TryCast<BoxCollider>();
                    if (bc != null) { bc.size *= r; bc.center *= r; continue; }
                }

                // 4. Any owned joint riding this collider. Every other joint gets its anchors
                // multiplied once in Rescale's step 4, which records its originals first.
                var rb = t.GetComponent<Rigidbody>();
                foreach (var j in joints)
                {
                    if (j == null || !owned.Contains(j.Pointer)) continue;
                    // An anchor is in the local space of its own transform, which now keeps its
                    // world scale, so it is multiplied to keep its world position in step with the
                    // rig.
                    if (j.transform.Pointer == t.Pointer) j.anchor = j.anchor * r;
                    if (rb != null && j.connectedBody != null)
                        if (j.connectedBody.Pointer == rb.Pointer && !j.autoConfigureConnectedAnchor)
                            j.connectedAnchor = j.connectedAnchor * r;
                }
            }
            // Loco facts the controller measured off the unscaled rig.
            body._originalLocoRadius *= r;
            body._originalBumperRadius *= r;

            Logger.Msg("Baked scale into colliders: " + log);
        }

        private void ScaleArms(Transform rig, HexaBodyPlayer4 body, float r)
        {
            int count = 0;

            // 1. HVRJointHand — the arm reach controller.
            foreach (var hand in rig.GetComponentsInChildren<HVRJointHand>(true))
            {
                if (hand == null) continue;
                hand.ArmLength *= r;
                hand.MaxTargetDistance *= r;
                count++;
            }

            // 2. HexaHandsBase
            var hands = new List<HexaHandsBase>();
            foreach (var h in rig.GetComponentsInChildren<HexaHandsBase>(true))
                if (h != null) hands.Add(h);
            // The controller's hands are added if the search under the rig did not find them. The
            // pointer check keeps any hand from being scaled twice.
            if (body.LeftHand != null && !hands.Exists(x => x.Pointer == body.LeftHand.Pointer)) hands.Add(body.LeftHand);
            if (body.RightHand != null && !hands.Exists(x => x.Pointer == body.RightHand.Pointer)) hands.Add(body.RightHand);
            foreach (var hand in hands)
            {
                hand.DistanceThreshold       *= r;
                hand.DownDistanceThreshold   *= r;
                // Forces grow linearly with size, like the distances.
                hand.StuckForce              *= r;
                hand.DownMaxAllowedForce     *= r;
                count++;
            }

            Logger.Msg($"Scaled {count} hand components");
        }

        /// <summary>
        /// Records each visible body bone's original interpolation and solver
        /// iterations once, keyed by pointer.  While the player is scaled the
        /// solver iterations are doubled; at size 1 the original values are
        /// restored.  The hands get their original interpolation back.
        /// </summary>
        private void SmoothBody(Transform rig)
        {
            bool scaled = !Mathf.Approximately(Current, 1f);
            int n = 0;
            foreach (var rb in rig.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null || !UnderVisibleBody(rb.transform)) continue;
                // Originals are recorded only once, so the doubling below always starts from the
                // unscaled values and never compounds. For example, 6 iterations become 12 at any
                // size other than 1, and go back to 6 at size 1.
                if (!OrigRb.ContainsKey(rb.Pointer))
                    OrigRb[rb.Pointer] = (rb.interpolation, rb.solverIterations, rb.solverVelocityIterations);
                var orig = OrigRb[rb.Pointer];
                if (scaled)
                {
                    // Tighter solver at size.
                    rb.solverIterations = orig.iters * 2;
                    rb.solverVelocityIterations = orig.vIters * 2;
                }
                else
                {
                    // Interpolation is restored only at size 1. While the player is scaled, the
                    // interpolation of these bones is not written here.
                    rb.interpolation = orig.interp;
                    rb.solverIterations = orig.iters;
                    rb.solverVelocityIterations = orig.vIters;
                }
                n++;
            }
            // Hands (body.LeftHand / RightHand) carry their own hand rigidbodies
            // that aren't under PhysicalUpperbody.
            var b = Body;
            if (b != null)
            {
                foreach (var h in new[] { b.LeftHand, b.RightHand })
                {
                    if (h == null || h.RigidBody == null) continue;
                    var rb = h.RigidBody;
                    if (!OrigRb.ContainsKey(rb.Pointer))
                        OrigRb[rb.Pointer] = (rb.interpolation, rb.solverIterations, rb.solverVelocityIterations);
                    // The hands always get their recorded interpolation back, whatever the size.
                    rb.interpolation = OrigRb[rb.Pointer].interp;
                }
            }

            Logger.Msg($"Smoothed {n} body bones + hands (interpolate=False, iterations x{(scaled ? 2 : 1)})");

            LogPhysicsSummary(rig);
        }

        /// <summary>
        /// Logs live physics facts for the rig's key bodies.
        /// </summary>
        private void LogPhysicsSummary(Transform rig)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                void Rb(string label, Rigidbody rb)
                {
                    if (rb == null) { sb.Append($"{label}=null "); return; }
                    sb.Append($"{label}[{rb.interpolation},kin={rb.isKinematic},m={rb.mass:F1},it={rb.solverIterations}] ");
                }
                sb.Append($"fixedDt={Time.fixedDeltaTime:F4} ");
                var b = Body;
                if (b != null)
                {
                    Rb("pelvis", b.Pelvis);
                    Rb("head", b.Head);
                    Rb("knee", b.Knee);
                    Rb("loco", b.LocoBall);
                    if (b.LeftHand != null) Rb("handL", b.LeftHand.RigidBody);
                    if (b.RightHand != null) Rb("handR", b.RightHand.RigidBody);
                }
                // limb bones directly, for comparison with the above
                foreach (var rb in rig.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null) continue;
                    string nm = rb.name;
                    if (nm == "PlayerUpperChest" || nm == "CollarboneR" || nm == "RShoulderPoint"
                        || nm == "RElbowPoint" || nm == "Chest" || nm == "PlayerPelvis")
                        Rb(nm, rb);
                }
                Logger.Msg("[physics] " + sb);
            }
            catch (Exception e) { Logger.Warning("physics summary: " + e.Message); }
        }

        /// <summary>
        /// This is one bone's local pose, captured after a rescale and restored by ResetBodyPose.
        /// </summary>
        private struct BonePose
        {
            public Rigidbody rb;
            public Transform t;
            public Vector3 lp;
            public Quaternion lr;
        }

        private static readonly List<BonePose> RestPose = new List<BonePose>();
        private static readonly List<ConfigurableJoint> LockedArmJoints = new List<ConfigurableJoint>();

        /// <summary>True if <paramref name="t"/> is the visible body or a
        /// descendant — the "PhysicalUpperbody" branch.</summary>
        private static bool UnderVisibleBody(Transform t)
        {
            // This walks up to the scene root and matches the name exactly.
            for (var u = t; u != null; u = u.parent)
                if (u.name == "PhysicalUpperbody") return true;
            return false;
        }

        private void CaptureBodyPose(Transform rig)
        {
            // The lists are rebuilt on every rescale. At size 1 they stay empty, which turns off
            // the watchdog and makes a pose reset do nothing.
            RestPose.Clear();
            LockedArmJoints.Clear();
            if (Mathf.Approximately(Current, 1f)) return;

            foreach (var rb in rig.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null && UnderVisibleBody(rb.transform))
                    RestPose.Add(new BonePose
                    {
                        rb = rb,
                        t = rb.transform,
                        lp = rb.transform.localPosition,
                        lr = rb.transform.localRotation
                    });

            foreach (var j in rig.GetComponentsInChildren<ConfigurableJoint>(true))
            {
                if (j == null || !UnderVisibleBody(j.transform)) continue;
                string n = j.gameObject.name;
                if (!(n.Contains("Shoulder") || n.Contains("Elbow") || n.Contains("Collarbone"))) continue;
                // Only joints with locked x motion are watched, since these are the ones expected
                // to keep their anchors together.
                if (j.xMotion == ConfigurableJointMotion.Locked) LockedArmJoints.Add(j);
            }
        }

        private float MaxLockedStretch()
        {
            float worst = 0f;
            foreach (var j in LockedArmJoints)
            {
                // Inactive joints are skipped so hidden arms do not count as stretched.
                if (j == null || !j.gameObject.activeInHierarchy) continue;
                // The live anchors are read, as in the stretch diagnostic, so a joint the physics
                // engine holds together reads no stretch.
                Vector3 a = j.transform.TransformPoint(j.anchor);
                // With no connected body, the connected anchor is already a world point.
                Vector3 b = j.connectedBody != null ? j.connectedBody.transform.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                worst = Mathf.Max(worst, Vector3.Distance(a, b));
            }
            return worst;
        }

        private void WatchBody()
        {
            // Watchdog: once the body is meaningfully scaled, if the arm
            // joints pull apart the visible body has snapped — restore it.
            if (Mathf.Approximately(Current, 1f) || LockedArmJoints.Count == 0) return;
            float dt = Time.unscaledDeltaTime;
            // After a reset (1 s) or a respawn repair (2 s), the body is not judged until the
            // cooldown runs out.
            if (_cooldown > 0f) { _cooldown -= dt; return; }

            // The threshold scales with the body size.
            float disjointThr = 0.04f * Current;
            var b = Body;
            // Only judge the body while the pelvis is not moving fast
            // horizontally.
            if (b == null || b.Pelvis == null) return;
            Vector3 vel = b.Pelvis.linearVelocity;
            vel.y = 0f;
            // At x2 this is a horizontal speed of 1.2 m/s. Fast movement clears the count, so
            // stretch caused by motion is not judged.
            if (vel.magnitude > 0.6f * Current) { _badTime = 0f; return; }

            float stretch;
            // If the measurement fails, this frame is skipped without changing the count.
            try { stretch = MaxLockedStretch(); } catch { return; }
            // Time only builds up over an unbroken run of frames above the threshold. One frame
            // under it resets the count to zero.
            _badTime = stretch > disjointThr ? _badTime + dt : 0f;
            // The joints must stay apart for more than 1.5 s in a row before the pose is reset.
            if (_badTime > 1.5f)
                ResetBodyPose($"arm joints pulled apart by {stretch:F2} m");
        }

        /// <summary>
        /// Called after a respawn: re-applies the recorded original anchors,
        /// multiplied by the current scale, to every joint under the rig.
        /// </summary>
        internal void RepairAfterRespawn()
        {
            if (Mathf.Approximately(Current, 1f)) return;
            var b = Body;
            if (b == null) return;
            var rig = b.transform.parent != null ? b.transform.parent : b.transform;
            int n = 0;
            foreach (var j in rig.GetComponentsInChildren<Joint>(true))
            {
                if (j == null) continue;
                if (OrigAnchors.TryGetValue(j.Pointer, out var orig))
                {
                    j.autoConfigureConnectedAnchor = false;
                    // Anchors are rebuilt from the recorded originals times the total size, not
                    // multiplied again, so repeated respawn calls never compound. For example, an
                    // original (0, 0.1, 0) at x2 becomes (0, 0.2, 0). Joints with no record are
                    // left untouched.
                    j.anchor = orig.anchor * Current;
                    if (j.connectedBody != null)
                        j.connectedAnchor = orig.connectedAnchor * Current;
                    n++;
                }
            }
            // This gives the re-anchored body 2 s to settle before the watchdog judges it.
            _cooldown = 2f;
            Logger.Msg($"Respawn: re-applied scaled anchors on {n} joints");
        }

        private void ResetBodyPose(string why)
        {
            // The counters are reset even when no pose is stored, so the watchdog still waits
            // before judging again.
            _badTime = 0f;
            _cooldown = 1f;
            if (RestPose.Count == 0) return;
            foreach (var pose in RestPose)
            {
                if (pose.t == null || pose.rb == null) continue;
                pose.t.localPosition = pose.lp;
                pose.t.localRotation = pose.lr;
                if (!pose.rb.isKinematic) { pose.rb.linearVelocity = Vector3.zero; pose.rb.angularVelocity = Vector3.zero; }
            }
            // The moved bones are synced to physics at once, so the next step starts from the
            // restored pose.
            Physics.SyncTransforms();
            Logger.Msg("Body reset (" + why + ")");
        }

        /// <summary>
        /// Joints the player controller and its rigs are allowed to govern.
        /// They share these anchors with their own colliders/transforms, so
        /// scaling them would desynchronise the two.  Everything else is
        /// ragdoll muscle and can be scaled.
        /// </summary>
        private static HashSet<IntPtr> HexaOwnedJoints(HexaBodyPlayer4 body)
        {
            var set = new HashSet<IntPtr>();
            void Add(Joint j) { if (j != null) set.Add(j.Pointer); }
            Add(body.JointLegTorso); Add(body.JointLegBall); Add(body.JointHead);
            Add(body._leftArmJoint); Add(body._rightArmJoint);
            if (body.LeftHand != null)  Add(body.LeftHand.Joint);
            if (body.RightHand != null) Add(body.RightHand.Joint);
            return set;
        }

        /// <summary>
        /// Scales the ragdoll joints not owned by the player controller:
        /// linear limit, contact and projection distance, the linear drives'
        /// maximum force and the break force grow by the scale factor, while
        /// the angular drives and break torque stay as they are.
        /// </summary>
        private void ScaleRagdollJoints(Transform rig, HexaBodyPlayer4 body, float r)
        {
            var owned = HexaOwnedJoints(body);
            // Angular drives are left unscaled (exponent 0).
            var angularScale = Mathf.Pow(r, 0f);
            int n = 0;
            foreach (var j in rig.GetComponentsInChildren<ConfigurableJoint>(true))
            {
                if (j == null || owned.Contains(j.Pointer)) continue;
                var ll = j.linearLimit;
                ll.limit *= r;
                ll.contactDistance *= r;
                j.linearLimit = ll;
                j.projectionDistance *= r;

                // Linear drives keep their spring and damper, and only their maximum force grows
                // by r.
                j.xDrive = ScaleDrive(j.xDrive, 1f, r);
                j.yDrive = ScaleDrive(j.yDrive, 1f, r);
                j.zDrive = ScaleDrive(j.zDrive, 1f, r);
                j.angularXDrive = ScaleDrive(j.angularXDrive, angularScale, angularScale);
                j.angularYZDrive = ScaleDrive(j.angularYZDrive, angularScale, angularScale);
                j.slerpDrive = ScaleDrive(j.slerpDrive, angularScale, angularScale);
                // Joints with an infinite break force keep it unchanged.
                if (!float.IsInfinity(j.breakForce))  j.breakForce *= r;
                if (!float.IsInfinity(j.breakTorque)) j.breakTorque *= angularScale;
                n++;
            }
            Logger.Msg($"Scaled {n} ragdoll joints");
        }

        private static JointDrive ScaleDrive(JointDrive d, float springDamperScale, float maxScale)
        {
            d.positionSpring  *= springDamperScale;
            d.positionDamper  *= springDamperScale;
            // A maximum force that is infinite or at least 1e30 is treated as unlimited and left
            // as it is.
            if (!float.IsInfinity(d.maximumForce) && d.maximumForce < 1e30f)
                d.maximumForce *= maxScale;
            return d;
        }

        /// <summary>
        /// Scales the stock body IK rig's distance budget and its height curves.
        /// </summary>
        private void ScaleBodyIK(Transform rig, float r)
        {
            foreach (var ik in rig.GetComponentsInChildren<Il2Cpp.PlayerBodyIK>(true))
            {
                if (ik == null) continue;
                ik.pelvisOffsetFromCamera *= r;
                ik.cameraToUpperChestDistance *= r;
                ik.cameraToPelvisDistance *= r;
                ScaleCurve(ik.pelvisHeightFromBumperCurve, r, r);
                // Only the time axis of this curve is stretched. Its values keep their scale.
                ScaleCurve(ik.middleChestHeightFromPelvisCurve, r, 1f);
            }
        }

        private static void ScaleCurve(AnimationCurve curve, float timeScale, float valueScale)
        {
            if (curve == null) return;
            // The keys array is a copy and each Keyframe is a struct, so the changed array must be
            // written back at the end.
            var keys = curve.keys;
            if (keys == null) return;
            // Slopes are value/time, so they scale by valueScale/timeScale.
            float slopeScale = valueScale / timeScale;
            for (int i = 0; i < keys.Length; i++)
            {
                var k = keys[i];
                k.time = k.time * timeScale;
                k.value = k.value * valueScale;
                k.inTangent = k.inTangent * slopeScale;
                k.outTangent = k.outTangent * slopeScale;
                keys[i] = k;
            }
            curve.keys = keys;
        }
    }
}
