/*
 * Tests for the right-hand chain, driven through Host and Level: a stick press fires the chain at
 * an enemy or a wall. Each test reads the log, the chain's LineRenderer and the positions of the
 * bodies the chain moves. Each step is 0.02 s, so a pull speed of v m/s moves a body v × 0.02 m
 * per frame. The chain lets go when the stick is released, when its enemy dies or arrives, when
 * the player reaches the hook, or after 8 seconds.
 */
using System.Linq;
using Il2Cpp;
using Il2CppActiveRagdoll;
using UnityEngine;
using Xunit;

namespace PochitaTrueForm.Tests
{
    public class ChainTests
    {
        [Fact]
        public void StickClickChainsTheEnemyAheadPullsItAndLetsGoOnRelease()
        {
            using var h = Host.Transformed();
            // The target stands 8 m straight ahead of the player, on the axis the cast follows.
            StickHealth e = Level.AddEnemy("Zombie", new Vector3(0f, 0f, 8f));
            // Nearer but 18 degrees off: 6.3 m + 18 x 1.5 scores worse than 8 m dead ahead.
            Level.AddEnemy("Aside", new Vector3(2f, 0f, 6f));
            Level.Press(false, "joystick", true);
            // Two frames give the press time to be read and the chain to fire. Passing Level.Press
            // false selects the right hand, as the logged "chain fired right" shows.
            Host.Frames(2);
            Assert.Contains("chain fired right enemy=Zombie", h.Log);
            Assert.True(e.unbalanced);
            Assert.Equal(1, e.staggers);
            Transform cam = Host.Go("Camera").transform;
            Transform chest = e.upperChest.transform;
            Vector3 before = chest.position;
            // The point the enemy is pulled toward: 1.2 m ahead of the camera and 0.15 m below it.
            // The angle check further down shows the chest moves straight at it.
            Vector3 pull = cam.position + cam.forward * 1.2f + Vector3.up * -0.15f;
            Host.Frames(1);
            // 10 m/s toward the point 1.2 m ahead of the camera.
            Assert.Equal(0.2f, Vector3.Distance(before, chest.position), 3);
            Assert.True(Vector3.Angle(chest.position - before, pull - before) < 0.5f);
            LineRenderer line = Host.Get<LineRenderer>("PochitaChain");
            // The chain is drawn from the right saw to the hooked body, and both ends are updated
            // in the same frame as the pull.
            Assert.True(line.GetPosition(0) == Host.Go("PochitaRightSaw").transform.position && line.GetPosition(1) == chest.position);
            // Sixteen objects named Cube exist while the chain is out, and the release must remove
            // all of them.
            Assert.Equal(16, Host.Count("Cube"));
            Level.Press(false, "joystick", false);
            Host.Frames(1);
            // Letting go of the stick destroys the chain in the next frame.
            Assert.Null(Host.Go("PochitaChain"));
            Assert.Equal(0, Host.Count("Cube"));
        }

        [Fact]
        public void ChainMissesEnemiesOutsideTheConeOrRangeAndHooksTheNearestWall()
        {
            using var h = Host.Transformed();
            // Six metres across and six ahead is 45 degrees off the cast, outside the cone. The
            // enemy 60 m ahead is beyond the range.
            Level.AddEnemy("Aside", new Vector3(6f, 0f, 6f));
            Level.AddEnemy("Beyond", new Vector3(0f, 0f, 60f));
            // The hand turned back points the saw's bar along the cast; the saw is no wall.
            Host.Go("Physics RightHand").transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            Host.Frames(1);
            Level.Press(false, "joystick", true);
            Host.Frames(1);
            // With no enemy in the cone or range and no wall yet, the press only logs a miss.
            Assert.Contains("chain miss right", h.Log);
            Level.Press(false, "joystick", false);
            // Two walls on the cast at 9 m and 5 m; the hook must take the nearer one.
            Level.AddWall(new Vector3(0f, 1.5f, 9f));
            Level.AddWall(new Vector3(0f, 1.5f, 5f));
            // The saw already stands in a crate, which the cast meets at no distance.
            Level.AddWall(Host.Go("PochitaRightSaw").transform.position);
            Host.Frames(1);
            Level.Press(false, "joystick", true);
            Host.Frames(1);
            // The release and the new walls take one frame before the second press, so the press
            // is read as a new one.
            Assert.Contains("chain fired right wall", h.Log);
            Transform pelvis = Host.Go("PlayerHexaPelvis").transform;
            Vector3 before = pelvis.position;
            Vector3 hook = Host.Get<LineRenderer>("PochitaChain").GetPosition(1);
            // 7 m/s × 0.02 s = 0.14 m in one frame, measured on the hexa pelvis.
            Host.Frames(1);
            // The player's bodies are pulled at 7 m/s.
            Assert.Equal(0.14f, Vector3.Distance(before, pelvis.position), 3);
            // Let go once the nearest body is within 1.4 m of the near wall's hook, 0.14 m a step.
            string[] bodies = { "PlayerUpperChest", "PlayerPelvis", "PlayerHexaPelvis", "LocoBall", "Knee" };
            float nearest = float.MaxValue;
            // The nearest distance is taken before each frame, so the last value read is from the
            // step just before the release. The 40-frame cap keeps a missed release from looping
            // for ever.
            for (int i = 0; i < 40 && Host.Go("PochitaChain") != null; i++)
            {
                nearest = bodies.Min(n => Vector3.Distance(Host.Go(n).transform.position, hook));
                Host.Frames(1);
            }
            Assert.Null(Host.Go("PochitaChain"));
            // The hook sits just short of the wall placed at z = 5, on the face the cast meets
            // first.
            Assert.InRange(hook.z, 4.8f, 4.9f);
            // The last reading is within 1.4 m plus one 0.14 m step of the release, and it is
            // above 1.4 minus 0.14 = 1.26.
            Assert.InRange(nearest, 1.26f, 1.4f);
        }

        [Fact]
        public void ChainLetsGoWhenTheEnemyDiesArrivesOrAfter8Seconds()
        {
            using var h = Host.Transformed();
            StickHealth e = Level.AddEnemy("Zombie", new Vector3(0f, 0f, 8f));
            Level.Press(false, "joystick", true);
            Host.Frames(2);
            // The enemy dies while hooked; the chain must be gone after one more frame.
            e.isDead = true;
            Host.Frames(1);
            Assert.Null(Host.Go("PochitaChain"));
            Level.Press(false, "joystick", false);
            Host.Frames(1);
            // A fresh enemy at 8 m. Pulled at 10 m/s toward a point near the camera, it arrives
            // well within 40 frames (0.8 s), and arriving ends the chain.
            StickHealth runner = Level.AddEnemy("Runner", new Vector3(0f, 0f, 8f));
            Level.Press(false, "joystick", true);
            // The stick is still held, so only the arrival can have released the chain.
            Host.Frames(40);
            Assert.Contains("enemy=Runner", h.Log);
            Assert.Null(Host.Go("PochitaChain"));
            Level.Press(false, "joystick", false);
            runner.isDead = true;
            StickHealth statue = Level.AddEnemy("Statue", new Vector3(0f, 0f, 8f));
            // Kinematic bodies ignore the pull, so this enemy never arrives and only the time
            // limit can end the chain.
            statue.pelvisGo.GetComponent<Rigidbody>().isKinematic = true;
            statue.upperChest.GetComponent<Rigidbody>().isKinematic = true;
            Host.Frames(1);
            Level.Press(false, "joystick", true);
            // 395 frames × 0.02 s = 7.9 s: still under the 8 second limit.
            Host.Frames(395);
            Assert.NotNull(Host.Go("PochitaChain"));
            // Ten more frames reach 8.1 s, past the limit, so the chain is gone.
            Host.Frames(10);
            Assert.Null(Host.Go("PochitaChain"));
        }
    }
}
