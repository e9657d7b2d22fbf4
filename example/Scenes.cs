using System;
using UnityEngine;

namespace Seamless.Example
{
    // The objects of the game's other scenes, as their scene files hold them: the interface and
    // the loading screen kept across scenes, the Space Center with its camera, the Tracking
    // Station's map camera, the editor with its building and craft, and the main menu.
    public sealed partial class Host
    {
        // The game's interface and loading screen, kept across scenes.
        private static void Interface()
        {
            var ui = new GameObject("UIMaster");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            var master = ui.AddComponent<KSP.UI.UIMasterController>();
            master.uiCamera = ui.AddComponent<Camera>();
            master.uiCamera.depth = 10;
            master.mainCanvas = Canvas(ui.transform, "MainCanvas");
            master.appCanvas = Canvas(ui.transform, "AppCanvas");

            var mask = new GameObject("LoadingBufferMask");
            UnityEngine.Object.DontDestroyOnLoad(mask);
            var m = mask.AddComponent<LoadingBufferMask>();
            m.camera = mask.AddComponent<Camera>();
            m.camera.depth = 20;
            m.camera.enabled = false;
        }

        private static Canvas Canvas(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            return c;
        }

        // The world's origin, which the game keeps near the camera's subject, and the bodies
        // placed from it.
        private static void Origin(Vector3d absolute)
        {
            FloatingOrigin.Offset = absolute;
            foreach (CelestialBody b in FlightGlobals.Bodies) b.UpdatePosition();
        }

        // The sky camera in scaled space following the given camera, the galaxy behind it and
        // the map camera on the home planet.
        private void Cameras(Transform follow)
        {
            var scaled = new GameObject("ScaledCamera");
            var sc = scaled.AddComponent<ScaledCamera>();
            sc.cam = scaled.AddComponent<Camera>();
            sc.cam.depth = -2;
            sc.tgtRef = follow;
            var galaxy = new GameObject("GalaxyCamera");
            sc.galaxyCamera = galaxy.AddComponent<Camera>();
            sc.galaxyCamera.depth = -3;
            galaxy.AddComponent<GalaxyCubeControl>().maxGalaxyColor = new Color(0.6f, 0.6f, 0.65f, 1f);
            var map = new GameObject("PlanetariumCamera");
            map.AddComponent<Camera>().enabled = follow == null;
            var pc = map.AddComponent<PlanetariumCamera>();
            pc.enabled = follow == null;
            pc.target = System.Kerbin.scaledBody.GetComponent<MapObject>();
            pc.minDistance = (float)(System.Kerbin.Radius * 2 * ScaledSpace.InverseScaleFactor);
            pc.Distance = pc.minDistance * 3;
        }

        // The Space Center: the flight camera hangs under the Space Center camera's
        // CameraTransform, which turns about the pivot on the ground.
        private void BuildSpaceCenter()
        {
            Origin(Vector3d.zero);
            Origin(System.KscAbsolute());
            var sc = new GameObject("SpaceCenter").AddComponent<SpaceCenter>();
            sc.Latitude = SolarSystem.KscLatitude;
            sc.Longitude = SolarSystem.KscLongitude;
            var sccGo = new GameObject("SpaceCenterCamera");
            var scc = sccGo.AddComponent<SpaceCenterCamera2>();
            scc.pivot = System.KscPivot;
            var ct = new GameObject("CameraTransform");
            ct.transform.SetParent(sccGo.transform, false);
            ct.transform.localPosition = Vector3.back * scc.zoom;
            FlightCamera fc = FlightCamera.Create("FlightCamera");
            fc.DeactivateUpdate();
            fc.transform.SetParent(ct.transform, false);
            EngineLoop.Send(scc, "UpdateTransform");
            Cameras(fc.transform);
            UnloadedVessels();
        }

        // Outside flight the save's vessels are in the scene unloaded, as the game keeps them.
        private void UnloadedVessels()
        {
            foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
                FlightGlobals.Vessels.Add(MakeVessel(pv));
        }

        // The Tracking Station: the map camera over the home planet, in scaled space.
        private void BuildTrackingStation()
        {
            Origin(Vector3d.zero);
            Origin(System.KscAbsolute());
            Cameras(null);
            UnloadedVessels();
        }

        // The editor: the facility's building around the construction space, its doors open on
        // one side, the launch site beyond them, the editor camera and the craft being built.
        private void BuildEditor()
        {
            // The building stands on its own, far from the planet's scenery.
            Origin(Vector3d.zero);
            Origin(System.KscAbsolute() + System.Kerbin.GetSurfaceNVector(SolarSystem.KscLatitude, SolarSystem.KscLongitude) * 200000.0);
            bool sph = EditorDriver.editorFacility == EditorFacility.SPH;
            var logic = new GameObject("EditorLogic").AddComponent<EditorLogic>();
            logic.ship = new ShipConstruct { shipName = "Untitled Space Craft" };
            var bounds = new GameObject("EditorBounds").AddComponent<EditorBounds>();
            bounds.constructionBounds = new Bounds(new Vector3(0, 30, 0), new Vector3(60, 60, 60));
            // Four walls and a roof, with a door 40 m wide and 50 m high in the east wall.
            Wall("north wall", new Vector3(0, 40, 60), new Vector3(120, 80, 2));
            Wall("south wall", new Vector3(0, 40, -60), new Vector3(120, 80, 2));
            Wall("west wall", new Vector3(-60, 40, 0), new Vector3(2, 80, 120));
            Wall("east wall north of the door", new Vector3(60, 40, 40), new Vector3(2, 80, 40));
            Wall("east wall south of the door", new Vector3(60, 40, -40), new Vector3(2, 80, 40));
            Wall("east wall over the door", new Vector3(60, 65, 0), new Vector3(2, 30, 40));
            Wall("roof", new Vector3(0, 81, 0), new Vector3(120, 2, 120));
            Wall("floor", new Vector3(0, -1, 0), new Vector3(120, 2, 120));
            var site = new GameObject(sph ? "runway" : "obj_pad");
            var siteParent = new GameObject(sph ? "Runway" : "LaunchPad");
            site.transform.SetParent(siteParent.transform, false);
            siteParent.transform.position = new Vector3(600, -5, 0);
            site.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(60, 8, 60)) };
            site.AddComponent<MeshRenderer>();

            var camGo = new GameObject("EditorCamera");
            camGo.tag = "MainCamera";
            var ec = camGo.AddComponent<EditorCamera>();
            ec.cam = camGo.AddComponent<Camera>();
            camGo.transform.position = new Vector3(-40, 20, -30);
            camGo.transform.rotation = Quaternion.LookRotation(new Vector3(40, 0, 30), Vector3.up);
            if (sph) camGo.AddComponent<SPHCamera>(); else camGo.AddComponent<VABCamera>();
            new GameObject("Craft").AddComponent<Part>().partName = "mk1pod";
        }

        private static void Wall(string name, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = centre;
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>();
        }

        // The main menu: its camera looking at the planet scene, lit by a sun, and its buttons.
        private void BuildMainMenu()
        {
            Origin(Vector3d.zero);
            Origin(System.KscAbsolute());
            var menu = new GameObject("MainMenu").AddComponent<MainMenu>();
            var env = menu.gameObject.AddComponent<MainMenuEnvLogic>();
            menu.envLogic = env;
            var area = new GameObject("MenuArea");
            var planet = new GameObject("Kerbin");
            planet.transform.SetParent(area.transform, false);
            planet.transform.position = new Vector3(0, 0, 3000);
            planet.transform.localScale = new Vector3(1000, 1000, 1000);
            planet.AddComponent<Rotato>();
            planet.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one * 2) };
            planet.AddComponent<MeshRenderer>();
            env.areas = new[] { area };
            var camGo = new GameObject("MenuCamera");
            camGo.tag = "MainCamera";
            env.landscapeCamera = camGo.AddComponent<Camera>();
            camGo.transform.rotation = Quaternion.LookRotation(new Vector3(0.3f, 0, 1), Vector3.up);
            var sun = new GameObject("Sun light");
            sun.transform.rotation = Quaternion.LookRotation(new Vector3(-0.5f, -0.2f, 1), Vector3.up);
            sun.AddComponent<Light>().intensity = 1.2f;
            foreach (string b in new[] { "Start Game", "Settings", "Quit" })
                new GameObject(b).AddComponent<KSP.UI.Screens.TextProButton3D>().transform.SetParent(menu.transform, false);
            Canvas(menu.transform, "MenuCanvas");
        }
    }
}
