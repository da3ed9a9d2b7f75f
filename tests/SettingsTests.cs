/*
 * Checks how the mod's saved preferences are migrated to config version 5. A fresh file gets the
 * PochitaHeight category written at start and the PochitaTrueForm category written on quit. A
 * version 3 file keeps its StartVolume while its starter values are replaced.
 */
using System.IO;
using MelonLoader;
using Tomlet;
using Tomlet.Models;
using Xunit;

namespace PochitaTrueForm.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Parses the preferences file on disk on every call, so it reflects only what has been
        /// written, not values held in memory.
        /// </summary>
        private static TomlTable Saved(string category)
        {
            return (TomlTable)TomlParser.ParseFile(MelonPreferences.FilePath).GetValue(category);
        }

        [Fact]
        public void FreshFileEndsAtVersion5AndHeightIsSavedAtStart()
        {
            using var h = new Host(level: false);
            Assert.Contains("Denji Chainsaws v0.3.0", h.Log);
            Assert.Equal(7, Saved("PochitaHeight").Entries.Count);
            h.Quit();
            // PochitaTrueForm is read only after Quit, because its 25 entries are checked as saved
            // on quit.
            TomlTable t = Saved("PochitaTrueForm");
            Assert.Equal(25, t.Entries.Count);
            Assert.Equal(5, t.GetInteger("ConfigVersion"));
            Assert.Equal(0.8f, t.GetFloat("StartVolume"));
        }

        [Fact]
        public void Version3KeepsStartVolumeAndGetsTheStarterSteps()
        {
            // Migrating from version 3 replaces the starter values 0.5, 0.5 and 2.0 with 0.3, 0.15
            // and 0.35, keeps StartVolume at 0.4, and ends at version 5.
            using var h = new Host("[PochitaTrueForm]\nConfigVersion = 3\nStartVolume = 0.4\nStarterDown = 0.5\nStarterOut = 0.5\nStarterDelay = 2.0\n", false);
            h.Quit();
            TomlTable t = Saved("PochitaTrueForm");
            Assert.Equal(0.4f, t.GetFloat("StartVolume"));
            Assert.Equal(0.3f, t.GetFloat("StarterDown"));
            Assert.Equal(0.15f, t.GetFloat("StarterOut"));
            Assert.Equal(0.35f, t.GetFloat("StarterDelay"));
            Assert.Equal(5, t.GetInteger("ConfigVersion"));
        }
    }
}
