/*
 * Drives a test game host from flight to the space center and checks the transition through its
 * log lines, the loaded scene, audio volume, camera parent, input lock and a written load-time
 * file. Each case builds a host with TestWorld.Game, advances it with Settle and then asserts; the
 * using block disposes the host. The second test contrasts a far-vessel run with one that has the
 * transition setting turned off.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Seamless.Tests
{
    public class TransitionTests
    {
        /// <summary>
        /// Runs the step and then waits, so every assertion that follows sees the log and game
        /// state only after the given seconds have passed.
        /// </summary>
        private static void Settle(Seamless.Example.Host host, string step, double seconds)
        {
            host.Run(step);
            host.Wait(seconds);
        }

        [Fact]
        public void FlightToSpaceCenterFliesOutShowsTheCardAndArrivesAtTheSpaceCenter()
        {
            using (var host = TestWorld.Game(1))
            {
                Assert.Contains("[Seamless] loading-screen transitions ready", host.Log);
                Settle(host, "scene=FLIGHT", 3);
                // The game's sound fades out while the transition holds it, past the game's own
                // volume normalizer, and comes back afterwards.
                Settle(host, "scene=SPACECENTER", 1);
                // One second after the switch the volume is already zero.
                Assert.Equal(0f, AudioListener.volume);
                // With the earlier second, this makes 25 seconds after the switch, the same wait
                // the far-vessel case uses.
                host.Wait(24);
                Assert.Equal(GameSettings.MASTER_VOLUME, AudioListener.volume);
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] to the Kerbal Space Center: Kerbal X is 0 km from it - flying to an aerial view"));
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] zoom down paced:"));
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] frozen; card: title 'Kerbal Space Center'") && l.Contains("details 'Kerbin..."));
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] arriving at the Space Center from"));
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] transition done"));
                Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
                Assert.True(FlightCamera.fetch.transform.parent.name == "CameraTransform");
                // Once the transition is done, the lock under this name holds no controls.
                Assert.Equal(ControlTypes.None, InputLockManager.GetControlLock("SeamlessTransition"));
                // The load-time file must record the space center scene that was just loaded.
                Assert.Contains("name = SpaceCenter SPACECENTER",
                    File.ReadAllText(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/PluginData/loadtimes.cfg")));
            }
        }

        [Fact]
        public void FarVesselsGetTheFarShotAndTheSettingLeavesTheStockLoad()
        {
            using (var host = TestWorld.Game(0))
            {
                Settle(host, "scene=FLIGHT", 3);
                Settle(host, "scene=SPACECENTER", 25);
                Assert.Contains("[Seamless] to the Kerbal Space Center: flying to Kerbin", host.Log);
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] frozen; card: title 'Kerbin'") && l.Contains("details 'Kerbal Space Center..."));
                // Arriving from high up, the planet's terrain is held off against the game's own switch.
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] terrain back on (KSP's own terrain update was held off for"));
                Assert.Contains(host.Log, l => l.StartsWith("[Seamless] transition done"));
            }
            // The extra setting line turns the transition off, so the scene must still load but
            // with no transition log lines.
            using (var host = TestWorld.Game(1, "spaceCenterTransition = false"))
            {
                Settle(host, "scene=FLIGHT", 3);
                Settle(host, "scene=SPACECENTER", 5);
                Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
                Assert.DoesNotContain(host.Log, l => l.Contains("to the Kerbal Space Center") || l.Contains("transition done"));
            }
        }
    }
}
