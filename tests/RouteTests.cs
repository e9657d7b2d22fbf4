/*
 * Runs each transition route the plug-in serves through the in-process example host, using the
 * same commands a player's actions would trigger. Play hands steps to the host and turns "~N"
 * entries into waits. Has checks that some log line begins with the tag followed by the given
 * text, and Done counts finished transitions. Each test plays a chain of routes from one save
 * focus and checks each route's log line and the scene or vessel reached. It ends by counting
 * completions over the whole run, so a transition that never finished, or finished twice, changes
 * the count.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Seamless.Tests
{
    // Every route TryStart serves, run from the example as the player triggers it.
    public class RouteTests
    {
        // Runs the steps; "~N" waits N seconds.
        private static void Play(Seamless.Example.Host host, params string[] steps)
        {
            // A "~" prefix marks a wait, so "~2.5" waits two and a half seconds; every other step
            // goes to host.Run unchanged.
            foreach (string s in steps)
                if (s.StartsWith("~")) host.Wait(double.Parse(s.Substring(1)));
                else host.Run(s);
        }

        private static int Done(Seamless.Example.Host host)
        {
            // Only lines that begin with the tagged text count, so a message that merely mentions
            // a finished transition later in the line is not counted.
            return host.Log.Count(l => l.StartsWith("[Seamless] transition done"));
        }

        private static void Has(Seamless.Example.Host host, string start)
        {
            // The match is at the start of the line, right after "[Seamless] ", so start must be
            // the opening of a message, not a piece from its middle.
            Assert.True(host.Log.Any(l => l.StartsWith("[Seamless] " + start)), start + " not in:\n" + string.Join("\n", host.Log));
        }

        [Fact]
        public void FlightToTrackingStationAndEditorAndTheRecoveryCard()
        {
            using (var host = TestWorld.Game(1))
            {
                // Focus 1 is Kerbal X on Kerbin, so leaving flight for the Tracking Station logs
                // the flight to Kerbin.
                Play(host, "scene=FLIGHT", "~3", "scene=TRACKSTATION", "~10");
                Has(host, "to the Tracking Station: flying to Kerbin");
                Assert.Equal(GameScenes.TRACKSTATION, HighLogic.LoadedScene);
                Play(host, "scene=FLIGHT", "~12", "scene=EDITOR", "~10");
                // The editor route names the craft being left and the building, along with a
                // ground distance in metres.
                Has(host, "Kerbal X -> Vehicle Assembly Building (ground 65 m");
                Play(host, "scene=FLIGHT", "~12", "recover", "~20");
                Has(host, "to the Kerbal Space Center: recovering Kerbal X");
                // The frozen-frame line records the card as captured: its title, alpha 1.00, the
                // title's screen position and the details text.
                Has(host, "frozen; card: title 'Kerbal Space Center' a=1.00 at (113.0, 313.2) | details 'Recovering Kerbal X...'");
                Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
                // Five completions cover this chain.
                Assert.Equal(5, Done(host));
            }
            using (var host = TestWorld.Game(0))
            {
                // Focus 0 is Mun Probe. The SPH uses the same editor route, and the check on
                // EditorDriver.editorFacility proves that the hangar, not the VAB, was opened.
                Play(host, "scene=FLIGHT", "~3", "scene=SPH", "~12");
                Has(host, "Mun Probe -> Spaceplane Hangar: flying to Kerbin");
                Assert.Equal(EditorFacility.SPH, EditorDriver.editorFacility);
                Assert.Equal(1, Done(host));
            }
        }

        [Fact]
        public void RevertToLaunchAndVesselSwitchesWithAndWithoutAReload()
        {
            using (var host = TestWorld.Game(0))
            {
                Play(host, "scene=FLIGHT", "~3", "switch=Kerbal X", "~20");
                // Kerbal X is on or near the ground, so the switch to it reloads the scene and
                // then plays the arrival and the paced zoom.
                Has(host, "switching to Kerbal X with a scene reload: it is on or near the ground");
                Has(host, "arriving on Kerbal X;");
                Has(host, "zoom in paced:");
                Assert.Equal("Kerbal X", FlightGlobals.ActiveVessel.vesselName);
                // From Kerbal X the switch to Burning Lander happens in place without a reload,
                // and the log names both vessels.
                Play(host, "switch=Burning Lander", "~10");
                Has(host, "in-place switch to Burning Lander (no scene reload)");
                Has(host, "switched in place from Kerbal X to Burning Lander");
                Assert.Equal("Burning Lander", FlightGlobals.ActiveVessel.vesselName);
                // After a launch from the VAB, revert brings Kerbal Lifter back to the pad, behind
                // a card titled with the craft, and leaves it in PRELAUNCH.
                Play(host, "scene=VAB", "~10", "launch=Lifter", "~12", "revert", "~20");
                Has(host, "revert to launch: Kerbal Lifter back to Launch Pad");
                Has(host, "frozen; card: title 'Kerbal Lifter' a=1.00 at (113.0, 313.2) | details 'Reverting to launch...'");
                Assert.Equal(Vessel.Situations.PRELAUNCH, FlightGlobals.ActiveVessel.situation);
                Assert.Equal(5, Done(host));
            }
        }

        [Fact]
        public void SpaceCenterAndTrackingStationToFlightResumeOrLaunch()
        {
            using (var host = TestWorld.Game(1))
            {
                // The Space Center to flight route resumes the focused craft, Kerbal X, landed on
                // Kerbin.
                Play(host, "scene=SPACECENTER", "~8", "scene=FLIGHT", "~12");
                Has(host, "Space Center -> Kerbal X (Kerbin, LANDED)");
                Play(host, "scene=TRACKSTATION", "~10", "scene=FLIGHT", "~12");
                Has(host, "Tracking Station -> Kerbal X (Kerbin, LANDED)");
                // A launch from the Space Center opens on the view that was left, 0.7 km from the
                // craft.
                Play(host, "scene=SPACECENTER", "~12", "launch=Lifter", "~12");
                Has(host, "launching Kerbal Lifter (VAB) to LaunchPad from the Space Center");
                Has(host, "launch shot: the view that was left, 0.7 km from the craft");
                Play(host, "scene=TRACKSTATION", "~10", "launch=Lifter", "~12");
                Has(host, "launching Kerbal Lifter (VAB) to LaunchPad from the Tracking Station");
                Assert.Equal("Kerbal Lifter", FlightGlobals.ActiveVessel.vesselName);
                // Eight completions are expected, one for each scene or launch step.
                Assert.Equal(8, Done(host));
            }
        }

        [Fact]
        public void SpaceCenterToEditorAndTrackingStation()
        {
            using (var host = TestWorld.Game(1))
            {
                Play(host, "scene=SPACECENTER", "~8", "scene=VAB", "~10");
                Has(host, "Space Center -> Vehicle Assembly Building (ground 65 m");
                // A VAB request lands in the EDITOR scene.
                Assert.Equal(GameScenes.EDITOR, HighLogic.LoadedScene);
                Play(host, "scene=SPACECENTER", "~12", "scene=TRACKSTATION", "~10");
                // The Tracking Station route logs three lines in turn: it opens over the Space
                // Center, then the route itself, then it opens on the frozen frame.
                Has(host, "the Tracking Station opens over the Space Center");
                Has(host, "Space Center -> Tracking Station");
                Has(host, "the Tracking Station opens on the frozen frame");
                Assert.Equal(4, Done(host));
            }
        }

        [Fact]
        public void EditorToFlightTrackingStationOtherEditorAndSpaceCenter()
        {
            using (var host = TestWorld.Game(1))
            {
                Play(host, "scene=VAB", "~3", "launch=Lifter", "~12");
                // A launch from the VAB begins with the door look at the building, then the
                // launch, then a launch shot from the entrance ground 65 m away.
                Has(host, "door look: doors at heading 90 deg, 34 m out");
                Has(host, "launching Kerbal Lifter from VAB to LaunchPad");
                Has(host, "launch shot: entrance ground 65 m");
                Play(host, "scene=VAB", "~10", "scene=FLIGHT", "~12");
                Has(host, "editor -> Kerbal Lifter (Kerbin, PRELAUNCH)");
                Play(host, "scene=VAB", "~10", "scene=TRACKSTATION", "~10");
                Has(host, "leaving the editor for the Tracking Station");
                Play(host, "scene=VAB", "~10", "scene=SPH", "~10");
                Has(host, "leaving the editor for the Spaceplane Hangar");
                // Going back from the SPH logs both the departure and an arrival at the Space
                // Center seen from outside the hangar.
                Play(host, "scene=SPACECENTER", "~15");
                Has(host, "leaving the SPH for the Space Center");
                Has(host, "arriving at the Space Center from outside the SPH");
                Assert.Equal(8, Done(host));
            }
        }

        [Fact]
        public void TrackingStationToSpaceCenterAndEditor()
        {
            using (var host = TestWorld.Game(1))
            {
                Play(host, "scene=TRACKSTATION", "~3", "scene=SPACECENTER", "~15");
                Has(host, "Tracking Station -> Space Center");
                // Only the start of the arrival line is fixed here, since the rest names where the
                // arrival is seen from.
                Has(host, "arriving at the Space Center from");
                Play(host, "scene=TRACKSTATION", "~10", "scene=VAB", "~10");
                Has(host, "Tracking Station -> Vehicle Assembly Building");
                Assert.Equal(GameScenes.EDITOR, HighLogic.LoadedScene);
                Assert.Equal(3, Done(host));
            }
        }

        [Fact]
        public void EveryPlayingSceneLeavesForTheMainMenu()
        {
            using (var host = TestWorld.Game(1))
            {
                Play(host, "scene=FLIGHT", "~3", "scene=MAINMENU", "~8");
                // Quitting from flight names the craft, and the card's title names the save being
                // left.
                Has(host, "quitting to the main menu from Kerbal X");
                Has(host, "frozen; card: title 'Leaving default'");
                // Each later scene needs the save loaded again, because the quit returned to the
                // main menu; the VAB quits under the scene name EDITOR.
                foreach (string s in new[] { "SPACECENTER", "TRACKSTATION", "VAB" })
                    Play(host, "load=default", "~8", "scene=" + s, "~12", "scene=MAINMENU", "~8");
                Has(host, "quitting to the main menu from the Space Center");
                Has(host, "quitting to the main menu from the Tracking Station");
                Has(host, "quitting to the main menu from the EDITOR");
                Assert.Equal(GameScenes.MAINMENU, HighLogic.LoadedScene);
            }
        }

        [Fact]
        public void MainMenuLoadShowsTheSaveCardAndQuickloadTheQuicksave()
        {
            using (var host = TestWorld.Game(1))
            {
                Play(host, "load=default", "~2");
                Has(host, "loading save default (Career, Year 1, Day 210)");
                // The details put the mode and date, then funds, science and reputation, then
                // flights in progress on three lines, with spaced middle dots between items.
                Assert.Equal(string.Join("\n", "Career   ·   Year 1, Day 210", "128,450 funds   ·   312 science   ·   87 reputation",
                    "4 flights in progress"), Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.name == "Details").text);
                // The wait lets the load finish before quickload. The quicksave is from Day 205
                // and goes from the Space Center into flight, and its card marks it as a
                // quickload.
                Play(host, "~8", "quickload", "~15");
                Has(host, "loading 'quicksave' from SPACECENTER into FLIGHT (default, Career, Year 1, Day 205)");
                Has(host, "frozen; card: title 'default' a=1.00 at (113.0, 313.2) | details 'Quickload   ·   Career   ·   Year 1, Day 205...'");
                // A load of persistent from the Space Center stays in that scene, unlike the
                // quicksave.
                Play(host, "scene=SPACECENTER", "~12", "load=persistent", "~15");
                Has(host, "loading 'persistent' from SPACECENTER into SPACECENTER");
                Assert.Equal(4, Done(host));
            }
        }

        [Fact]
        public void PreloadReadsTheSceneBehindTheDepartureAndARecordedLoadStretchesTheNext()
        {
            using (var host = TestWorld.Game(1))
            {
                Directory.CreateDirectory(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/PluginData"));
                // The entry's name, "SpaceCenter TRACKSTATION", is the key the timing line reports
                // for this route, with a recorded read of 12 s and 1 s after the switch.
                File.WriteAllText(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/PluginData/loadtimes.cfg"),
                    "LOADTIMES\n{\n\tTRANSITION\n\t{\n\t\tname = SpaceCenter TRACKSTATION\n\t\tread = 12\n\t\tafterSwitch = 1\n\t}\n}\n");
                Play(host, "scene=FLIGHT", "~3", "scene=TRACKSTATION", "~16");
                Has(host, "preloading the TRACKSTATION scene behind the departure");
                // With that history the departure's flight is stretched from 4.3 to 8.0 s. This
                // run's own read, 1.0 s, is then recorded under the same key.
                Has(host, "dynamic timing (SpaceCenter TRACKSTATION; recorded read 12.0 s, after the switch 1.0 s): flight lengthened 4.3 -> 8.0 s");
                Has(host, "switching to the preloaded scene (ready");
                Has(host, "load recorded for SpaceCenter TRACKSTATION: read 1.0 s");
            }
            // With preloadScene off, no line mentions preloading and the route still finishes
            // once.
            using (var host = TestWorld.Game(1, "preloadScene = false"))
            {
                Play(host, "scene=FLIGHT", "~3", "scene=TRACKSTATION", "~10");
                Assert.DoesNotContain(host.Log, l => l.Contains("preload"));
                Assert.Equal(1, Done(host));
            }
        }
    }
}
