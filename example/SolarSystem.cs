using System;
using UnityEngine;

namespace Seamless.Example
{
    // The solar system the game holds: a sun, the home planet with its Space Center, and a moon.
    // The bodies are built once at start-up and kept across scenes, as the game keeps them.
    public sealed class SolarSystem
    {
        public readonly CelestialBody Sun, Kerbin, Mun;

        // The Space Center on the home planet.
        public const double KscLatitude = -0.0972, KscLongitude = -74.5577, KscAltitude = 64.8;

        public SolarSystem()
        {
            Sun = Body("Sun", 261600000, 1.1723328e18, null);
            Sun.isStar = true;
            Sun.rotationPeriod = 432000;

            Kerbin = Body("Kerbin", 600000, 3.5316e12, Sun);
            Kerbin.orbit = new Orbit(0, 0, 13599840256, 0, 0, 3.14, 0, Sun);
            Kerbin.sphereOfInfluence = 84159286;
            Kerbin.atmosphere = true;
            Kerbin.atmosphereDepth = 70000;
            Kerbin.atmospherePressureSeaLevel = 101.325;
            Kerbin.atmosphereContainsOxygen = true;
            Kerbin.rotationPeriod = 21549.425;
            Kerbin.initialRotation = 90;
            Kerbin.scienceValues.spaceAltitudeThreshold = 250000;
            Terrain(Kerbin, 160000);

            Mun = Body("Mun", 200000, 6.5138398e10, Kerbin);
            Mun.orbit = new Orbit(0, 0, 12000000, 0, 0, 1.7, 0, Kerbin);
            Mun.sphereOfInfluence = 2429559.1;
            Mun.rotationPeriod = 138984.38;
            Mun.tidallyLocked = true;
            Mun.scienceValues.spaceAltitudeThreshold = 60000;
            Terrain(Mun, 60000);

            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.AddRange(new[] { Sun, Kerbin, Mun });
        }

        public CelestialBody Named(string name)
        {
            foreach (CelestialBody b in FlightGlobals.Bodies) if (b.bodyName == name) return b;
            throw new ArgumentException("no body named " + name);
        }

        private static CelestialBody Body(string name, double radius, double mu, CelestialBody parent)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var b = go.AddComponent<CelestialBody>();
            b.bodyName = name;
            b.displayName = name + "^N";
            b.Radius = radius;
            b.gravParameter = mu;
            b.GeeASL = mu / (radius * radius) / 9.80665;
            b.referenceBody = parent;
            if (parent != null) parent.orbitingBodies.Add(b);
            go.AddComponent<OrbitRendererBase>().OrbitLine = new Vectrosity.VectorLine(name + " orbit");
            return b;
        }

        // The body's terrain sphere, which switches off above the given altitude.
        private static void Terrain(CelestialBody b, double offAltitude)
        {
            var go = new GameObject(b.bodyName + " terrain");
            go.transform.SetParent(b.transform, false);
            b.pqsController = go.AddComponent<PQS>();
            var mod = new GameObject("CelestialBodyTransform");
            mod.transform.SetParent(go.transform, false);
            var ctb = mod.AddComponent<PQSMod_CelestialBodyTransform>();
            ctb.sphere = b.pqsController;
            ctb.deactivateAltitude = offAltitude;
        }
    }
}
