/*
 * Drives the in-process example host into flight and checks the arrival shot through what it
 * leaves behind: log lines, the card's TextMeshPro labels, the flight camera's update flag and the
 * "Seamless" control lock. The first test follows one shot to its end and then enters flight again
 * to show that the shot does not replay. The second covers saves where no shot may start, and a
 * preview key that plays one anyway. The third writes font faces into the game folder and checks
 * that the card takes them up.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Seamless.Tests
{
    public class ArrivalShotTests
    {
        private static TextMeshProUGUI Label(string name)
        {
            // Matches on the game object's name and gives null when no label has it, which is how
            // the card's removal is checked.
            return UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.gameObject.name == name);
        }

        [Fact]
        public void ArrivalShotPlaysOnceAtAnUnvisitedBodyAndHandsTheCameraBack()
        {
            using (var host = TestWorld.Game(0))
            {
                host.Run("scene=FLIGHT");
                host.Wait(13);
                // Focus 0 is Mun Probe. At 13 s into flight the shot is still running: the title
                // is fully shown, the camera is stopped and controls are locked.
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] arrival Mun Probe at Mun (Low Orbit):"));
                Assert.Equal("Mun", Label("Title").text);
                Assert.StartsWith("Low Orbit\nAp 5", Label("Details").text);
                Assert.Equal(1f, Label("Title").alpha);
                Assert.False(FlightCamera.fetch.updateActive);
                Assert.NotEqual(ControlTypes.None, InputLockManager.GetControlLock("Seamless"));

                // After 12 more seconds the shot has run its course, so the camera updates again,
                // the lock is released and the labels are gone.
                host.Wait(12);
                Assert.True(FlightCamera.fetch.updateActive);
                Assert.Equal(ControlTypes.None, InputLockManager.GetControlLock("Seamless"));
                Assert.Null(Label("Title"));
                // The shot must have ended by itself, not been cut short.
                Assert.DoesNotContain(host.Log, l => l.Contains("shot ended early"));

                host.Run("scene=SPACECENTER");
                host.Wait(2);
                host.Run("scene=FLIGHT");
                host.Wait(30);
                // The log across both flights may hold only one arrival line, so coming back to
                // the Mun does not play the shot a second time.
                Assert.Single(host.Log, l => l.StartsWith("[Seamless] arrival"));
            }
        }

        [Fact]
        public void NoArrivalWhileThrustingOrEscapingButThePreviewKeyPlays()
        {
            // The extra text becomes a line of settings.cfg, which binds the preview key to P.
            using (var host = TestWorld.Game(3, "previewKey = P"))
            {
                host.Run("scene=FLIGHT");
                host.Wait(12);
                Assert.DoesNotContain(host.Log, l => l.StartsWith("[Seamless] arrival"));
                // The key plays a preview even though no arrival started for this craft.
                host.Run("key=P");
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] preview Burning Lander at Mun"));
            }
            using (var host = TestWorld.Game(2))
            {
                host.Run("scene=FLIGHT");
                host.Wait(12);
                Assert.DoesNotContain(host.Log, l => l.StartsWith("[Seamless] arrival"));
            }
        }

        private static void Face(string dir, string name)
        {
            // The atlas is a header of two 32-bit integers, 4 and 2, which the log reports as
            // "atlas 4x2", followed by 4*2 zero bytes.
            var atlas = new byte[8 + 4 * 2];
            BitConverter.GetBytes(4).CopyTo(atlas, 0);
            BitConverter.GetBytes(2).CopyTo(atlas, 4);
            File.WriteAllBytes(Path.Combine(dir, name + ".atlas"), atlas);
            // The single glyph line accounts for the "1 glyphs" of the log, and the name line
            // gives the name that the label's font carries.
            File.WriteAllText(Path.Combine(dir, name + ".metrics"),
                "# test face\nname " + name + "\nface PointSize 64\nface LineHeight 80\nglyph 77 0 0 2 2 0 0 40\nkern 77 77 -2\n");
        }

        [Fact]
        public void CardTextIsSetInOrbitronWhenItsFacesAreThere()
        {
            using (var host = TestWorld.Game(0))
            {
                string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/Fonts");
                Directory.CreateDirectory(dir);
                Face(dir, "Orbitron-Bold");
                Face(dir, "Orbitron-Medium");
                host.Run("scene=FLIGHT");
                host.Wait(8);
                // Assert.Contains with a string looks for a whole line equal to it, not a part of
                // one.
                Assert.Contains("[Seamless] font Orbitron-Bold: 1 glyphs, atlas 4x2", host.Log);
                Assert.Equal("Orbitron-Bold", Label("Title").font.name);
                Assert.Equal("Orbitron-Medium", Label("Details").font.name);
            }
        }
    }
}
