/*
 * Reads a save into the loaded game, builds the flight scene's vessels from its proto-vessels, and
 * writes each vessel module's state back on leaving. BuildFlight takes either the cached launch
 * state or the current game. For a launch, NewCraft first appends the new proto-vessel and points
 * the focus at it. MakeVessel links each Vessel and its ProtoVessel both ways, and SaveFlight
 * relies on that link to find the node each module writes into.
 */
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
        public void LoadSave(string folder, string name)
        {
            HighLogic.SaveFolder = folder;
            HighLogic.CurrentGame = GamePersistence.LoadGame(name, folder);
            // The clock resumes at the time stored in the save's flight state.
            Planetarium.UniversalTime = HighLogic.CurrentGame.flightState.universalTime;
        }

        // The flight: the vessels, the focus, the cameras.
        private void BuildFlight()
        {
            // A RESUME_SAVED_CACHE start with no cached game falls back to the current game.
            Game game = FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE
                && FlightDriver.FlightStateCache != null ? FlightDriver.FlightStateCache : HighLogic.CurrentGame;
            // Bodies are placed from a zero offset before any vessel is built; the origin moves to
            // the active vessel only once one is chosen.
            Origin(Vector3d.zero);
            // This runs before the loop so that the launched craft is already in protoVessels and
            // is built with the rest.
            if (FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.NEW_FROM_FILE) NewCraft(game);
            foreach (ProtoVessel pv in game.flightState.protoVessels) FlightGlobals.Vessels.Add(MakeVessel(pv));
            int focus = FlightDriver.FocusVesselAfterLoad;
            // A focus index out of range falls back to the first vessel, or to null when there are
            // none; with 3 vessels and a focus of 5, Vessels[0] becomes active.
            Vessel active = focus >= 0 && focus < FlightGlobals.Vessels.Count ? FlightGlobals.Vessels[focus] : FlightGlobals.Vessels.FirstOrDefault();
            FlightGlobals.ActiveVessel = active;
            if (active != null)
            {
                // The world's origin stays near the active vessel.
                Origin(active.GetWorldPos3D());
                // A vessel is loaded only if it is the active one or lies within its situation's
                // load range of the active vessel; the others stay unloaded.
                foreach (Vessel v in FlightGlobals.Vessels)
                    if (v == active || (v.GetWorldPos3D() - active.GetWorldPos3D()).magnitude < v.vesselRanges.GetSituationRanges(v.situation).load)
                        v.Load();
            }
            // This runs after the origin has moved, so every vessel's transform, loaded or not, is
            // placed against the final origin.
            foreach (Vessel v in FlightGlobals.Vessels) v.transform.position = v.GetWorldPos3D();

            FlightCamera fc = FlightCamera.Create("FlightCamera");
            if (active != null)
            {
                fc.Target = active.transform;
                fc.GetPivot().position = active.transform.position;
                Vector3 size = ShipConstruction.CalculateCraftSize(active.parts, active.rootPart);
                // The distance is three times the craft's largest extent, but never less than
                // minDistance; a size of (2, 8, 3) gives 24.
                fc.Distance = Math.Max(fc.minDistance, Math.Max(size.x, Math.Max(size.y, size.z)) * 3);
            }
            Cameras(fc.transform);
            new GameObject("CameraManager").AddComponent<CameraManager>();
            // Ready is set last, once the vessels and cameras exist.
            FlightGlobals.ready = true;
        }

        // A launch: the craft file's parts become a new vessel standing on the launch site, and
        // the game keeps the flight as launched for a revert.
        private void NewCraft(Game game)
        {
            ConfigNode craft = ConfigNode.Load(FlightDriver.newShipToLoadPath);
            Transform site = System.Setup.GetSpaceCenterFacility(FlightDriver.LaunchSiteName).facilityTransform;
            // The craft starts 10 m above the launch site along the site's up direction.
            Vector3d at = (Vector3d)site.position + (Vector3d)(site.up * 10f);
            var vn = new ConfigNode("VESSEL");
            vn.AddValue("name", craft.GetValue("ship"));
            vn.AddValue("sit", "PRELAUNCH");
            // The "R" format with the invariant culture writes full-precision numbers with a dot
            // as the decimal separator, whatever the machine's culture.
            vn.AddValue("lct", Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture));
            vn.AddValue("lat", System.Kerbin.GetLatitude(at).ToString("R", CultureInfo.InvariantCulture));
            vn.AddValue("lon", System.Kerbin.GetLongitude(at).ToString("R", CultureInfo.InvariantCulture));
            vn.AddValue("alt", System.Kerbin.GetAltitude(at).ToString("R", CultureInfo.InvariantCulture));
            ConfigNode orbit = vn.AddNode("ORBIT");
            orbit.AddValue("SMA", System.Kerbin.Radius);
            orbit.AddValue("REF", "Kerbin");
            // The craft file's PART nodes are copied unchanged into the vessel node.
            foreach (ConfigNode p in craft.GetNodes("PART")) vn.AddNode(p);
            game.flightState.protoVessels.Add(new ProtoVessel(vn));
            // The new vessel is always last, so its index is Count - 1; with 2 vessels saved it
            // becomes index 2, for both the save's active index and the focus.
            game.flightState.activeVesselIdx = FlightDriver.FocusVesselAfterLoad = game.flightState.protoVessels.Count - 1;
            // Caching the game with the launched vessel lets Revert rebuild the flight from this
            // state.
            FlightDriver.FlightStateCache = game;
        }

        private Vessel MakeVessel(ProtoVessel pv)
        {
            var go = new GameObject(pv.vesselName);
            var v = go.AddComponent<Vessel>();
            v.vesselName = pv.vesselName;
            v.vesselType = pv.vesselType;
            v.protoVessel = pv;
            // This back-link is how SaveFlight finds the proto-vessel to write into; SaveFlight
            // skips any vessel without one.
            pv.vesselRef = v;
            v.id = pv.vesselID;
            v.situation = pv.situation;
            v.launchTime = pv.launchTime;
            v.persistentId = pv.persistentId;
            v.latitude = pv.latitude;
            v.longitude = pv.longitude;
            v.surfaceAltitude = pv.altitude;
            v.crew.AddRange(pv.crew);
            v.orbitDriver = go.AddComponent<OrbitDriver>();
            v.orbitDriver.orbit = pv.orbitSnapShot.Load();
            v.orbitDriver.celestialBody = v.mainBody;
            go.AddComponent<OrbitRendererBase>().OrbitLine = new Vectrosity.VectorLine(pv.vesselName + " orbit");

            // Parts hang under the vessel's object at their saved local positions, in saved order.
            foreach (ProtoPartSnapshot ps in pv.protoPartSnapshots)
            {
                var partGo = new GameObject(ps.partName);
                partGo.transform.SetParent(go.transform, false);
                partGo.transform.localPosition = ps.position;
                var part = partGo.AddComponent<Part>();
                part.partName = ps.partName;
                part.vessel = v;
                // Only modules named ModuleEngines become components; any other saved module is
                // ignored.
                foreach (ConfigNode mn in ps.modules.Where(m => m.GetValue("name") == "ModuleEngines"))
                {
                    var e = partGo.AddComponent<ModuleEngines>();
                    e.part = part;
                    // Missing values default to off and zero; the numbers are parsed with the
                    // invariant culture to match how they are written.
                    e.EngineIgnited = bool.Parse(mn.GetValue("EngineIgnited") ?? "false");
                    e.currentThrottle = float.Parse(mn.GetValue("currentThrottle") ?? "0", CultureInfo.InvariantCulture);
                    e.finalThrust = float.Parse(mn.GetValue("finalThrust") ?? "0", CultureInfo.InvariantCulture);
                    part.Modules.Add(e);
                }
                v.parts.Add(part);
            }
            // The first part becomes the root, or null for a vessel with no parts.
            v.rootPart = v.parts.FirstOrDefault();

            // Each vessel gets one instance of every type LoadAddons found; each instance loads
            // the saved node named after its type's short name, or an empty node.
            foreach (Type t in vesselModules)
            {
                var m = (VesselModule)go.AddComponent(t);
                m.vessel = v;
                v.vesselModules.Add(m);
                m.Load(pv.vesselModules.GetNode(t.Name) ?? new ConfigNode(t.Name));
            }
            return v;
        }

        // The game saves the flight when it is left: each vessel module writes its node back.
        public void SaveFlight()
        {
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                // Vessels that are null or have no proto-vessel are skipped.
                if (v == null || v.protoVessel == null) continue;
                foreach (VesselModule m in v.vesselModules)
                {
                    string n = m.GetType().Name;
                    // A node is looked up or added under the type's short name, the same name
                    // MakeVessel reads, so a module's state carries over from one scene to the
                    // next.
                    m.Save(v.protoVessel.vesselModules.GetNode(n) ?? v.protoVessel.vesselModules.AddNode(n));
                }
            }
            HighLogic.CurrentGame.flightState.universalTime = Planetarium.GetUniversalTime();
            if (FlightGlobals.ActiveVessel != null)
                HighLogic.CurrentGame.flightState.activeVesselIdx = FlightGlobals.Vessels.IndexOf(FlightGlobals.ActiveVessel);
        }
    }
}
