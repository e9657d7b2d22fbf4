using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Seamless.Example
{
    // The save and the flight scene: the game's save read into the loaded game, the flight's
    // vessels built from it (orbit or surface place, parts, engines, vessel modules with their
    // saved nodes), its cameras, and the flight written back into the save when it is left.
    public sealed partial class Host
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public void LoadSave(string name)
        {
            ConfigNode root = ConfigNode.Load(Path.Combine(GameDir, "saves", name, "persistent.sfs"));
            gameNode = root.GetNode("GAME");
            var game = new Game
            {
                Title = gameNode.GetValue("Title") ?? name,
                Mode = (Game.Modes)Enum.Parse(typeof(Game.Modes), gameNode.GetValue("Mode") ?? "SANDBOX", true)
            };
            foreach (ConfigNode s in gameNode.GetNodes("SCENARIO")) game.scenarios.Add(new ProtoScenarioModule(s));
            ConfigNode fs = gameNode.GetNode("FLIGHTSTATE") ?? gameNode.AddNode("FLIGHTSTATE");
            game.flightState.universalTime = Num(fs, "UT");
            game.flightState.activeVesselIdx = (int)Num(fs, "activeVessel");
            vesselNodes.Clear();
            foreach (ConfigNode vn in fs.GetNodes("VESSEL"))
            {
                var pv = new ProtoVessel
                {
                    vesselName = vn.GetValue("name"),
                    vesselType = (VesselType)Enum.Parse(typeof(VesselType), vn.GetValue("type") ?? "Ship", true)
                };
                foreach (ConfigNode p in vn.GetNodes("PART"))
                    pv.protoPartSnapshots.Add(new ProtoPartSnapshot { partName = p.GetValue("name"), position = Vec(p.GetValue("pos")) });
                game.flightState.protoVessels.Add(pv);
                vesselNodes[pv] = vn;
            }
            HighLogic.CurrentGame = game;
            HighLogic.SaveFolder = name;
            Planetarium.UniversalTime = game.flightState.universalTime;
        }

        private static double Num(ConfigNode n, string key, double fallback = 0)
        {
            string v = n.GetValue(key);
            return v != null ? double.Parse(v, Inv) : fallback;
        }

        private static Vector3 Vec(string s)
        {
            if (string.IsNullOrEmpty(s)) return Vector3.zero;
            float[] f = s.Split(',').Select(x => float.Parse(x, Inv)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        // The flight: the vessels, the focus, the cameras.
        private void BuildFlight()
        {
            Game game = HighLogic.CurrentGame;
            FloatingOrigin.Offset = Vector3d.zero;
            FlightGlobals.Vessels.Clear();
            foreach (ProtoVessel pv in game.flightState.protoVessels) FlightGlobals.Vessels.Add(MakeVessel(pv, vesselNodes[pv]));
            int focus = FlightDriver.FocusVesselAfterLoad;
            Vessel active = focus >= 0 && focus < FlightGlobals.Vessels.Count ? FlightGlobals.Vessels[focus] : FlightGlobals.Vessels.FirstOrDefault();
            FlightGlobals.ActiveVessel = active;
            if (active != null)
            {
                // The world's origin stays near the active vessel.
                FloatingOrigin.Offset = active.GetWorldPos3D();
                foreach (Vessel v in FlightGlobals.Vessels)
                    v.loaded = v == active || (v.GetWorldPos3D() - active.GetWorldPos3D()).magnitude < 2500;
            }
            foreach (Vessel v in FlightGlobals.Vessels) v.transform.position = v.GetWorldPos3D();

            FlightCamera fc = FlightCamera.Create("FlightCamera");
            if (active != null)
            {
                fc.Target = active.transform;
                Vector3 size = ShipConstruction.CalculateCraftSize(active.parts, active.rootPart);
                fc.Distance = Math.Max(fc.minDistance, Math.Max(size.x, Math.Max(size.y, size.z)) * 3);
            }
            Cameras();
            new GameObject("CameraManager").AddComponent<CameraManager>();
            FlightGlobals.ready = true;
        }

        // The scaled-space sky camera, the galaxy behind it and the map camera, in every scene
        // that shows the planets.
        private static void Cameras()
        {
            var scaled = new GameObject("ScaledCamera");
            scaled.AddComponent<Camera>().depth = -2;
            var sc = scaled.AddComponent<ScaledCamera>();
            var galaxy = new GameObject("GalaxyCamera");
            sc.galaxyCamera = galaxy.AddComponent<Camera>();
            sc.galaxyCamera.depth = -3;
            galaxy.AddComponent<GalaxyCubeControl>().maxGalaxyColor = new Color(0.6f, 0.6f, 0.65f, 1f);
            if (FlightCamera.fetch != null) sc.tgtRef = FlightCamera.fetch.transform;
            var map = new GameObject("PlanetariumCamera");
            map.AddComponent<Camera>().enabled = false;
            map.AddComponent<PlanetariumCamera>().enabled = false;
        }

        private Vessel MakeVessel(ProtoVessel pv, ConfigNode vn)
        {
            var go = new GameObject(pv.vesselName);
            var v = go.AddComponent<Vessel>();
            v.vesselName = pv.vesselName;
            v.vesselType = pv.vesselType;
            v.protoVessel = pv;
            pv.vesselRef = v;
            v.situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), vn.GetValue("sit") ?? "ORBITING", true);
            v.launchTime = Num(vn, "lct");
            v.persistentId = (uint)Num(vn, "persistentId");
            v.latitude = Num(vn, "lat");
            v.longitude = Num(vn, "lon");
            v.surfaceAltitude = Num(vn, "alt");
            ConfigNode o = vn.GetNode("ORBIT");
            v.orbitDriver = go.AddComponent<OrbitDriver>();
            v.orbitDriver.orbit = new Orbit(Num(o, "INC"), Num(o, "ECC"), Num(o, "SMA"), Num(o, "LAN"), Num(o, "LPE"),
                Num(o, "MNA"), Num(o, "EPH"), System.Named(o.GetValue("REF")));
            v.orbitDriver.celestialBody = v.mainBody;
            go.AddComponent<OrbitRendererBase>().OrbitLine = new Vectrosity.VectorLine(pv.vesselName + " orbit");

            foreach (ConfigNode pn in vn.GetNodes("PART"))
            {
                var partGo = new GameObject(pn.GetValue("name"));
                partGo.transform.SetParent(go.transform, false);
                partGo.transform.localPosition = Vec(pn.GetValue("pos"));
                var part = partGo.AddComponent<Part>();
                part.partName = pn.GetValue("name");
                part.vessel = v;
                foreach (ConfigNode mn in pn.GetNodes("MODULE"))
                {
                    if (mn.GetValue("name") != "ModuleEngines") continue;
                    var e = partGo.AddComponent<ModuleEngines>();
                    e.part = part;
                    e.EngineIgnited = bool.Parse(mn.GetValue("EngineIgnited") ?? "false");
                    e.currentThrottle = (float)Num(mn, "currentThrottle");
                    e.finalThrust = (float)Num(mn, "finalThrust");
                    part.Modules.Add(e);
                }
                v.parts.Add(part);
            }
            v.rootPart = v.parts.FirstOrDefault();

            ConfigNode saved = vn.GetNode("VESSELMODULES");
            foreach (Type t in vesselModules)
            {
                var m = (VesselModule)go.AddComponent(t);
                m.vessel = v;
                v.vesselModules.Add(m);
                m.Load(saved?.GetNode(t.Name) ?? new ConfigNode(t.Name));
            }
            return v;
        }

        // The game saves the flight when it is left: each vessel module writes its node back.
        public void SaveFlight()
        {
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v == null || v.protoVessel == null || !vesselNodes.TryGetValue(v.protoVessel, out ConfigNode vn)) continue;
                ConfigNode saved = vn.GetNode("VESSELMODULES") ?? vn.AddNode("VESSELMODULES");
                foreach (VesselModule m in v.vesselModules)
                {
                    ConfigNode n = saved.GetNode(m.GetType().Name) ?? saved.AddNode(m.GetType().Name);
                    m.Save(n);
                }
            }
            HighLogic.CurrentGame.flightState.universalTime = Planetarium.GetUniversalTime();
            gameNode.GetNode("FLIGHTSTATE").SetValue("UT", Planetarium.GetUniversalTime().ToString("R", Inv), true);
        }
    }
}
