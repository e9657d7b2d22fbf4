/*
 * Drives the camera side of a scene change. The Space Center arrival is set up once by
 * BeginArriveKsc, which picks an opening pose and stores it in the home body's spin frame. KscStep
 * then runs it each frame through warm-up, settling, a hold and a zoom, with KscApply rebuilding
 * the pose from KscPoses and handing it to the CameraRig. ReleaseKsc followed by Cleanup ends it.
 * Around this sit the main-menu hide, a music watch, the Tracking Station pose carry (recorded,
 * then matched in BeginReveal), the terrain on/off and detail holds, the stock loading camera's
 * suppress/restore pair, and the freeze, reveal and HUD hiding that share the phase and t fields.
 */
using System;
using System.Globalization;
using System.Runtime;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        // ================= the Space Center arrival =================

        // Start the arrival at the Space Center. The opening pose is the main menu's view, a carried
        // vessel view or a generic far shot, kept in the home body's spin frame so that it turns with
        // the globe.
        private void BeginArriveKsc()
        {
            // Both quick-start hold flags start clear on every arrival, so a previous arrival's
            // state does not leak into QuickStartHolds.
            qsHold = qsHoldGaveUp = false;
            FlightCamera fc = FlightCamera.fetch;
            // The flight camera's parent is where the stock Space Center camera ends up; KscPoses
            // reads its position and rotation each frame as the arrival's end pose.
            Transform ct = fc != null ? fc.transform.parent : null;
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Without the camera parent, the home body or the scaled camera there is nothing to
            // fly, so the live scene is revealed at once.
            if (ct == null || home == null || ScaledCamera.Instance == null) { BeginReveal(); return; }

            ParallaxScaled.EnsureLoaded(new[] { home }, "the Space Center arrival");
            kscScc = UnityEngine.Object.FindObjectOfType<SpaceCenterCamera2>();
            kscCt = ct;
            // Tangent of half the stock camera's field of view, the end pose's TanV; a 60 degree
            // view gives about 0.577.
            kscHomeTan = Math.Tan(fc.FieldOfView * 0.5 * Math.PI / 180.0);
            // Horizontal placement passed to Shots.Reaim, mirrored for the lower-third layout:
            // planetScreenX 0.3 gives 0.4 with lowerThird and -0.4 without.
            kscSx = lowerThird ? 1.0 - 2 * S.planetScreenX : 2 * S.planetScreenX - 1.0;

            // Every stored opening pose is multiplied by the inverse of this spin, and KscPoses
            // multiplies it back by the spin of the frame being drawn, so the opening keeps its
            // place over the turning globe.
            Quaternion now = BodyRotation(home);
            kscAerial = false;
            kscMenu = false;
            // The menu view is only rebuilt for a save load with a recorded menu view; otherwise
            // the zero vector fails the test below. Comparing the squared length with 0.5
            // separates a unit sun direction from zero.
            Vector3d sunDir = kind == Kind.SaveLoad && menuViewValid ? Shots.SunDir(home) : Vector3d.zero;
            if (sunDir.sqrMagnitude > 0.5)
            {
                // Rebuild the menu's view against today's sun and today's spin of the globe.
                Quaternion M = LightFrame((Vector3)sunDir, now * Vector3.up);
                // menuCamRel is in home radii inside the light frame M, so a length of 3 puts the
                // camera two radii above the surface.
                Vector3d cam = home.position + (Vector3d)(M * menuCamRel) * home.Radius;
                Quaternion rot = M * menuRotRel;
                Quaternion inv = Quaternion.Inverse(now);
                // Offset from the launch site, taken into the body's spin frame.
                kscOffB = (Vector3d)(inv * (Vector3)(cam - KscSite(home)));
                kscRotB = inv * rot;
                kscTan = menuTan;
                kscMenu = true;
                // Log where that puts the planet on screen.
                Vector3 rel = Quaternion.Inverse(rot) * (Vector3)(home.position - cam).normalized;
                // Projects the planet centre into viewport units; rel.z at or below 0.01 means it
                // is behind or beside the camera, logged as NaN. The x term also divides by the
                // aspect ratio because menuTan is vertical.
                double vx = rel.z > 0.01f ? 0.5 + 0.5 * rel.x / (rel.z * menuTan * CameraRig.Aspect) : double.NaN;
                double vy = rel.z > 0.01f ? 0.5 + 0.5 * rel.y / (rel.z * menuTan) : double.NaN;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "arriving at the Space Center from the main menu's view: {0:F0} km up, fov {1:F1} deg,"
                    + " planet centre at viewport ({2:F3}, {3:F3})",
                    ((cam - home.position).magnitude - home.Radius) / 1000.0,
                    2 * Math.Atan(menuTan) * 180.0 / Math.PI, vx, vy));
            }
            else if (carryValid && carryBody == home && carryAerial)
            {
                // A carried aerial vessel view on the home body: the arrival opens from it.
                kscAerial = true;
                // The carried offset and rotation are stored directly in kscOffB and kscRotB, and
                // KscPoses applies the current spin to them as it does for every other opening.
                kscOffB = carryOff;
                kscRotB = carryRot;
                // Only the aerial branch of KscPoses uses this ray, passing it to
                // Shots.ReaimOnVessel.
                kscRay = carryRay;
                kscTan = carryTanV;
            }
            else if (carryValid && carryBody == home && !carryAerial)
            {
                // A carried stock-mode view: the Space Center takes the same framing.
                kscOffB = carryOff;
                kscRotB = carryRot;
                kscTan = carryTanV;
            }
            else
            {
                // Otherwise the generic far shot of the Space Center site.
                Shot startSolved = ShotSolver.SolveFar(S, KscSite(home), home, Shots.SunDir(home), CameraRig.Aspect, true);
                // The far shot comes out in world axes; the inverse spin puts it in the body frame
                // like the other openings.
                Quaternion inv = Quaternion.Inverse(now);
                kscOffB = (Vector3d)(inv * (Vector3)startSolved.Offset);
                kscRotB = inv * startSolved.Rot;
                kscTan = startSolved.TanV;
            }
            // The carried view is used up here, so a later arrival falls back to the menu view or
            // the far shot unless a new one is carried.
            carryValid = false;
            kscPlan = null;
            // -1 means the scene has not settled yet; KscStep stamps it with t once it has.
            kscSettledAt = -1;
            kscFromBuilding = false;
            ResetLogRepeats();
            // Leaving an editor: open from a view of the building itself.
            if (kind == Kind.EditorExit)
            {
                try
                {
                    FacadeShot fs;
                    // The building pose is measured from where the camera parent stands now.
                    if (FacadePose(exitFacility, home, ct.position, out fs))
                    {
                        // Keep the measured pose relative to the facility's transform, so the building
                        // stays put on screen while the Space Center moves in under it.
                        kscFacT = fs.Fac.facilityTransform;
                        // The end point and rotation are kept in the facility's local space;
                        // KscPoses turns them back into world space every frame, so they follow
                        // the facility transform.
                        kscFacPos = kscFacT.InverseTransformPoint((Vector3)fs.End);
                        kscFacRot = Quaternion.Inverse(kscFacT.rotation) * fs.Rot;
                        kscFacTan = fs.Tan;
                        kscFromBuilding = true;
                        Log.Info("arriving at the Space Center from outside the "
                            + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB") + " (" + fs.Describe + ")");
                    }
                }
                catch (Exception e) { Log.Warn("building view: " + e.Message); }
            }
            // -1 asks KscStep to wait for a warm-up; 0 counts it as done at t = 0, which happens
            // when warmUpSeconds is zero or live loading is off.
            kscWarmDoneAt = S.warmUpSeconds > 0 && S.liveLoading ? -1 : 0;
            kscRig = new CameraRig(S, fc) { HandBackOnLeave = false };
            // If the camera is taken away the shot ends through EndKsc, which does nothing once
            // the phase has moved on.
            kscRig.TakenAway = delegate { EndKsc("camera taken"); };
            // Keep the game's own controls off while the camera is ours.
            InputLockManager.SetControlLock(ControlTypes.All, LockId);
            HideHud();
            kscRig.Take();
            // t restarts at zero, and retStart -1 means the zoom has not begun.
            t = 0;
            retStart = -1;
            turn.Reset();
            phase = Phase.ArriveKsc;

            CamPose from;
            CamPose to;
            Vector3d anchor;
            // Computed here for the log line only; KscApply recomputes them every frame.
            KscPoses(home, out from, out to, out anchor);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "arriving at the Space Center from {0:F0} km, ending {1:F0} m above sea level,"
                + " {2:F0} m from the camera pivot{3}; {4}",
                from.Off.magnitude / 1000.0, (anchor + to.Off - home.position).magnitude - home.Radius,
                to.Off.magnitude,
                sccSyncFailed || SccUpdateTransform == null ? " (camera not placed)" : "", overlay.Describe()));
            // One apply straight away, so the first drawn frame already shows the opening pose.
            KscApply(true);
        }

        private void KscPoses(CelestialBody home, out CamPose from, out CamPose to, out Vector3d anchor)
        {
            // The Space Center camera places itself first, so the camera parent read below already
            // holds this frame's end pose.
            SyncKscCamera();
            if (kscFromBuilding && kscFacT != null)
            {
                // All poses are offsets from this anchor: the Space Center camera's position, or
                // the camera parent's if that component was not found.
                anchor = kscScc != null ? (Vector3d)kscScc.transform.position : (Vector3d)kscCt.position;
                to = new CamPose((Vector3d)kscCt.position - anchor, kscCt.rotation, kscHomeTan);
                // The facility-local point and rotation go back to world space through the
                // facility's current transform.
                from = new CamPose((Vector3d)kscFacT.TransformPoint(kscFacPos) - anchor,
                                   kscFacT.rotation * kscFacRot, kscFacTan);
                return;
            }
            anchor = kscScc != null ? (Vector3d)kscScc.transform.position : (Vector3d)kscCt.position;
            to = new CamPose((Vector3d)kscCt.position - anchor, kscCt.rotation, kscHomeTan);
            Quaternion now = BodyRotation(home);
            if (kscMenu)
            {
                // The menu's own frame, re-expressed with today's spin.
                from = new CamPose(KscSite(home) + (Vector3d)(now * (Vector3)kscOffB) - anchor, now * kscRotB, kscTan);
                return;
            }
            // An aerial opening aims where the vessel is now, rel today's spin like everything else.
            if (kscAerial)
            {
                // The offset and rotation are first turned with the body, then re-aimed along
                // kscRay.
                CamPose aim = Shots.ReaimOnVessel((Vector3d)(now * (Vector3)kscOffB), now * kscRotB, kscRay, kscTan);
                from = new CamPose(KscSite(home) + aim.Off - anchor, aim.Rot, aim.TanV);
                return;
            }
            // The launch site shot: offset rotated with the body, re-aimed at the site.
            Shot dep = new Shot { Mode = "ksc", Offset = (Vector3d)(now * (Vector3)kscOffB), Rot = now * kscRotB, TanV = kscTan };
            Vector3d site = KscSite(home);
            // Re-aims the spun shot at the site with the planet placed at kscSx.
            CamPose aimed = Shots.Reaim(dep, site, home, kscSx, dep.TanV);
            from = new CamPose(site + aimed.Off - anchor, aimed.Rot, aimed.TanV);
        }

        // Once per frame while the arrival is on screen: let the Space Center camera place itself
        // through its own transform update.
        private void SyncKscCamera()
        {
            // After the first exception sccSyncFailed stays set, no further calls are made, and
            // the arrival's log line reports the camera as not placed.
            if (kscScc == null || SccUpdateTransform == null || sccSyncFailed) return;
            // Invoked through reflection with no arguments.
            try { SccUpdateTransform.Invoke(kscScc, null); }
            catch (Exception e) { sccSyncFailed = true; Log.Warn("placing the Space Center camera: " + e.Message); }
        }

        // ================= the main menu hide =================

        // Switch off every visual UI element in this scene: the menu buttons (TextProButton3D), the
        // TMP texts and the canvases. The root objects themselves stay active.
        private static void HideMenu()
        {
            // Counts every object or component switched off, for the log line.
            int n = 0;
            try
            {
                Scene menu = SceneManager.GetActiveScene();
                // Only what hangs under this scene's own root objects.
                foreach (GameObject root in menu.GetRootGameObjects())
                {
                    // Buttons are searched with inactive children included and deactivated as
                    // objects; the text and canvas searches skip inactive objects and only disable
                    // the components.
                    foreach (TextProButton3D b in root.GetComponentsInChildren<TextProButton3D>(true))
                        if (b != null && b.gameObject.activeSelf) { b.gameObject.SetActive(false); n++; }
                    foreach (TMPro.TextMeshPro tm in root.GetComponentsInChildren<TMPro.TextMeshPro>(false))
                        if (tm != null && tm.enabled) { tm.enabled = false; n++; }
                    foreach (Canvas c in root.GetComponentsInChildren<Canvas>(false))
                        if (c != null && c.enabled) { c.enabled = false; n++; }
                }
            }
            catch (Exception e) { Log.Warn("hiding the menu: " + e.Message); }
            Log.Info("main menu hidden (" + n + " objects)");
        }

        // The stock music's state: not playing while the loading card is up means the game cut it --
        // which is what starting a preloadable scene does.
        private static bool MusicPlaying()
        {
            try
            {
                MusicLogic ml = MusicLogic.fetch;
                // Either of the two music sources playing counts as music playing.
                return ml != null && ((ml.audio1 != null && ml.audio1.isPlaying)
                                      || (ml.audio2 != null && ml.audio2.isPlaying));
            }
            catch { return false; }
        }

        // Log the moment the game's music stops while the card is up, once.
        private void WatchMusic()
        {
            // Logs once, and only if music was playing when the card came up.
            if (musicLogged || !musicWasPlaying) return;
            if (MusicPlaying()) return;
            musicLogged = true;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "the game's music stopped {0:F2} s into the card (time scale {1}, preloaded scene held: {2},"
                + " audio listener paused: {3})",
                Time.realtimeSinceStartup - clickAt, Time.timeScale, ScenePreload.Stalling,
                AudioListener.pause));
        }

        // ================= the KSC main loop =================

        private void KscStep()
        {
            t += Tick();
            // Ends the shot if the rig is gone, FlightCamera.fetch is no longer the camera the rig
            // took, or the scene is no longer the Space Center.
            if (kscRig == null || kscCt == null || kscRig.Fc != FlightCamera.fetch
                || HighLogic.LoadedScene != GameScenes.SPACECENTER)
            {
                EndKsc("camera or scene gone");
                return;
            }
            KeepHudOff();
            double holdS = kind == Kind.SaveLoad ? S.saveHoldSeconds : S.establishSeconds;
            // Warm-up ends when t reaches warmUpSeconds and Settled() holds, or on a timeout: with
            // settleMaxSeconds 20 and Speed() 1 it goes on at 20 s regardless, and the milestone
            // names which case happened.
            if (kscWarmDoneAt < 0 && ((t >= S.warmUpSeconds && Settled())
                                      || t > S.settleMaxSeconds * Speed()))
            {
                kscWarmDoneAt = t;
                Milestone(t > S.settleMaxSeconds * Speed()
                          ? "Space Center view still busy, going on" : "Space Center view built");
                // Hold the terrain detail at this view while the shot runs.
                HoldTerrainDetail();
            }
            // Settling needs the warm-up done and QuickStartHolds false; the message says "still
            // busy" when this comes more than settleMaxSeconds times Speed() after the warm-up.
            if (kscWarmDoneAt >= 0 && kscSettledAt < 0 && !QuickStartHolds())
            {
                kscSettledAt = t;
                Milestone((t > kscWarmDoneAt + S.settleMaxSeconds * Speed() ? "scene still busy, going on" : "scene settled")
                          + (logRepeatsIgnored > 0 ? " (" + logRepeatsIgnored + " repeated log lines not counted)" : ""));
            }
            // The skip key, Escape or a click starts the zoom-out at once (t > 0.5 keeps the input that
            // got us here from skipping it).
            if (retStart < 0 && t > 0.5 && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape)
                                            || Input.GetMouseButtonDown(0)))
            {
                // A skip stamps any missing warm-up and settle times, so the later steps treat
                // both as done.
                if (kscWarmDoneAt < 0) kscWarmDoneAt = t;
                if (kscSettledAt < 0) kscSettledAt = t;
                retStart = t;
                // Capped at 2 s. With zoomInSeconds 5 this gives 2 s, which differs from
                // zoomInSeconds, so PlanKsc leaves it unpaced; with 1.5 it stays 1.5 and is paced.
                retDur = Math.Min(S.zoomInSeconds, 2.0);
                PlanKsc();
            }
            // The normal zoom starts after the hold, once smoothFrames is at least 3, or 45 s times
            // Speed() later, or at once when live loading is off.
            if (retStart < 0 && kscSettledAt >= 0 && t >= kscSettledAt + holdS
                && (smoothFrames >= 3 || t > kscSettledAt + holdS + 45.0 * Speed() || !S.liveLoading))
            {
                Milestone("zoom down");
                retStart = t;
                retDur = S.zoomInSeconds;
                PlanKsc();
            }
            // The shot ends when the zoom time has run and the turn has settled, or one second
            // after that at the latest.
            if (retStart >= 0 && t >= retStart + retDur && (turn.Settled || t >= retStart + retDur + 1.0))
            {
                ReleaseKsc();
                Cleanup();
                return;
            }
            KscApply(true);
        }

        private void PlanKsc()
        {
            // From today's pose to the KSC's, around today's planet: a swing that crosses it zooms out
            // around it instead of flying through.
            kscPlan = null;
            kscPace = null;
            // The building-to-space-centre zoom-out has nothing behind to go around: straight out.
            if (kscFromBuilding) return;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || kscCt == null) return;
            CamPose from, to;
            Vector3d anchor;
            KscPoses(home, out from, out to, out anchor);
            // A non-null plan sends the path around the planet; null leaves the straight ZoomTo.
            kscPlan = Paths.Make(from, to, anchor, home.position, home.Radius);
            if (kscPlan != null)
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "the Space Center is behind {0}: zooming around it (in view at {1:F0} % of the zoom)",
                    home.bodyName, kscPlan.Sw * 100.0));
            // The default-length zoom-out is paced by how much the view changes.
            if (Math.Abs(retDur - S.zoomInSeconds) < 1e-6)
            {
                // Copied into locals so the pose function uses the poses and body values from
                // planning time.
                var plan = kscPlan;
                Vector3d hp = home.position;
                double R = home.Radius;
                // Pace.Build samples poses along the same path KscApply will take and measures the
                // camera's distance to the anchor or to the surface, whichever is smaller, within
                // flightMaxRate and flightMaxAccel; the last two arguments are 0.6 and 2.0 times
                // zoomInSeconds, 3.6 and 12 s for a 6 s setting.
                kscPace = Pace.Build(
                    (double x, out Vector3d c, out Quaternion r, out double tn) =>
                    {
                        CamPose pose = plan != null ? Paths.Around(from, to, anchor, hp, R, x, plan, new Paths.Zoom(ZoomTo))
                                                    : ZoomTo(from, to, x);
                        c = anchor + pose.Off;
                        r = pose.Rot;
                        tn = pose.TanV;
                    },
                    c => Math.Min((c - anchor).magnitude, (c - hp).magnitude - R),
                    S.flightMaxRate, S.flightMaxAccel, 0.6 * S.zoomInSeconds, 2.0 * S.zoomInSeconds);
                if (kscPace != null)
                {
                    // The paced length replaces retDur, which KscStep's end test and the overlay
                    // fades then use.
                    retDur = kscPace.T;
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "zoom down paced: {0:F1} e-folds of view change, {1:F1} s", kscPace.EFolds, retDur));
                }
            }
        }

        private void KscApply(bool withOverlay)
        {
            if (kscRig == null || kscCt == null) return;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return;
            // s is the zoom's progress from ReturnS; the rig weight below is 1 - s.
            double s = ReturnS(kscPace);
            CamPose from;
            CamPose to;
            Vector3d anchor;
            KscPoses(home, out from, out to, out anchor);

            CamPose world = kscPlan != null
                ? Paths.Around(from, to, anchor, home.position, home.Radius, s, kscPlan, new Paths.Zoom(ZoomTo))
                : ZoomTo(from, to, s);
            Vector3d wPos = anchor + world.Off;

            bool warmingUp = kscWarmDoneAt < 0;
            if (warmingUp)
            {
                // During warm-up the rig sits on the end pose with weight 0, and the turn filter
                // is reset so nothing builds up before the shot starts.
                kscRig.Apply(anchor + to.Off, to.Rot, to.TanV, 0);
                turn.Reset();
            }
            else
            {
                world.Rot = Turn(world.Rot);
                if (s < 1)
                {
                    // Before the end, the position is pulled toward a ground point kept outside a
                    // sphere 50 m above the surface and softened by SoftGround, weighted by s²: at
                    // s = 0.5 it lies a quarter of the way from that point toward the path
                    // position.
                    Vector3d ground = SoftGround(home, OutsideSphere(wPos, home.position, home.Radius + 50.0), 4.0, 8.0);
                    wPos = ground + (wPos - ground) * (s * s);
                }
            }
            if (!warmingUp) kscRig.Apply(wPos, world.Rot, world.TanV, 1 - s);

            // Terrain off while the camera is high up, checked on the true camera position.
            KscTerrainSwitch(home, warmingUp ? anchor + to.Off : wPos);

            if (!withOverlay) return;
            // Before the zoom the bars stay at 1; during it they track the remaining time over
            // min(1.2, retDur): with retDur 5 and 0.6 s left the value is 0.5.
            float barsA = retStart >= 0 ? (float)((retStart + retDur - t) / Math.Min(1.2, retDur)) : 1f;
            // Titles hold at 1 before the zoom (double.MaxValue clamps to 1), then reach 0 at
            // retStart + min(1.5, 0.3 retDur); for retDur 5 they fade from 0.9 s to 1.5 s into the
            // zoom.
            float blend = Mathf.Clamp01((float)(((retStart >= 0 ? retStart + Math.Min(1.5, 0.3 * retDur) : double.MaxValue) - t) / 0.6));
            OverlayFrame f = new OverlayFrame
            {
                Bars = barsA,
                LowerThird = lowerThird,
                FrozenAlpha = kscSettledAt < 0 ? 1f : 1f - Overlay.Ease((float)((t - kscSettledAt) / 0.6)),
                FrozenZoom = 1f, FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = blend, DetailAlpha = blend, Line = blend,
            };
            // The planet marker is only projected when a framed body is set, and it always uses
            // the home body's sphere.
            if (framedBody != null)
                f.PlanetOnScreen = CameraRig.ProjectSphere(wPos, world.Rot, world.TanV,
                    home.position, home.Radius, out f.Planet, out f.PlanetRadius);
            overlay.Apply(f);
        }

        // ================= the tracking station capture =================

        // Record where the camera sat in the body's frame, so the Tracking Station can open on the
        // same view.
        private void RecordTrackingPose()
        {
            // Cleared first, so every other kind of transition leaves nothing for
            // MatchTrackingPose.
            tsCarry = false;
            if (kind != Kind.KscToTracking || travelBody == null) return;
            // The camera's offset from the body centre, taken into the body's spin frame;
            // MatchTrackingPose applies the spin current at that time.
            tsOffB = (Vector3d)(Quaternion.Inverse(BodyRotation(travelBody)) * (Vector3)(lastCam - travelBody.position));
            tsCarry = true;
        }

        // Turn the Tracking Station's camera to the recorded position, in its own heading, pitch and
        // distance.
        private void MatchTrackingPose(bool log)
        {
            if (!tsCarry || HighLogic.LoadedScene != GameScenes.TRACKSTATION) return;
            try
            {
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (pc == null || pc.target == null || home == null || home.scaledBody == null) return;
                // The view is only matched when the station's camera is focused on the home body.
                if (pc.target.celestialBody != home) return;   // the station's first pick was another body
                Vector3 c = BodyRotation(home) * (Vector3)tsOffB;
                // The body-frame offset is spun back into world axes, then moved into scaled
                // space: the offset in metres multiplied by InverseScaleFactor and added to the
                // scaled body's position.
                Vector3 world = home.scaledBody.transform.position + c * ScaledSpace.InverseScaleFactor;
                // The previous heading, pitch and distance are kept only for the log line.
                float ph = pc.camHdg, pp = pc.camPitch, pd = pc.Distance;
                pc.SetCamCoordsFromPosition(world);
                if (log)
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "the Tracking Station opens on the frozen frame: heading {0:F1} -> {1:F1} deg,"
                        + " pitch {2:F1} -> {3:F1} deg, distance {4:F0} -> {5:F0} km",
                        ph * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg, pp * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg,
                        pd * ScaledSpace.ScaleFactor / 1000.0, pc.Distance * ScaledSpace.ScaleFactor / 1000.0));
            }
            catch (Exception e)
            {
                // A failure drops the carried pose, so no further attempt is made.
                tsCarry = false;
                Log.Warn("matching the Tracking Station view: " + e.Message);
            }
        }

        // ---- the home body's terrain switch ----

        internal static bool SpaceCenterTerrainOff
        {
            get
            {
                Transitions self = instance;
                // True only while the PQS switched by this instance exists and is inactive.
                return self != null && self.kscPqs != null && !self.kscPqs.isActive;
            }
        }

        // Whether the terrain is being held off by the Space Center shot; counts the frames it does.
        internal static bool HoldsTerrainOff(PQS pqs)
        {
            Transitions self = instance;
            // Only counts the PQS this class switched off, and only while it is still inactive.
            if (self == null || pqs == null || !ReferenceEquals(pqs, self.kscPqs) || pqs.isActive) return false;
            // Holds in the Space Center always, and in flight only when directArrive is set.
            if (HighLogic.LoadedScene != GameScenes.SPACECENTER
                && (!HighLogic.LoadedSceneIsFlight || !self.directArrive)) return false;
            // The count is reported and reset when KscTerrainOn brings the terrain back.
            self.kscPqsHeld++;
            return true;
        }

        private void KscTerrainSwitch(CelestialBody home, Vector3d cam)
        {
            try
            {
                // The layer lives with its body: a different home body lets the old one back on first.
                if (kscPqs != null && home != null && kscPqs != home.pqsController) KscTerrainOn(true);
                if (kscPqs == null)
                {
                    // Switch off where the body's own transform module would, else at a fallback height.
                    kscPqs = home.pqsController;
                    if (kscPqs == null) return;
                    kscPqsOffAbove = 0;
                    foreach (PQSMod_CelestialBodyTransform m in kscPqs.GetComponentsInChildren<PQSMod_CelestialBodyTransform>(true))
                        if (m != null && m.deactivateAltitude > 0) { kscPqsOffAbove = m.deactivateAltitude; break; }
                    // Fallback height is the larger of 90 km and a quarter of the radius: 150 km
                    // for a 600 km radius, 90 km for a 200 km radius.
                    if (kscPqsOffAbove <= 0) kscPqsOffAbove = Math.Max(90e3, 0.25 * home.Radius);
                    kscPqsLogged = false;
                    kscPqsHeld = 0;
                }
                double camAlt = (cam - home.position).magnitude - home.Radius;
                // A 5% band prevents flicker: with a 100 km limit the terrain goes off above 105
                // km and back on below 100 km, and between the two nothing changes.
                if (kscPqs.isActive && camAlt > kscPqsOffAbove * 1.05)
                {
                    kscPqs.DeactivateSphere();
                    if (!kscPqsLogged)
                    {
                        kscPqsLogged = true;
                        Log.Info(string.Format(CultureInfo.InvariantCulture,
                            "{0}'s terrain off above {1:F0} km while the camera is up"
                            + " (atmosphere and clouds from space, as in flight)",
                            home.bodyName, kscPqsOffAbove / 1000.0));
                    }
                }
                else if (!kscPqs.isActive && camAlt < kscPqsOffAbove) kscPqs.ActivateSphere();
            }
            catch (Exception e) { Log.Warn("terrain switch: " + e.Message); kscPqs = null; }
        }

        private void KscTerrainOn(bool leaving = false)
        {
            // Any detail hold is released before the terrain comes back.
            ReleaseTerrainDetail();
            // Outside flight the terrain simply comes back; in flight only when the active vessel is
            // low over that body, and not at all when leaving it.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                try { if (kscPqs != null && !kscPqs.isActive) kscPqs.ActivateSphere(); }
                catch { }
            }
            else if (!leaving)
            {
                try
                {
                    Vessel va = FlightGlobals.ActiveVessel;
                    // In flight the terrain returns only if the active vessel orbits the same
                    // body's controller and is below the switch-off height.
                    if (kscPqs != null && !kscPqs.isActive
                        && va != null && va.mainBody != null && va.mainBody.pqsController == kscPqs
                        && va.altitude < kscPqsOffAbove)
                        kscPqs.ActivateSphere();
                }
                catch { }
            }
            if (kscPqs != null && kscPqsHeld > 0)
                Log.Info("terrain back on (KSP's own terrain update was held off for "
                    + kscPqsHeld + " frames while it was off)");
            kscPqsHeld = 0;
            // The layer belongs to the scene it was read in.
            kscPqs = null;
        }

        // ---- detail hold ----
        // Aim the home body's terrain at a fixed point where the camera stands, so its level of detail
        // stays put while the shot moves.
        private void HoldTerrainDetail()
        {
            // Releases any earlier hold, so at most one proxy exists.
            ReleaseTerrainDetail();
            try
            {
                CelestialBody home = FlightGlobals.GetHomeBody();
                PQS pqs = home != null ? home.pqsController : null;
                FlightCamera fc = FlightCamera.fetch;
                if (pqs == null || fc == null) return;
                detailProxy = new GameObject("Seamless terrain detail point");
                // Parenting to the PQS transform makes the proxy move with the body; its world
                // position is then set to the camera's.
                detailProxy.transform.SetParent(pqs.transform, false);
                detailProxy.transform.position = fc.transform.position;
                // The previous target is kept as the fallback for ReleaseTerrainDetail.
                detailPrevTarget = pqs.target;
                detailPqs = pqs;
                pqs.SetTarget(detailProxy.transform);
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "terrain detail held at the Space Center view ({0:F0} m up)",
                    (fc.transform.position - (Vector3)home.position).magnitude - home.Radius));
            }
            catch (Exception e) { Log.Warn("terrain detail hold: " + e.Message); ReleaseTerrainDetail(); }
        }

        private void ReleaseTerrainDetail()
        {
            try
            {
                if (detailPqs != null)
                {
                    // Aim the terrain back at the flight camera, else at what it aimed at before.
                    Transform back = FlightCamera.fetch != null ? FlightCamera.fetch.transform : detailPrevTarget;
                    if (back != null)
                        detailPqs.SetTarget(back);
                }
            }
            catch (Exception e) { Log.Warn("terrain detail release: " + e.Message); }
            // The proxy and references are dropped even if retargeting failed.
            if (detailProxy != null) UnityEngine.Object.Destroy(detailProxy);
            detailProxy = null;
            detailPqs = null;
            detailPrevTarget = null;
        }

        private void ReleaseKsc()
        {
            KscTerrainOn(false);
            CameraRig r = kscRig;
            // The fields are cleared before Release, so KscApply and KscStep stop using the rig
            // even if Release throws.
            kscRig = null;
            kscCt = null;
            kscScc = null;
            if (r == null) return;
            try { r.Release(); }
            catch { }
            // Reset the camera's local pose under its parent.
            try
            {
                if (r.Fc != null && r.Fc.transform.parent != null)
                {
                    // Zeroes the camera's local pose, so it sits exactly on its parent.
                    r.Fc.transform.localPosition = Vector3.zero;
                    r.Fc.transform.localRotation = Quaternion.identity;
                }
            }
            catch { }
        }

        private void EndKsc(string why)
        {
            // Only acts while the arrival runs, so a late TakenAway callback after the shot has
            // ended does nothing.
            if (phase != Phase.ArriveKsc) return;
            Log.Info("Space Center shot ended early: " + why);
            ReleaseKsc();
            Cleanup();
        }

        private void Milestone(string what)
        {
            // Real time, so it keeps counting while FreezeTime holds timeScale at 0.
            float now = Time.realtimeSinceStartup;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "{0}: {1:F1} s after the load started ({2:F1} s after the click)",
                what, now - loadAt, now - clickAt));
        }

        // ================= the stock loading screen =================

        // Keep the stock loading screen's camera from drawing anything until it is switched off.
        private static void SuppressMask()
        {
            // A second call does nothing, so the saved original settings are never overwritten
            // with the zeroed ones.
            if (maskSuppressed) return;
            try
            {
                // The mask instance is read from a static field through reflection.
                LoadingBufferMask mask = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
                if (mask == null || mask.camera == null) return;
                maskCam = mask.camera;
                maskCull = maskCam.cullingMask;
                maskClear = maskCam.clearFlags;
                // A culling mask of 0 draws no layers, and Nothing leaves the screen uncleared, so
                // the camera stays enabled but adds nothing.
                maskCam.cullingMask = 0;
                maskCam.clearFlags = CameraClearFlags.Nothing;
                maskSuppressed = true;
            }
            catch (Exception e) { Log.Warn("loading screen: " + e.Message); }
        }

        private static void RestoreMask()
        {
            if (!maskSuppressed) return;
            // The flag is cleared before restoring, so a failure is not retried.
            maskSuppressed = false;
            try
            {
                if (maskCam != null)
                {
                    maskCam.cullingMask = maskCull;
                    maskCam.clearFlags = maskClear;
                }
            }
            catch { }
            maskCam = null;
        }

        // Notice when the stock loading screen has gone, and give its camera its settings back.
        private void WatchStockMask()
        {
            // Runs only while the mask is suppressed or an end is pending, and only in the listed
            // phases.
            if (!maskSuppressed && !stockEndPending) return;
            if (phase != Phase.Idle && phase != Phase.Arrive && phase != Phase.ArriveKsc && phase != Phase.Reveal) return;
            bool ended;
            // A destroyed or disabled camera, or an exception while checking it, counts as the
            // stock screen having ended.
            try { ended = maskCam == null || !maskCam.enabled; }
            catch { ended = true; }
            if (!ended) return;
            if (stockEndPending || measuring)
                Milestone(measuring ? "KSP's own loading screen ended (transition still running)" : "KSP's own loading screen ended");
            stockEndPending = false;
            RestoreMask();
        }

        // ================= unpausing / reveal =================

        private void BeginReveal()
        {
            // One attempt with logging, then the carried pose is dropped.
            MatchTrackingPose(true);
            tsCarry = false;
            HideHud();
            // Orbits are only hidden outside the Tracking Station.
            if (targetScene != GameScenes.TRACKSTATION) HideOrbits();
            phase = Phase.Reveal;
            t = 0;
        }

        // Fade the frozen frame, the bars and the card out over the live scene.
        private void RevealFrame()
        {
            if (t < 0.9) KeepHudOff();
            // The frozen frame and the words fade as Ease's argument runs from 0 at t = 0.1 to 1
            // at t = 0.8; the bars run from t = 0.3 to 1.1, when Cleanup ends the reveal.
            float frozen = 1f - Overlay.Ease((float)((t - 0.1) / 0.7));
            float words = frozen;
            OverlayFrame f = new OverlayFrame
            {
                Bars = 1f - Overlay.Ease((float)((t - 0.3) / 0.8)),
                FrozenAlpha = frozen,
                FrozenZoom = frozenZoom,
                LowerThird = lowerThird || !frozenPlanetOnScreen,
                TitleAlpha = Mathf.Clamp01(words), DetailAlpha = Mathf.Clamp01(words), Line = Mathf.Clamp01(words),
            };
            if (frozenPlanetOnScreen)
            {
                // The pivot is in normalised screen coordinates, so the frozen image zooms about
                // the planet.
                f.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width, frozenPlanet.y / Screen.height);
                f.PlanetOnScreen = true;
                f.Planet = frozenPlanet;
                // The radius is scaled with the frozen zoom to match the enlarged image.
                f.PlanetRadius = frozenPlanetRadius * frozenZoom;
            }
            overlay.Apply(f);
            if (t >= 1.1) Cleanup();
        }

        private void Unpause()
        {
            if (!pausedByUs) return;
            pausedByUs = false;
            // Restores the saved scale, or 1 if none was positive.
            Time.timeScale = timeScaleBefore > 0f ? timeScaleBefore : 1f;
        }

        private void FreezeTime()
        {
            // The game's own pause and its lock are lifted, so only the zero time scale below
            // holds time.
            try { if (FlightDriver.Pause) FlightDriver.SetPause(false, false); }
            catch { }
            InputLockManager.RemoveControlLock("gamePause");
            // Only a positive scale is saved, so freezing again while already at 0 restores 1
            // rather than 0.
            timeScaleBefore = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            pausedByUs = true;
            HideHud();
        }

        private void HideHud()
        {
            try
            {
                GameEvents.onHideUI.Fire();
                if (KSP.UI.UIMasterController.Instance != null) KSP.UI.UIMasterController.Instance.HideUI();
            }
            catch (Exception e) { Log.Warn("hide HUD: " + e.Message); }
            uiHidden = true;
            // Zero lets the next HideCanvases scan run at once.
            canvasScanFrame = 0;
        }

        // Every few frames, switch off any other screen-space root canvas that has come up.
        private void HideCanvases()
        {
            // Scans at most once every 5 frames, and only while the UI is hidden outside the idle
            // phase.
            if (!uiHidden || phase == Phase.Idle || Time.frameCount < canvasScanFrame) return;
            canvasScanFrame = Time.frameCount + 5;
            try
            {
                foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    // Only enabled, root, screen-space canvases are switched off, skipping any
                    // whose root name starts with "Seamless".
                    if (c != null && c.enabled && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace
                        && !c.transform.root.name.StartsWith("Seamless", StringComparison.Ordinal))
                    {
                        c.enabled = false;
                        // Each canvas switched off is recorded in hiddenCanvases.
                        hiddenCanvases.Add(c);
                    }
                }
            }
            catch (Exception e) { Log.Warn("hiding canvases: " + e.Message); }
        }
    }
}
