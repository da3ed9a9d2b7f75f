/*
 * Tests for the effects around the transformation: health regen, the camera tint, the engine loops
 * and one-shots, sound files played through Mci, and what a level change or a quit undoes. Each
 * test builds a Host, toggles the form with taps on the secondary button, and steps frames of 0.02
 * s. Rates in the test names become per-frame amounts; for example, 12 per second is 0.24 a frame.
 * The sound test writes files beside the built assembly and removes them in a finally block.
 */
using System.IO;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppHexabodyVR.PlayerController;
using UnityEngine;
using Xunit;

namespace PochitaTrueForm.Tests
{
    // Regen, tint, engine audio, sound files through MCI and the cleanup.
    public class EffectsTests
    {
        [Fact]
        public void RegenHeals12PerSecondWhileOnUpToTheMaximum()
        {
            // Host.NoStarter holds the settings text; other tests append lines to it to change one
            // option.
            using var h = new Host(Host.NoStarter);
            PlayerHealthManager hm = Host.Get<PlayerHealthManager>(Level.RigName);
            hm.health = 50f;
            Host.Frames(10);
            // Ten frames before any transformation leave health alone, so regen runs only while
            // transformed.
            Assert.Equal(50f, hm.health);
            Host.Tap(false, "secondary", 49);
            // A gain of 12 at 12 per second is one second of regen, 50 steps of 0.02 s.
            Assert.Equal(62f, hm.health, 1);
            // Healing also moves the health bar's value to match.
            Assert.Equal(hm.health, hm.healthBarCurrentValue);
            hm.playerStats.health = 65f;
            // 100 frames (2 s) would add 24, but regen stops at the stats' maximum of 65.
            Host.Frames(100);
            Assert.Equal(65f, hm.health, 3);
            // Without stats the maximum is the start health, and with none it is 100.
            hm.playerStats = null;
            hm.startHealth = 80f;
            // With no stats, 2 s from 65 would reach 89, so the result of 80 shows the start
            // health cap.
            Host.Frames(100);
            Assert.Equal(80f, hm.health, 3);
            hm.startHealth = 0f;
            // A start health of 0 falls back to 100. Six seconds add 72 from 80, which is more
            // than enough to reach that cap.
            Host.Frames(300);
            Assert.Equal(100f, hm.health, 3);
        }

        [Fact]
        public void TintFadesInBeforeTheCameraAndHidesWhenOffOrDisabled()
        {
            using (var h = new Host(Host.NoStarter))
            {
                // One frame before the tap lets the rig be found first; the other tests that tap
                // begin the same way.
                Host.Frames(1);
                Host.Tap(false, "secondary");
                Host.Frames(3);
                GameObject tint = Host.Go("DenjiChainsawTint");
                Assert.Same(Host.Go("Camera").transform, tint.transform.parent);
                // The tint quad hangs 0.35 m in front of the camera, as a child of it.
                Assert.True(tint.transform.localPosition == new Vector3(0f, 0f, 0.35f));
                // Five frames at 1.2 per second.
                Assert.Equal(0.12f, tint.GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);
                Host.Frames(10);
                // Ten more frames would add 0.24, but the alpha stops at 0.2.
                Assert.Equal(0.2f, tint.GetComponent<MeshRenderer>().sharedMaterial.color.a, 3);
                Host.Tap(false, "secondary");
                Host.Frames(10);
                // Tapping again ends the form, and ten frames later the tint is deactivated.
                Assert.False(tint.activeSelf);
            }
            using (var h = new Host(Host.NoStarter + "TintEnabled = false\n"))
            {
                Host.Frames(1);
                Host.Tap(false, "secondary", 20);
                // Even after 20 frames in the form, TintEnabled = false keeps the tint from ever
                // being shown.
                Assert.False(Host.Go("DenjiChainsawTint").activeSelf);
            }
        }

        [Fact]
        public void EngineLoopsMoveAt3PerSecondTowardTheVolumeSettings()
        {
            using var h = new Host(Host.NoStarter + "IdleVolume = 0.6\nRevVolume = 0.3\nStopVolume = 0.5\n");
            Host.Frames(1);
            Level.Press(false, "secondary", true);
            Host.Frames(1);
            Level.Press(false, "secondary", false);
            GameObject audio = Host.Go("DenjiChainsawAudio");
            Assert.Same(Host.Go("Camera").transform, audio.transform.parent);
            AudioSource[] s = audio.GetComponents<AudioSource>();
            // The third source plays the start one-shot at 0.8, which is not one of the three
            // volume settings.
            Assert.Equal(("ChainsawStart", 0.8f), (s[2].oneShots[0].clip.name, s[2].oneShots[0].volume));
            Host.Frames(4);
            // Five frames since the press, 0.1 s at 3 per second, bring the idle loop to 0.3.
            Assert.Equal(0.3f, s[0].volume, 3);
            Host.Frames(10);
            // Ten more frames would add 0.6, but idle stops at IdleVolume 0.6, and the rev loop
            // stays silent.
            Assert.Equal((0.6f, 0f), (s[0].volume, s[1].volume));
            Level.Press(true, "trigger", true);
            Host.Frames(20);
            // While the trigger is held, idle falls from 0.6 to 0 in 0.2 s and rev rises to
            // RevVolume 0.3 in 0.1 s; 20 frames cover both.
            Assert.Equal((0f, 0.3f), (s[0].volume, s[1].volume));
            Level.Press(true, "trigger", false);
            Host.Frames(50);
            Host.Tap(false, "secondary");
            // Ending the form plays the stop one-shot at StopVolume and stops both loops.
            Assert.Equal(("ChainsawStop", 0.5f), (s[2].oneShots[1].clip.name, s[2].oneShots[1].volume));
            Assert.False(s[0].isPlaying || s[1].isPlaying);
        }

        [Fact]
        public void SoundFilesBesideTheModPlayThroughMciAndTheVoicesCloseAtQuit()
        {
            // The mod looks for its sounds in a PochitaTrueForm folder next to its own assembly,
            // so the test writes them there.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Core).Assembly.Location), "PochitaTrueForm");
            Directory.CreateDirectory(dir);
            foreach (string n in new[] { "armor", "scream", "kickback" })
            {
                // The files only need to exist; their content is 64 bytes, and only their presence
                // is checked.
                File.WriteAllBytes(Path.Combine(dir, n + ".wav"), new byte[64]);
            }
            try
            {
                using var h = new Host(Host.NoStarter);
                Host.Frames(1);
                Host.Tap(false, "secondary", 40);
                // 40 frames in the form log both sounds as found and play the scream exactly once.
                Assert.Contains("movie sounds armor=True scream=True", h.Log);
                Assert.Single(Regex.Matches(h.Log, "scream play"));
                // The music alias can be played while the form is on and cannot once the form
                // ends.
                Assert.True(Mci.Play("pochita_music"));
                Host.Tap(false, "secondary");
                Assert.False(Mci.Play("pochita_music"));
                h.Quit();
                // Quitting closes the armor and scream aliases, so playing them fails with a "not
                // open" error.
                Assert.False(Mci.Play("pochita_armor") || Mci.Play("pochita_scream"));
                Assert.Contains("not open", Mci.LastError);
            }
            finally
            {
                // Deleting the folder here also keeps later tests from finding these files.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AMissingSoundFileIsLoggedAndTheTransformationGoesOn()
        {
            using var h = new Host(Host.NoStarter);
            Host.Frames(1);
            Host.Tap(false, "secondary");
            // A missing file is only logged: the saws still come out.
            Assert.Contains("armor sound missing", h.Log);
            Assert.Contains("music file not found", h.Log);
            Assert.Contains("Denji saws out", h.Log);
            // Opening a path that does not exist fails and leaves a "cannot be found" error.
            Assert.False(Mci.Open("pochita_test", "/nonexistent/armor.wav", 1f));
            Assert.Contains("cannot be found", Mci.LastError);
        }

        [Fact]
        public void ALevelChangeWhileTransformedUndoesItAllAndTheNewRigStaysAtX1()
        {
            using var h = Host.Transformed();
            Level.AddWall(new Vector3(0f, 1.5f, 8f));
            // A wall chain is fired before the level change, so the change must also tear down an
            // active chain.
            Level.Press(false, "joystick", true);
            Host.Frames(2);
            Level.Press(false, "joystick", false);
            Engine.LoadScene("Level2");
            Host.Frames(2);
            // Two frames after loading Level2, the rig is back at scale 1, the height state is 1,
            // and the walk speed is the unboosted 2.
            Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y);
            Assert.Equal(1f, HeightCore.Current);
            Assert.Equal(2f, Host.Get<HexaBodyPlayer4>("HexaBody").WalkSpeed);
            Assert.Null(Host.Go("PochitaRightSaw") ?? Host.Go("PochitaChain") ?? Host.Go("DenjiChainsawTint"));
            // The rig is logged once per level, which shows the mod found the new level's rig.
            Assert.Equal(2, Regex.Matches(h.Log, "rig=Hexa4Rig26").Count);
            Host.Tap(false, "secondary");
            Host.Frames(70);
            // 70 frames after transforming on the new level, the new rig is at 1.2.
            Assert.Equal(1.2f, Host.Go(Level.RigName).transform.localScale.y, 3);
            Assert.DoesNotContain("Wrist bars: 6", h.Log);
            // A wall chain pulls the new level's bodies.
            Level.AddWall(new Vector3(0f, 1.5f, 8f));
            Level.Press(false, "joystick", true);
            Host.Frames(1);
            Transform pelvis = Host.Go("PlayerPelvis").transform;
            Vector3 before = pelvis.position;
            Host.Frames(1);
            // The pelvis is looked up after the load, so 0.14 m a step (7 m/s) shows the chain
            // moves the new level's bodies.
            Assert.Equal(0.14f, Vector3.Distance(before, pelvis.position), 3);
        }

        [Fact]
        public void ALevelChangeStopsTheHeightTransitionSoTheNewRigKeepsItsOwn()
        {
            // 2 frames after the saws come out the old rig is not grown yet.
            using (var h = new Host(Host.NoStarter))
            {
                Host.Frames(1);
                Host.Tap(false, "secondary");
                Assert.Contains("Denji saws out", h.Log);
                Engine.LoadScene("Level2");
                Host.Frames(75);
                Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y);
            }
            // 0.4 s after they come out the old rig is grown; the new level transforms at once.
            using (var h = Host.Transformed(20))
            {
                Engine.LoadScene("Level2");
                Host.Tap(false, "secondary");
                Host.Frames(70);
                Assert.Equal(1.2f, Host.Go(Level.RigName).transform.localScale.y, 3);
            }
        }

        [Fact]
        public void QuittingWhileTransformedPutsTheRigAndSpeedBack()
        {
            using var h = Host.Transformed();
            h.Quit();
            // A quit puts the rig scale and the walk speed back at once, without further frames.
            Assert.Equal(1f, Host.Go(Level.RigName).transform.localScale.y, 3);
            Assert.Equal(2f, Host.Get<HexaBodyPlayer4>("HexaBody").WalkSpeed, 3);
        }
    }
}
