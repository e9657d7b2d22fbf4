using System;
using UnityEngine;

namespace Seamless.Example
{
    // The solar system the game holds: a sun, the home planet with its Space Center, and a moon.
    // The bodies, their scaled-space models and the Space Center's buildings are built once at
    // start-up and kept across scenes, as the game keeps them.
    public sealed class SolarSystem
    {
        public readonly CelestialBody Sun, Kerbin, Mun;
        public readonly PSystemSetup Setup;
        /// <summary>The ground point the Space Center's camera turns about.</summary>
        public readonly Transform KscPivot;

        // The Space Center on the home planet.
        public const double KscLatitude = -0.0972, KscLongitude = -74.5577, KscAltitude = 64.8;
        // Scenery layer, which the ground raycasts look at.
        public const int SceneryLayer = 15;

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
            Kerbin.ocean = true;
            Kerbin.rotationPeriod = 21549.425;
            Kerbin.initialRotation = 90;
            Kerbin.scienceValues.spaceAltitudeThreshold = 250000;
            Terrain(Kerbin, 160000, KscAltitude, 6767);

            Mun = Body("Mun", 200000, 6.5138398e10, Kerbin);
            Mun.orbit = new Orbit(0, 0, 12000000, 0, 0, 1.7, 0, Kerbin);
            Mun.sphereOfInfluence = 2429559.1;
            Mun.rotationPeriod = 138984.38;
            Mun.tidallyLocked = true;
            Mun.scienceValues.spaceAltitudeThreshold = 60000;
            Terrain(Mun, 60000, 0, 7061);

            FlightGlobals.Bodies.Clear();
            FlightGlobals.Bodies.AddRange(new[] { Sun, Kerbin, Mun });

            var setup = new GameObject("PSystemSetup");
            UnityEngine.Object.DontDestroyOnLoad(setup);
            Setup = setup.AddComponent<PSystemSetup>();
            KscPivot = Place("SpaceCenter pivot", 0, 0, 0).transform;
            Facility("VehicleAssemblyBuilding", "Vehicle Assembly Building", -150, 60, new Vector3(110, 120, 130));
            Facility("SpaceplaneHangar", "Spaceplane Hangar", -250, -260, new Vector3(90, 30, 80));
            Facility("LaunchPad", "Launch Pad", 450, 40, new Vector3(60, 8, 60));
            Facility("Runway", "Runway", 0, -420, new Vector3(2400, 2, 70));
            Facility("TrackingStation", "Tracking Station", -480, 320, new Vector3(40, 40, 40));
        }

        public CelestialBody Named(string name)
        {
            foreach (CelestialBody b in FlightGlobals.Bodies) if (b.bodyName == name) return b;
            throw new ArgumentException("no body named " + name);
        }

        /// <summary>The Space Center's place, in absolute coordinates, at this time.</summary>
        public Vector3d KscAbsolute()
        {
            return Kerbin.GetWorldSurfacePosition(KscLatitude, KscLongitude, KscAltitude) + FloatingOrigin.Offset;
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
            b.scaledBody = new GameObject(name + " (scaled)");
            UnityEngine.Object.DontDestroyOnLoad(b.scaledBody);
            b.scaledBody.AddComponent<MapObject>().celestialBody = b;
            go.AddComponent<OrbitRendererBase>().OrbitLine = new Vectrosity.VectorLine(name + " orbit");
            return b;
        }

        // The body's terrain sphere: a surface at the given height, switched off above the given
        // altitude, the highest peak at radiusMax.
        private static void Terrain(CelestialBody b, double offAltitude, double surface, double peak)
        {
            var go = new GameObject(b.bodyName + " terrain");
            go.transform.SetParent(b.transform, false);
            b.pqsController = go.AddComponent<PQS>();
            b.pqsController.surfaceHeight = surface;
            b.pqsController.radiusMax = b.Radius + peak;
            var mod = new GameObject("CelestialBodyTransform");
            mod.transform.SetParent(go.transform, false);
            var ctb = mod.AddComponent<PQSMod_CelestialBodyTransform>();
            ctb.sphere = b.pqsController;
            ctb.deactivateAltitude = offAltitude;
        }

        // A point on Kerbin's terrain east and north of the Space Center, upright, turning with
        // the planet.
        private GameObject Place(string name, double east, double north, double up)
        {
            double la = KscLatitude * Math.PI / 180, lo = KscLongitude * Math.PI / 180;
            var n = new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
            var e = new Vector3d(-Math.Sin(lo), 0, Math.Cos(lo));
            Vector3d nn = Vector3d.Cross(e, n);
            var go = new GameObject(name);
            go.transform.SetParent(Kerbin.pqsController.transform, false);
            go.transform.localPosition = n * (Kerbin.Radius + KscAltitude + up) + e * east + nn * north;
            go.transform.localRotation = Quaternion.LookRotation(nn, n);
            return go;
        }

        // A facility: its transform, and one box of scenery (collider and mesh) standing on the
        // ground.
        private void Facility(string name, string display, double east, double north, Vector3 size)
        {
            GameObject f = Place(name, east, north, 0);
            f.layer = SceneryLayer;
            var box = new GameObject(name == "LaunchPad" ? "obj_pad" : name + " building");
            box.layer = SceneryLayer;
            box.transform.SetParent(f.transform, false);
            box.transform.localPosition = new Vector3(0, size.y / 2, 0);
            box.AddComponent<BoxCollider>().size = size;
            box.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            box.AddComponent<MeshRenderer>();
            Setup.SpaceCenterFacilities.Add(new PSystemSetup.SpaceCenterFacility
            {
                name = name, facilityDisplayName = display, facilityTransform = f.transform
            });
        }
    }
}
