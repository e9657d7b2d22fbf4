/*
 * Starts the title-card transitions for scene changes. Each starter first works out where the game
 * is headed, then fills shared state: titleText, detailText, lowerThird, framedBody, switchVessel,
 * the carry and travel delegates, and targetId. It then hands off to BeginCommon or
 * BeginFromFlight. Every TryStart method reloads Settings and returns false when its transition is
 * turned off or its destination can't be resolved; it returns true only after a transition has
 * begun. Vessel targets come from the saved game or the cached flight state, picked by
 * FlightDriver.FocusVesselAfterLoad. Camera end poses come from ShotSolver and Shots, and the
 * editor path builds a facade shot from the building's box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KSP.Localization;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Editor-to-flight path. Only a flight resumed from a saved file or from the cache
        /// qualifies. The card names the focused proto vessel and its situation, with carryValid
        /// cleared so no earlier camera pose is carried into the new transition.
        /// </summary>
        private bool TryStartEditorToVessel()
        {
            S = Settings.Load();
            if (!S.enabled || !S.vesselSwitchTransition) return false;
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_FILE
                && FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE) return false;

            ProtoVessel target = null;
            try
            {
                // RESUME_SAVED_CACHE reads the cached flight state when one exists; otherwise the
                // current game is used. Any exception while reading leaves target null, which ends
                // the attempt.
                Game game = FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE && FlightDriver.FlightStateCache != null
                    ? FlightDriver.FlightStateCache : HighLogic.CurrentGame;
                int focus = FlightDriver.FocusVesselAfterLoad;
                List<ProtoVessel> vessels = game != null && game.flightState != null ? game.flightState.protoVessels : null;
                // The focus index is range checked, so a negative or too-large index leaves target
                // null rather than throwing.
                if (vessels != null && focus >= 0 && focus < vessels.Count) target = vessels[focus];
            }
            catch { }
            if (target == null) return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            CelestialBody body = null;
            // A bad orbit snapshot or body index leaves body null. ProtoSituation then gives the
            // situation phrase with an empty body name.
            try { body = FlightGlobals.Bodies[target.orbitSnapShot.ReferenceBodyIndex]; }
            catch { }

            targetId = target.vesselID;
            // An empty vessel name shows as "Vessel".
            titleText = string.IsNullOrEmpty(target.vesselName) ? "Vessel" : target.vesselName;
            detailText = ProtoSituation(target, body) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            carryValid = false;
            Log.Info("editor -> " + titleText + " (" + (body != null ? body.bodyName : "?") + ", " + target.situation + ")");
            // The transition is anchored on the home body, not on the vessel's own body, and ends
            // in FLIGHT as a VesselSwitch.
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, GameScenes.FLIGHT, Kind.VesselSwitch);
            return true;
        }

        /// <summary>
        /// Builds the situation phrase shown on the card. For example, ORBITING with a body named X
        /// gives "Orbiting X". Situations not listed return only the body name, which is empty when
        /// b is null.
        /// </summary>
        private static string ProtoSituation(ProtoVessel pv, CelestialBody b)
        {
            string where = b != null ? ArrivalText.BodyName(b) : "";
            switch (pv.situation)
            {
                case Vessel.Situations.LANDED: return "Landed at " + where;
                case Vessel.Situations.SPLASHED: return "Splashed down at " + where;
                case Vessel.Situations.PRELAUNCH: return "Ready to launch at " + where;
                case Vessel.Situations.FLYING: return "Flying over " + where;
                case Vessel.Situations.SUB_ORBITAL: return "Sub-orbital at " + where;
                case Vessel.Situations.ORBITING: return "Orbiting " + where;
                case Vessel.Situations.ESCAPING: return "Escaping " + where;
                case Vessel.Situations.DOCKED: return "Docked at " + where;
                default: return where;
            }
        }

        /// <summary>
        /// Revert-to-launch from flight. Reads the vessel that was focused in the cached flight
        /// state and, only if it began on the ground or on water, flies the camera to an aerial
        /// shot over its recorded position. Every return of false happens before any shared state
        /// is written.
        /// </summary>
        private bool BeginRevertToLaunch(Vessel v, FlightCamera fc)
        {
            CelestialBody body;
            Vector3d off;
            Quaternion rot;
            Vector3 ray;
            double tan;
            ProtoVessel launched = null;
            try
            {
                Game cache = FlightDriver.FlightStateCache;
                int focus = FlightDriver.FocusVesselAfterLoad;
                if (cache != null && cache.flightState != null && focus >= 0 && focus < cache.flightState.protoVessels.Count)
                    launched = cache.flightState.protoVessels[focus];
            }
            catch { }
            if (launched == null) return false;
            // A flight that started in orbit or elsewhere has no ground site to return to, so no
            // transition is shown.
            if (launched.situation != Vessel.Situations.PRELAUNCH && launched.situation != Vessel.Situations.LANDED
                && launched.situation != Vessel.Situations.SPLASHED)
            {
                Log.Info("revert to launch: the flight started " + launched.situation + " - no transition");
                return false;
            }
            try { body = FlightGlobals.Bodies[launched.orbitSnapShot.ReferenceBodyIndex]; }
            catch { return false; }

            // Latitude, longitude and altitude are captured so the delegates below recompute the
            // world position each time they run, rather than keeping the position from the start.
            double lat = launched.latitude;
            double lon = launched.longitude;
            double alt = launched.altitude;
            Vector3d site = body.GetWorldSurfacePosition(lat, lon, alt);
            // A negative recorded altitude is clamped to zero for the shot, while the site itself
            // keeps the raw altitude.
            Shots.Aerial(S, site, body, Math.Max(0d, alt), out off, out rot, out ray, out tan);
            Carry(body, true, off, rot, ray, tan);

            targetId = launched.vesselID;
            switchVessel = null;
            // The size comes from the live vessel v, not from the proto vessel being reverted to.
            switchVesselSize = Shots.VesselSize(v);
            // Falls back to the current vessel's name when the cached name is empty.
            titleText = string.IsNullOrEmpty(launched.vesselName) ? v.vesselName : launched.vesselName;
            detailText = "Reverting to launch\n"
                + (launched.situation == Vessel.Situations.PRELAUNCH ? SiteLabel(FlightDriver.LaunchSiteName) : ProtoSituation(launched, body))
                + "\n" + SafeDate();
            framedBody = null;
            lowerThird = true;
            travelBody = body;
            travelSubject = () => body.GetWorldSurfacePosition(lat, lon, alt);
            // Re-aims the stored aerial shot on each call and places it at the site's current
            // position minus the anchor, so the returned pose is relative to the anchor.
            departTarget = anchor =>
            {
                CamPose pose = Shots.ReaimOnVessel(off, rot, ray, tan);
                return new CamPose(body.GetWorldSurfacePosition(lat, lon, alt) + pose.Off - anchor, pose.Rot, pose.TanV);
            };
            Log.Info("revert to launch: " + titleText + " back to " + SiteLabel(FlightDriver.LaunchSiteName));
            BeginFromFlight(v, fc, GameScenes.FLIGHT, Kind.RevertToLaunch);
            return true;
        }

        /// <summary>
        /// Returns the value of the first "ship = ..." line that comes before any line starting
        /// with PART, so the file is read only up to that point. A missing file, a read error or no
        /// such line gives null. For example, "ship = Foo" returns "Foo", while "ship =" returns an
        /// empty string.
        /// </summary>
        private static string CraftName(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == "ship") return line.Substring(eq + 1).Trim();
                    if (line.StartsWith("PART", StringComparison.Ordinal)) break;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tracking Station to Space Center, or to an editor when scene is EDITOR, each behind its
        /// own setting. It solves a far shot of the KSC site on the home body using the sun
        /// direction and the screen aspect. The planetarium camera is then driven from its present
        /// scaled-space position, converted to local space.
        /// </summary>
        private bool TryStartTrackingToKsc(GameScenes scene = GameScenes.SPACECENTER)
        {
            S = Settings.Load();
            if (!S.enabled || !(scene == GameScenes.EDITOR ? S.editorTransition : S.spaceCenterFromTrackingStation)) return false;
            PlanetariumCamera pc = PlanetariumCamera.fetch;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (pc == null || home == null || ScaledCamera.Instance == null) return false;

            Vector3d site = KscSite(home);
            Shot shot = ShotSolver.SolveFar(S, site, home, Shots.SunDir(home), CameraRig.Aspect, true);
            // Maps planetScreenX from 0..1 to -1..1: 0.5 gives 0 and 0.75 gives 0.5.
            double sx = 2d * S.planetScreenX - 1d;
            Carry(home, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);
            // For an editor, the title is the facility and the detail line is the body; for the
            // Space Center, the title is the body and the detail line is "Kerbal Space Center".
            titleText = scene == GameScenes.EDITOR ? EditorName(EditorDriver.editorFacility) : ArrivalText.BodyName(home);
            detailText = (scene == GameScenes.EDITOR ? ArrivalText.BodyName(home) : "Kerbal Space Center") + "\n" + SafeDate();
            framedBody = home;
            lowerThird = false;
            switchVessel = null;
            travelBody = home;
            travelCenter = null;
            travelSubject = () => home.position;
            departTarget = anchor =>
            {
                CamPose pose = Shots.Reaim(shot, site, home, sx, shot.TanV);
                return new CamPose(site + pose.Off - anchor, pose.Rot, pose.TanV);
            };
            PlanetariumRig rig = new PlanetariumRig(S, pc);
            Vector3d start = ScaledSpace.ScaledToLocalSpace((Vector3d)pc.transform.position);
            Log.Info("Tracking Station -> " + (scene == GameScenes.EDITOR ? titleText : "Space Center"));
            // The validity check holds only while PlanetariumCamera.fetch is still the camera
            // captured here. The starting body is the one nearest the camera's start point.
            BeginCommon(rig, () => start, () => PlanetariumCamera.fetch == pc, NearestBody(start, home), 10d, false, scene,
                scene == GameScenes.EDITOR ? Kind.TrackingToEditor : Kind.ToKsc);
            return true;
        }

        /// <summary>
        /// Save-load transition into the Space Center. The title falls back from the save folder to
        /// the game title and then to a fixed name. The date comes from the flight state's
        /// universal time, or from 0 when that can't be read.
        /// </summary>
        private bool TryStartSaveLoad()
        {
            // Cleared before any check, so the menu view is invalid even when this method returns
            // false.
            menuViewValid = false;
            S = Settings.Load();
            if (!S.enabled || !S.saveLoadTransition) return false;
            Game game = HighLogic.CurrentGame;
            if (game == null) return false;
            string mode = ModeName(game);
            // A null from ModeName means no card is shown for this game.
            if (mode == null) return false;

            string save = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(save)) save = game.Title;
            if (string.IsNullOrEmpty(save)) save = "Kerbal Space Program";
            double ut = 0d;
            try { if (game.flightState != null) ut = game.flightState.universalTime; }
            catch { }
            string date;
            try { date = KSPUtil.PrintDate(ut, false, false); }
            catch { date = ""; }

            titleText = save;
            // The first detail line joins the mode and the date with a middle dot; an empty date
            // leaves only the mode. CardFacts.Save adds the lines that follow.
            List<string> lines = new List<string> { mode + (string.IsNullOrEmpty(date) ? "" : "   ·   " + date) };
            lines.AddRange(CardFacts.Save(game));
            detailText = string.Join("\n", lines.ToArray());
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            Log.Info("loading save " + save + " (" + mode + ", " + date + ")");
            HideMenu();
            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); }
            catch { }
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, GameScenes.SPACECENTER, Kind.SaveLoad);
            return true;
        }

        /// <summary>
        /// During a SaveLoad transition, decides whether the card should stay up because QuickStart
        /// is moving on to another scene. Once it gives up, qsHoldGaveUp keeps the answer false for
        /// the rest of the transition. The hold also ends once t passes kscWarmDoneAt by more than
        /// 60 * Speed(); a negative kscWarmDoneAt turns that timeout off.
        /// </summary>
        private bool QuickStartHolds()
        {
            if (kind != Kind.SaveLoad || qsHoldGaveUp) return false;
            GameScenes next;
            if (!QuickStartCompat.Continuing(out next))
            {
                if (qsHold) Log.Info("QuickStart went no further: the Space Center opens");
                qsHold = false;
                qsHoldGaveUp = true;
                return false;
            }
            if (kscWarmDoneAt >= 0d && t > kscWarmDoneAt + 60d * Speed())
            {
                Log.Warn("QuickStart's next load did not come within a minute: the Space Center opens");
                qsHold = false;
                qsHoldGaveUp = true;
                return false;
            }
            // Logs only on the first call that starts the hold.
            if (!qsHold) Log.Info("QuickStart goes on to the " + next + ": the card stays up at the Space Center");
            qsHold = true;
            return true;
        }

        /// <summary>
        /// Turns an open save card into the next transition when QuickStart loads straight on into
        /// flight, the Tracking Station or an editor. It needs a live overlay and retStart below
        /// zero. Each destination has its own setting check and can return false before anything is
        /// torn down.
        /// </summary>
        private bool TryJoinQuickStart(GameScenes scene)
        {
            if (retStart >= 0d || overlay == null) return false;
            S = Settings.Load();
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return false;

            Kind nextKind;
            Guid vesselId = Guid.Empty;
            string where;
            if (scene == GameScenes.FLIGHT)
            {
                if (!S.vesselSwitchTransition) return false;
                ProtoVessel target = null;
                try
                {
                    // Same focus-vessel lookup as the editor-to-flight path: the cache is used
                    // only for RESUME_SAVED_CACHE.
                    Game game = FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE && FlightDriver.FlightStateCache != null
                        ? FlightDriver.FlightStateCache : HighLogic.CurrentGame;
                    int focus = FlightDriver.FocusVesselAfterLoad;
                    List<ProtoVessel> vessels = game != null && game.flightState != null ? game.flightState.protoVessels : null;
                    if (vessels != null && focus >= 0 && focus < vessels.Count) target = vessels[focus];
                }
                catch { }
                if (target == null) return false;
                nextKind = Kind.VesselSwitch;
                vesselId = target.vesselID;
                where = target.vesselName;
            }
            else if (scene == GameScenes.TRACKSTATION)
            {
                if (!S.trackingStationTransition) return false;
                nextKind = Kind.EditorToTracking;
                where = "the Tracking Station";
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                // Aims the Tracking Station's opening view at the KSC site, given relative to the
                // home body's centre.
                if (pc != null) AimTrackingOpening(pc, KscSite(home) - home.position, "the Space Center");
            }
            else if (scene == GameScenes.EDITOR)
            {
                if (!S.editorTransition) return false;
                nextKind = Kind.EditorSwitch;
                where = "the " + EditorName(EditorDriver.editorFacility);
            }
            else return false;

            // The overlay is detached before Cleanup and the card text is saved, then both are
            // restored afterwards. This way the new transition keeps the save card's title, detail
            // and layout, with the card held in carriedOverlay.
            Overlay card = overlay;
            overlay = null;
            string title = titleText;
            string detail = detailText;
            bool third = lowerThird;
            qsHold = false;
            measuring = false;
            uiHidden = false;
            ReleaseKsc();
            Cleanup();
            titleText = title;
            detailText = detail;
            lowerThird = third;
            framedBody = null;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            // targetId is replaced only for a flight target; the other scenes keep the earlier
            // value.
            if (vesselId != Guid.Empty) targetId = vesselId;
            Log.Info("QuickStart loads " + where + ": going on from the save card");
            carriedOverlay = card;
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, scene, nextKind);
            // After BeginCommon, canvases are hidden, the frame is frozen, and the card frame is
            // set to full bars and fully visible text. The overlay is then drawn at once at
            // loading time 0, so the card appears fully shown from the start.
            HideCanvases();
            Freeze(false);
            cardAtFreeze = new OverlayFrame { Bars = 1f, LowerThird = lowerThird, TitleAlpha = 1f, DetailAlpha = 1f, Line = 1f };
            overlay.Apply(LoadingOverlay(0d));
            return true;
        }

        /// <summary>
        /// Records a load name together with the frame it happened on. TryStartGameLoad reads
        /// gameLoadName to pick its heading.
        /// </summary>
        internal static void NoteGameLoad(string name)
        {
            gameLoadName = name;
            gameLoadFrame = Time.frameCount;
        }

        private bool TryStartGameLoad(GameScenes scene)
        {
            S = Settings.Load();
            if (!S.enabled || !S.saveLoadTransition) return false;
            Game game = HighLogic.CurrentGame;
            if (game == null) return false;
            string mode = ModeName(game);
            if (mode == null) return false;

            string name = gameLoadName ?? "";
            // "quicksave" gives "Quickload", and "persistent" or no name gives "Loading the save".
            // Any other name, such as "mysave", gives "Loading mysave". The comparisons ignore
            // case.
            string heading = name.Equals("quicksave", StringComparison.OrdinalIgnoreCase) ? "Quickload"
                : name.Equals("persistent", StringComparison.OrdinalIgnoreCase) || name.Length == 0 ? "Loading the save"
                : "Loading " + name;
            string save = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(save)) save = game.Title;
            if (string.IsNullOrEmpty(save)) save = "Kerbal Space Program";
            double ut = 0d;
            try { if (game.flightState != null) ut = game.flightState.universalTime; }
            catch { }
            string date;
            try { date = KSPUtil.PrintDate(ut, false, false); }
            catch { date = ""; }

            List<string> lines = new List<string> { heading + "   ·   " + mode + (string.IsNullOrEmpty(date) ? "" : "   ·   " + date) };
            Kind loadKind = Kind.SaveLoad;
            // A load into flight names the focused vessel and its situation on the second line and
            // becomes a VesselSwitch; a missing focus vessel cancels the card. Other scenes list
            // CardFacts.Save instead.
            if (scene == GameScenes.FLIGHT)
            {
                ProtoVessel target = null;
                try
                {
                    // The cached state is used only for RESUME_SAVED_CACHE; otherwise the loaded
                    // game itself is read.
                    Game source = FlightDriver.StartupBehaviour == FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE && FlightDriver.FlightStateCache != null
                        ? FlightDriver.FlightStateCache : game;
                    int focus = FlightDriver.FocusVesselAfterLoad;
                    List<ProtoVessel> vessels = source != null && source.flightState != null ? source.flightState.protoVessels : null;
                    if (vessels != null && focus >= 0 && focus < vessels.Count) target = vessels[focus];
                }
                catch { }
                if (target == null) return false;
                CelestialBody body = null;
                try { body = FlightGlobals.Bodies[target.orbitSnapShot.ReferenceBodyIndex]; }
                catch { }
                targetId = target.vesselID;
                lines.Add((string.IsNullOrEmpty(target.vesselName) ? "Vessel" : target.vesselName) + "   ·   " + ProtoSituation(target, body));
                loadKind = Kind.VesselSwitch;
            }
            else lines.AddRange(CardFacts.Save(game));

            titleText = save;
            detailText = string.Join("\n", lines.ToArray());
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            menuViewValid = false;
            Log.Info("loading " + (name.Length > 0 ? "'" + name + "'" : "a save") + " from " + HighLogic.LoadedScene + " into " + scene
                + " (" + save + ", " + mode + ", " + date + ")");
            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); }
            catch { }
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, scene, loadKind);
            return true;
        }

        // pushes a point inside the (margin-grown) box out through its nearest face
        private static Vector3d OutsideBox(Vector3d p, Vector3d centre, Vector3 extents, Quaternion rot, double margin)
        {
            Vector3d rel = p - centre;
            Vector3 local = Quaternion.Inverse(rot) * (Vector3)rel;
            Vector3 half = extents + Vector3.one * (float)margin;
            // Works in the box's local frame. A point strictly beyond any grown half extent is
            // returned unchanged, while a point exactly on a face counts as inside and gets a zero
            // push.
            if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) return p;
            float dx = half.x - Mathf.Abs(local.x);
            float dy = half.y - Mathf.Abs(local.y);
            float dz = half.z - Mathf.Abs(local.z);
            Vector3 push;
            // The axis with the smallest gap to its face wins, with ties going to x and then y.
            // Example: half extents of 10 and a local point (8, 2, 0) give gaps 2, 8 and 10, so
            // the point moves 2 along +x to (10, 2, 0).
            if (dx <= dy && dx <= dz) push = Vector3.right * (local.x >= 0f ? 1f : -1f) * dx;
            else if (dy <= dz) push = Vector3.up * (local.y >= 0f ? 1f : -1f) * dy;
            else push = Vector3.forward * (local.z >= 0f ? 1f : -1f) * dz;
            return centre + (Vector3d)(rot * (local + push));
        }

        /// <summary>
        /// Builds a ground-level shot of the SPH or VAB from the side facing the runway or launch
        /// pad, or facing the camera when that facility is missing. It records the building's box
        /// in the facadeBox fields. The end, look and mid points are measured from the home body's
        /// centre so that each sits a set height above the sampled ground.
        /// </summary>
        private bool FacadePose(EditorFacility f, CelestialBody home, Vector3d camPos, out FacadeShot fs)
        {
            fs = default(FacadeShot);
            PSystemSetup.SpaceCenterFacility building = Facility(f == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (building == null || building.facilityTransform == null) return false;
            Vector3d centre;
            Vector3 extents;
            Quaternion rot;
            string boxSource;
            if (!BuildingBox(building.facilityTransform, out centre, out extents, out rot, out boxSource)) return false;
            facadeBoxValid = true;
            facadeBoxCentre = centre;
            facadeBoxExtents = extents;
            facadeBoxRot = rot;

            Vector3d up = (centre - home.position).normalized;
            string facing = f == EditorFacility.SPH ? "the runway" : "the launch pad";
            PSystemSetup.SpaceCenterFacility toward = Facility(f == EditorFacility.SPH ? "Runway" : "LaunchPad");
            Vector3d side = toward != null && toward.facilityTransform != null
                ? (Vector3d)toward.facilityTransform.position - centre : camPos - centre;
            if (toward == null || toward.facilityTransform == null) facing = "the camera";
            // Removing the vertical part leaves a horizontal direction. If that is too short
            // (squared length of 1 or less), any direction perpendicular to up is used instead.
            side -= up * Vector3d.Dot(side, up);
            side = side.sqrMagnitude > 1d ? side.normalized : ShotSolver.Perp(up);

            // The front ground sample sits 6 m beyond the side reach, in the side direction.
            double sideReach = Support(extents, rot, side);
            double upReach = Support(extents, rot, up);
            Vector3d front = centre + side * (sideReach + 6d);
            double ground = BaseGround(home, front, centre);
            // Height is the building top above the ground, at least 10 and at most twice upReach.
            // Example: upReach 40 and a top 60 m above the ground give min(60, 80) = 60.
            double height = Math.Max(10d, Math.Min((centre - home.position).magnitude + upReach - ground, 2d * upReach));
            // The standing distance is 1.35 times the height, kept within 40..400. A height of 60
            // gives 81 m; a height of 10 gives 40 m.
            double distance = Clamp(1.35 * height, 40d, 400d);
            Vector3d stand = centre + side * (sideReach + distance);
            // The stand's ground is never taken as more than 5 m below the building's ground, so a
            // dip in front can't drop the camera further.
            double standGround = Math.Max(GroundRadius(home, stand, true), ground - 5d);
            // The camera rises 0.3 times the height above that ground, kept within 12..60 m; a
            // height of 60 gives 18 m.
            fs.End = home.position + (stand - home.position).normalized * (standGround + Clamp(0.3 * height, 12d, 60d));
            Vector3d face = centre + side * sideReach;
            // Look and mid points sit at 0.45 of the height above the ground, on the facing wall
            // and over the centre respectively.
            fs.Look = home.position + (face - home.position).normalized * (ground + 0.45 * height);
            fs.Mid = home.position + (centre - home.position).normalized * (ground + 0.45 * height);
            // Tangent of half the field of view; for example, a cameraFov of 60 gives tan 30°,
            // about 0.577.
            fs.Tan = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180d);
            fs.Rot = ShotSolver.AimAnyRay(fs.Look - fs.End, new Vector3d(0d, 0d, 1d), up);
            fs.Fac = building;
            fs.Describe = string.Format(CultureInfo.InvariantCulture,
                "ground {0:F0} m, building {1:F0} m high, {2:F0} m across, from {3}; view {4:F0} m in front of the side facing {5}, {6:F0} m above the ground, looking at {7:F0} m",
                ground - home.Radius, height, 2d * sideReach, boxSource, distance, facing, (fs.End - home.position).magnitude - standGround, 0.45 * height);
            return true;
        }

        /// <summary>
        /// Editor to Space Center card, naming KSC and the home body. exitFacility keeps which
        /// editor was left.
        /// </summary>
        private bool TryStartEditorExit()
        {
            S = Settings.Load();
            if (!S.enabled || !S.editorExitTransition) return false;
            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); }
            catch { }
            if (home == null) return false;

            titleText = "Kerbal Space Center";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;
            exitFacility = EditorDriver.editorFacility;
            Log.Info("leaving the " + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB") + " for the Space Center");
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10d, false, GameScenes.SPACECENTER, Kind.EditorExit);
            return true;
        }

        /// <summary>
        /// Flight to editor. If the vessel is near KSC and a facade shot can be built, the camera
        /// flies to the building front and the card sits as a lower third. Otherwise it pulls back
        /// to a far shot of the KSC site that frames the home body.
        /// </summary>
        private void BeginFlightToEditor(Vessel v, FlightCamera fc)
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            EditorFacility facility = EditorDriver.editorFacility;
            bool plane = facility == EditorFacility.SPH;
            // A revert recorded within the last 10 frames marks this as a revert, which adds a
            // "Reverting" line to the card.
            bool reverting = Time.frameCount - revertFrame < 10;
            string fallbackName = plane ? "Spaceplane Hangar" : "Vehicle Assembly Building";
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            carryValid = false;
            travelBody = home;
            Vector3d camPos = fc.transform.position;
            FacadeShot shot = default(FacadeShot);
            double km;
            // Because of the short-circuit &&, FacadePose runs only when NearKsc holds. km stays
            // at -1 when NearKsc can't measure the distance.
            bool facade = NearKsc(v, home, KscSite(home), out km) && FacadePose(facility, home, camPos, out shot);
            titleText = facade ? FacilityName(shot.Fac, fallbackName) : fallbackName;
            detailText = (reverting ? "Reverting " + v.vesselName + "\n" : "") + SafeDate();
            if (facade)
            {
                Vector3d mid = shot.Mid;
                Vector3d look = shot.Look;
                Vector3d end = shot.End;
                Quaternion endRot = shot.Rot;
                double tan0 = shot.Tan;
                // noRise is set when the end point is less than 10 km from the camera.
                noRise = (end - camPos).magnitude < 10000d;
                // The shot's points are copied into locals, so the delegates keep this shot's
                // values.
                travelCenter = () => mid;
                travelSubject = () => look;
                departTarget = anchor => new CamPose(end - anchor, endRot, tan0);
                Log.Info(string.Format(CultureInfo.InvariantCulture, "{0} -> {1}{2} ({3}; {4:F1} km from the camera)",
                    v.vesselName, titleText, reverting ? " (revert)" : "", shot.Describe, (end - camPos).magnitude / 1000d));
            }
            else
            {
                double sx = 2d * S.planetScreenX - 1d;
                Vector3d site = KscSite(home);
                Shot ks = ShotSolver.SolveFar(S, site, home, Shots.SunDir(home), CameraRig.Aspect, true);
                framedBody = home;
                lowerThird = false;
                departTarget = anchor =>
                {
                    // The KSC site is recomputed on every call rather than captured once.
                    Vector3d now = KscSite(home);
                    CamPose pose = Shots.Reaim(ks, now, home, sx, ks.TanV);
                    return new CamPose(now + pose.Off - anchor, pose.Rot, pose.TanV);
                };
                travelSubject = () => home.position;
                Log.Info(v.vesselName + " -> " + titleText + (reverting ? " (revert)" : "") + ": flying to " + home.bodyName
                    + (km >= 0d ? string.Format(CultureInfo.InvariantCulture, " ({0:F0} km from the Space Center)", km) : ""));
            }
            BeginFromFlight(v, fc, GameScenes.EDITOR, Kind.FlightToEditor);
        }

        /// <summary>
        /// True only for a vessel on the home body that is within 100 km of the site and below
        /// 30,000 m altitude. km is the straight-line distance in kilometres; it stays at -1 when
        /// the vessel or home body is null, the vessel is on another body, or the check throws.
        /// Example: 250 km away gives km 250 and false.
        /// </summary>
        private static bool NearKsc(Vessel v, CelestialBody home, Vector3d site, out double km)
        {
            km = -1d;
            try
            {
                if (v == null || home == null || v.mainBody != home) return false;
                km = (v.GetWorldPos3D() - site).magnitude / 1000d;
                return km < 100d && v.altitude < 30000d;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the remembered KSC latitude and longitude once kscLat is no longer NaN, otherwise
        /// fixed fallback coordinates, always at zero altitude.
        /// </summary>
        private static Vector3d KscSite(CelestialBody home)
        {
            RememberKsc();
            bool known = !double.IsNaN(kscLat);
            return home.GetWorldSurfacePosition(known ? kscLat : -0.0972, known ? kscLon : -74.5577, 0d);
        }

        private static void RememberKsc()
        {
            try
            {
                SpaceCenter sc = SpaceCenter.Instance;
                // Copies SpaceCenter's coordinates only when either one is non-zero, so a 0,0
                // reading never overwrites a remembered site.
                if (sc != null && (sc.Latitude != 0d || sc.Longitude != 0d))
                {
                    kscLat = sc.Latitude;
                    kscLon = sc.Longitude;
                }
            }
            catch { }
        }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static double GroundRadius(CelestialBody b, Vector3d p, bool withBuildings)
        {
            return TerrainFloor.GroundRadius(b, p, withBuildings);
        }

        // the building's own footing wins when the ground in front of it falls away well below it
        private static double BaseGround(CelestialBody b, Vector3d p, Vector3d building)
        {
            double ground = GroundRadius(b, p, true);
            double footing = GroundRadius(b, building, false);
            // The footing wins only when it lies more than 1 m above the body radius and the
            // ground in front is more than 15 m lower. Example: footing at radius + 60 and ground
            // at radius + 30 gives 30 < 45, so the footing is used.
            return footing > b.Radius + 1d && ground < footing - 15d ? footing : ground;
        }

        private static Vector3d SoftGround(CelestialBody b, Vector3d cam, double margin, double k)
        {
            return TerrainFloor.SoftGround(b, cam, margin, k);
        }

        private static string SiteLabel(string site)
        {
            // An empty name or "LaunchPad" gives "Launch Pad"; "Runway" and any other name pass
            // through unchanged.
            if (string.IsNullOrEmpty(site) || site == "LaunchPad") return "Launch Pad";
            if (site == "Runway") return "Runway";
            return site;
        }

        private static PSystemSetup.SpaceCenterFacility Facility(string name)
        {
            // Returns null when the planetary setup instance is absent or the lookup throws.
            try { return PSystemSetup.Instance != null ? PSystemSetup.Instance.GetSpaceCenterFacility(name) : null; }
            catch { return null; }
        }

        private static string FacilityName(PSystemSetup.SpaceCenterFacility fac, string fallback)
        {
            try
            {
                string name = fac.facilityDisplayName;
                // Localizes the display name. A null facility, an empty result, or a result still
                // starting with "#" falls back to the given name.
                if (!string.IsNullOrEmpty(name)) name = Localizer.Format(name);
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("#")) return name;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Overload that drops the description of where the box came from.
        /// </summary>
        private static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents, out Quaternion rot)
        {
            string source;
            return BuildingBox(bt, out centre, out extents, out rot, out source);
        }
    }
}
