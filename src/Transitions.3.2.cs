using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Force-transition back to the spot the flight started from, from a live
        /// flight. The view ends over the place the craft stood on when the flight
        /// began. False if the flight started off the ground (in orbit, in the air...).
        /// </summary>
        bool BeginRevertToLaunch(Vessel v, FlightCamera fc)
        {
            ProtoVessel pv = null;
            try
            {
                Game game = FlightDriver.FlightStateCache;
                int idx = FlightDriver.FocusVesselAfterLoad;
                if (game != null && game.flightState != null
                    && idx >= 0 && idx < game.flightState.protoVessels.Count)
                    pv = game.flightState.protoVessels[idx];
            }
            catch { }
            // With no cached flight or an index out of range, there is no revert transition.
            if (pv == null) return false;

            // A craft that began the flight off the ground has no pad or runway to go
            // back to: anything that did not start on the surface is refused.
            if (pv.situation != Vessel.Situations.PRELAUNCH
                && pv.situation != Vessel.Situations.LANDED
                && pv.situation != Vessel.Situations.SPLASHED)
            {
                Log.Info("revert to launch: the flight started " + pv.situation +
                    " - no transition");
                return false;
            }

            CelestialBody body;
            // A bad body index fails the revert rather than throwing.
            try { body = FlightGlobals.Bodies[pv.orbitSnapShot.ReferenceBodyIndex]; }
            catch { return false; }
            double lat = pv.latitude, lon = pv.longitude, alt = pv.altitude;
            Vector3d pos0 = body.GetWorldSurfacePosition(lat, lon, alt);

            Vector3d off; Quaternion rot; Vector3 ray; double tan;
            // A height below sea level is framed as if at sea level.
            Shots.Aerial(S, pos0, body, Math.Max(0.0, alt), out off, out rot, out ray, out tan);
            Carry(body, true, off, rot, ray, tan);
            targetId = pv.vesselID;
            switchVessel = null;
            switchVesselSize = Shots.VesselSize(v);
            // When the saved craft has no name, the live vessel's name is used.
            titleText = string.IsNullOrEmpty(pv.vesselName) ? v.vesselName : pv.vesselName;
            detailText = "Reverting to launch\n" +
                (pv.situation == Vessel.Situations.PRELAUNCH
                    ? SiteLabel(FlightDriver.LaunchSiteName)
                    : ProtoSituation(pv, body))
                + "\n" + SafeDate();
            framedBody = null;
            lowerThird = true;

            travelBody = body;
            // The point is recomputed from latitude, longitude and height on every call, so it
            // follows the body as the world moves.
            travelSubject = () => body.GetWorldSurfacePosition(lat, lon, alt);
            departTarget = anchor =>
            {
                CamPose reaim = Shots.ReaimOnVessel(off, rot, ray, tan);
                Vector3d look = body.GetWorldSurfacePosition(lat, lon, alt);
                // The pose is returned relative to whatever anchor the caller passes.
                return new CamPose(look + reaim.Off - anchor, reaim.Rot, reaim.TanV);
            };

            Log.Info("revert to launch: " + titleText + " back to " +
                SiteLabel(FlightDriver.LaunchSiteName));
            BeginFromFlight(v, fc, GameScenes.FLIGHT, Kind.RevertToLaunch);
            return true;
        }

        /// <summary>
        /// The craft's name from a .craft file: the "ship = " field, or null when the
        /// file is missing or has none.
        /// </summary>
        static string CraftName(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
                foreach (string raw in System.IO.File.ReadLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // The key must come before '=' and, once trimmed, be exactly "ship"
                    // (case-sensitive). The first such line wins.
                    if (eq > 0 && line.Substring(0, eq).Trim() == "ship")
                        return line.Substring(eq + 1).Trim();
                    // The search ends at the first PART line, so a ship field after it is never
                    // found.
                    if (line.StartsWith("PART", StringComparison.Ordinal)) break; // header done
                }
            }
            catch { }
            return null;
        }

        // ---- Scene trigger ------------------------------------------------

        /// <summary>Leave the Tracking Station for the Space Center, or for the editor
        /// when that is the scene asked for, with the home body framed from afar.</summary>
        bool TryStartTrackingToKsc(GameScenes scene = GameScenes.SPACECENTER)
        {
            S = Settings.Load();
            // The editor and the Space Center each have their own switch.
            if (!S.enabled || !(scene == GameScenes.EDITOR
                    ? S.editorTransition : S.spaceCenterFromTrackingStation)) return false;
            PlanetariumCamera pc = PlanetariumCamera.fetch;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (pc == null || home == null || ScaledCamera.Instance == null) return false;

            Vector3d site = KscSite(home);
            Shot shot = ShotSolver.SolveFar(S, site, home, Shots.SunDir(home),
                CameraRig.Aspect, true);
            // This maps the 0..1 setting to -1..1 screen space: 0.5 becomes 0 and 0.75 becomes
            // 0.5.
            double sx = 2.0 * S.planetScreenX - 1.0;
            Carry(home, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);
            titleText = scene == GameScenes.EDITOR
                ? EditorName(EditorDriver.editorFacility) : ArrivalText.BodyName(home);
            detailText = (scene == GameScenes.EDITOR
                    ? ArrivalText.BodyName(home)
                    : "Kerbal Space Center")
                + "\n" + SafeDate();
            framedBody = home;
            lowerThird = false;
            switchVessel = null;

            travelBody = home;
            travelCenter = null;
            travelSubject = () => home.position;
            departTarget = anchor =>
            {
                CamPose reaim = Shots.Reaim(shot, site, home, sx, shot.TanV);
                return new CamPose(site + reaim.Off - anchor, reaim.Rot, reaim.TanV);
            };

            PlanetariumRig rig = new PlanetariumRig(S, pc);
            // The start point is taken once, here, and does not follow the camera afterwards.
            Vector3d anchor0 = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
            Log.Info("Tracking Station -> " + (scene == GameScenes.EDITOR
                ? titleText : "Space Center"));
            BeginCommon(rig, () => anchor0,
                () => PlanetariumCamera.fetch == pc, NearestBody(anchor0, home),
                10.0, false, scene, scene == GameScenes.EDITOR ? Kind.PlanetariumToEditor : Kind.PlanetariumToSpaceCenter);
            return true;
        }

        /// <summary>
        /// A save is loading from the main menu: a card naming the save, its mode, its
        /// date and the save's facts, shown while the Space Center loads.
        /// </summary>
        bool TryStartSaveLoad()
        {
            // This is cleared before any check, so it is cleared even when the transition is
            // refused.
            menuViewValid = false;
            S = Settings.Load();
            if (!S.enabled || !S.saveLoadTransition) return false;

            Game game = HighLogic.CurrentGame;
            if (game == null) return false;
            string mode = ModeName(game);
            // A game whose mode has no name gets no card.
            if (mode == null) return false;

            // The fallbacks run in order: save folder, game title, then a fixed name.
            string save = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(save)) save = game.Title;
            if (string.IsNullOrEmpty(save)) save = "Kerbal Space Program";
            double ut = 0;
            try { if (game.flightState != null) ut = game.flightState.universalTime; }
            catch { }
            string date;
            // A date that fails to print is empty, and the separator is then left out.
            try { date = KSPUtil.PrintDate(ut, false, false); } catch { date = ""; }

            titleText = save;
            detailText = string.Join("\n", new[]
                {
                    mode + (string.IsNullOrEmpty(date) ? "" : "   ·   " + date)
                }
                .Concat(CardFacts.Save(game)).ToArray());
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;

            Log.Info("loading save " + save + " (" + mode + ", " + date + ")");
            HideMenu();
            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); } catch { }
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10.0,
                false, GameScenes.SPACECENTER, Kind.SaveLoad);
            return true;
        }

        bool FacadePose(EditorFacility f, CelestialBody home, Vector3d camPos, out FacadeShot fs)
        {
            fs = default(FacadeShot);
            PSystemSetup.SpaceCenterFacility bf = Facility(
                f == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (bf == null || bf.facilityTransform == null) return false;
            Vector3d c; Vector3 ext; Quaternion rot; string how;
            if (!BuildingBox(bf.facilityTransform, out c, out ext, out rot, out how)) return false;
            Vector3d up = (c - home.position).normalized;
            string which = f == EditorFacility.SPH ? "the runway" : "the launch pad";
            PSystemSetup.SpaceCenterFacility fac = Facility(
                f == EditorFacility.SPH ? "Runway" : "LaunchPad");
            Vector3d facing = fac != null && fac.facilityTransform != null
                ? (Vector3d)fac.facilityTransform.position - c
                : camPos - c;
            if (fac == null || fac.facilityTransform == null) which = "the camera";
            // Facing is kept level: its vertical part is removed.
            facing = facing - up * Vector3d.Dot(facing, up);
            // Under a metre of level length, any direction perpendicular to up is used.
            facing = facing.sqrMagnitude > 1.0 ? facing.normalized : ShotSolver.Perp(up);
            double sup  = Support(ext, rot, facing);
            double supV = Support(ext, rot, up);
            // The ground is sampled 6 m in front of the face.
            Vector3d nearP = c + facing * (sup + 6.0);
            double gBase = BaseGround(home, nearP, c);
            // Building height is the distance from the base ground to the top of the box, capped
            // at the box's full height and never under 10 m. For example, with a box 30 m
            // half-tall whose centre is 25 m above the ground, 25 + 30 = 55, under the cap of 60,
            // so bH = 55.
            double bH = Math.Max(10.0, Math.Min((c - home.position).magnitude + supV - gBase,
                                                2.0 * supV));
            // The stand-off is 1.35 × height, held within 40 to 400 m. With bH = 55 that gives
            // 74.25 m.
            double dist = Clamp(1.35 * bH, 40.0, 400.0);
            Vector3d pos = c + facing * (sup + dist);
            // Never put the camera below the ground it stands on.
            double gMax = GroundRadius(home, pos, true);
            // The camera is never lower than the ground at its own spot, nor more than 5 m below
            // the building's base ground.
            double camR = Math.Max(gMax, gBase - 5.0);
            // The lift is 0.3 × height, held within 12 to 60 m. bH = 55 gives 16.5 m.
            fs.End = home.position + (pos - home.position).normalized * (camR + Clamp(0.3 * bH, 12.0, 60.0));
            Vector3d lookAt = c + facing * sup;
            // The look point is on the front face, 0.45 of the building's height above the base
            // ground.
            fs.Look = home.position + (lookAt - home.position).normalized * (gBase + 0.45 * bH);
            fs.Mid  = home.position + (c - home.position).normalized * (gBase + 0.45 * bH);
            // The tangent is for half the vertical field of view. A 60° field gives tan 30° ≈
            // 0.577.
            fs.Tan  = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180.0);
            fs.Rot  = ShotSolver.AimAnyRay(fs.Look - fs.End, new Vector3d(0, 0, 1), up);
            fs.Fac  = bf;
            fs.Describe = string.Format(System.Globalization.CultureInfo.InvariantCulture,
               "ground {0:F0} m, building {1:F0} m high, {2:F0} m across, from {3}; view {4:F0} m in front of the side facing {5}, {6:F0} m above the ground, looking at {7:F0} m",
                gBase - home.Radius, bH, 2.0 * sup, how, dist, which,
                (fs.End - home.position).magnitude - camR, 0.45 * bH);
            return true;
        }

        // ---- Editor -> Space Center ---------------------------------------

        /// <summary>Leave the editor for the Space Center, remembering the facility
        /// left behind. False when the transition is off or there is no home body.</summary>
        bool TryStartEditorExit()
        {
            S = Settings.Load();
            if (!S.enabled || !S.editorExitTransition) return false;

            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); } catch { }
            if (home == null) return false;

            titleText = "Kerbal Space Center";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            // The facility is remembered before the editor scene goes.
            exitFacility = EditorDriver.editorFacility;

            Log.Info("leaving the " + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB") +
                " for the Space Center");
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10.0,
                false, GameScenes.SPACECENTER, Kind.EditorExit);
            return true;
        }

        /// <summary>
        /// A flight is leaving for the editor. Near the Space Center the view ends in
        /// front of the editor's building; otherwise it flies out to the home body,
        /// framed from afar.
        /// </summary>
        void BeginFlightToEditor(Vessel v, FlightCamera fc)
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            EditorFacility fac = EditorDriver.editorFacility;
            bool runway = fac == EditorFacility.SPH;
            // A revert is assumed when one was recorded within the last 10 frames.
            bool revert = UnityEngine.Time.frameCount - revertFrame < 10;
            string facName = runway ? "Spaceplane Hangar" : "Vehicle Assembly Building";

            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            carryValid = false;
            travelBody = home;
            Vector3d anchor = (Vector3d)fc.transform.position;
            FacadeShot fs = default(FacadeShot);
            double kscKm = -1;
            // FacadePose runs only when the craft is near the Space Center. If NearKsc bails
            // early, kscKm stays -1 and the log leaves the distance out.
            bool haveShot = NearKsc(v, home, KscSite(home), out kscKm)
                            && FacadePose(fac, home, anchor, out fs);
            titleText = haveShot ? FacilityName(fs.Fac, facName) : facName;
            detailText = (revert ? "Reverting " + v.vesselName + "\n" : "")
                + SafeDate();

            if (haveShot)
            {
                Vector3d end = fs.End, look = fs.Look, mid = fs.Mid;
                Quaternion rot = fs.Rot;
                double tan = fs.Tan;
                // The end point is under 10 km from the camera.
                noRise = (end - anchor).magnitude < 10000.0;
                travelCenter = () => mid;
                travelSubject = () => look;
                departTarget = _ => new CamPose(end - _, rot, tan);
                Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} -> {1}{2} ({3}; {4:F1} km from the camera)",
                    v.vesselName, titleText, revert ? " (revert)" : "",
                    fs.Describe, (end - anchor).magnitude / 1000.0));
            }
            else
            {
                double sx = 2.0 * S.planetScreenX - 1.0;
                Vector3d pos0 = KscSite(home);
                Shot ks = ShotSolver.SolveFar(S, pos0, home, Shots.SunDir(home),
                    CameraRig.Aspect, true);
                framedBody = home;
                lowerThird = false;
                departTarget = _ =>
                {
                    Vector3d p = KscSite(home);
                    CamPose reaim = Shots.Reaim(ks, p, home, sx, ks.TanV);
                    return new CamPose(p + reaim.Off - _, reaim.Rot, reaim.TanV);
                };
                travelSubject = () => home.position;
                Log.Info(v.vesselName + " -> " + titleText + (revert ? " (revert)" : "") + ": flying to " +
                    home.bodyName + (kscKm >= 0 ? string.Format(
                    System.Globalization.CultureInfo.InvariantCulture, " ({0:F0} km from the Space Center)", kscKm) : ""));
            }
            BeginFromFlight(v, fc, GameScenes.EDITOR, Kind.FlightToEditor);
        }

        static bool NearKsc(Vessel v, CelestialBody home, Vector3d site, out double km)
        {
            km = -1;
            try
            {
                if (v == null || home == null || v.mainBody != home) return false;
                km = (v.GetWorldPos3D() - site).magnitude / 1000.0;
                // Near means on the home body, within 100 km of the site, and below 30 km
                // altitude.
                return km < 100.0 && v.altitude < 30000.0;
            }
            catch { return false; }
        }

        /// <summary>KSC's surface point. Remembered between uses because
        /// SpaceCenter.Instance drops when leaving the Space Center scene.</summary>
        static Vector3d KscSite(CelestialBody home)
        {
            RememberKsc();
            // A NaN latitude means no position has been remembered yet, so fixed coordinates stand
            // in.
            bool remembered = !double.IsNaN(kscLat);
            return home.GetWorldSurfacePosition(
                remembered ? kscLat : -0.0972,
                remembered ? kscLon : -74.5577, 0);
        }

        static void RememberKsc()
        {
            try
            {
                SpaceCenter sc = SpaceCenter.Instance;
                // A 0, 0 position is taken as not yet set and is not remembered.
                if (sc != null && (sc.Latitude != 0.0 || sc.Longitude != 0.0))
                { kscLat = sc.Latitude; kscLon = sc.Longitude; }
            }
            catch { }
        }

        static double Clamp(double v, double lo, double hi)
        { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// The height of the ground a camera at p will see, as a distance from the
        /// body's centre. PQS gives the terrain; with buildings asked for, a ray
        /// against the scenery tops it up with the buildings on it, but a building is
        /// only counted when it stands no more than 25 metres over the terrain.
        /// </summary>
        static double GroundRadius(CelestialBody b, Vector3d p, bool withBuildings)
        {
            Vector3d u0 = (p - b.position);
            double r = u0.magnitude;
            double bld = -1.0;
            // A point at the centre has no direction, so the radius is the answer.
            if (r < 1.0) return b.Radius;
            Vector3d u = u0 / r;

            double terrain = -1.0;
            try
            {
                if (b.pqsController != null)
                    terrain = b.Radius + b.TerrainAltitude(
                        b.GetLatitude(p, false), b.GetLongitude(p, false), true);
            }
            catch { }
            // A NaN terrain height counts as no terrain.
            if (double.IsNaN(terrain)) terrain = -1.0;

            // Buildings are only looked for within 30 km above the radius.
            if (withBuildings && r - b.Radius < 30000.0)
            {
                try
                {
                    // The ray starts 3 km above p and runs 6 km straight down toward the centre,
                    // so it covers from 3 km above p to 3 km below it.
                    Vector3 org = (Vector3)(p + u * 3000.0), dir = (Vector3)(-u);
                    RaycastHit hit;
                    if (Physics.Raycast(org, dir, out hit, 6000.0f, 32768,
                            QueryTriggerInteraction.Ignore))
                        bld = ((Vector3d)hit.point - b.position).magnitude;
                }
                catch { }
                // A building floating over a crater or a ridge did not set the camera
                // height: say the terrain is what a camera there will see.
                if (bld > 0 && terrain > 0 && bld > terrain + 25.0) bld = terrain;
            }
            double surf;
            if (bld >= 0) surf = bld;
            else if (terrain >= 0) surf = terrain;
            else surf = b.Radius;
            // On a body with an ocean the answer is never below sea level.
            if (b.ocean) surf = Math.Max(surf, b.Radius);
            return surf;
        }

        /// <summary>
        /// The ground under a spot that stands next to a building: the spot's own
        /// ground, or the ground under `building` when the spot lies more than 15
        /// metres below it.
        /// </summary>
        static double BaseGround(CelestialBody b, Vector3d p, Vector3d building)
        {
            double own = GroundRadius(b, p, true);
            double under = GroundRadius(b, building, false);
            // A spot more than 15 m below the building's own ground, such as off an edge or down a
            // slope, takes the building's ground instead. The building's ground only counts when
            // it is over a metre above the body's radius, because GroundRadius returns exactly the
            // radius when it finds nothing.
            double g = under > b.Radius + 1.0 && own < under - 15.0 ? under : own;
            return g;
        }

        /// <summary>
        /// A camera position with clearance over the terrain. `cam` keeps its radius
        /// where it can, and is pushed outward only as far as it must be. Where it is
        /// far from the ground there is nothing to do.
        /// </summary>
        static Vector3d SoftGround(CelestialBody b, Vector3d cam, double margin, double k)
        {
            if (b == null) return cam;
            Vector3d v = cam - b.position;
            double r = v.magnitude;
            // A camera more than 20 km above the body's radius is left alone, and so is one at the
            // centre.
            if (r < 1.0 || r - b.Radius > 20000.0) return cam;
            double gr = GroundRadius(b, cam, false) + margin;
            double f  = r - gr;
            // A smooth maximum keeps the camera above the ground plus margin without a sudden
            // step. With f the clearance over it, ro is about f when f is large and shrinks toward
            // zero when f is deeply negative, but never quite reaches it. For k = 10: f = 20 gives
            // ro ≈ 21.18, f = 0 gives ro = 5, and f = -10 gives ro ≈ 2.07. So the camera is always
            // pushed to gr + ro, above gr.
            double ro = 0.5 * (f + Math.Sqrt(f * f + k * k));
            // A push of under a centimetre leaves the camera where it is.
            if (ro - f < 0.01) return cam;
            return b.position + v * ((gr + ro) / r);
        }

        static string SiteLabel(string site)
        {
            // An empty site is taken as the launch pad.
            if (string.IsNullOrEmpty(site) || site == "LaunchPad") return "Launch Pad";
            if (site == "Runway") return "Runway";
            return site;
        }

        /// <summary>
        /// A named Space Center facility's entry, or null when there is no system
        /// setup to read it from or no such facility.
        /// </summary>
        static PSystemSetup.SpaceCenterFacility Facility(string name)
        {
            try
            {
                return PSystemSetup.Instance != null
                    ? PSystemSetup.Instance.GetSpaceCenterFacility(name) : null;
            }
            catch { return null; }
        }

        // The facility's display name, localized, or the fallback.
        static string FacilityName(PSystemSetup.SpaceCenterFacility fac, string fallback)
        {
            try
            {
                string name = fac.facilityDisplayName;
                if (!string.IsNullOrEmpty(name))
                    name = KSP.Localization.Localizer.Format(name);
                // A display name still starting with '#' was not localized, so the fallback is
                // used.
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("#")) return name;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A building's own size: the bounding box of its parts, in the building's
        /// own orientation.
        /// </summary>
        static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents, out Quaternion rot)
        {
            string how;
            return BuildingBox(bt, out centre, out extents, out rot, out how);
        }

        /// <summary>
        /// A building's box on its own axes, from its colliders: those less than eight
        /// metres tall are left out when taller ones exist and used when they are all
        /// there is; the mesh renderers stand in when there are no colliders. `how`
        /// says what was measured and which part stands highest.
        /// </summary>
        static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents,
            out Quaternion rot, out string how)
        {
            centre = Vector3d.zero; extents = Vector3.zero; rot = bt.rotation; how = "none";

            CelestialBody body = FlightGlobals.GetHomeBody();
            // Without a home body, the transform's own up stands in.
            Vector3 up = body != null ? ((Vector3)((Vector3d)bt.position - body.position)).normalized : bt.up;

            List<OwnBox> parts = new List<OwnBox>(), flats = new List<OwnBox>();
            foreach (Collider cl in bt.GetComponentsInChildren<Collider>(false))
            {
                if (cl == null || !cl.enabled || cl.isTrigger) continue;
                OwnBox b = ColliderBox(cl);
                // Height is measured along the body's up. Parts under 8 m go to flats and are used
                // only when no taller part exists.
                if (b.Height(up) < 8f) flats.Add(b); else parts.Add(b);
            }
            string src = "colliders";
            if (parts.Count == 0 && flats.Count > 0)
            {   // blocks that carry only flat collider planes
                parts = flats;
                src = "flat colliders";
            }
            else if (flats.Count > 0) src = "colliders, " + flats.Count + " flat ones left out";
            if (parts.Count == 0)
            {
                src = "meshes";
                foreach (Renderer rend in bt.GetComponentsInChildren<Renderer>(false))
                {
                    if (!(rend is MeshRenderer) || !rend.enabled) continue;
                    MeshFilter mf = rend.GetComponent<MeshFilter>();
                    parts.Add(mf != null && mf.sharedMesh != null
                        ? new OwnBox(rend.name, rend.transform, mf.sharedMesh.bounds)
                        : new OwnBox(rend.name, null, rend.bounds));
                }
            }

            // Everything measured on the building's own axes.
            Quaternion inv = Quaternion.Inverse(rot);
            bool first = false;
            Bounds lo = new Bounds();
            string topName = "";
            float topH = float.NegativeInfinity;
            Vector3 upl = inv * up;
            foreach (OwnBox b in parts)
                for (int i = 0; i < 8; i++)
                {
                    // Each corner goes into the building's frame, relative to its position, so the
                    // box lines up with the building's axes.
                    Vector3 p = inv * ((Vector3)b.Corner(i) - (Vector3)bt.position);
                    if (!first) { lo = new Bounds(p, Vector3.zero); first = true; }
                    else lo.Encapsulate(p);
                    float h = Vector3.Dot(p, upl);
                    if (h > topH) { topH = h; topName = b.Name; }
                }
            // A box over 2000 m or under 1 m in half-diagonal, or one with no corners at all, is
            // refused.
            if (!first || lo.extents.magnitude > 2000f || lo.extents.magnitude < 1f) return false;

            // The local centre is turned back into world space.
            centre  = (Vector3d)(bt.position + rot * lo.center);
            extents = lo.extents;
            how = src + " (" + parts.Count + ", top: " + topName + ")";
            return true;
        }

        // A collider as an oriented box: edges along the collider's own axes, the
        // collider's own centre.
        static OwnBox ColliderBox(Collider c)
        {
            try
            {
                BoxCollider bc = c as BoxCollider;
                if (bc != null)
                    return new OwnBox(c.name, c.transform, new Bounds(bc.center, bc.size));
                MeshCollider mc = c as MeshCollider;
                if (mc != null && mc.sharedMesh != null)
                    return new OwnBox(c.name, c.transform, mc.sharedMesh.bounds);
                SphereCollider sc = c as SphereCollider;
                // A sphere becomes a cube 2 × radius on a side.
                if (sc != null)
                    return new OwnBox(c.name, c.transform,
                        new Bounds(sc.center, Vector3.one * (2f * sc.radius)));
            }
            catch { }
            // Anything else: its world bound.
            return new OwnBox(c.name, null, c.bounds);
        }

        // Half the bounding box's width along a direction: dot a unit vector with each
        // side and take the magnitudes.
        static double Support(Vector3 ext, Quaternion rot, Vector3d dir)
        {
            // The direction is turned into the box's own frame before the extents are used.
            Vector3 l = (Quaternion.Inverse(rot) * (Vector3)dir.normalized);
            // This is the box's half-width along dir, summed over the three local axes. With
            // extents (10, 20, 5): along local x it is 10, and along (0.707, 0.707, 0) it is 7.07
            // + 14.14 ≈ 21.2.
            return Math.Abs(ext.x * l.x) + Math.Abs(ext.y * l.y) + Math.Abs(ext.z * l.z);
        }

        /// <summary>
        /// A near camera for a launch: in front of the building the craft came from
        /// (the SPH for a runway launch, the VAB otherwise), on the side facing the
        /// craft, a little above the ground there, with the stand-off sized to the
        /// building. False when there is no such building, or the spot is under 50 m
        /// or over 5 km from the craft.
        /// </summary>
        bool DoorPose(Vessel v, Vector3d anchor, out Vector3d off, out Quaternion rot,
                      out Vector3 ray, out double tanV)
        {
            off = Vector3d.zero; rot = Quaternion.identity; ray = Vector3.forward;
            tanV = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180.0);
            PSystemSetup.SpaceCenterFacility f = Facility(
                launchFacility == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (f == null || f.facilityTransform == null) return false;
            Vector3d c; Vector3 ext; Quaternion rot0;
            if (!BuildingBox(f.facilityTransform, out c, out ext, out rot0)) return false;

            CelestialBody body = v.mainBody;
            Vector3d up = (c - body.position).normalized;

            // Out from the building toward the craft, level with the ground.
            Vector3d away = anchor - c;
            Vector3d o = away - up * Vector3d.Dot(away, up);
            // This fails when the craft stands within a metre of directly over or under the
            // building's centre, because there is then no level direction.
            if (o.sqrMagnitude < 1.0) return false;
            o = o.normalized;
            double sup = Support(ext, rot0, o);
            double supV = Support(ext, rot0, up);
            // The ground is sampled 12 m out from the face.
            Vector3d start = c + o * (sup + 12.0);
            double g = BaseGround(body, start, c);
            double bH = Math.Max(10.0, Math.Min((c - body.position).magnitude + supV - g,
                                                2.0 * supV));
            // The stand-off is 0.15 × height within 5 to 15 m. For a hangar launch it is at least
            // 0.2 × the craft's level distance, within 60 to 200 m; a craft 800 m away gives 160
            // m.
            double standOff = Clamp(0.15 * bH, 5.0, 15.0);
            if (launchFacility == EditorFacility.SPH)
                standOff = Math.Max(standOff, Clamp(0.2 * (anchor - start
                    - up * Vector3d.Dot(anchor - start, up)).magnitude, 60.0, 200.0));
            // The camera sits straight above that spot, standOff over the base ground.
            Vector3d pos = body.position + (start - body.position).normalized
                         * (g + standOff);

            Log.Info(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "launch shot: entrance ground {0:F0} m, camera {1:F0} m above it, {2:F0} m from the craft ({3})",
                g - body.Radius, (pos - body.position).magnitude - g, (pos - anchor).magnitude,
                launchFacility));
            // These limits are checked after the log, so a refused spot is still reported.
            if ((pos - anchor).magnitude < 50.0) return false;
            if ((pos - anchor).magnitude > 5000.0) return false;
            off = pos - anchor;
            // Aimed at the craft along a ray a shade below the frame's centre.
            ray = (Vector3)ShotSolver.Ray(0, -0.05, tanV, CameraRig.Aspect);
            rot = ShotSolver.AimAnyRay(anchor - pos, (Vector3d)ray, up);
            return true;
        }

        /// <summary>Frame a VAB launch from the editor's last view: that view, kept
        /// relative to the VAB, is turned to look from the craft toward the building
        /// and set on the ground under the craft. False for a runway launch, without
        /// the VAB, or when the VAB is under ten metres or over five kilometres away.</summary>
        bool LaunchCarryPose(Vessel v, Vector3d anchor, out CamPose pose)
        {
            pose = default(CamPose);
            // This is cleared first, so every refusal leaves it false.
            launchCarry = false;
            try
            {
                if (launchFacility == EditorFacility.SPH) return false;
                PSystemSetup.SpaceCenterFacility f = Facility("VehicleAssemblyBuilding");
                if (f == null || f.facilityTransform == null) return false;
                Vector3d c; Vector3 ext; Quaternion rot;
                if (!BuildingBox(f.facilityTransform, out c, out ext, out rot)) return false;
                CelestialBody body = v.mainBody;
                Vector3d up = (anchor - body.position).normalized;
                // Level from the craft toward the VAB.
                Vector3d to = c - anchor;
                to -= up * Vector3d.Dot(to, up);
                // A squared length under 100 means closer than 10 m.
                if (to.sqrMagnitude < 100.0 || to.magnitude > 5000.0) return false;
                // The craft's lowest part, from the parts themselves.
                double craftMax = 0;
                // This starts at zero and only goes lower, so it is the lowest part's height below
                // the anchor. If every part is above the anchor, it stays 0.
                foreach (Part p in v.parts) if (p != null)
                    craftMax = Math.Min(craftMax, Vector3d.Dot(
                        (Vector3d)p.transform.position - anchor, up));
                // A point a metre below that part: the floor the view is carried onto.
                Vector3d floor = anchor + up * (craftMax - 1.0);
                // The frame looks level from the craft toward the VAB. The editor's remembered
                // view is placed in it.
                Quaternion cr = Quaternion.LookRotation((Vector3)to.normalized, (Vector3)up);
                Vector3d camPos = floor + (Vector3d)(cr * launchRelPos);
                pose = new CamPose(camPos - anchor, cr * launchRelRot, launchTan);
                Log.Info(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "launch shot: the editor's last view of the pad, {0:F0} m from the craft",
                    (camPos - anchor).magnitude));
                return true;
            }
            catch (Exception e) { Log.Warn("launch shot from the editor's view: " + e.Message); return false; }
        }

        static CelestialBody NearestBody(Vector3d p, CelestialBody fallback)
        {
            CelestialBody best = fallback;
            double bestD = double.MaxValue;
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b == null) continue;
                // This is distance to the surface, not the centre. It is negative inside a body,
                // and the fallback stands when there are no bodies.
                double d = (b.position - p).magnitude - b.Radius;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        // ---- Flight cuts --------------------------------------------------

        void BeginFromFlight(Vessel v, FlightCamera fc, GameScenes scene, Kind k)
        {
            CameraRig rig = new CameraRig(S, fc);
            departVessel = v;
            // The transition stays live only while the vessel is set and the flight camera is the
            // same one.
            BeginCommon(rig, () => rig.Anchor(v),
                () => departVessel != null && FlightCamera.fetch == fc,
                v.mainBody, Shots.VesselSize(v), true, scene, k);
        }
    }
}
