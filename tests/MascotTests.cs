/*
 * Checks that the mascot's states, frames and icons come from the embedded art for both skins, and
 * that the launcher form keeps its chosen skin and mascot position in launcher.ini across new
 * instances. Private members are read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SydaTia.Tests
{
    public class MascotTests
    {
        [Fact]
        public void StatesFramesAndIconsComeFromTheEmbeddedArt()
        {
            // Boxes is keyed as "skin.state"; its keys are compared here with what States reports.
            var boxes = (Dictionary<string, Rectangle>)typeof(Mascot).GetField("Boxes", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (string skin in new[] { "deepy", "clawd" })
            {
                // The state names for one skin, sorted ordinally; States must return exactly this
                // list in this order.
                string[] boxed = boxes.Keys.Where(k => k.StartsWith(skin + ".")).Select(k => k.Substring(skin.Length + 1)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
                Assert.Equal(boxed, Mascot.States(skin));
                Bitmap[] fs = Mascot.Frames(skin, "happy");
                Assert.True(fs.Length > 1);
                Assert.All(fs, f => Assert.Equal(new Size(Mascot.Cell, Mascot.Cell), f.Size));
                // An unknown state falls back to the very same idle array instance, not a copy.
                Assert.Same(Mascot.Frames(skin, "idle"), Mascot.Frames(skin, "no-such-state"));
                // 32 and 128 px entries: 40 is nearer 32 upward (score 48) than 128 downward (88).
                Assert.Equal(32, Mascot.IcoBitmap(skin, 40).Width);
                Assert.Equal(128, Mascot.IcoBitmap(skin, 100).Width);
            }
            Assert.Equal(14, Mascot.States("clawd").Length);
            Assert.Equal(16, Mascot.States("deepy").Length);
            // An unknown skin has no icon and gives null.
            Assert.Null(Mascot.IcoBitmap("nobody", 32));
        }

        /// <summary>
        /// Reads a private instance field of the form by name.
        /// </summary>
        private static T Field<T>(LauncherForm f, string name)
        {
            return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        [Fact]
        public void SkinSwitchAndMascotPositionSurviveARestart()
        {
            Cfg.Init();
            string ini = Path.Combine(Cfg.ExeDir, "launcher.ini");
            // Without an ini file, the form starts with its defaults, whose skin is deepy.
            File.Delete(ini);
            using (LauncherForm f = new LauncherForm())
            {
                Assert.Equal("deepy", Field<MascotBox>(f, "mascot").Skin);
                f.Show();
                // One click switches deepy to clawd and writes the mascot key to the ini at once.
                Field<Button>(f, "btnSkin").PerformClick();
                Assert.Equal("clawd", Field<MascotBox>(f, "mascot").Skin);
                Assert.Equal("clawd", Ini.Get("mascot", ""));
                f.Close();
            }
            // Stored positions are unscaled; the form multiplies them by sc and rounds, so 100 at
            // sc 1.5 becomes 150.
            Ini.Set("nx", "100"); Ini.Set("ny", "50");
            using (LauncherForm f = new LauncherForm())
            {
                Assert.Equal("clawd", Field<MascotBox>(f, "mascot").Skin);
                float sc = Field<float>(f, "sc");
                Assert.Equal(new Point((int)Math.Round(100 * sc), (int)Math.Round(50 * sc)), Field<MascotBox>(f, "mascot").Location);
            }
            // With nx 713 the form places the mascot at (682, 274) instead, even though ny is
            // still 50; at sc 1.5 that is (1023, 411).
            Ini.Set("nx", "713");
            using (LauncherForm f = new LauncherForm())
            {
                float sc = Field<float>(f, "sc");
                Assert.Equal(new Point((int)Math.Round(682 * sc), (int)Math.Round(274 * sc)), Field<MascotBox>(f, "mascot").Location);
            }
            // Removes the ini so other tests start from defaults.
            File.Delete(ini);
        }
    }
}
