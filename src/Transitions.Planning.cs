/*
 * Plans the camera side of scene transitions: it measures space-centre buildings from their
 * colliders or meshes to place launch shots, starts a departure flight from the current camera
 * with all per-transition state reset, and picks an aerial or far shot when leaving for the Space
 * Center or the tracking view. Before a scene switch, recorded load times can stretch the flight
 * so it ends nearer the expected end of the read, and can leave the title card out; WatchCard then
 * measures the real load for the next run. A switch to an unloaded vessel can be taken over as an
 * in-scene switch: the target is loaded in place with its unload ranges lifted, made active, and
 * the arrival begins without a reload. PreloadTarget stores the real ranges that SwitchInPlace
 * later restores, and inSceneSwitch must be set before BeginCommon runs so that no scene preload
 * starts.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Fits one box, held in the building transform's rotation, around its enabled non-trigger
        /// colliders, or around its mesh renderers when no collider gives a box. Returns false when
        /// nothing is found or the box's half-diagonal is under 1 m or over 2000 m. The how string
        /// records the source for the log.
        /// </summary>
        private static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents, out Quaternion rot, out string how)
        {
            centre = Vector3d.zero; extents = Vector3.zero; rot = bt.rotation; how = "none";
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Up is the radial direction from the home body's centre through the building; with no
            // home body the transform's own up is used.
            Vector3 up = home != null ? ((Vector3)((Vector3d)bt.position - home.position)).normalized : bt.up;

            List<OwnBox> boxes = new List<OwnBox>();
            List<OwnBox> flat = new List<OwnBox>();    // floors etc.: used if nothing taller
            foreach (Collider c in bt.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                OwnBox b = ColliderBox(c);
                // A box reaching less than FLAT along up, such as a 0.5 m slab, is kept apart from
                // the taller ones.
                if (b.Height(up) < FLAT) flat.Add(b); else boxes.Add(b);
            }
            how = "colliders";
            // Flat boxes stand in only when nothing taller was found; otherwise they are dropped
            // and their count goes into how.
            if (boxes.Count == 0 && flat.Count > 0) { boxes = flat; how = "flat colliders"; }
            else if (flat.Count > 0) how = "colliders, " + flat.Count + " flat ones left out";

            if (boxes.Count == 0)
            {
                // The mesh fallback runs only when no collider gave a box at all.
                how = "meshes";
                foreach (Renderer r in bt.GetComponentsInChildren<Renderer>(false))
                {
                    if (!(r is MeshRenderer) || !r.enabled) continue;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    // Shared mesh bounds are in the renderer's local frame, so its transform goes
                    // with them; without a mesh filter the renderer's world bounds are used,
                    // paired with a null transform.
                    if (mf != null && mf.sharedMesh != null) boxes.Add(new OwnBox(r.name, r.transform, mf.sharedMesh.bounds));
                    else boxes.Add(new OwnBox(r.name, null, r.bounds));
                }
            }

            // each corner rotated into the building's own frame, noting which box
            // reaches highest along up
            Quaternion inv = Quaternion.Inverse(rot);
            // The first corner seeds lb as a zero-size box there, because a default Bounds would
            // also take in the local origin.
            bool any = false; Bounds lb = new Bounds(); string topName = ""; float tallAlong = float.NegativeInfinity;
            Vector3 locUp = inv * up;
            foreach (OwnBox b in boxes)
                for (int i = 0; i < 8; i++)
                {
                    // Each corner is made relative to the building position and turned by the
                    // inverse rotation, so lb is axis-aligned in the building's own frame.
                    Vector3 loc = inv * (b.Corner(i) - bt.position);
                    if (!any) { lb = new Bounds(loc, Vector3.zero); any = true; } else lb.Encapsulate(loc);
                    // ah is the corner's height along up; the box that owns the highest corner
                    // gives topName for the log.
                    float ah = Vector3.Dot(loc, locUp);
                    if (ah > tallAlong) { tallAlong = ah; topName = b.Name; }
                }
            // For example extents (10, 5, 10) have a magnitude of about 15 m and pass; a stray 3
            // km terrain collider would fail.
            if (!any || lb.extents.magnitude > 2000f || lb.extents.magnitude < 1f) return false;

            // The local centre is turned back into the world and added to the building position;
            // extents stay in the building's frame and pair with rot.
            centre = bt.position + rot * lb.center;
            extents = lb.extents;
            how = how + " (" + boxes.Count + ", top: " + topName + ")";
            return true;
        }

        /// <summary>Below this many metres along up a box is floor
        /// or other inner detail rather than part of the envelope.</summary>
        private const float FLAT = 8f;

        /// <summary>One collider's box in its own transform's frame: box, mesh and
        /// sphere colliders as written, anything else by its world bounds.</summary>
        private static OwnBox ColliderBox(Collider c)
        {
            // Any exception while reading a typed collider's shape falls through to its world
            // bounds.
            try
            {
                BoxCollider bc = c as BoxCollider;
                // A BoxCollider's center and size are in the collider's local space, so its
                // transform is kept with them.
                if (bc != null) return new OwnBox(c.name, c.transform, new Bounds(bc.center, bc.size));
                MeshCollider mc = c as MeshCollider;
                if (mc != null && mc.sharedMesh != null) return new OwnBox(c.name, c.transform, mc.sharedMesh.bounds);
                SphereCollider sc = c as SphereCollider;
                // A sphere becomes a cube with a side of twice its radius: radius 3 gives a 6 m
                // cube.
                if (sc != null) return new OwnBox(c.name, c.transform, new Bounds(sc.center, Vector3.one * (2f * sc.radius)));
            } catch { }
            return new OwnBox(c.name, null, c.bounds);   // capsules, anything odd: as given
        }

        /// <summary>How far a box reaches along a world direction.</summary>
        private static double Support(Vector3 ext, Quaternion rot, Vector3d dir)
        {
            // The direction is turned into the box frame, and the reach of half-extents e along
            // unit d is the sum of |e_i·d_i|. For ext (10, 4, 2): local x gives 10, and (0.6, 0.8,
            // 0) gives 6 + 3.2 = 9.2.
            Vector3 d = Quaternion.Inverse(rot) * (Vector3)dir.normalized;
            return Math.Abs(ext.x * d.x) + Math.Abs(ext.y * d.y) + Math.Abs(ext.z * d.z);
        }

        // launch shot from beside the building, out on the craft's side of it and
        // a little above the ground there
        private bool DoorPose(Vessel v, Vector3d anchor, out Vector3d off, out Quaternion rot, out Vector3 ray, out double tanV)
        {
            // Every output gets a default first, so each false return leaves them defined.
            off = Vector3d.zero; rot = Quaternion.identity; ray = Vector3.forward;
            // tanV is the tangent of half the vertical field of view: 60° gives about 0.577.
            tanV = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180.0);
            PSystemSetup.SpaceCenterFacility f = Facility(launchFacility == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (f == null || f.facilityTransform == null) return false;
            Vector3d centre; Vector3 ext; Quaternion rotBox;
            if (!BuildingBox(f.facilityTransform, out centre, out ext, out rotBox)) return false;
            CelestialBody b = v.mainBody;
            Vector3d up = (centre - b.position).normalized;
            // reach out from where its boxes are, not from its pivot
            Vector3d pick = anchor - centre;
            // The craft's offset from the building centre, with its up part removed, is the
            // horizontal direction out to the craft's side.
            Vector3d dir = pick - up * Vector3d.Dot(pick, up);
            if (dir.sqrMagnitude < 1.0) return false;             // standing dead centre
            dir = dir.normalized;
            double sideways = Support(ext, rotBox, dir);          // how far it reaches sideways
            double height = Support(ext, rotBox, up);
            // just outside it on the craft's side
            Vector3d biasedCam = centre + dir * (sideways + 12.0);
            CelestialBody home = v.mainBody;
            double ground = BaseGround(home, biasedCam, centre);
            // Compared against the radius at the camera spot, depth is the building top's height
            // above that ground, held between 10 m and twice the half-height. A centre 20 m above
            // the ground with half-height 30 gives min(50, 60) = 50.
            double depth = Math.Max(10.0, Math.Min((centre - home.position).magnitude + height - ground, 2.0 * height));
            // The lift is 15% of depth, held to 5–15 m: a depth of 50 gives 7.5 m.
            double alt = Clamp(0.15 * depth, 5.0, 15.0);
            if (launchFacility == EditorFacility.SPH)
            {
                // from the hangar the craft stands further off: rise with the
                // distance to it
                Vector3d toCraft = anchor - biasedCam; toCraft -= up * Vector3d.Dot(toCraft, up);
                // The horizontal distance to the craft sets a rise of 20%, held to 60–200 m: 600 m
                // away gives 120 m.
                alt = Math.Max(alt, Clamp(0.2 * toCraft.magnitude, 60.0, 200.0));
            }
            // The camera stands radially over biasedCam at ground plus alt from the body centre,
            // so the lift is measured from the local ground.
            Vector3d camPos = home.position + (biasedCam - home.position).normalized * (ground + alt);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "launch shot: entrance ground {0:F0} m, camera {1:F0} m above it, {2:F0} m from the craft ({3})",
                ground - home.Radius, (camPos - home.position).magnitude - ground, (camPos - anchor).magnitude, launchFacility));
            if ((camPos - anchor).magnitude < 50.0) return false;   // stood next to the picked spot
            if ((camPos - anchor).magnitude > 5000.0) return false; // too far to read as one shot
            off = camPos - anchor;
            // The rotation is solved so that this ray, rather than the centre of view, points at
            // the anchor, with up as the upright reference.
            ray = (Vector3)ShotSolver.Ray(0, -0.05, tanV, CameraRig.Aspect);
            rot = ShotSolver.AimAnyRay(anchor - camPos, ray, up);
            return true;
        }

        // the editor's own last view of the pad
        private bool LaunchCarryPose(Vessel v, Vector3d anchor, out CamPose pose)
        {
            pose = new CamPose();
            // launchCarry is cleared on entry, and nothing here sets it back.
            launchCarry = false;
            try
            {
                if (launchFacility == EditorFacility.SPH) return false;   // the hangar has a shot of its own
                PSystemSetup.SpaceCenterFacility vab = Facility("VehicleAssemblyBuilding");
                if (vab == null || vab.facilityTransform == null) return false;
                Vector3d centre; Vector3 ext; Quaternion rotBox;
                if (!BuildingBox(vab.facilityTransform, out centre, out ext, out rotBox)) return false;
                CelestialBody b = v.mainBody;
                // Unlike DoorPose, up here is radial through the craft, not through the building.
                Vector3d up = (anchor - b.position).normalized;
                Vector3d toFace = centre - anchor;
                toFace -= up * Vector3d.Dot(toFace, up);
                // The squared test means a horizontal distance under 10 m.
                if (toFace.sqrMagnitude < 100) return false;                // standing at the building itself
                if (toFace.magnitude > 5000.0) return false;                // too far to read as one shot
                // the view is kept relative to the craft's lowest point, turned to
                // face the building
                double bottom = 0.0;
                // bottom is the lowest part's height along up relative to the anchor, never above
                // 0 since it starts there: parts from -12 to +30 m give -12, putting craftSpot 13
                // m below the anchor.
                foreach (Part p in v.parts)
                    if (p != null) bottom = Math.Min(bottom, Vector3d.Dot(p.transform.position - anchor, up));
                Vector3d craftSpot = anchor + up * (bottom - 1.0);
                Quaternion rot = Quaternion.LookRotation(toFace.normalized, up);
                // launchRelPos and launchRelRot are relative to a frame at the craft's base facing
                // the building, so turning them by rot carries that view to this pad's
                // orientation.
                Vector3d pos = craftSpot + (Vector3d)(rot * launchRelPos);
                pose = new CamPose(pos - anchor, rot * launchRelRot, launchTan);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "launch shot: the editor's last view of the pad, {0:F0} m from the craft", (pos - anchor).magnitude));
                return true;
            }
            catch (Exception e) { Log.Warn("launch shot from the editor's view: " + e.Message); return false; }
        }

        /// <summary>The body whose surface is nearest a point.</summary>
        private static CelestialBody NearestBody(Vector3d p, CelestialBody fallback)
        {
            CelestialBody best = fallback; double bestDist = double.MaxValue;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body == null) continue;
                // The distance is to the surface, not the centre, so a large body can beat a
                // smaller one whose centre is nearer; it is negative inside a body. With no bodies
                // the fallback is returned.
                double d = (body.position - p).magnitude - body.Radius;
                if (d < bestDist) { bestDist = d; best = body; }
            }
            return best;
        }

        // ------------------------------ flight departure ------------------------------

        private void BeginFromFlight(Vessel v, FlightCamera fc, GameScenes scene, Kind k)
        {
            CameraRig src = new CameraRig(S, fc);
            departVessel = v;
            // The departure stays alive only while departVessel is set and the flight camera is
            // still the one the rig was built from.
            BeginCommon(src, () => src.Anchor(v), () => departVessel != null && FlightCamera.fetch == fc,
                v.mainBody, Shots.VesselSize(v), true, scene, k);
        }

        /// <summary>
        /// Resets all per-transition state, takes the camera driver, plans the departure as a hold,
        /// a pull-back or a flight, locks input, hides the HUD, holds vessels and enters the Depart
        /// phase. It may also start a scene preload and rescale the plan from recorded loads, which
        /// must come last because it scales the turn and travel times just planned.
        /// </summary>
        private void BeginCommon(ICamDriver driver, Func<Vector3d> anchorFn, Func<bool> alive, CelestialBody fromBody,
            double size, bool fromFlight, GameScenes scene, Kind k)
        {
            kind = k; targetScene = scene;
            departBody = fromBody; departAnchor = anchorFn; departAlive = alive; departFromFlight = fromFlight;
            t = 0; loadIssued = sceneArrived = false; targetLoaded = false; awaitReload = false; settle = 0;
            clickAt = Time.realtimeSinceStartup; measuring = false;
            usableFrames = 0; stallFrames = 0; maxStall = 0; liveAt = -1; waitUnpack = unpackLogged = false;
            retStart = -1; riseRequired = false; facadeBoxValid = false;
            preloaded = cardSkipped = holdCut = false; cardEndAt = -1;
            directFlight = directArrive = false; directSwitchU = 1.0; departApplied = false;
            probeStarted = preloadTried = false; frameN = 0; frameHasPrev = false;
            groundWaitFrom = -1; retFromFrameSet = false; rehideUi = false;
            // A scaled fix marked broken is given a fresh chance with each transition.
            if (scaledFixBroken) { scaledFixBroken = false; scaledFixApartRun = 0; }
            // Both camera hooks are added once and stay attached across transitions.
            if (!scaledFixHooked) { Camera.onPreCull += ScaledFixPreCull; scaledFixHooked = true; }
            if (S.frameProbe && !probeHooked) { Camera.onPreCull += ProbePreCull; probeHooked = true; }
            probeLeft = 0;
            turnW = 1.0; turnFix = Quaternion.identity;
            Director.AbortActive("scene transition");
            drv = driver;
            // If the driver loses the camera during the departure, t jumps far past the end so the
            // departure finishes at once.
            drv.TakenAway = () => { if (phase == Phase.Depart) t = 1e9; };
            Vector3d curAnchor = anchorFn();
            // departStart is the driver's present pose relative to the anchor, the start of every
            // departure kind.
            departStart = drv.Current(curAnchor);
            flightLam = null;                         // plan the arrival from scratch
            if (staticDepart)
            {
                turnSeconds = 0;
                // A static departure holds for the longer of the launch hold and, when doorLook is
                // set, the door shot's time.
                travelSeconds = Math.Max(S.launchHoldSeconds, doorLook ? S.launchDoorSeconds : 0.0);
            }
            else if (pullBack)
            {
                // pull straight back from the craft, out to a distance set by the
                // nearest body
                turnSeconds = 0;
                travelSeconds = PullSeconds;
                // nb is the distance from the camera to the nearest body centre; if no body is
                // found or the loop throws, 1e7 is used.
                Vector3d cp = curAnchor + departStart.Off; double nb = double.MaxValue;
                try { foreach (CelestialBody b in FlightGlobals.Bodies)
                    if (b != null) nb = Math.Min(nb, (cp - b.position).magnitude); } catch { }
                if (nb == double.MaxValue) nb = 1e7;
                pullFrom = Math.Max(5.0, departStart.Off.magnitude);
                // The far end is at least 1e9 m: nb of 700 km gives 60 × 7e5 = 4.2e7, so the 1e9
                // floor wins; 60·nb exceeds it only past about 16,700 km.
                pullTo = Math.Max(1.0e9, 60.0 * nb);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "pulling back {0:F0} m -> {1:F0} km over {2:F1} s", pullFrom, pullTo / 1000.0, PullSeconds));
            }
            else PlanFlight(size, curAnchor);

            InputLockManager.SetControlLock(ControlTypes.ALL, LockId);
            HideHud();
            if (fromFlight)
            {
                if (MapView.MapIsEnabled) MapView.ExitMapView();
                try { if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                        CameraManager.Instance.SetCameraFlight(); } catch { }
            }
            HoldVessels();
            drv.Take();
            // Save-loads, launches and editor exits leave time running.
            if (k != Kind.SaveLoad && k != Kind.Launch && k != Kind.EditorExit) FreezeTime();
            musicWasPlaying = MusicPlaying(); musicLogged = false;
            // A carried overlay is used once and then dropped; vessel switches and reverts also
            // pass the title as the new overlay's third text.
            overlay = carriedOverlay ?? new Overlay(S, titleText, detailText,
                (kind == Kind.VesselSwitch || kind == Kind.RevertToLaunch) ? titleText : "", true);
            carriedOverlay = null;
            frozenZoom = 1f; frozenPlanetOnScreen = false;
            turn.Reset();
            phase = Phase.Depart;
            // leaving the Space Center: make sure the scenery of the bodies on the
            // way is loaded
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER && !staticDepart)
            {
                List<CelestialBody> seen = new List<CelestialBody>(ParallaxScaled.WithParents(fromBody));
                seen.AddRange(ParallaxScaled.WithParents(travelBody));
                ParallaxScaled.EnsureLoaded(seen, "the departure from the Space Center");
            }
            // A scene preload is skipped for in-scene switches, and dynamic timing runs only when
            // a preload started.
            preloaded = S.preloadScene && !inSceneSwitch && ScenePreload.Start(scene);
            if (preloaded && S.dynamicTiming) { try { PlanLoadTiming(); } catch (Exception e) { Log.Warn("dynamic timing: " + e.Message); } }
        }

        /// <summary>From this scene's recorded load, lengthen the flight so that its
        /// end lands nearer to when the read is expected to finish, and leave out
        /// the card when the expected remaining wait is already under the threshold.</summary>
        private void PlanLoadTiming()
        {
            float read, afterRead;
            if (!LoadTimes.Expected(LoadKey, out read, out afterRead))
            {
                Log.Info("dynamic timing: no load times recorded for " + LoadKey + " yet");
                return;
            }
            CultureInfo cf = CultureInfo.InvariantCulture;
            // speed turns the flight's play-seconds into real seconds: minD is the shortest real
            // time, since the flight never gets shorter.
            double speed = Speed(), f0 = Math.Max(0.1, turnSeconds + travelSeconds);
            double minD = f0 / speed;
            double desired = read + afterRead - S.cardTargetSeconds;
            // For example speed 1, f0 4, read 6, afterRead 2, card target 1 and dynamic maximum 5
            // give desired 7, capped to min(6, 5) = 5, so fNew is 5 and both times scale by 1.25.
            double fNew = speed * Math.Max(minD,
                Math.Min(desired, Math.Min(read, Math.Max(minD, S.dynamicMaxSeconds))));
            string change;
            if (fNew > f0 + 0.05)
            {
                double k = fNew / f0;
                turnSeconds *= k; travelSeconds *= k;
                flightT = fNew;
                change = string.Format(cf, "{0} lengthened {1:F1} -> {2:F1} s",
                    staticDepart ? "hold" : "flight", f0, fNew);
            }
            else change = string.Format(cf, "{0} kept at {1:F1} s",
                staticDepart ? "hold" : "flight", f0);
            // In that example the card is expected for max(0, 6 - 5) + 2 = 3 s.
            double remaining = Math.Max(0, read - fNew / speed) + afterRead;
            // The card is left out only when the skip threshold is positive, the expected wait is
            // within it, and the departure is not static, not a save-load and not bound for
            // flight.
            cardSkipped = S.cardSkipSeconds > 0f && remaining <= S.cardSkipSeconds
                && !staticDepart && kind != Kind.SaveLoad && targetScene != GameScenes.FLIGHT;
            // A text scale of 0 keeps the card's text hidden until WatchCard raises it.
            if (cardSkipped) overlay.TextScale = 0f;           // card up on demand
            Log.Info(string.Format(cf,
                "dynamic timing ({0}; recorded {1}): {2}, card expected {3:F1} s{4}",
                LoadKey, LoadTimes.Describe(LoadKey), change, remaining, cardSkipped ? " - left out" : ""));
        }

        /// <summary>Watch the card for this load: it is done once the scene is no
        /// longer loading and the overlay is no longer fully opaque. The time from
        /// the switch to that moment is the load for the next run on this path,
        /// recorded only when no read was cut short.</summary>
        private void WatchCard()
        {
            // Runs once per load: after the load is issued and until cardEndAt is set.
            if (overlay == null || !loadIssued || cardEndAt >= 0f) return;
            float now = Time.realtimeSinceStartup;
            if (phase == Phase.Loading || overlay.LastFrozenAlpha >= 0.999f)
            {
                // A skip key, Escape or a click while the card is up marks the load cut short, so
                // it is not recorded.
                if (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape)
                    || Input.GetMouseButtonDown(0)) holdCut = true;
                // After 0.5 s past the skip threshold, a skipped card fades in, its text scale
                // reaching 1 over 0.8 s of unscaled time.
                if (cardSkipped && now - loadAt > S.cardSkipSeconds + 0.5f)
                {
                    // the load runs long: show the card after all
                    if (overlay.TextScale <= 0f) Log.Info("dynamic timing: the load runs longer than expected - showing the card");
                    overlay.TextScale = Mathf.Min(1f, overlay.TextScale + Time.unscaledDeltaTime / 0.8f);
                }
                return;
            }
            cardEndAt = now;
            // Only preloaded loads have read times to record.
            if (!preloaded) return;
            float total = cardEndAt - loadAt;
            if (holdCut || ScenePreload.LastRead < 0f)
            {
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "card up {0:F1} s after the switch (not recorded: {1})", total, holdCut ? "cut short" : "read time unknown"));
                return;
            }
            // For a total of 5 s with 3 s of the read after the switch, the tail is 2 s.
            float tail = Math.Max(0f, total - ScenePreload.LastReadAfterSwitch);   // after the read ended
            LoadTimes.Record(LoadKey, ScenePreload.LastRead, tail);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "load recorded for {0}: read {1:F1} s ({2:F1} s of it after the switch), card up {3:F1} s after the switch",
                LoadKey, ScenePreload.LastRead, ScenePreload.LastReadAfterSwitch, total));
        }

        /// <summary>A plain LoadScene that our own scene hook lets through.</summary>
        internal static void LoadDirect(GameScenes scene) { bypass = true; HighLogic.LoadScene(scene); }

        // ------------------------------ base departures ------------------------------

        private void BeginBase(Vessel v, FlightCamera fc, GameScenes scene, string place)
        {
            CelestialBody body = FlightGlobals.GetHomeBody();
            titleText = ArrivalText.BodyName(body);
            detailText = place + "\n" + SafeDate();
            framedBody = body;
            lowerThird = false;
            // Maps planetScreenX from 0..1 to -1..1: 0.75 gives 0.5.
            double sx = 2.0 * S.planetScreenX - 1.0;      // keep the arrival composition

            // recovered when the recovery of this vessel was seen in the last few frames
            bool recovered = recovering == v && Time.frameCount - recoveringFrame < 10;

            // near the Space Center: fly to an aerial view of it
            double kscDist;
            if (scene == GameScenes.SPACECENTER && NearKsc(v, body, KscSite(body), out kscDist))
            {
                Vector3d site = KscSite(body);
                Vector3d aerialOff; Quaternion aerialRot; Vector3 aerialRay; double aerialTan;
                Shots.Aerial(S, site, body, 0.0, out aerialOff, out aerialRot, out aerialRay, out aerialTan);
                Carry(body, true, aerialOff, aerialRot, aerialRay, aerialTan);
                titleText = "Kerbal Space Center";
                detailText = (recovered ? "Recovering " + v.vesselName + "\n" : "")
                    + ArrivalText.BodyName(body) + "\n" + SafeDate();
                framedBody = null;
                lowerThird = true;
                // KscSite is evaluated again on each call instead of reusing site, so the target
                // follows the site as it moves.
                departTarget = anchor => { Vector3d s = KscSite(body); var k = Shots.ReaimOnVessel(aerialOff, aerialRot, aerialRay, aerialTan); return new CamPose(s + k.Off - anchor, k.Rot, k.TanV); };
                travelBody = body;
                travelSubject = () => KscSite(body);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "to the {0}: {1} {2:F0} km from it - flying to an aerial view of it ({3:F0} km up)",
                    place, recovered ? "recovering " + v.vesselName + "," : v.vesselName + " is", kscDist, Vector3d.Dot(aerialOff, (site - body.position).normalized) / 1000.0));
                BeginFromFlight(v, fc, scene, Kind.SpaceCenter);
                return;
            }

            if (recovered) detailText = "Recovering " + v.vesselName + "\n" + detailText;
            if (scene == GameScenes.SPACECENTER)
            {
                Vector3d site = KscSite(body);
                Shot s = ShotSolver.SolveFar(S, site, body, Shots.SunDir(body), CameraRig.Aspect, true);
                Carry(body, false, s.Offset, s.Rot, Vector3.forward, s.TanV);
                departTarget = anchor => { Vector3d st = KscSite(body); var k = Shots.Reaim(s, st, body, sx, s.TanV); return new CamPose(st + k.Off - anchor, k.Rot, k.TanV); };
            }
            else
            {
                carryValid = false;   // this branch aims at the camera pivot, not the site
                Vector3d track = (Vector3d)fc.GetPivot().position;
                Shot trk = ShotSolver.SolveFar(S, track, body, Shots.SunDir(body), CameraRig.Aspect, true);
                departTarget = anchor => Shots.Reaim(trk, anchor, body, sx, trk.TanV);
                if (scene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null)
                {
                    // The tracking view's opening aim is set from where this departure will end.
                    CamPose to = departTarget(track);
                    AimTrackingOpening(PlanetariumCamera.fetch, track + to.Off - body.position, "the side of the planet shot");
                }
            }
            travelBody = body;
            travelSubject = () => body.position;           // the shot is of the body
            // -1 marks no distance, so the log leaves the Space Center part out.
            kscDist = -1;
            if (scene == GameScenes.SPACECENTER) NearKsc(v, body, KscSite(body), out kscDist);
            Log.Info("to the " + place + ": flying to " + body.bodyName + (kscDist >= 0
                ? string.Format(CultureInfo.InvariantCulture, " ({0} {1:F0} km from the Space Center, {2:F1} km up{3})",
                    v.vesselName, kscDist, v.altitude / 1000.0, recovered ? ", recovered" : "") : ""));
            BeginFromFlight(v, fc, scene, Kind.SpaceCenter);
        }

        // ------------------------------ in-place vessel switch ------------------------------

        /// <summary>Takes a switch to an unloaded vessel over as an in-scene switch
        /// where it can; false leaves it to the stock switch.</summary>
        internal static bool TakeOverSwitch(Vessel target, bool force)
        {
            // stockSwitch lets exactly one switch pass to the stock code and is cleared as it is
            // used.
            if (stockSwitch) { stockSwitch = false; return false; }   // let the placeholder through
            // Only unloaded targets are taken over.
            if (instance == null || target == null || target.loaded) return false;
            try { return instance.TryStartInScene(target, force); }
            catch (Exception e) { Log.Warn("in-place switch not started: " + e); return false; }
        }

        private bool TryStartInScene(Vessel target, bool force)
        {
            // Only from the idle phase in flight; a transition already running declines.
            if (phase != Phase.Idle || !HighLogic.LoadedSceneIsFlight) return false;
            Vessel leaving = FlightGlobals.ActiveVessel;
            FlightCamera fc = FlightCamera.fetch;
            if (leaving == null || target == leaving || leaving.mainBody == null || target.mainBody == null
                || target.protoVessel == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null) return false;

            // Settings are read again on each attempt.
            S = Settings.Load();
            if (!S.enabled || !S.vesselSwitchTransition || !S.inSceneSwitch) return false;

            string blocker = InSceneBlocker(target);
            if (blocker != null)
            {
                Log.Info("switching to " + target.vesselName + " with a scene reload: " + blocker);
                return false;
            }

            // unforced, go on only where the stock check allows it and the craft
            // is the player's own
            if (!force)
            {
                switch (FlightGlobals.ClearToSave())
                {
                    // Only these two statuses let an unforced switch go on, and a target with
                    // discovery info must then be owned.
                    case ClearToSaveStatus.CLEAR: case (ClearToSaveStatus)7:
                        if (target.DiscoveryInfo != null && target.DiscoveryInfo.Level != DiscoveryLevels.Owned) return false;
                        break;
                    default:
                        return false;
                }
            }

            // inSceneSwitch is set before BeginSwitch, so BeginCommon starts no scene preload.
            inSceneSwitch = true;
            inSceneTarget = target;
            Log.Info("in-place switch to " + target.vesselName + " (no scene reload)");
            BeginSwitch(leaving, fc, target);
            return true;
        }

        /// <summary>What makes a vessel ineligible for an in-scene switch (null = eligible).
        /// Qualitative - no arbitrary distance gates.</summary>
        private static string InSceneBlocker(Vessel t)
        {
            // The first reason found is returned; a vessel above its body's atmosphere and not
            // near the ground passes.
            if (Shots.SurfaceLike(t)) return "it is on or near the ground";
            if (t.vesselType == VesselType.SpaceObject) return "it is a space object";
            CelestialBody b = t.mainBody;
            if (b.atmosphere && t.altitude < b.atmosphereDepth) return "it is inside the atmosphere";
            return null;
        }

        /// <summary>Bring the target up to flight without a scene reload: its parts load
        /// in place, then the stock switch runs.</summary>
        private void SwitchInPlace()
        {
            CultureInfo cf = CultureInfo.InvariantCulture;
            Vessel target = inSceneTarget;
            if (target == null || target.state == Vessel.State.DEAD || target.protoVessel == null)
            { FallBackToReload("the craft is gone"); return; }

            float tIn = Time.realtimeSinceStartup;
            scaledFixOn = false;

            // This local differs from the field: it is true only when PreloadTarget stored ranges
            // and the target is still loaded.
            bool preloaded = preloadRanges != null && target.loaded;   // it was loaded a frame ago
            // Ranges stored by a preload are the real ones; the vessel's current ranges are the
            // lifted copy.
            VesselRanges real = preloadRanges ?? target.vesselRanges;
            preloadRanges = null;
            float loadTime;
            try
            {
                // Lifted ranges keep the far target from being unloaded as soon as it loads.
                target.vesselRanges = Lifted(real);
                if (!target.loaded) target.Load();
            }
            catch (Exception e) { Log.Warn("loading " + target.vesselName + ": " + e); }
            // The real ranges are put back before falling back to the reload.
            if (!target.loaded) { target.vesselRanges = real; FallBackToReload("the craft did not load"); return; }
            loadTime = Time.realtimeSinceStartup - tIn;

            // let go of the departure camera
            try { drv.TakenAway = null; } catch { }
            // A CameraRig driver is released; any other driver is left.
            try { CameraRig own = drv as CameraRig; if (own != null) own.Release(); else drv.Leave(); } catch { }

            // the frame the sky was in when the departure ended
            try { retFromFrame = Planetarium.Rotation; retFromFrameSet = true; } catch { retFromFrameSet = false; }

            Vessel previous = FlightGlobals.ActiveVessel;
            bool ok; try { ok = FlightGlobals.ForceSetActiveVessel(target); }
            catch (Exception e) { Log.Warn("in-place switch: " + e); ok = false; }
            target.vesselRanges = real;   // restore unconditionally
            if (!ok || FlightGlobals.ActiveVessel != target) { FallBackToReload("KSP did not switch to it"); return; }

            int parts = 0; try { parts = target.parts.Count; } catch { }
            // t is the departure clock at the moment of the switch.
            double expectedHere = t;
            loadIssued = true;
            loadAt = Time.realtimeSinceStartup;
            measuring = true;
            Unpause();
            Log.Info(string.Format(cf, "switched in place from {0} to {1}: {2} parts {3}, switch done {4:F2} s after the flight ended",
                previous != null ? previous.vesselName : "?", target.vesselName, parts,
                preloaded ? "loaded ahead" : string.Format(cf, "loaded in {0:F2} s", loadTime),
                Time.realtimeSinceStartup - tIn));

            // arrive directly while the planned flight has not yet run out
            directArrive = directFlight && flightLam != null && expectedHere < turnSeconds + travelSeconds;
            directClock = expectedHere;
            BeginArrive(target);
        }

        /// <summary>A copy of the ranges that never unloads the vessel.</summary>
        private static VesselRanges Lifted(VesselRanges r)
        {
            VesselRanges lifted = new VesselRanges(r);
            // Every one of the seven situations gets an unload distance of float.MaxValue, so no
            // distance unloads the vessel.
            foreach (VesselRanges.Situation s in new VesselRanges.Situation[] { lifted.prelaunch, lifted.landed, lifted.splashed,
                lifted.flying, lifted.subOrbital, lifted.orbit, lifted.escaping })
                s.unload = float.MaxValue;
            return lifted;
        }

        private void PreloadTarget()
        {
            Vessel target = inSceneTarget;
            // preloadTried is set first, so a failed preload is not tried again.
            preloadTried = true;
            if (target == null || target.loaded || target.state == Vessel.State.DEAD || target.protoVessel == null) return;
            float t0 = Time.realtimeSinceStartup;
            VesselRanges real = target.vesselRanges;
            try { target.vesselRanges = Lifted(real); target.Load(); }
            catch (Exception e) { Log.Warn("loading " + target.vesselName + " ahead: " + e); }
            // On failure the real ranges go back at once and nothing is stored.
            if (!target.loaded) { target.vesselRanges = real; return; }
            // The lifted ranges stay on the vessel; preloadRanges keeps the real ones until
            // SwitchInPlace restores them.
            preloadRanges = real;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "{0} loaded ahead of the switch in {1:F2} s ({2:F2} s before it)",
                target.vesselName, Time.realtimeSinceStartup - t0,
                Math.Max(0, TimeAtU(directSwitchU) - t)));
        }
    }
}
