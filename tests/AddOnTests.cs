/*
 * Checks how the plug-in works with other add-ons by running the example program in a separate
 * process and reading what it prints. Example copies the example game with a chosen save focus and
 * passes the steps as arguments. It gathers every line of standard output and fails on a non-zero
 * exit. Has then looks for a fragment anywhere in those lines. Each test names an add-on with an
 * addon= step and asserts the messages it brings about, and the last test, with none named, checks
 * that no line mentions any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Seamless.Tests
{
    // The hooks for other add-ons. Each run is the example program in a process of its own, as
    // a game started with or without the add-on installed.
    public class AddOnTests
    {
        private static List<string> Example(int activeVessel, params string[] steps)
        {
            // Redirecting standard output needs UseShellExecute off, so that the child's lines can
            // be read back here.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            psi.ArgumentList.Add(TestWorld.CopyGame(activeVessel));
            foreach (string s in steps) psi.ArgumentList.Add(s);
            using (Process p = Process.Start(psi))
            {
                var lines = new List<string>();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) lines.Add(line);
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return lines;
            }
        }

        private static void Has(List<string> log, string part)
        {
            // The failure message carries the whole log so that the missing line can be looked for
            // by eye.
            Assert.True(log.Any(l => l.Contains(part)), part + " not in:\n" + string.Join("\n", log));
        }

        [Fact]
        public void QuickStartsLoadJoinsTheSaveCardToTheNextScene()
        {
            // Focus index 1 is Kerbal X, and 25 s leaves room for QuickStart's one-second pauses
            // at the main menu and at the Space Center.
            List<string> log = Example(1, "addon=QuickStart", "wait=25");
            Has(log, "[Seamless] QuickStart found: its loads are joined into one transition");
            Has(log, "[Seamless] QuickStart goes on to the FLIGHT: the card stays up at the Space Center");
            Has(log, "[Seamless] QuickStart loads Kerbal X: going on from the save card");
            Has(log, "[Seamless] arriving on Kerbal X;");
            // QuickStart makes two loads, the save from the main menu and then the flight scene
            // from the Space Center, yet only one transition may finish, which is what joining
            // them means.
            Assert.Equal(1, log.Count(l => l.Contains("transition done")));
        }

        [Fact]
        public void ParallaxFarTexturesAreLoadedForTheSpaceCenter()
        {
            List<string> log = Example(1, "addon=Parallax", "load=default", "wait=8");
            Has(log, "[Seamless] Parallax far-model textures loaded for Kerbin (the Space Center arrival)");
        }

        [Fact]
        public void TheTextureLoaderIsToldOfThePendingSwitch()
        {
            List<string> log = Example(1, "addon=KSPTextureLoader", "load=default", "wait=8");
            Has(log, "KSPTextureLoader kept async");
        }

        [Fact]
        public void CloudsSeeTheFlightSceneWhileTheTerrainIsHeldOff()
        {
            List<string> log = Example(1, "addon=EnvironmentalVisualEnhancements", "load=default", "wait=8");
            Has(log, "[Seamless] EVE clouds: scaled layer placement at the Space Center patched");
            Has(log, "[EVE] Kerbin clouds: scaled-space placement in FLIGHT");
            Has(log, "[EVE] Kerbin clouds: terrain placement in SPACECENTER");
        }

        [Fact]
        public void AVesselHeldByPhysicsHoldIsNotWaitedFor()
        {
            // Focus 0 starts on another craft, and after 3 s in flight the switch asks for Kerbal
            // X. VesselPhysicsHold puts a held, loaded vessel back on rails on every Update, so it
            // would never unpack and a wait for it would not end.
            List<string> log = Example(0, "addon=PhysicsHold", "scene=FLIGHT", "wait=3", "switch=Kerbal X", "wait=15");
            Has(log, "[Seamless] the craft is held by PhysicsHold - not waiting for it to unpack");
            Has(log, "transition done");
        }

        [Fact]
        public void WithoutTheAddOnsNothingIsSaidOfThemAndTheRoutesStayTheSame()
        {
            List<string> log = Example(0, "load=default", "wait=8", "scene=FLIGHT", "wait=12", "switch=Kerbal X", "wait=15");
            // Each add-on name is checked against every line, not only the [Seamless] lines,
            // because any mention at all would show a hook running.
            Assert.DoesNotContain(log, l => new[] { "QuickStart", "Parallax", "KSPTextureLoader", "EVE", "PhysicsHold" }.Any(l.Contains));
            // Three routes ran, the save load, the move to flight and the switch, so three
            // completions are expected.
            Assert.Equal(3, log.Count(l => l.Contains("transition done")));
        }
    }
}
