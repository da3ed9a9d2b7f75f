/*
 * Tests for the transformation itself: spawning the five saws, growing the player, the saws'
 * motion, revving, and the retraction. A secondary tap toggles the form. Host.Frames steps 0.02 s
 * frames, and the tests check names, scales, speeds and counts on the objects the mod creates or
 * changes. Saw spawning is all or nothing, and the growth and speed boost are undone on
 * retraction.
 */
using System.Linq;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHexabodyVR.PlayerController;
using UnityEngine;
using Xunit;

namespace PochitaTrueForm.Tests
{
    // The transformation, the saws' motion, revving and the retraction.
    public class SawTests
    {
        /// <summary>
        /// The five saws the form creates: one per hand, one on the head and one per elbow.
        /// </summary>
        private static readonly string[] Saws = { "PochitaLeftSaw", "PochitaRightSaw", "PochitaHeadSaw", "PochitaLeftElbowSaw", "PochitaRightElbowSaw" };

        [Fact]
        public void TransformationBringsOutFiveCuttingSawsAndGrowsThePlayer()
        {
            using var h = new Host(Host.NoStarter);
            StickHealth near = Level.AddEnemy("Near", new Vector3(0f, 0f, 6f));
            StickHealth far = Level.AddEnemy("Far", new Vector3(0f, 0f, 60f));
            Host.Frames(1);
            // The tap and its 9 frames are enough for the saws to come out, the growth to finish
            // and the blood bursts to appear.
            Host.Tap(false, "secondary", 9);
            Assert.All(Saws, n => Assert.Equal(1, Host.Count(n)));
            GameObject saw = Host.Go("PochitaRightSaw");
            // The saws' scales: 1.65 for the hands, 1.9 for the head and 1.45 for the elbows.
            Assert.Equal(1.65f, saw.transform.lossyScale.x, 3);
            Assert.Equal(1.9f, Host.Go("PochitaHeadSaw").transform.lossyScale.x, 3);
            Assert.Equal(1.45f, Host.Go("PochitaLeftElbowSaw").transform.lossyScale.x, 3);
            Assert.True(saw.GetComponent<ChainsawManager>().isRunning);
            Assert.True(saw.GetComponent<Rigidbody>().isKinematic);
            Collider bar = saw.transform.Find("bar").GetComponent<Collider>();
            Assert.True(bar.enabled && saw.transform.Find("bar/ChainsawChain").GetComponent<Renderer>().enabled);
            // Only the bar and its chain stay visible and solid; the body of the saw has both its
            // collider and its renderer off.
            Assert.False(saw.transform.Find("Body").GetComponent<Collider>().enabled || saw.transform.Find("Body").GetComponent<Renderer>().enabled);
            // The bar must not collide with the hand holding it.
            Assert.True(Physics.GetIgnoreCollision(bar, Host.Get<Collider>("Physics RightHand")));
            Assert.False(saw.transform.Find("ExhaustSmoke").gameObject.activeSelf);
            // The saw's own audio sources stay silent; the engine sound plays from
            // DenjiChainsawAudio instead.
            Assert.All(saw.GetComponents<AudioSource>(), a => Assert.False(a.enabled || a.isPlaying));
            // 2 m/s boosted by 1.4, then grown with the body by 1.2.
            Assert.Equal(3.36f, Host.Get<HexaBodyPlayer4>("HexaBody").WalkSpeed, 3);
            Assert.Equal(1.2f, Host.Go(Level.RigName).transform.localScale.y, 3);
            // 156 drops are three bursts of 52.
            Assert.Equal(156, Host.Count("DenjiBloodDrop"));
            // The enemy at 6 m is staggered and pushed away along +z, and the one at 60 m is left
            // alone.
            Assert.Equal((1, 0), (near.staggers, far.staggers));
            Assert.True(near.pelvisGo.GetComponent<Rigidbody>().velocity.z > 0f);
            Assert.True(Host.Go("DenjiChainsawAudio").GetComponent<AudioSource>().isPlaying);
            Assert.True(Host.Go("DenjiChainsawTint").activeSelf);
        }

        [Fact]
        public void SpawnIsAllOrNone()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            // Losing the left hand makes one saw impossible to place, so none of the saws is
            // created.
            Object.Destroy(Host.Go("Physics LeftHand"));
            Host.Frames(1);
            Host.Tap(false, "secondary");
            Assert.Contains("Failed to spawn all chainsaws", h.Log);
            Assert.All(Saws, n => Assert.Null(Host.Go(n)));
            // A failed spawn leaves the rig at its normal size.
            Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y);
        }

        [Fact]
        public void SawsSlideOutWithSmoothstepFollowTheHandAndSnapOnJumps()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Transform hand = Host.Go("Physics RightHand").transform;
            Level.Press(false, "secondary", true);
            Host.Frames(1);
            Transform saw = Host.Go("PochitaRightSaw").transform;
            Vector3 Target() => hand.position + new Vector3(-0.05f, 0.06f, -0.03f);
            // Each saw starts 0.4 m behind its hand target on z and slides out over 0.15 s.
            Assert.Equal(0.4f, (Target() - saw.position).z, 3);
            // The elbow saw starts 0.15 m from its point by the upper chest.
            Assert.Equal(0.15f, Vector3.Distance(Host.Go("PochitaRightElbowSaw").transform.position, Host.Go("PlayerUpperChest").transform.position + new Vector3(0.06f, -0.2f, 0.05f)), 3);
            Host.Frames(1);
            // One 0.02 s step of 0.15 s: smoothstep(0.1333) = 0.0486, so 0.4 * 0.9514 remains.
            Assert.Equal(0.3806f, (Target() - saw.position).z, 3);
            Host.Frames(20);
            // 20 frames (0.4 s) are longer than the 0.15 s slide, so the saw sits on its target.
            Assert.Equal(0f, Vector3.Distance(Target(), saw.position), 3);
            hand.position += new Vector3(0f, 0f, 5f);
            Host.Frames(1);
            // A 5 m jump of the hand is not eased: the saw is back on the target in the same
            // frame.
            Assert.Equal(0f, Vector3.Distance(Target(), saw.position), 3);
        }

        [Fact]
        public void TriggerRevsHandAndHeadSawsAndRaisesTheTint()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Host.Tap(false, "secondary");
            // 30 frames let the slide and the growth finish before the trigger is pressed.
            Host.Frames(30);
            Level.Press(true, "trigger", true);
            Host.Frames(20);
            bool Revved(string n) => Host.Get<ChainsawManager>(n).isRevved;
            Assert.True(Revved("PochitaLeftSaw") && Revved("PochitaRightSaw") && Revved("PochitaHeadSaw"));
            // The trigger revs only the hand and head saws; the elbow saws never rev.
            Assert.False(Revved("PochitaLeftElbowSaw") || Revved("PochitaRightElbowSaw"));
            // While revving, the tint rises to 0.27, above the 0.2 it holds otherwise.
            Assert.Equal(0.27f, Host.Get<MeshRenderer>("DenjiChainsawTint").sharedMaterial.color.a, 3);
            Level.Press(true, "trigger", false);
            Host.Frames(1);
            // Releasing the trigger stops the revving after one frame.
            Assert.False(Revved("PochitaRightSaw"));
        }

        [Fact]
        public void RetractionUndoesTheTransformationAndDestroysTheSaws()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Host.Tap(false, "secondary");
            Host.Frames(80);
            // The drops from the first bursts are recorded so that only the ones made by the
            // retraction are counted.
            Transform[] drops = Object.FindObjectsOfType<Transform>(true).Where(t => t.name == "DenjiBloodDrop").ToArray();
            Host.Tap(false, "secondary");
            // Three more bursts of 52. Drops live at least 1.3 s, so none of the new ones is gone
            // yet.
            Assert.Equal(156, Object.FindObjectsOfType<Transform>(true).Count(t => t.name == "DenjiBloodDrop" && !drops.Contains(t)));
            Host.Frames(10);
            // Ten frames after the tap, all five saws are destroyed and the tint is hidden.
            Assert.All(Saws, n => Assert.Null(Host.Go(n)));
            Assert.False(Host.Go("DenjiChainsawTint").activeSelf);
            Host.Frames(60);
            Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y, 3);
            // After 60 more frames the growth and the 1.4 speed boost are fully undone.
            Assert.Equal(2f, Host.Get<HexaBodyPlayer4>("HexaBody").WalkSpeed, 3);
        }

        [Fact]
        public void ARetractionDuringTheHeightTransitionLeavesTheBodyAtX1()
        {
            // 2 frames after the saws come out the fade is still coming in and the rig not grown.
            using (var h = new Host(Host.NoStarter))
            {
                Host.Frames(1);
                Host.Tap(false, "secondary");
                // The second tap comes before the growth starts, so nothing has grown to undo.
                Host.Tap(false, "secondary");
                // The fade object that darkens the screen is not active after this early
                // retraction.
                Assert.False(Host.Go("PochitaFade").activeSelf);
                Host.Frames(80);
                Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y, 3);
            }
            // 0.4 s after they come out the rig is grown and the screen still dark.
            using (var h = Host.Transformed(20))
            {
                Host.Tap(false, "secondary");
                Host.Frames(80);
                Assert.Null(Host.Go("PochitaRightSaw"));
                // Retracting while the screen is still dark still brings the rig back to 1 and the
                // walk speed back to 2.
                Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y, 3);
                Assert.Equal(2f, Host.Get<HexaBodyPlayer4>("HexaBody").WalkSpeed, 3);
            }
        }
    }
}
