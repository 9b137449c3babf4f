/*
 * Checks that Settings.Load gives fixed defaults when no file exists, returns every field Save
 * wrote, and keeps defaults for lines it cannot read. The steps share one file on disk, so their
 * order matters: delete, load, save and reload, then overwrite with broken lines and reload.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZalteVan.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Must match the file Settings reads and writes, since deleting or rewriting it here is
        /// how the test steers Load.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalteVan", "settings.txt");

        [Fact]
        public void SavedValuesComeBackAndMissingOrUnreadableOnesKeepTheirDefaults()
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            Settings defaults = Settings.Load();
            Assert.Equal(Color.FromArgb(255, 59, 48).ToArgb(), defaults.Color.ToArgb());
            Assert.Equal(1, defaults.WidthLevel);
            Assert.Equal(1, defaults.TextSize);
            Assert.Equal("png", defaults.Format);
            Assert.Equal(Keys.Snapshot, defaults.CaptureHotkey);
            Assert.Equal(Keys.Control | Keys.Snapshot, defaults.ScrollCaptureHotkey);

            // Each field differs from its default, so one that Save skips or Load ignores would
            // come back as the default and fail; the None hotkey checks that a cleared hotkey is
            // kept rather than reverting to Ctrl + Print Screen.
            var s = new Settings
            {
                Color = Color.FromArgb(0, 122, 255),
                WidthLevel = 2,
                ArrowStyle = ArrowStyle.Double,
                HighlightStyle = HighlightStyle.Spotlight,
                TextBold = true,
                TextUnderline = true,
                TextSize = 4,
                Format = "jpg",
                SaveFolder = "/tmp/capturas",
                CaptureHotkey = Keys.Control | Keys.Shift | Keys.A,
                ScrollCaptureHotkey = Keys.None
            };
            s.Save();
            Settings back = Settings.Load();
            Assert.Equal(s.Color.ToArgb(), back.Color.ToArgb());
            Assert.Equal(2, back.WidthLevel);
            Assert.Equal(ArrowStyle.Double, back.ArrowStyle);
            Assert.Equal(HighlightStyle.Spotlight, back.HighlightStyle);
            Assert.True(back.TextBold && back.TextUnderline);
            Assert.Equal(4, back.TextSize);
            Assert.Equal("jpg", back.Format);
            Assert.Equal("/tmp/capturas", back.SaveFolder);
            Assert.Equal(s.CaptureHotkey, back.CaptureHotkey);
            Assert.Equal(Keys.None, back.ScrollCaptureHotkey);

            // Two values that cannot be parsed and a line without an equals sign: Load must skip
            // each without throwing, leaving the defaults in place.
            File.WriteAllLines(FilePath, new[] { "CaptureHotkey=???", "WidthLevel=x", "sem sinal de igual" });
            Settings broken = Settings.Load();
            Assert.Equal(Keys.Snapshot, broken.CaptureHotkey);
            Assert.Equal(1, broken.WidthLevel);
        }
    }
}
