/*
 * Tests the plug-in's supporting pieces directly, without the host: settings loading, the history
 * of load times, the turn limiter, the record of visited bodies and the arrival card's wording. A
 * small Sun, Kerbin and Mun system is built once for the class with TestWorld.Body and shared by
 * all tests. Some tests change it, for example Kerbin's rotation period and the Mun's tidal lock.
 * Tests that read or write files or the log wrap themselves in a TestWorld, which points the game
 * root at an empty temp folder and collects log messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Seamless.Tests
{
    public class SupportTests
    {
        /// <summary>
        /// Parents are declared first, because static initializers run in text order and each child
        /// refers to its parent's orbit and is added to its orbitingBodies.
        /// </summary>
        private static readonly CelestialBody Sun = TestWorld.Body("Sun", 2.616e8, 1.1723328e18, null, 0);
        private static readonly CelestialBody Kerbin = TestWorld.Body("Kerbin", 600000, 3.5316e12, Sun, 1.3599840256e10);
        private static readonly CelestialBody Mun = TestWorld.Body("Mun", 200000, 6.5138398e10, Kerbin, 1.2e7);

        [Fact]
        public void SettingsFileOverridesDefaultsWarnsAndClamps()
        {
            using (var w = new TestWorld())
            {
                // The file holds holdSeconds with a trailing comment, two field-of-view values
                // above the range, an unknown key name, "yes" for a boolean and a key name in
                // lower case.
                w.Write("GameData/Seamless/settings.cfg",
                    "SEAMLESS\n{\n\tholdSeconds = 3 // longer hold\n\tcameraFov = 200\n\tminFov = 150\n" +
                    "\tpreviewKey = NoSuchKey\n\tshowApPe = yes\n\tskipKey = return\n}\n");
                Settings s = Settings.Load();
                Assert.Equal(3f, s.holdSeconds);
                // approachSeconds is not in the file, so it keeps its default of 5.
                Assert.Equal(5f, s.approachSeconds);
                // Both 200 and 150 come back as 120.
                Assert.Equal(120f, s.cameraFov);
                Assert.Equal(120f, s.minFov);
                // The unknown key leaves previewKey at its default, KeypadMultiply, and logs the
                // warning checked below.
                Assert.Equal(KeyCode.KeypadMultiply, s.previewKey);
                Assert.Equal(KeyCode.Return, s.skipKey);
                Assert.True(s.showApPe);
                Assert.Contains(w.Log, l => l == "[Seamless] settings.cfg: unknown key 'NoSuchKey' for previewKey");
            }
        }

        [Fact]
        public void SettingsFallBackToTheDatabaseThenToDefaults()
        {
            using (var w = new TestWorld())
            {
                // No settings.cfg is written, so Load turns to the database. Of two SEAMLESS nodes
                // the first gives its value, 2 rather than 9.
                GameDatabase.Instance = new GameDatabase();
                GameDatabase.Instance.configs.Add(ConfigNode.Parse("SEAMLESS { holdSeconds = 2 }\nSEAMLESS { holdSeconds = 9 }"));
                Assert.Equal(2f, Settings.Load().holdSeconds);

                GameDatabase.Instance = null;
                // With no database either, the default of 7 is used and the fallback is logged.
                Assert.Equal(7f, Settings.Load().holdSeconds);
                Assert.Contains("[Seamless] no SEAMLESS settings found - using defaults", w.Log);
            }
        }

        [Fact]
        public void LoadTimesKeepTheLastThreeAndReadThemBack()
        {
            // The history is cached in a private static field, data, and clearing it makes the
            // next call read the file.
            FieldInfo cache = typeof(LoadTimes).GetField("data", BindingFlags.NonPublic | BindingFlags.Static);
            using (var w = new TestWorld())
            {
                cache.SetValue(null, null);
                // Four records are made with after-switch times of read/10. Only the last three,
                // 1, 2 and 3, are kept, so 5 drops out.
                foreach (float read in new[] { 5f, 1f, 2f, 3f }) LoadTimes.Record("Launch FLIGHT", read, read / 10);
                Assert.True(File.Exists(Path.Combine(w.Root, "GameData/Seamless/PluginData/loadtimes.cfg")));

                cache.SetValue(null, null);
                // The cache is cleared first, so Expected reads the file back. It gives 3 and 0.3
                // from the kept records, and false for a key never recorded.
                Assert.True(LoadTimes.Expected("Launch FLIGHT", out float r, out float after));
                Assert.Equal(3f, r);
                Assert.Equal(0.3f, after, 3);
                Assert.False(LoadTimes.Expected("Scene EDITOR", out r, out after));
                Assert.Equal("read 1.0, 2.0, 3.0 s, after the switch 0.1, 0.2, 0.3 s", LoadTimes.Describe("Launch FLIGHT"));
                // The cache is cleared again so that no later test sees this history.
                cache.SetValue(null, null);
            }
        }

        [Fact]
        public void TurnLimiterHoldsBackATargetThatMovedOnARepeatOrFrozenStep()
        {
            var turn = new TurnLimiter { MaxRate = 1, MaxAccel = 2 };
            Quaternion jump = Quaternion.Euler(0, 90, 0);
            // Each step counts as 0.02 s, and the test advances Time.frameCount itself to mark new
            // frames.
            Time.unscaledDeltaTime = 0.02f;
            foreach (double frozenSpeed in new[] { 1.0, 0.0 })
            {
                turn.Reset();
                Time.frameCount++;
                // The first step after Reset, on a new frame, starts the limiter at identity.
                turn.Step(Quaternion.identity, 1);
                // A second step in the same frame, or a step at zero speed, only records the target.
                if (frozenSpeed > 0) Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, turn.Step(jump, 1)), 3);
                else { Time.frameCount++; Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, turn.Step(jump, 0)), 3); }
                Time.frameCount++;
                // On the next frame the 90-degree change of target is not followed at once: the
                // result still lies more than 80 degrees from it, and Engaged shows the limiter
                // holding back.
                Assert.True(Quaternion.Angle(turn.Step(jump, 1), jump) > 80f);
                Assert.True(turn.Engaged);
            }
        }

        private static ArrivalTracker Tracker(Orbit o, Vessel.Situations situation)
        {
            Vessel v = TestWorld.Vessel("probe", o, situation);
            // The tracker is attached to the vessel's own game object and given the vessel, as it
            // would be for a vessel module.
            var t = v.gameObject.AddComponent<ArrivalTracker>();
            t.vessel = v;
            return t;
        }

        [Fact]
        public void ArrivalTrackerSavesItsBodiesAndSeedsOnlySettledVessels()
        {
            // A circular orbit with a radius equal to the Mun's 200 km radius places the lander at
            // its surface. LANDED is settled, so the Mun is seeded.
            ArrivalTracker landed = Tracker(new Orbit(0, 0, 200000, 0, 0, 0, 0, Mun), Vessel.Situations.LANDED);
            landed.EnsureSeeded();
            Assert.True(landed.HasVisited(Mun));

            // A near-circular orbit 100 km above Kerbin's 600 km radius, while ORBITING, also
            // counts as settled.
            ArrivalTracker captured = Tracker(new Orbit(0, 0.01, 700000, 0, 0, 0, 0, Kerbin), Vessel.Situations.ORBITING);
            captured.EnsureSeeded();
            Assert.True(captured.HasVisited(Kerbin));

            // At eccentricity 0.99 and ESCAPING, Kerbin is not seeded.
            ArrivalTracker leaving = Tracker(new Orbit(0, 0.99, 5e7, 0, 0, 0, 0, Kerbin), Vessel.Situations.ESCAPING);
            leaving.EnsureSeeded();
            Assert.False(leaving.HasVisited(Kerbin));

            var node = new ConfigNode("MODULE");
            landed.Save(node);
            ArrivalTracker reloaded = Tracker(new Orbit(0, 0, 700000, 0, 0, 0, 0, Kerbin), Vessel.Situations.LANDED);
            // The node makes a round trip through its text form, so the saved bodies must survive
            // parsing. After the load, seeding keeps the Mun and does not add Kerbin, where this
            // tracker is landed.
            reloaded.Load(ConfigNode.Parse(node.ToString()).GetNode("MODULE"));
            reloaded.EnsureSeeded();
            Assert.True(reloaded.HasVisited(Mun));
            Assert.False(reloaded.HasVisited(Kerbin));
        }

        [Fact]
        public void ArrivalCardNamesTheOrbitAndThePlanet()
        {
            // At universal time 7300 s the card reads "2 hours into the mission". The Mun's 60 km
            // threshold lies above the orbit's altitude.
            Planetarium.UniversalTime = 7300;
            Mun.scienceValues.spaceAltitudeThreshold = 60000;
            Mun.tidallyLocked = true;
            // A circular orbit with a 250 km semi-major axis over the Mun's 200 km radius gives Ap
            // and Pe of 50 km, below 60 km, so it reads Low Orbit. Gravity is 6.5138398e10 /
            // (2e5)² / 9.81 ≈ 0.166, shown as 0.17 g.
            Vessel v = TestWorld.Vessel("Lander", new Orbit(0, 0, 250000, 0, 0, 0, 0, Mun), Vessel.Situations.ORBITING);

            // The title is the bare name, even though displayName carries a ^N suffix.
            Assert.Equal("Mun", ArrivalText.Title(Mun));
            Assert.Equal(string.Join("\n", "Low Orbit", "Ap 50 km   ·   Pe 50 km", "2 hours into the mission",
                "Radius 200 km   ·   Gravity 0.17 g", "No atmosphere", "Tidally locked"),
                ArrivalText.Details(v, Mun, new Settings()));

            Kerbin.rotationPeriod = 21549.425;
            // Kepler's third law gives the semi-major axis whose period equals the rotation
            // period, a = cube root of mu·(T/2π)², about 3.46e6 m for Kerbin here.
            double sync = Math.Pow(Kerbin.gravParameter * Math.Pow(Kerbin.rotationPeriod / (2 * Math.PI), 2), 1.0 / 3);
            Assert.Equal("Synchronous Orbit", ArrivalText.OrbitClass(new Orbit(0, 0, sync, 0, 0, 0, 0, Kerbin), Kerbin));
            // A circular orbit of 1e6 m is 400 km above Kerbin's surface and reads High Orbit;
            // eccentricity 0.5 on the same axis reads Elliptical.
            Assert.Equal("High Orbit", ArrivalText.OrbitClass(new Orbit(0, 0, 1e6, 0, 0, 0, 0, Kerbin), Kerbin));
            Assert.Equal("Elliptical Orbit", ArrivalText.OrbitClass(new Orbit(0, 0.5, 1e6, 0, 0, 0, 0, Kerbin), Kerbin));
            // Gravity is 3.5316e12 / (6e5)² / 9.81 = 1.00 g. The 21549.425 s day shows as 5 hours
            // 59 minutes, dropping the last 9 s, and the Mun, listed in Kerbin's orbitingBodies,
            // is its one moon.
            Assert.Equal(new[] { "Radius 600 km   ·   Gravity 1.00 g", "No atmosphere", "Day 5 hours 59 minutes   ·   1 moon" },
                CardFacts.Planet(Kerbin).ToArray());
        }
    }
}
