/*
 * Runs the loading card and the arrival that follows a scene change. LoadingFrame is called while
 * the card is up and judges from counters and scene checks (Usable, Ready, MaskHidden,
 * GroundNotReady) when the new scene can be shown. It then hands off to BeginArrive,
 * BeginArriveKsc or BeginReveal. BeginArrive picks a starting camera pose and sets phase to
 * Arrive, after which ArriveStep advances t and returns the camera to the game. The direct-switch
 * planning, the scaled-camera placement hook and the pre-cull diagnostic probes share this class's
 * fields with the arrival code, and the hooks act only in certain phases.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// First this applies the overlay and the tracking pose, then a one-time step once the
        /// scene has arrived, then the per-frame HUD and mask suppression, and then the readiness
        /// test. The 120 s cap is checked before readiness and before loadingMinSeconds, so a scene
        /// that never passes the tests is still revealed, even when the minimum is set higher.
        /// </summary>
        private void LoadingFrame()
        {
            overlay.Apply(LoadingOverlay(t));
            MatchTrackingPose(false);
            // sceneHudHidden latches, so the milestone, the HUD hiding and the lock change happen
            // once per load.
            if (sceneArrived && !sceneHudHidden)
            {
                sceneHudHidden = true;
                Milestone("scene loaded");
                SuppressMask();
                HideHud();
                if (targetScene != GameScenes.FLIGHT)
                {
                    // Outside flight, the lock held under LockId is removed and set again with a
                    // different mask.
                    InputLockManager.RemoveControlLock(LockId);
                    InputLockManager.SetControlLock((ControlTypes)1152921504606845695L, LockId);
                }
            }
            KeepHudOff();
            // After arrival the mask suppression is repeated on every frame, not only on the first
            // one.
            if (sceneArrived) SuppressMask();

            bool ready;
            if (S.liveLoading)
            {
                // Scene handed over and the camera actually shows it.  Demand several usable frames
                // in a row, so the card does not come off between two re-points of the camera.
                bool usable = sceneArrived && (Usable() || Ready());
                // Any unusable frame resets the count to 0, so the five frames must come one after
                // another.
                usableFrames = usable ? usableFrames + 1 : 0;
                // A craft on the ground also waits for the terrain under it (bounded, see GroundNotReady).
                ready = usableFrames >= 5 && smooth >= 3 && !GroundNotReady();
            }
            else
            {
                bool now = sceneArrived && Ready();
                // Ready frames only count while the frame time is under 50 ms. A single frame of
                // 0.06 s resets the count, so 20 ready and fast frames in a row are needed.
                settle = now && UnityEngine.Time.unscaledDeltaTime < 0.05f ? settle + 1 : 0;
                ready = settle >= 20;
            }

            if (t > 120.0) { Log.Warn("scene never looked ready - revealing"); BeginReveal(); return; }
            // Both conditions must hold. A scene that is ready at t = 1.5 with a minimum of 3
            // waits until t reaches 3.
            if (!ready || t < S.loadingMinSeconds) return;

            Milestone("scene shown");
            Vessel av = FlightGlobals.ActiveVessel;
            // Each arrival has its own condition. A switch or revert arrives only on the target
            // vessel, a launch only once the flight scene is loaded, and the space-centre kinds
            // only in that scene. Anything else, or a failed condition, falls through to
            // BeginReveal.
            if ((kind == Kind.VesselSwitch || kind == Kind.RevertToLaunch)
                && av != null && av.id == targetId) { BeginArrive(av); return; }
            if (kind == Kind.Launch && av != null && HighLogic.LoadedSceneIsFlight)
                { BeginArrive(av); return; }
            if ((kind == Kind.ToKsc || kind == Kind.SaveLoad || kind == Kind.Boot || kind == Kind.EditorExit)
                && HighLogic.LoadedScene == GameScenes.SPACECENTER) { BeginArriveKsc(); return; }

            BeginReveal();
        }

        // Does the flight view still have to catch up with the craft on the ground?  Bounded: if
        // the vessel has not finished within ten seconds, the card comes off regardless.
        private bool GroundNotReady()
        {
            // Each early false below means there is nothing to wait for, and the card may come
            // off.
            if (kind != Kind.VesselSwitch && kind != Kind.RevertToLaunch) return false;
            if (targetScene != GameScenes.FLIGHT) return false;
            Vessel av = FlightGlobals.ActiveVessel;
            if (av == null || av.id != targetId || !Shots.SurfaceLike(av)) return false;
            if (!av.packed || HeldByPhysicsHold(av) || Ready()) return false;
            // A negative groundWaitFrom means the wait has not started yet. The first waiting call
            // records t, so the ten seconds count from then. For example, with the wait starting
            // at t = 4, this returns true until t = 14.
            if (groundWaitFrom < 0) { groundWaitFrom = t; Log.Info("the craft is on the ground: the card stays until KSP has built the terrain under it"); }
            return t - groundWaitFrom <= 10.0;
        }

        // True when the target scene is up and its camera is in place.
        private bool Usable()
        {
            // Each target scene has its own sign that the scene is up and its camera is in place.
            // Any other scene only has to be the loaded one.
            switch (targetScene)
            {
                case GameScenes.FLIGHT:
                    Vessel vv = FlightGlobals.ActiveVessel;
                    return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready
                        && vv != null && vv.loaded
                        && FlightCamera.fetch != null && FlightCamera.fetch.GetPivot() != null;
                case GameScenes.SPACECENTER:
                    if (HighLogic.LoadedScene != GameScenes.SPACECENTER) return false;
                    FlightCamera sc = FlightCamera.fetch;
                    // KSP's own load has finished: the flight camera hangs under the space centre
                    // rig's CameraTransform and the rig component is up.
                    return sc != null && sc.transform.parent != null
                        && sc.transform.parent.name == "CameraTransform"
                        && UnityEngine.Object.FindObjectOfType<SpaceCenterCamera2>() != null;
                case GameScenes.TRACKSTATION:
                    return HighLogic.LoadedScene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null
                        && PlanetariumCamera.fetch.target != null;
                case GameScenes.EDITOR:
                    return HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch != null;
                default: return HighLogic.LoadedScene == targetScene;
            }
        }

        /// <summary>
        /// The mask must be hidden first. Outside flight, the loaded scene only has to match. In
        /// flight, the same vessel and camera checks as in Usable apply.
        /// </summary>
        private bool Ready()
        {
            if (!MaskHidden()) return false;
            if (targetScene != GameScenes.FLIGHT) return HighLogic.LoadedScene == targetScene;
            return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null
                && FlightGlobals.ActiveVessel.loaded && FlightCamera.fetch != null
                && FlightCamera.fetch.GetPivot() != null;
        }

        /// <summary>
        /// The mask is read through the reflected static field MaskInstanceField. A missing field,
        /// a null mask or camera, or any exception counts as hidden, so the wait can never stall on
        /// the mask. Otherwise the mask is hidden once its camera is disabled.
        /// </summary>
        private static bool MaskHidden()
        {
            try
            {
                LoadingBufferMask m = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
                if (m == null || m.camera == null) return true;   // already gone
                return !m.camera.enabled;
            }
            catch { return true; }
        }

        // -------- arrival into flight ----------------------------------------------------------

        private void BeginArrive(Vessel v)
        {
            // Chooses the pose the arrival starts from and stores it in estPose, then resets the
            // arrival state and sets phase to Arrive. The branches are tried in order: direct
            // arrival, carried launch pose, door pose, a shot carried on the same body, an aerial
            // shot for surface-like craft, and last a solved shot.
            FlightCamera fc = FlightCamera.fetch;
            // Bring up the craft's frame of reference under the camera right away.
            string fr = CameraRig.SnapFrame(fc, v);
            if (fr != null) Log.Info("camera frame of reference " + fr + " for " + v.vesselName);
            rig = new CameraRig(S, fc);
            retakes = 0; retakeRequested = false;
            // The camera can be taken away before the return starts. For the first three times, a
            // retake is flagged for ArriveStep to handle. After that, or once the return has
            // begun, the arrival ends.
            rig.TakenAway = () => {
                if (phase == Phase.Arrive && retStart < 0 && retakes < 3) retakeRequested = true;
                else EndArrive("camera retargeted");
            };
            arriveVessel = v; arrivePlan = null;
            if (!directArrive) turn.Reset();
            arriveSize = Shots.VesselSize(v);
            CelestialBody body = v.mainBody;
            Vector3d anchor = rig.Anchor(v);
            // planetScreenX is mapped from 0..1 to -1..1, so 0.75 becomes 0.5.
            double sx = 2.0 * S.planetScreenX - 1.0;
            if (directArrive)
            {
                // A direct arrival starts from where the departure left the camera.
                CamPose from = new CamPose(lastCam - anchor, lastRot, lastTanV);
                estPose = a => from;
            }
            else
            {
                CamPose carried;
                if (kind == Kind.Launch && launchCarry && LaunchCarryPose(v, anchor, out carried))
                    estPose = a => carried;
                else
                {
                    Vector3d dOff; Quaternion dRot; Vector3 dRay; double dTan;
                    if (kind == Kind.Launch && DoorPose(v, anchor, out dOff, out dRot, out dRay, out dTan))
                        estPose = a => Shots.ReaimOnVessel(dOff, dRot, dRay, dTan);
                    else if (carryValid && carryBody == body)
                    {
                        // The carried shot turns with the body it was framed on.
                        Quaternion qbar = BodyRotation(body);
                        // The carried offset and rotation are both turned by the current
                        // BodyRotation(body) before use.
                        Vector3d off = (Vector3d)(qbar * (Vector3)carryOff);
                        Quaternion rot = qbar * carryRot;
                        if (carryAerial)
                        {
                            Vector3 ray = carryRay; double tan = carryTanV;
                            estPose = a => Shots.ReaimOnVessel(off, rot, ray, tan);
                        }
                        else
                        {
                            Shot s = new Shot { Mode = "carried", Offset = off, Rot = rot, TanV = carryTanV };
                            estPose = a => Shots.Reaim(s, a, body, sx, s.TanV);
                        }
                    }
                    else if (Shots.SurfaceLike(v))
                    {
                        Vector3d off; Quaternion rot; Vector3 ray; double tan;
                        Shots.Aerial(S, anchor, body, v.altitude, out off, out rot, out ray, out tan);
                        estPose = a => Shots.ReaimOnVessel(off, rot, ray, tan);
                    }
                    else
                    {
                        Shot arriveShot = ShotSolver.Solve(S, anchor, body,
                            Shots.SunDir(body), arriveSize, CameraRig.Aspect);
                        estPose = a => Shots.Reaim(arriveShot, a, body, sx, arriveShot.TanV);
                    }
                }
            }
            // The carry is cleared whatever branch ran, so a carried shot is used at most once.
            carryValid = false;                       // consumed (or dropped for a mismatched vessel)
            // Waiting for the craft to unpack applies only with liveLoading, for a launch or a
            // surface-like craft, and only while the craft is still packed.
            waitUnpack = S.liveLoading && (kind == Kind.Launch || Shots.SurfaceLike(v)) && v.packed;
            // A vessel held still by the PhysicsHold mod does not unpack: do not wait for it.
            if (waitUnpack && HeldByPhysicsHold(v))
            {
                waitUnpack = false;
                Log.Info("the craft is held by PhysicsHold - not waiting for it to unpack");
            }
            if (titleText != v.vesselName || string.IsNullOrEmpty(detailText))   // an in-flight switch reuses the cached detail
            { titleText = v.vesselName; detailText = SwitchDetails(v); }
            overlay.SetTexts(titleText, detailText);
            Log.Info("arriving on " + v.vesselName + "; " + overlay.Describe());

            // The arrival's own control lock is set under LockId before the rig takes the camera.
            InputLockManager.SetControlLock((ControlTypes)1472L, LockId);
            HideHud();
            rig.Take();
            HideOrbits();

            // A negative liveAt means "not live yet" and a negative retStart means "return not
            // started", and ArriveStep fills both in later. unpackLogged starts true for an
            // already unpacked craft, so its milestone is skipped.
            t = 0; retStart = -1; liveAt = waitUnpack ? -1 : 0; unpackLogged = !v.packed;
            phase = Phase.Arrive;
            // StartDirectReturn runs after these resets, because it overwrites t and liveAt with
            // its own values.
            if (directArrive)
            {
                // No wait at the craft: start the return move right away.
                StartDirectReturn(v, anchor);
            }
            // The first arrival pose is applied in this same frame.
            ArriveApply(true);
        }

        /// <summary>
        /// Continues a direct arrival from the departure. t resumes at directClock, and the start
        /// pose comes from estPose (the stored departure pose), rebased for any turn of the world
        /// frame. directU0 is kept below 1.
        /// </summary>
        private void StartDirectReturn(Vessel v, Vector3d anchor)
        {
            t = directClock;
            liveAt = 0; waitUnpack = false;
            retFrom = estPose(anchor);
            RebaseRetFrom();
            directU0 = Math.Min(0.999, lastU);
            // The camera's distance comes from the vessel's size, as in the game's own switch.
            // This throws if the switch has not built up around us - report rather than die.
            try
            {
                FlightCamera fc0 = rig.Fc;
                double r = Shots.VesselSize(v);
                arriveSize = r;
                fc0.SetDistanceImmediate((float)FitDistance(fc0, r, rig.OrigFov));
            }
            catch (Exception ex) { Log.Warn("camera distance not set: " + ex.Message); }
            if (S.keepShotAngle) AimHomeAlongShot(anchor, retFrom);
            CelestialBody anB = v.mainBody;
            arrivePlan = Paths.Make(retFrom, rig.Home(), anchor, anB.position, anB.Radius);
            // The return gets whatever is left of the turn and travel time, but at least 0.1 s.
            // For example, 8 s in total at t = 6.5 gives 1.5 s, and t = 9 gives 0.1 s.
            retStart = t; retDur = Math.Max(0.1, turnSeconds + travelSeconds - t);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "zooming straight in: {0:F1} s to the craft's view ({1:F0} m){2}",
                retDur, rig.Fc.Distance, arrivePlan != null ? ", around " + anB.bodyName : ""));
        }

        // The stored start pose was taken in the world frame current then; when that frame has
        // turned since, turn the pose with it so the picture stays the same.
        private void RebaseRetFrom()
        {
            // The check stops here unless a frame was stored with retFrom.
            if (!retFromFrameSet) return;
            try
            {
                QuaternionD cur = Planetarium.Rotation;
                // delta is the rotation from the stored frame to the current one. It is applied to
                // both the offset and the rotation of retFrom.
                QuaternionD delta = cur * QuaternionD.Inverse(retFromFrame);
                double ang = Quaternion.Angle(Quaternion.identity, (Quaternion)delta);
                // Turns under 0.0001 degrees are ignored.
                if (ang < 0.0001) return;
                retFrom = new CamPose(delta * retFrom.Off, (Quaternion)delta * retFrom.Rot, retFrom.TanV);
                // The current frame is stored, so a later call turns only by the change since this
                // one.
                retFromFrame = cur;
                if (ang > 0.01)
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "KSP's world frame turned {0:F2} deg after the switch (rotating frame {1}) - the arrival path turned with it",
                        ang, FlightGlobals.RefFrameIsRotating ? "on" : "off"));
            }
            catch { retFromFrameSet = false; }
        }

        // Distance that fits the vessel in view, clamped like the game.
        private static double FitDistance(FlightCamera fc, double size, float fov)
        {
            double ideal = size * 0.5 / Math.Tan(fov * 0.5 * Math.PI / 180.0)
                * fc.vesselSwitchBackoffFOVFactor + fc.vesselSwitchBackoffPadding;
            // The fit distance is half the size over tan of half the fov, scaled by
            // vesselSwitchBackoffFOVFactor and padded. It is never less than startDistance and is
            // then clamped to minDistance..maxDistance. With size 20 and fov 60, the base is 10 /
            // tan 30° ≈ 17.3 before the factor and padding.
            return Math.Max(fc.minDistance, Math.Min(fc.maxDistance, Math.Max(ideal, fc.startDistance)));
        }

        // Aim the end pose at the craft and pick the distances for the switch.
        private void PlanDirect(Vector3d startCam)
        {
            // ySun holds the unit direction from the body's centre to the craft, which is used
            // here as "up".
            Vector3d pt = switchVessel.GetWorldPos3D();
            Vector3d br = travelBody.position;
            Vector3d ySun = (pt - br).normalized;
            Vector3d raw = startCam - pt;
            // The end direction points from the craft towards the starting camera. Within 1 m of
            // the craft it falls back to up.
            Vector3d d = raw.sqrMagnitude > 1.0 ? raw.normalized : ySun;
            d = AboveHorizon(d, ySun, 15.0);

            FlightCamera fc = FlightCamera.fetch;
            float fov = drv is CameraRig rg ? rg.OrigFov : fc.FieldOfView;
            double dist = FitDistance(fc, switchVesselSize, fov);
            // The end pose sits dist along d and looks back at the craft along -d. Its TanV is tan
            // of half the fov.
            directEnd = new CamPose(d * dist,
                ShotSolver.AimAnyRay(-d, new Vector3d(0, 0, 1), ySun),
                Math.Tan(fov * 0.5 * Math.PI / 180.0));

            double dm = (pt - br).magnitude;
            // The switch happens no farther out than 100 km or 2.5 times the craft's distance from
            // the body centre, whichever is larger. A craft 700 km from the centre gives 1750 km,
            // and directDirDist is twice that.
            directSwitchDist = Math.Max(100000.0, 2.5 * dm);
            directDirDist = 2.0 * directSwitchDist;
        }

        // Lift a direction to at least minDeg above the horizon given by up.
        private static Vector3d AboveHorizon(Vector3d d, Vector3d up, double minDeg)
        {
            double min = minDeg * Math.PI / 180.0;
            double along = Vector3d.Dot(d, up);
            // For unit vectors, along is the sine of the elevation, so directions already at or
            // above minDeg are returned unchanged.
            if (along >= Math.Sin(min)) return d;
            Vector3d flat = d - up * along;
            // When d points straight along up or against it, there is no horizontal part, and a
            // perpendicular of up is used instead.
            flat = flat.sqrMagnitude > 1e-12 ? flat.normalized : ShotSolver.Perp(up).normalized;
            // The direction is rebuilt at exactly minDeg. At 15 degrees a level direction becomes
            // about 0.966·flat + 0.259·up.
            return (flat * Math.Cos(min) + up * Math.Sin(min)).normalized;
        }

        // Smooth 0..1 weight over the log of the distance to the craft.
        private double DirectDirWeight(double dist, double dm, double de)
        {
            double lnDist = Math.Log(Math.Max(1.0, dist));
            double lnStart = Math.Log(Math.Max(1.0, dm));
            double lnEnd = Math.Log(Math.Max(1.0, de));
            double lnDir = Math.Log(Math.Max(1.0, directDirDist));
            // x is the log-space progress from dm towards de. When dm is already beyond
            // directDirDist, the target is instead directDirDist, or e times closer than dm if
            // that is nearer, so the denominator is at least 1.
            double x = dm > directDirDist
                ? (lnStart - lnDist) / Math.Max(1e-6, lnStart - Math.Min(lnDir, lnStart - 1.0))
                : (lnStart - lnDist) / Math.Max(1e-6, lnStart - lnEnd);
            x = Math.Max(0.0, Math.Min(1.0, x));
            // Smoothstep 3x² − 2x³ eases both ends: x = 0.5 gives 0.5, and x = 0.25 gives about
            // 0.156.
            return x * x * (3.0 - 2.0 * x);
        }

        // First point of the departure path close enough to the craft, past the climb and with
        // the craft not hidden behind the planet.
        private void FindDirectSwitch(Vector3d anchor)
        {
            // If no sample passes, the switch stays at the end of the path (u = 1).
            directSwitchU = 1.0;
            Vector3d craft = switchVessel.GetWorldPos3D();
            double minU = 0;
            if (riseRequired)
            {
                double mid = flightUMid;
                // With a required rise, the switch waits until the path is past its midpoint by 30
                // percent of the shorter side. For example, a midpoint of 0.4 gives minU = 0.4 +
                // 0.3·0.4 = 0.52.
                minU = mid + 0.3 * Math.Min(mid, 1.0 - mid);
            }
            Vector3d centre = travelBody.position;
            // The body is treated as a sphere 0.5 percent larger than its radius when testing line
            // of sight.
            double radius = travelBody.Radius * 1.005;
            string why = "";
            // The path is sampled at 401 points, 0.0025 apart. Points beyond directSwitchDist are
            // skipped. why keeps the reason for the last sample that was close enough but
            // rejected, and the final point u = 1 is exempt from the line-of-sight test.
            for (int i = 0; i <= 400; i++)
            {
                double u = i / 400.0;
                Vector3d pos; Quaternion rot; double tanV, extra;
                DepartPoseAt(u, anchor, out pos, out rot, out tanV, out extra);
                if ((pos - craft).magnitude > directSwitchDist) continue;
                if (u < minU) why = ", after the climb";
                else if (u < 1.0 && Paths.Blocked(pos, craft, centre, radius)) why = ", once the craft is in view";
                else { directSwitchU = u; break; }
            }
            double total = turnSeconds + travelSeconds;
            double turnDone = S.departTurnSeconds + 0.2;
            // When the flight is more than a second longer than the departure turn (plus 0.2 s),
            // the switch never comes before that turn is done.
            if (total > turnDone + 1.0) directSwitchU = Math.Max(directSwitchU, FlightU(turnDone));
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "direct to the craft: switch {0:F0} km out at {1:F1} s of {2:F1} s{4}, ending {3:F0} m away",
                directSwitchDist / 1000.0, TimeAtU(directSwitchU), turnSeconds + travelSeconds,
                directEnd.Off.magnitude, why));
        }

        // Place the scaled-space camera from the craft's orbit rather than the world positions.
        private void SetScaledFix(Vessel v, Vector3d cam)
        {
            // The flag is cleared first, so every early return or failure leaves the placement
            // off.
            scaledFixOn = false;
            try
            {
                CelestialBody body = v != null ? v.mainBody : null;
                if (body == null || body.scaledBody == null) return;
                if (scaledFixBroken) return;
                Vector3d rel;
                // A craft on the surface, before launch, without an orbit, or in a rotating frame
                // is placed from its latitude, longitude and altitude. Otherwise it is placed from
                // its orbit position, with the y and z components swapped.
                if (v.LandedOrSplashed || v.situation == Vessel.Situations.PRELAUNCH || v.orbit == null
                    || FlightGlobals.RefFrameIsRotating)
                    rel = body.GetWorldSurfacePosition(v.latitude, v.longitude, v.altitude) - body.position;
                else
                    rel = v.orbit.pos.xzy;
                Vector3d world = v.GetWorldPos3D() - body.position;
                double apart = (rel - world).magnitude;
                // The tolerance grows with distance: 1 km plus 0.2 percent. A craft 700 km from
                // the centre allows 2.4 km.
                if (apart > 1000.0 + 0.002 * world.magnitude)
                {
                    // The first disagreement is logged. The fifth in a row switches the placement
                    // off for good through scaledFixBroken, which is checked above. An agreeing
                    // frame resets the run.
                    scaledFixApartRun++;
                    if (scaledFixApartRun == 1)
                        Log.Info(string.Format(CultureInfo.InvariantCulture,
                            "scaled camera: {0} is {1:F0} km from where {2}'s orbit puts it this frame - placed by the orbit",
                            body.bodyName, apart / 1000.0, v.vesselName));
                    if (scaledFixApartRun >= 5)
                    {
                        scaledFixBroken = true;
                        Log.Warn(string.Format(CultureInfo.InvariantCulture,
                            "scaled camera: the craft's orbit and the world positions stay {0:F0} km apart - placement by the orbit switched off",
                            apart / 1000.0));
                        return;
                    }
                }
                else scaledFixApartRun = 0;
                scaledFixBody = body;
                // The stored point is the craft's orbit-based position plus the camera's offset
                // from the craft.
                scaledFixRel = rel + (cam - v.GetWorldPos3D());
                scaledFixOn = true;
                // The pre-cull handler is added only once. Later calls just update the fields it
                // reads.
                if (!scaledFixHooked)
                {
                    Camera.onPreCull += ScaledFixPreCull;
                    scaledFixHooked = true;
                }
            }
            catch { scaledFixOn = false; }
        }

        /// <summary>
        /// This runs before every camera's cull, but acts only for the scaled camera's cam, while
        /// the placement is on, in the Arrive, Depart or Capture phase. It sets the scaled camera
        /// to the scaled body's position plus scaledFixRel times InverseScaleFactor. A failure
        /// switches the placement off.
        /// </summary>
        private static void ScaledFixPreCull(Camera c)
        {
            Transitions self = instance;
            if (self == null || !self.scaledFixOn
                || self.phase != Phase.Arrive && self.phase != Phase.Depart && self.phase != Phase.Capture) return;
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc == null || c != sc.cam || self.scaledFixBody == null || self.scaledFixBody.scaledBody == null) return;
            try
            {
                sc.transform.position = (Vector3)((Vector3d)self.scaledFixBody.scaledBody.transform.position
                    + self.scaledFixRel * ScaledSpace.InverseScaleFactor);
            }
            catch { self.scaledFixOn = false; }
        }

        /// <summary>
        /// Arms 15 frames of switch logging and adds the pre-cull handler only once.
        /// </summary>
        private void StartSwitchProbe()
        {
            probeStarted = true;
            probeLeft = 15;
            probeFrame = 0;
            probeHasPrev = false;
            if (!probeHooked)
            {
                Camera.onPreCull += ProbePreCull;
                probeHooked = true;
            }
        }

        /// <summary>
        /// Two logs share this hook. The switch probe runs until probeLeft reaches 0. The frame
        /// probe runs on every frame in the Depart, Arrive and ArriveKsc phases while frameProbe is
        /// set. An error stops the switch probe, but the frame probe continues.
        /// </summary>
        private static void ProbePreCull(Camera c)
        {
            Transitions self = instance;
            if (self == null) return;
            bool framing = self.S.frameProbe
                && (self.phase == Phase.Depart || self.phase == Phase.Arrive || self.phase == Phase.ArriveKsc);
            if (framing && self.phase == Phase.Depart && self.scaledFixOn && self.scaledFixBody != null)
                self.frameAnchor = self.scaledFixBody.bodyName;
            if (self.probeLeft <= 0 && !framing) return;
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc == null || c != sc.cam) return;
            if (self.probeLeft > 0)
            {
                try { self.ProbeLog(sc); }
                catch (Exception ex) { self.probeLeft = 0; Log.Warn("switch probe: " + ex.Message); }
            }
            if (framing)
            {
                try { self.FrameLog(sc); }
                catch (Exception ex) { Log.Warn("frame probe: " + ex.Message); }
            }
        }

        private void FrameLog(ScaledCamera sc)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            Camera main = Camera.main;
            // The craft is the arriving vessel, else the in-scene target, else the switch vessel.
            Vessel craft = arriveVessel != null ? arriveVessel : inSceneTarget != null ? inSceneTarget : switchVessel;
            CelestialBody body = phase == Phase.Arrive && craft != null ? craft.mainBody
                : travelBody != null ? travelBody : FlightGlobals.currentMainBody;
            Vector3d camPos = main != null ? (Vector3d)main.transform.position : Vector3d.zero;
            Quaternion camRot = main != null ? main.transform.rotation : sc.transform.rotation;
            // During Depart and Capture, the position comes from lastCam rather than from the main
            // camera.
            if (phase == Phase.Depart || phase == Phase.Capture) camPos = lastCam;

            string planet = "no planet";
            Vector3 px = Vector3.zero;
            bool havePx = false;
            if (body != null && body.scaledBody != null)
            {
                Vector3 scaledCam = sc.transform.position;
                px = sc.cam.WorldToScreenPoint(body.scaledBody.transform.position);
                havePx = true;
                double apart = main != null
                    ? AngleDeg(body.position - camPos, (Vector3d)body.scaledBody.transform.position - (Vector3d)scaledCam)
                    : -1;
                // Drift is the pixel distance from the planet's previous screen point, and it is 0
                // on the first frame.
                double drift = frameHasPrev
                    ? Vector2.Distance(new Vector2(px.x, px.y), new Vector2(framePrevPx.x, framePrevPx.y))
                    : 0;
                planet = string.Format(ic, "{0} at ({1:F1}, {2:F1}) px{3}, moved {4:F1} px, local/scaled {5:F3} deg, {6:F0} km away",
                    body.bodyName, px.x, px.y, px.z < 0f ? " (behind)" : "", drift, apart,
                    (body.position - camPos).magnitude / 1000.0);
            }
            double turned = frameHasPrev ? Quaternion.Angle(framePrevRot, camRot) : 0;
            double moved = frameHasPrev ? (camPos - framePrevCam).magnitude : 0;
            string extra = "";
            try
            {
                if (craft != null)
                    extra += string.Format(ic, ", craft {0:F2} km", (craft.GetWorldPos3D() - camPos).magnitude / 1000.0);
                if (departBody != null)
                    extra += string.Format(ic, ", {0:F2} km above {1}",
                        ((camPos - departBody.position).magnitude - departBody.Radius) / 1000.0, departBody.bodyName);
                extra += string.Format(ic, ", turn limiter {0} gap {1:F2} deg, turnW {2:F3}",
                    turn.Engaged ? "smoothing" : "follows", turn.Gap, turnW);
            }
            catch { }   // the extras are best-effort
            Log.Info(string.Format(ic,
                "frame {0}: {1}, dt {2:F3} s, t {3:F3}, u {4:F4}, camera turned {5:F3} deg, moved {6:F0} m, {7}, camera {8:F0} km from the origin{9}{10}",
                frameN, phase, UnityEngine.Time.unscaledDeltaTime, t,
                phase == Phase.Depart ? FlightU(t) : -1.0, turned, moved, planet, camPos.magnitude / 1000.0,
                phase == Phase.Depart && scaledFixOn && frameAnchor != null ? ", scaled camera placed from " + frameAnchor : "",
                extra));
            // The previous-frame values are stored last. framePrevPx changes only when the planet
            // was projected this frame.
            frameN++;
            framePrevRot = camRot;
            framePrevCam = camPos;
            if (havePx) framePrevPx = px;
            frameHasPrev = true;
        }

        // Angle between two vectors in degrees, -1 when either is zero.
        private static double AngleDeg(Vector3d a, Vector3d b)
        {
            double la = a.magnitude;
            double lb = b.magnitude;
            if (la < 1e-12 || lb < 1e-12) return -1;
            // The cosine is clamped to −1..1, so rounding cannot send Acos out of range. For
            // example, (1,0,0) and (0,1,0) give 90.
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(a, b) / (la * lb)))) * 180.0 / Math.PI;
        }

        private void ProbeLog(ScaledCamera sc)
        {
            // The count drops before any check, so a frame without a flight camera still uses up
            // one of the probes.
            probeLeft--;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return;
            Transform ft = fc.transform;
            Vessel craft = arriveVessel != null ? arriveVessel : inSceneTarget != null ? inSceneTarget : switchVessel;
            CelestialBody body = craft != null ? craft.mainBody : travelBody;
            Vector3d localPos = (Vector3d)ft.position;
            Quaternion localRot = ft.rotation;
            Vector3d scaledPos = (Vector3d)sc.transform.position;
            Quaternion scaledRot = sc.transform.rotation;
            double viewTurned = probeHasPrev ? Quaternion.Angle(probePrevRot, localRot) : 0;
            double camsApart = Quaternion.Angle(localRot, scaledRot);
            double bodyApart = -1;
            bool terrain = false;
            double orbitApart = -1;
            if (body != null)
            {
                if (body.scaledBody != null)
                {
                    bodyApart = AngleDeg(body.position - localPos, (Vector3d)body.scaledBody.transform.position - scaledPos);
                    // orbitApart is measured only when the scaled placement is on for this same
                    // body, and it stays −1 otherwise.
                    if (scaledFixOn && ReferenceEquals(body, scaledFixBody))
                        orbitApart = AngleDeg(-scaledFixRel, (Vector3d)body.scaledBody.transform.position - scaledPos);
                }
                terrain = body.pqsController != null && body.pqsController.isActive;
            }
            double offCentre = -1;
            double craftKm = -1;
            if (craft != null)
            {
                Vector3d toCraft = craft.GetWorldPos3D() - localPos;
                // offCentre is the angle between the camera's forward direction and the direction
                // to the craft.
                offCentre = AngleDeg((Vector3d)(localRot * Vector3.forward), toCraft);
                craftKm = toCraft.magnitude / 1000.0;
            }
            Vessel active = FlightGlobals.ActiveVessel;
            double activeDist = active != null ? ((Vector3d)active.transform.position).magnitude : -1;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "switch probe {0}: {1}, frame dt {2:F3} s, u {3:F4}, view turned {4:F2} deg, local/scaled cameras {5:F2} deg apart, {6} {7:F3} deg apart in local / scaled space ({14:F3} deg from where the craft's orbit puts it), terrain {8}, craft {9:F1} deg from centre {10:F0} km away, active craft {11} {12:F0} m from the origin, rotating frame {13}",
                probeFrame, phase, UnityEngine.Time.unscaledDeltaTime, FlightU(t), viewTurned, camsApart,
                body != null ? body.bodyName : "?", bodyApart, terrain ? "on" : "off", offCentre, craftKm,
                active != null ? active.vesselName : "?", activeDist, FlightGlobals.RefFrameIsRotating, orbitApart));
            probePrevRot = localRot;
            probeHasPrev = true;
            probeFrame++;
        }

        // Time at which the flight reaches path position u (bisection).
        private double TimeAtU(double u)
        {
            // The window 0..total is halved 40 times. The result is the earliest time at which
            // FlightU reaches u, to within total / 2^40, which is meaningful only while FlightU
            // does not decrease over time. If u is never reached, total is returned.
            double total = turnSeconds + travelSeconds;
            double lo = 0;
            double hi = total;
            for (int i = 0; i < 40; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (FlightU(mid) < u) lo = mid;
                else hi = mid;
            }
            return hi;
        }

        // Is the vessel held still by the PhysicsHold mod?
        private static bool HeldByPhysicsHold(Vessel v)
        {
            try
            {
                // The component is looked up by name and its public physicsHold field is read by
                // reflection. A missing component or field, or any exception, counts as not held.
                Component hold = v.GetComponent("VesselPhysicsHold");
                if (hold == null) return false;
                FieldInfo held = hold.GetType().GetField("physicsHold");
                return held != null && (bool)held.GetValue(hold);
            }
            catch { return false; }
        }

        /// <summary>
        /// Advances the arrival by one frame, ending it if the vessel, the camera or the camera
        /// mode changes. It applies a flagged retake and marks the craft live once it unpacks or
        /// after 60 s. Once live, it starts the zoom-in, either by skip input or on its own. After
        /// the zoom-in it hands the camera back.
        /// </summary>
        private void ArriveStep()
        {
            t += Tick();
            Vessel v = arriveVessel;
            if (v == null || FlightGlobals.ActiveVessel != v || rig.Fc != FlightCamera.fetch)
            { EndArrive("vessel or camera gone"); return; }
            if (MapView.MapIsEnabled || CameraManager.Instance != null
                && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
            { EndArrive("camera mode changed"); return; }
            KeepHudOff();
            if (retakeRequested)
            {
                retakeRequested = false;
                retakes++;
                rig.Retake();
                Log.Info("the game re-targeted the camera while loading - taken back (" + retakes + ")");
            }
            if (!unpackLogged && !v.packed) { unpackLogged = true; Milestone("craft unpacked"); }
            if (liveAt < 0 && (!v.packed || t > 60.0))
            {
                liveAt = t;
                if (v.packed) Log.Warn("craft still packed after 60 s - showing it anyway");
            }
            if (liveAt >= 0 && retStart < 0)
            {
                double live = t - liveAt;
                // Skip input counts only after 0.5 s live. It starts a shorter return, at most 2
                // s.
                if (live > 0.5 && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0)))
                    StartReturn(Math.Min(S.zoomInSeconds, 2.0));
                else if (live >= S.establishSeconds && (smooth >= 3 || live > 45.0 * Speed() || !S.liveLoading))
                {
                    Milestone("zoom in");
                    StartReturn(S.zoomInSeconds);
                }
            }
            // The arrival finishes once retDur has passed and the turn has settled, or one second
            // after that at the latest.
            if (retStart >= 0 && t >= retStart + retDur && (turn.Settled || t >= retStart + retDur + 1.0))
            {
                rig.HandBack();
                // The step returns right after Cleanup, so no pose is applied once the camera has
                // been handed back.
                Cleanup();
                return;
            }
            ArriveApply(true);
        }
    }
}
