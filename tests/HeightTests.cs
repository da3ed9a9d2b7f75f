/*
 * Tests of the height mod, run through a Host fixture: each test scales the player with
 * HeightCore.SetScale and checks the rig, joints, hands, health, pouches and log against numbers
 * worked out by hand. Every test opens its own Host in a using block, some with preferences text
 * in the mod's section, and looks up scene objects and components by name. Time moves only through
 * Host.Frames, and the watchdog and diagnostics tests count frames against their 1.5 s, 1 s, 2 s
 * and 3 s marks. Settle lines up the arm joints first, so the stretch readings start from zero.
 */
using System.Linq;
using Il2Cpp;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core.Player;
using UnityEngine;
using UnityEngine.Animations;
using Xunit;

namespace PochitaTrueForm.Tests
{
    public class HeightTests
    {
        /// <summary>
        /// Counts log lines, not occurrences: a line that holds the text twice still counts once.
        /// This is how tests check that a message was written exactly once or twice.
        /// </summary>
        private static int Count(string log, string text)
        {
            return log.Split('\n').Count(l => l.Contains(text));
        }

        /// <summary>
        /// Compares each axis to four decimal places, so the traced values in the tests only need
        /// to be right to that precision.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 4);
            Assert.Equal(expected.y, actual.y, 4);
            Assert.Equal(expected.z, actual.z, 4);
        }

        // The physics engine pulls each locked arm joint together on its live anchors; the
        // stand-in has no joint solver, so a scaled arm is settled here, from the chest out.
        private static void Settle()
        {
            // The order runs from each collarbone out to its elbow, so every joint is placed after
            // the joint it hangs from has been placed.
            foreach (string n in new[] { "CollarboneL", "LShoulderPoint", "LElbowPoint", "CollarboneR", "RShoulderPoint", "RElbowPoint" })
            {
                ConfigurableJoint j = Host.Get<ConfigurableJoint>(n);
                // The shift is the connected body's anchor in world space minus this joint's own
                // anchor in world space, so adding it makes the two points meet and the stretch
                // reads 0.000.
                j.transform.position += j.connectedBody.transform.TransformPoint(j.connectedAnchor) - j.transform.TransformPoint(j.anchor);
            }
        }

        // ---- one test per job -------------------------------------------------

        [Fact]
        public void SetScaleGrowsTheRigAboutTheFloorUnderTheLocoBall()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            Transform rig = Host.Go(Level.RigName).transform;
            // The ball stands away from the rig's origin, so the pivot is not the root.
            b.LocoBall.position = new Vector3(0.5f, 0.15f, 0.2f);
            // The rig grows about the point on the floor under the ball. That point keeps x 0.5
            // and z 0.2, and the ball's centre ends up one new radius above it.
            HeightCore.SetScale(b, 1.2f);
            Assert.Equal(1.2f, HeightCore.Current, 4);
            Assert.Equal(1.2f, rig.localScale.y, 4);
            // The floor point (0.5, 0, 0.2) stays: the ball's centre is one baked radius (0.18) above it.
            Near(new Vector3(0.5f, 0.18f, 0.2f), b.LocoBall.position);
            // The radius is baked into the collider (0.15 x 1.2 = 0.18) while its lossy scale
            // stays 1, so the ball is not scaled a second time through the transform.
            Assert.Equal(0.18f, b.LocoCollider.radius, 4);
            Assert.Equal(1f, b.LocoCollider.transform.lossyScale.y, 4);
            // Eye height 1.6 at x1 (see the no-op test) times 1.2 gives 1.92. Walk speed 2 times
            // 1.2 gives 2.4.
            Assert.Equal(1.92f, b.EyeHeight, 4);
            Assert.Equal(2.4f, b.WalkSpeed, 4);
            // Elbow connected anchor -0.2 and linear limit 0.05 grow by 1.2.
            ConfigurableJoint elbow = Host.Get<ConfigurableJoint>("LElbowPoint");
            Assert.Equal(-0.24f, elbow.connectedAnchor.y, 4);
            Assert.Equal(0.06f, elbow.linearLimit.limit, 4);
            Assert.Equal(0.84f, Host.Get<HVRJointHand>("Physics LeftHand").ArmLength, 4);
            Assert.Equal(0.84f, Host.Get<PlayerBodyIK>(Level.RigName).cameraToPelvisDistance, 4);
            // Solver iterations are doubled from 6 to 12, the same values the compounding test
            // checks when going back to x1.
            Assert.Equal(12, Host.Get<Rigidbody>("PlayerUpperChest").solverIterations);
            Assert.Contains("Player scale set to x1.2", h.Log);
        }

        [Fact]
        public void BigBodyTakesStrengthAndMassMultipliersFromSettings()
        {
            using var h = new Host("[PochitaHeight]\nStrengthMultiplier = 3.0\nMassMultiplier = 2.0\n");
            HexaBodyPlayer4 b = HeightCore.FindBody();
            HeightCore.SetScale(b, 1.2f);
            HVRHexaBodyHands hands = Host.Get<HVRHexaBodyHands>("Physics LeftHand");
            // StrengthMultiplier 3 applied to the x1 force of 500 (see the compounding test) gives
            // 1500.
            Assert.Equal(1500f, hands.Strength.MaxForce, 2);
            Assert.Equal(150f, hands.Strength.MaxTorque, 2);
            Assert.Equal(2400f, hands.OneHandedClimbStrength.MaxForce, 2);
            // The handler has taken the raised current strength over.
            Assert.Equal(1500f, hands.StrengthHandler.JointMaxForce, 2);
            Assert.Equal(3f, Host.Get<PunchForceManager>("Physics RightHand").forceMultiplier, 4);
            // MassMultiplier 2 applied to the x1 pelvis mass of 10 gives 20.
            Assert.Equal(20f, b.Pelvis.mass, 4);
            Assert.Equal(56f, b.CombinedMass, 3);
            Assert.Equal(4000f, b.JointLegTorso.yDrive.positionSpring, 2);
            // An uncapped drive stays uncapped.
            Assert.Equal(float.MaxValue, b.JointLegTorso.slerpDrive.maximumForce);
            Assert.Equal(80000f, b._legYDrive.positionSpring, 1);
        }

        [Fact]
        public void EachHitDealsATenthOfItsDamageWhileBig()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            PlayerHealthManager hm = Host.Get<PlayerHealthManager>(Level.RigName);
            // At x1.2 each hit takes a tenth of its damage from 100: 40 costs 4 (96), 20 costs 2
            // (94), 10 costs 1 (93) and 30 costs 3 (90). The kind of hit makes no difference.
            Level.Hit("bullet", 40f);
            Assert.Equal(96f, hm.health, 3);
            Level.Hit("bite", 20f);
            Assert.Equal(94f, hm.health, 3);
            Level.Hit("zombie", 10f);
            Assert.Equal(93f, hm.health, 3);
            Level.Hit("melee", 30f);
            Assert.Equal(90f, hm.health, 3);
        }

        [Fact]
        public void PouchMagsKeepTheirNormalSizeWhileBig()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            SpawnMagOnSocketGrab hip = Host.Get<SpawnMagOnSocketGrab>("HipPouch");
            WristPouchManager wrist = Host.Get<WristPouchManager>("WristPouch");
            // The mags are checked both as spawned before the resize and as spawned again after
            // Level.SpawnMags. Both keep a world scale of 1 inside the x1.2 rig.
            Assert.Equal(1f, hip.currentlySpawnedMag.transform.lossyScale.y, 4);
            Assert.Equal(1f, wrist.currentlySpawnedAmmo.transform.lossyScale.y, 4);
            Level.SpawnMags();
            Assert.Equal(1f, hip.currentlySpawnedMag.transform.lossyScale.y, 4);
            Assert.Equal(1f, wrist.currentlySpawnedAmmo.transform.lossyScale.y, 4);
        }

        [Fact]
        public void WristBarsFollowTheElbowWithScaledOffsetsEachFrame()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            Transform bar = Host.Go("HealthBar").transform;
            // While the player is big, the bar's own ParentConstraint is off, and the mod places
            // the bar each frame instead.
            Assert.False(bar.GetComponent<ParentConstraint>().enabled);
            Transform elbow = Host.Go("LElbowPoint").transform;
            elbow.SetPositionAndRotation(new Vector3(0f, 2f, 0f), Quaternion.Euler(0f, 90f, 0f));
            Host.Go("RElbowPoint").transform.position = Vector3.one;
            // The bar is placed during the frame, so its position is only read after one frame has
            // run.
            Host.Frames(1);
            // The offset (0.0549, -1.6601, 0.4434) x 1.2, turned 90 degrees about y: (z, y, -x).
            Near(new Vector3(0.532082f, 0.007853f, -0.06585f), bar.position);
            // The bar's own -90 degree yaw cancels the elbow's 90.
            Assert.True(Quaternion.Angle(Quaternion.identity, bar.rotation) < 0.01f);
            // The mission readout rides the right elbow: (0.1318, 0.0115, 0.0344) x 1.2.
            Near(new Vector3(1.158153f, 1.013773f, 1.041281f), Host.Go("MissionProgressCanvas").transform.position);
        }

        [Fact]
        public void WatchdogRestoresTheRestPoseAfterArmJointsStayApart()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            Transform elbow = Host.Go("LElbowPoint").transform;
            Vector3 rest = elbow.localPosition;
            Settle();
            // 0.2 m is well over the threshold of 0.04 x 1.2 = 0.048 m.
            elbow.position += new Vector3(0f, 0f, 0.2f);
            // By these frame counts, the 1.5 s stretch time ends somewhere between frame 70 and
            // frame 80.
            Host.Frames(70);
            Assert.DoesNotContain("Body reset", h.Log);
            Host.Frames(10);
            Assert.Contains("Body reset (arm joints pulled apart by 0.20 m)", h.Log);
            // The reset puts the elbow back at the local position it had right after the resize,
            // before it was settled or pulled.
            Near(rest, elbow.localPosition);
        }

        [Fact]
        public void RespawnRebuildsAnchorsFromOriginalsTimesHeight()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            ConfigurableJoint elbow = Host.Get<ConfigurableJoint>("LElbowPoint");
            // The respawn left the anchors wrong.
            elbow.anchor = Vector3.one;
            elbow.connectedAnchor = Vector3.zero;
            // The respawn rebuilds the anchors from the values recorded before the first resize
            // times the current size, so the wrong values set just above are overwritten.
            Level.Respawn();
            // Original anchor 0 and connected anchor (-0.1, -0.2, 0.1), times 1.2.
            Near(Vector3.zero, elbow.anchor);
            Near(new Vector3(-0.12f, -0.24f, 0.12f), elbow.connectedAnchor);
            Assert.Contains("Respawn: re-applied scaled anchors on 6 joints", h.Log);
        }

        [Fact]
        public void DiagnosticsLogReachAndStretchAfterThreeSeconds()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            Settle();
            // 145 frames come before the 3 s mark and 155 come after it, so exactly one report
            // falls between the two checks.
            Host.Frames(145);
            Assert.DoesNotContain("[diag", h.Log);
            Host.Frames(10);
            Assert.Contains("[diag x1.2] cam=1.92 hexaCamH=1.60 eye=1.92 | L: hand-ctrl=0.00 hand-shoulder=0.53 ctrl-shoulder=0.53", h.Log);
            // The settled rig shows no stretch on its live anchors, and the watchdog leaves it be.
            Assert.DoesNotContain("Body reset", h.Log);
            Assert.Contains("[stretch x1.2] CollarboneL->PlayerUpperChest=0.000 LShoulderPoint->CollarboneL=0.000 LElbowPoint->LShoulderPoint=0.000", h.Log);
        }

        // ---- rules the jobs rest on --------------------------------------------

        [Fact]
        public void SetScaleIgnoresSizesAtOrUnder001AndTheSizeItIsAt()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            Transform rig = Host.Go(Level.RigName).transform;
            // 0.01 and anything under it are ignored, and 1 is the size the rig already has, so
            // none of the four calls changes anything or writes the log line.
            foreach (float size in new[] { 0.01f, 0f, -2f, 1f })
            {
                HeightCore.SetScale(b, size);
            }
            Assert.Equal(1f, HeightCore.Current);
            Near(Vector3.one, rig.localScale);
            Assert.Equal(1.6f, b.EyeHeight, 4);
            Assert.DoesNotContain("Player scale set", h.Log);
            HeightCore.SetScale(b, 1.2f);
            // Asking for the current size again changes nothing, so only one log line is written.
            HeightCore.SetScale(b, 1.2f);
            Assert.Equal(1, Count(h.Log, "Player scale set to x1.2"));
        }

        [Fact]
        public void FailedRescaleLeavesCurrentAtTheSizeTheRigIsAt()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            Transform rig = Host.Go(Level.RigName).transform;
            SphereCollider loco = b.LocoCollider;
            // A collider on no object throws when its transform is read: here before the rig is touched.
            b.LocoCollider = new SphereCollider();
            // The failure happens before the rig is scaled, so Current stays at 1.
            HeightCore.SetScale(b, 1.2f);
            Assert.Equal(1f, HeightCore.Current);
            Assert.Equal(1f, rig.localScale.y);
            b.LocoCollider = loco;
            Collider knee = b.KneeCollider;
            // Here in the collider bake, after the rig has grown.
            b.KneeCollider = new SphereCollider();
            // This time the failure comes after the rig has grown, so Current follows the rig to
            // 1.2 rather than the requested size being lost. Each failed attempt writes one error
            // line.
            HeightCore.SetScale(b, 1.2f);
            Assert.Equal(1.2f, HeightCore.Current);
            Assert.Equal(1.2f, rig.localScale.y, 4);
            Assert.Equal(2, Count(h.Log, "[ERROR] Failed to scale player"));
            b.KneeCollider = knee;
        }

        [Fact]
        public void OwnedJointsKeepAnchorsUnlessTheyRideAControllerCollider()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            b.JointLegTorso.anchor = new Vector3(0f, 0.1f, 0f);
            b.LeftHand.Joint.anchor = new Vector3(0f, 0.1f, 0f);
            // A joint added here counts as a ragdoll joint, not one of the body's own joints, so
            // its limits and anchors go through the ragdoll scaling.
            ConfigurableJoint ragdoll = Host.Go("Knee").AddComponent<ConfigurableJoint>();
            ragdoll.anchor = new Vector3(0f, 0.1f, 0f);
            HeightCore.SetScale(b, 1.2f);
            // A ragdoll joint on the knee collider grows once, and a respawn rebuilds it the same.
            Near(new Vector3(0f, 0.12f, 0f), ragdoll.anchor);
            Level.Respawn();
            // The result is 0.12 again and not 0.144, because the respawn works from the recorded
            // original and not from the grown value.
            Near(new Vector3(0f, 0.12f, 0f), ragdoll.anchor);
            // The hand joint sits on the hand and hangs from the chest, neither a controller collider.
            Near(new Vector3(0f, 0.1f, 0f), b.LeftHand.Joint.anchor);
            Near(new Vector3(-0.3f, -0.2f, 0.3f), b.LeftHand.Joint.connectedAnchor);
            // The leg joint sits on the knee collider and hangs from the pelvis collider, so the bake grows both.
            Near(new Vector3(0f, 0.12f, 0f), b.JointLegTorso.anchor);
            Near(new Vector3(0f, -0.54f, 0f), b.JointLegTorso.connectedAnchor);
            // The head joint hangs from the pelvis: 0.65 x 1.2.
            Near(new Vector3(0f, 0.78f, 0f), b.JointHead.connectedAnchor);
            // Owned joints get no ragdoll scaling: linear limit 0.05 stays.
            Assert.Equal(0.05f, b.JointLegTorso.linearLimit.limit, 4);
        }

        [Fact]
        public void WalkSpeedStaysWhenScaleWalkSpeedIsOff()
        {
            using var h = new Host("[PochitaHeight]\nScaleWalkSpeed = false\n");
            HexaBodyPlayer4 b = HeightCore.FindBody();
            HeightCore.SetScale(b, 1.2f);
            // With the option off, both walk and run speed keep their x1 values, 2 and 4.
            Assert.Equal(2f, b.WalkSpeed, 4);
            Assert.Equal(4f, b.RunSpeed, 4);
        }

        [Fact]
        public void ASecondBigSizeDoesNotCompoundAndX1BringsOriginalsBack()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            HVRHexaBodyHands hands = Host.Get<HVRHexaBodyHands>("Physics LeftHand");
            Rigidbody chest = Host.Get<Rigidbody>("PlayerUpperChest");
            Transform mag = Host.Get<WristPouchManager>("WristPouch").currentlySpawnedAmmo.transform;
            ParentConstraint bar = Host.Get<ParentConstraint>("HealthBar");
            HeightCore.SetScale(b, 1.2f);
            // Going from 1.2 to 1.5 still applies each multiplier only once to the originals:
            // strength x10 (500 to 5000), mass x4 (10 to 40) and iterations x2 (6 to 12).
            HeightCore.SetScale(b, 1.5f);
            // Still x10 strength, x4 mass and x2 iterations of the originals.
            Assert.Equal(5000f, hands.Strength.MaxForce, 2);
            Assert.Equal(40f, b.Pelvis.mass, 4);
            Assert.Equal(12, chest.solverIterations);
            Assert.Equal(1f, mag.lossyScale.y, 4);
            Assert.False(bar.enabled);
            // Setting x1 restores every recorded original, turns the health bar's constraint back
            // on and returns the mag's local scale to 1.
            HeightCore.SetScale(b, 1f);
            Assert.Equal(500f, hands.Strength.MaxForce, 2);
            Assert.Equal(10f, b.Pelvis.mass, 4);
            Assert.Equal(6, chest.solverIterations);
            Assert.Equal(1f, mag.localScale.y, 4);
            Assert.True(bar.enabled);
            // A mag taken out of the rig is no longer resized with it.
            HeightCore.SetScale(b, 1.2f);
            // Once the mag is unparented from the rig, going back to x1 must leave it alone.
            mag.SetParent(null);
            HeightCore.SetScale(b, 1f);
            Assert.Equal(1f, mag.localScale.y, 4);
        }

        [Fact]
        public void RefundLeavesHealsAndX1HitsAloneAndNeverRaisesDamage()
        {
            using (var h = new Host())
            {
                PlayerHealthManager hm = Host.Get<PlayerHealthManager>(Level.RigName);
                // At x1 there is no refund: 40 damage takes health from 100 to 60.
                Level.Hit("bullet", 40f);
                Assert.Equal(60f, hm.health, 3);
                HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
                // Negative damage heals through the same patched method.
                Level.Hit("melee", -30f);
                Assert.Equal(90f, hm.health, 3);
            }
            // A multiplier under 1 counts as 1.
            using (var h = new Host("[PochitaHeight]\nHealthMultiplier = 0.5\n"))
            {
                HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
                // With the multiplier read as 1, the bite costs the full 20, leaving 80.
                Level.Hit("bite", 20f);
                Assert.Equal(80f, Host.Get<PlayerHealthManager>(Level.RigName).health, 3);
            }
        }

        [Fact]
        public void WatchdogNeedsAnUnbrokenSlowStretchOverTheScaledThresholdThenCoolsDown()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            HeightCore.SetScale(b, 1.2f);
            Settle();
            Transform elbow = Host.Go("LElbowPoint").transform;
            Vector3 rest = elbow.localPosition;
            // 0.045 m is over 0.04 but under 0.04 x 1.2.
            elbow.localPosition = rest + new Vector3(0f, 0f, 0.045f / 1.2f);
            Host.Frames(100);
            Assert.DoesNotContain("Body reset", h.Log);
            // Pulled apart, but the pelvis moves fast sideways.
            elbow.localPosition = rest + new Vector3(0f, 0f, 0.2f);
            for (int i = 0; i < 100; i++)
            {
                // The velocity is set again before every frame, so the fast movement holds for all
                // 100 frames.
                b.Pelvis.linearVelocity = new Vector3(2f, 0f, 0f);
                Host.Frames(1);
            }
            Assert.DoesNotContain("Body reset", h.Log);
            // One frame back together restarts the 1.5 s count.
            Host.Frames(60);
            elbow.localPosition = rest;
            // This single frame with the arm back together clears the count built up over the
            // previous 160 frames, so the next stretch starts its 1.5 s from zero.
            Host.Frames(1);
            elbow.localPosition = rest + new Vector3(0f, 0f, 0.2f);
            Host.Frames(70);
            Assert.DoesNotContain("Body reset", h.Log);
            Host.Frames(10);
            Assert.Equal(1, Count(h.Log, "Body reset"));
            // The 1 s cooldown comes on top of the next 1.5 s.
            elbow.localPosition = rest + new Vector3(0f, 0f, 0.2f);
            // After a reset, 1 s of cooldown plus 1.5 s of stretch need about 2.5 s: 100 frames
            // are not enough, but 130 frames are.
            Host.Frames(100);
            Assert.Equal(1, Count(h.Log, "Body reset"));
            Host.Frames(30);
            Assert.Equal(2, Count(h.Log, "Body reset"));
        }

        [Fact]
        public void RespawnRepairNeverCompoundsAndHoldsTheWatchdogFor2s()
        {
            using var h = new Host();
            HeightCore.SetScale(HeightCore.FindBody(), 1.2f);
            ConfigurableJoint elbow = Host.Get<ConfigurableJoint>("LElbowPoint");
            Level.Respawn();
            Level.Respawn();
            // Two respawns in a row still leave -0.2 x 1.2, not -0.2 x 1.44.
            Near(new Vector3(-0.12f, -0.24f, 0.12f), elbow.connectedAnchor);
            Host.Go("LElbowPoint").transform.position += new Vector3(0f, 0f, 0.2f);
            // 2 s of cooldown, then 1.5 s of stretch.
            Host.Frames(150);
            Assert.DoesNotContain("Body reset", h.Log);
            Host.Frames(30);
            Assert.Contains("Body reset", h.Log);
        }

        [Fact]
        public void DiagnosticsReportPulledActiveJointsAndStopAfterAFailure()
        {
            using var h = new Host();
            HexaBodyPlayer4 b = HeightCore.FindBody();
            HeightCore.SetScale(b, 1.2f);
            Settle();
            // An inactive collarbone leaves its joint out of the stretch report.
            Host.Go("CollarboneR").SetActive(false);
            Host.Frames(145);
            // Pulled just before the report, too briefly for the watchdog.
            Host.Go("LElbowPoint").transform.position += new Vector3(0f, 0f, 0.3f);
            Host.Frames(10);
            Assert.Contains("LElbowPoint->LShoulderPoint=0.300", h.Log);
            Assert.DoesNotContain("CollarboneR->", h.Log);
            SphereCollider loco = b.LocoCollider;
            b.LocoCollider = new SphereCollider();
            // The broken collider makes the next report fail. After that the diagnostics stop, so
            // 300 more frames with the collider restored still leave only one report line.
            Host.Frames(150);
            Assert.Contains("[WARNING] diag:", h.Log);
            b.LocoCollider = loco;
            Host.Frames(300);
            Assert.Equal(1, Count(h.Log, "[diag x1.2]"));
        }
    }
}
