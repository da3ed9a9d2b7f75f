/*
 * Drives the mod through Host and checks its log text and the objects it creates. Each test builds
 * a Host in a using block so its state is torn down afterwards. Host.Frames advances time.
 * Host.Tap, Level.Press and Level.Grab set controller input and hand state. Engine.LoadScene and
 * Engine.SceneBuilder control which level is loaded and what it contains.
 */
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;
using Xunit;

namespace PochitaTrueForm.Tests
{
    // Binding to the player, the prefab search, the chest starter and the toggle button.
    public class StartTests
    {
        [Fact]
        public void LevelLoadBindsRigInputsAndHands()
        {
            // The default Host loads a level, so the rig name and whether the inputs and both
            // hands were found are logged at once.
            using var h = new Host();
            Assert.Contains("rig=Hexa4Rig26.10.23 inputs=True L=True R=True", h.Log);
        }

        [Fact]
        public void BindSkipsMenusRetriesEachSecondAndFallsBackToThePrefix()
        {
            // level: false starts with no level loaded, so 60 frames produce no binding.
            using var h = new Host(level: false);
            Host.Frames(60);
            Assert.DoesNotContain("rig=", h.Log);
            // SceneBuilder runs on every scene load; naming the rig "Player" leaves nothing with
            // the expected name to find.
            Engine.SceneBuilder += _ => Host.Go(Level.RigName).name = "Player";
            Engine.LoadScene("Level1");
            Host.Frames(20);
            Host.Go("Player").name = "hexa4rig copy";
            Host.Frames(20);
            // Forty frames after the load there is still no binding, yet 15 more bring it. The
            // lower-case name with a suffix still binds through the prefix fallback, and the retry
            // falls in that window.
            Assert.DoesNotContain("rig=", h.Log);
            Host.Frames(15);
            Assert.Contains("rig=hexa4rig copy inputs=True", h.Log);
        }

        [Fact]
        public void CameraIsTheMainOneElseAStereoOneElseTheFirst()
        {
            using var h = new Host(Host.NoStarter, false);
            Engine.SceneBuilder += _ =>
            {
                // The main camera is disabled and Side renders to no eye, so Eyes is the only
                // camera left for the stereo rule.
                Host.Get<Camera>("Camera").enabled = false;
                new GameObject("Side").AddComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.None;
                new GameObject("Eyes").AddComponent<Camera>();
            };
            Engine.LoadScene("Level1");
            // Spawning the saws creates the tint, which logs the camera it chose.
            Host.Tap(false, "secondary");
            Assert.Contains("tint created cam=Eyes", h.Log);
        }

        [Fact]
        public void PrefabIsThePlainRootAssetElseASceneRootSearchedEvery2Seconds()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Assert.Contains("chainsaw prefab=Chainsaw", h.Log);
            // The plain root asset is told apart from scene copies by an empty scene name;
            // renaming it hides it from the search.
            GameObject asset = System.Array.Find(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "Chainsaw" && g.scene.name == "");
            asset.name = "Old";
            Engine.LoadScene("Level2");
            Host.Frames(1);
            // Split returns one more piece than there are matches, so only differences between
            // these counts matter.
            int found = h.Log.Split("chainsaw prefab=").Length;
            GameObject backup = Object.Instantiate(asset);
            backup.name = "Chainsaw";
            backup.GetComponent<ChainsawManager>().chainsawIdle = new AudioClip { name = "Backup" };
            Host.Frames(90);
            // No new search result after 90 frames but one more by 110, which fits the 2-second
            // retry.
            Assert.Equal(found, h.Log.Split("chainsaw prefab=").Length);
            Host.Frames(20);
            Assert.Equal(found + 1, h.Log.Split("chainsaw prefab=").Length);
            Host.Tap(false, "secondary");
            // The saws take their idle clip from the backup scene root that the search found.
            Assert.Equal("Backup", Host.Go("DenjiChainsawAudio").GetComponent<AudioSource>().clip.name);
        }

        [Fact]
        public void PullingTheChestStarterBringsTheSawsOutAndItSpringsBack()
        {
            using var h = new Host();
            Host.Frames(1);
            // The starter anchor sits under the pelvis at world height 1.2 m and 0.15 m forward.
            Assert.Contains("starter built at Hexa4Rig26.10.23/HexaBody/PlayerHexaPelvis/DenjiStarterAnchor world=(0.000, 1.200, 0.150)", h.Log);
            Assert.NotNull(Host.Go("DenjiStarterCable"));
            Host.PullStarter(15);
            Assert.Contains("hold start Physics RightHand", h.Log);
            Assert.Contains("hold end", h.Log);
            // StarterDelay: none 0.32 s after the pull, the saws by 0.4 s.
            Assert.Null(Host.Go("PochitaRightSaw"));
            Host.Frames(4);
            Assert.Contains("Denji saws out", h.Log);
            Host.Frames(30);
            // After 30 frames the released handle is back within 0.05 of its local origin.
            Assert.True(Host.Go("DenjiStarterHandle").transform.localPosition.magnitude < 0.05f);
        }

        [Fact]
        public void APullStillWaitingAtALevelChangeBringsNoSawsInTheNextLevel()
        {
            using var h = new Host();
            Host.Frames(1);
            // The pull's delay has not elapsed when Level2 loads, so the pending spawn must be
            // dropped.
            Host.PullStarter(10);
            Engine.LoadScene("Level2");
            Host.Frames(30);
            Assert.DoesNotContain("Denji saws out", h.Log);
        }

        [Fact]
        public void StarterRefusesAGrabbingOrFarHandAndDropsOnGrip()
        {
            using var h = new Host();
            Host.Frames(1);
            Transform hand = Host.Go("Physics RightHand").transform;
            Vector3 handle = Host.Go("DenjiStarterHandle").transform.position;
            // The hand is 0.25 m from the handle, too far to take hold.
            hand.position = handle + new Vector3(0f, 0f, 0.25f);
            Host.Tap(false, "trigger");
            // With the hand on the handle but grabbing, the trigger is still refused.
            Level.Grab(false, true);
            hand.position = handle;
            Host.Tap(false, "trigger");
            Assert.DoesNotContain("hold start", h.Log);
            Level.Grab(false, false);
            // Once the grab is released, holding the trigger starts the hold; pressing grip then
            // ends it.
            Level.Press(false, "trigger", true);
            Host.Frames(1);
            Assert.Contains("hold start", h.Log);
            Level.Press(false, "grip", true);
            Host.Frames(1);
            Assert.Contains("hold end", h.Log);
        }

        [Fact]
        public void WithTheStarterTheButtonOnlyRetracts()
        {
            using var h = new Host();
            Host.Frames(1);
            // With the starter present and no saws out, the button spawns nothing.
            Host.Tap(false, "secondary");
            Assert.Null(Host.Go("PochitaRightSaw"));
            Host.PullStarter();
            // Seventy frames let the pulled saws come out before the button retracts them.
            Host.Frames(70);
            Host.Tap(false, "secondary");
            Host.Frames(10);
            Assert.Null(Host.Go("PochitaRightSaw"));
        }

        [Fact]
        public void WithoutTheStarterNoneIsBuiltAndTheButtonTogglesOnPressEdgesOnly()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Assert.Null(Host.Go("DenjiStarterHandle"));
            // Holding the button for 30 frames yields exactly one saw, since only the press edge
            // toggles.
            Level.Press(false, "secondary", true);
            Host.Frames(30);
            Assert.Equal(1, Host.Count("PochitaRightSaw"));
            Level.Press(false, "secondary", false);
            Host.Frames(1);
            Host.Tap(true, "secondary");
            // Presses while the saws slide back are ignored.
            Host.Tap(true, "secondary");
            Host.Frames(10);
            Assert.Null(Host.Go("PochitaRightSaw"));
            // Eighty frames after the retract, the button brings the saws out again.
            Host.Frames(80);
            Host.Tap(false, "secondary");
            Assert.NotNull(Host.Go("PochitaRightSaw"));
        }

        [Fact]
        public void ViveUsesTrackpadOrMenuAndNothingSpawnsWhileAHandGrabs()
        {
            using var h = new Host(Host.NoStarter);
            Level.Controller(true).ControllerType = HVRControllerType.Vive;
            Host.Frames(1);
            Level.Grab(true, true);
            // The trackpad spawns nothing while that hand grabs.
            Host.Tap(true, "trackpad");
            Assert.Null(Host.Go("PochitaRightSaw"));
            Level.Grab(true, false);
            // On Vive the secondary button does nothing; only the trackpad spawns, and the menu
            // button retracts.
            Host.Tap(true, "secondary");
            Assert.Null(Host.Go("PochitaRightSaw"));
            Host.Tap(true, "trackpad");
            Assert.NotNull(Host.Go("PochitaRightSaw"));
            Host.Frames(30);
            Host.Tap(true, "menu");
            Host.Frames(10);
            Assert.Null(Host.Go("PochitaRightSaw"));
        }
    }
}
