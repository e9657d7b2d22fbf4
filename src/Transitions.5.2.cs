/*
 * Runs a camera-led scene transition as a per-frame phase machine. Update steps the current phase:
 * Depart advances timer t and poses the camera along a path, either one arc or a rise leg
 * cross-faded into a zoom leg. When the path ends, the screen is captured at end of frame and
 * frozen into the overlay, and the next frame issues the scene load. RetimeFlight samples the path
 * into a cumulative view-change table and a ramp, cruise and ramp speed profile, and FlightU maps
 * elapsed time back to the path parameter u through that table. LateUpdate reapplies the pose, and
 * the methods share the phase, t, the duration fields and the last applied pose.
 */
using System;
using System.Collections;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Returns the formatted universal time, or an empty string if anything in the call throws.
        /// </summary>
        static string SafeDate()
        {
            try { return KSPUtil.PrintDate(Planetarium.GetUniversalTime(), false, false); }
            catch { return ""; }
        }

        void HideOrbits()
        {
            // A non-null handle means orbits are already hidden, so a second call cannot overwrite
            // the saved state; RestoreOrbits nulls it so a later hide can run again.
            if (sceneOrbits != null) return;
            sceneOrbits = OrbitLines.Hide();
        }
        void RestoreOrbits()
        {
            if (sceneOrbits == null) return;
            sceneOrbits.Restore();
            sceneOrbits = null;
        }

        void Update()
        {
            // These three run every frame, idle or not; the preload poll is told whether a
            // transition is in progress.
            WatchStockMask();
            ScenePreload.Poll(phase == Phase.Idle);
            HideModHuds();

            if (phase == Phase.Idle)
            {
                // NaN marks the KSC position as not yet recorded, so it is taken once, the first
                // idle frame in the Space Center.
                if (double.IsNaN(kscLat) && HighLogic.LoadedScene == GameScenes.SPACECENTER)
                    RememberKsc();
                return;
            }
            if (measuring)
            {
                float dt = Time.unscaledDeltaTime;
                // Frames over 0.1 s count as stalls: a 0.25 s frame adds one stall, raises
                // maxStall to at least 0.25 and resets the smooth-frame run to 0.
                if (dt > 0.1f)
                {
                    stallFrames++;
                    if (dt > maxStall) maxStall = dt;
                    smooth = 0;
                }
                else smooth++;
            }
            try
            {
                Step();
                WatchCard();
            }
            catch (Exception e)
            {
                // Any exception from a phase step abandons the transition through Fail, so the
                // scene loads without the effect.
                Log.Warn("transition failed, loading normally: " + e);
                Fail();
            }
            // Keep runs after the step every frame while orbits are hidden; its errors are ignored
            // so they cannot fail the transition.
            try { if (sceneOrbits != null) sceneOrbits.Keep(); }
            catch { }
        }

        // The camera pose is applied again after the game has placed its own
        // camera for the frame.
        void LateUpdate()
        {
            // Only phases that drive the camera reapply it here; false skips the overlay, which
            // Step already drew this frame.
            if (phase == Phase.ArriveKsc)
            {
                try { KscApply(false); } catch { }
                return;
            }
            if (phase != Phase.Depart && phase != Phase.Capture && phase != Phase.Arrive)
                return;
            try { ApplyCurrent(false); } catch { }
        }

        double Tick()
        {
            // A 0.1 s frame advances the timer only 1/30 s at scale 1, so a stall cannot jump the
            // path ahead.
            return Math.Min(Time.unscaledDeltaTime, 1.0 / 30.0) * Speed();
        }
        double Speed()
        {
            // The scale is floored at 0.25, so playback is at most four times faster; a
            // transitionTimeScale of 2 gives 0.5, half speed. Without settings the speed is 1.
            return (S != null) ? 1.0 / Math.Max(0.25, S.transitionTimeScale) : 1.0;
        }

        static void KeepLocked()
        {
            try
            {
                // The lock is set again only when nothing holds LockId, so a lock cleared
                // mid-transition comes back the next frame; errors are ignored.
                if (InputLockManager.GetControlLock(LockId) == ControlTypes.None)
                {
                    InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, LockId);
                }
            }
            catch { }
        }

        void Step()
        {
            switch (phase)
            {
                case Phase.Depart:
                    t += Tick();
                    KeepLocked();
                    WatchMusic();
                    HoldVessels();
                    // The probe starts once the timer 0.05 s ahead reaches the switch point, one
                    // step before the switch itself.
                    if (S.frameProbe && directFlight && departApplied && !probeStarted
                        && FlightU(t + 0.05) >= directSwitchU)
                        StartSwitchProbe();
                    // Preloading is tried once, inside the window that ends at the switch point
                    // and begins preloadLeadSeconds of real time earlier. Multiplying by Speed
                    // converts those seconds into timer units.
                    if (inSceneSwitch && directFlight && departApplied && !preloadTried
                        && FlightU(t + preloadLeadSeconds * Speed()) >= directSwitchU
                        && FlightU(t) < directSwitchU)
                        PreloadTarget();
                    // An in-scene switch happens when the departure is gone, the timer has run
                    // out, or a direct flight has reached its switch point, whichever comes first.
                    if (inSceneSwitch
                        && (!departAlive() || t >= turnSeconds + travelSeconds
                            || (directFlight && departApplied && FlightU(t) >= directSwitchU)))
                    {
                        SwitchInPlace();
                        break;
                    }
                    if (!departAlive())
                    {
                        // Without a live departure there is no frame worth capturing, so the
                        // freeze goes straight to PendingLoad with no image.
                        Freeze(false);
                        break;
                    }
                    ApplyCurrent(true);
                    // Capture waits for the turn to settle, but at most one extra second of timer
                    // past the path end.
                    if (t >= turnSeconds + travelSeconds && (turn.Settled || t >= turnSeconds + travelSeconds + 1.0))
                    {
                        if (kind == Kind.SaveLoad) CaptureMenuView();
                        phase = Phase.Capture;
                        overlay.BeginSceneCapture();
                        // The coroutine calls Freeze(true) after rendering, which moves the phase
                        // on; until then Capture keeps holding the final pose.
                        StartCoroutine(CaptureAtEndOfFrame());
                    }
                    break;
                case Phase.Capture:
                    HoldVessels();
                    ApplyCurrent(true);
                    break;
                // This runs the frame after the freeze. t restarts at 0 so Loading counts real
                // seconds since the load was issued.
                case Phase.PendingLoad:
                    KscTerrainOn();
                    Unpause();
                    phase = Phase.Loading;
                    t = 0;
                    loadIssued = true;
                    loadAt = Time.realtimeSinceStartup;
                    measuring = true;
                    stockEndPending = false;
                    bypass = true;
                    HighLogic.LoadScene(targetScene);
                    break;
                case Phase.Loading:
                    // Loading uses raw unscaled time, neither capped nor scaled like Tick.
                    t += Time.unscaledDeltaTime;
                    LoadingFrame();
                    break;
                case Phase.Arrive:
                    ArriveStep();
                    break;
                case Phase.ArriveKsc:
                    KscStep();
                    break;
                case Phase.Reveal:
                    t += Tick();
                    RevealFrame();
                    break;
            }
        }

        void ApplyCurrent(bool withOverlay)
        {
            if (phase == Phase.Arrive)
            {
                ArriveApply(withOverlay);
                return;
            }
            // A static departure never moves the camera apart from the optional door look, so the
            // card is built with a zero position and unit tanV.
            if (staticDepart)
            {
                if (doorLook) ApplyDoorLook();
                if (withOverlay)
                    overlay.Apply(DepartCard(Vector3d.zero, Quaternion.identity, 1.0));
                return;
            }
            Vector3d anchor = departAnchor();
            Vector3d cam;
            Quaternion rot;
            double tanV, weight;
            if (pullBack)
            {
                // In pull-back, u grows linearly with t.
                double u = Math.Min(1.0, t / Math.Max(0.1, turnSeconds + travelSeconds));
                // The distance is 0 at u = 0 and pullTo − pullFrom at u = 1. With pullFrom 10 and
                // pullTo 1000, u = 0.5 gives 10·(100^0.25 − 1) ≈ 21.6 and u = 1 gives 990, so most
                // of the move comes late.
                double dist = pullFrom * (Math.Exp(Math.Log(pullTo / pullFrom) * u * u) - 1.0);
                Vector3d toCam = departStart.Rot * Vector3.back;
                cam = anchor + departStart.Off + (Vector3d)toCam * dist;
                rot = departStart.Rot;
                tanV = departStart.TanV;
                weight = 0;
                departApplied = true;
            }
            else
            {
                // turnW eases from 0 to 1 over departTurnSeconds and sets how much of turnFix
                // DepartPoseAt still applies.
                turnW = TurnEase(Math.Min(1.0, t / Math.Max(0.05, S.departTurnSeconds)),
                    0.15 / Math.Max(0.15, S.departTurnSeconds));
                // u follows the view-change profile built by RetimeFlight.
                double du = FlightU(t);
                // A direct flight holds at the switch point until SwitchInPlace takes over.
                if (directFlight) du = Math.Min(du, directSwitchU);
                lastU = du;
                departApplied = true;
                DepartPoseAt(du, anchor, out cam, out rot, out tanV, out weight);
            }
            cam = TerrainClamp(cam);
            rot = Turn(rot);
            drv.Apply(cam, rot, tanV, weight);
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER && drv is CameraRig)
                KscTerrainSwitch(FlightGlobals.GetHomeBody(), cam);
            // Freeze reads these to project the card and planet from the last pose actually shown.
            lastCam = cam; lastRot = rot; lastTanV = tanV;
            SetDepartScaledFix(cam);
            if (withOverlay) overlay.Apply(DepartCard(cam, rot, tanV));
        }

        // Remembers the body nearest the camera (relative to its radius) and
        // the camera's position relative to it, for the pre-cull hook that
        // keeps that body's scaled-space impostor in place.
        void SetDepartScaledFix(Vector3d cam)
        {
            // Starts false, so a throw or finding no usable body leaves the pre-cull hook idle.
            scaledFixOn = false;
            try
            {
                CelestialBody best = null;
                double bestRatio = double.MaxValue;
                var all = FlightGlobals.Bodies;
                for (int i = 0; i < all.Count; i++)
                {
                    CelestialBody b = all[i];
                    if (b == null || b.scaledBody == null || b.Radius <= 0) continue;
                    // Distance in body radii: a camera 2 radii from a moon and 1.1 radii from its
                    // planet picks the planet.
                    double ratio = (cam - b.position).magnitude / b.Radius;
                    if (ratio < bestRatio) { bestRatio = ratio; best = b; }
                }
                if (best == null) return;
                scaledFixBody = best;
                scaledFixRel = cam - best.position;
                scaledFixOn = true;
                if (!scaledFixHooked)
                {
                    // The hook is attached only once; later calls just update the body and offset
                    // it reads.
                    Camera.onPreCull += ScaledFixPreCull;
                    scaledFixHooked = true;
                }
            }
            catch { scaledFixOn = false; }
        }

        void DepartPoseAt(double u, Vector3d anchor, out Vector3d cam,
            out Quaternion rot, out double tanV, out double weight)
        {
            PathPoseAt(u, anchor, out cam, out rot, out tanV, out weight);
            // Direct entries: keep the camera outside a sphere between the
            // destination and the craft.
            if (directFlight)
            {
                Vector3d p = travelBody.position;
                double R = travelBody.Radius;
                double dSubj = (travelSubject() - p).magnitude;
                // The floor is halfway between the surface and the subject's altitude, unless the
                // start camera was already closer. For R = 600 km with the subject at 700 km, hold
                // is 650 km: a start at 620 km gives a 620 km floor, and a start at 900 km gives
                // 650 km.
                double hold = R + 0.5 * Math.Max(0, dSubj - R);
                double dFlown = (anchor + departStart.Off - p).magnitude;
                cam = OutsideSphere(cam, p, Math.Min(hold, Math.Max(R * 1.001, dFlown)));
            }
            // The leftover turnFix is blended out as turnW reaches 1.
            if (turnW < 1.0) rot = rot * Quaternion.Slerp(turnFix, Quaternion.identity, (float)turnW);
        }

        void PathPoseAt(double u, Vector3d anchor, out Vector3d cam,
            out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d travelPos = departBody.position;
            if (!riseRequired)
            {
                // One arc: the camera glides to the destination slot over the
                // whole trip.
                CamPose endP = departTarget(anchor);
                Vector3d end = anchor + endP.Off;
                // The camera glides around whatever it is framing. Glide
                // points are directions from that point; the radius glides
                // in log space.
                Vector3d tc = TravelCenter();
                Vector3d v0 = (anchor + departStart.Off) - tc;
                Vector3d v1 = end - tc;
                double r0 = Math.Max(1.0, v0.magnitude), r1 = Math.Max(1.0, v1.magnitude);
                // The radius is r0·(r1/r0)^u: with r0 = 100 and r1 = 10000, u = 0.5 gives 1000, so
                // each equal step in u scales the distance by the same factor.
                double lr = Math.Exp(Math.Log(r0) + (Math.Log(r1) - Math.Log(r0)) * u);
                double wd = directFlight ? DirectDirWeight(lr, r0, r1) : u;
                Vector3d dn = Vector3.Slerp((Vector3)(v0 / r0), (Vector3)(v1 / r1), (float)wd).normalized;
                cam = tc + (Vector3d)dn * lr;

                // The look direction glides in the destination's own frame;
                // the aim stays on the subject at every instant.
                Vector3d tgt = travelSubject();
                // lps is the direction to the subject in the end pose's own frame. Lerping from
                // straight ahead toward it keeps the subject centred at u = 0 and places it where
                // the end pose frames it at u = 1.
                Vector3 lps = (Quaternion.Inverse(endP.Rot) * (Vector3)(tgt - end).normalized).normalized;
                Vector3 lp = Vector3.Lerp(Vector3.forward, lps, (float)u).normalized;

                Vector3 su = departStart.Rot * Vector3.up;
                Vector3 eu = endP.Rot * Vector3.up;
                Vector3 up = Vector3.Slerp(su, eu, (float)u);
                rot = ShotSolver.AimAnyRay(tgt - cam, (Vector3d)lp, (Vector3d)up);
                // Toward the end, the aim spreads into the destination's own framing.
                rot = SpreadEnd(rot, endP.Rot, ShotSolver.AimAnyRay(tgt - end, (Vector3d)lps, (Vector3d)eu), u);
                // Field of view and weight blend from the start values at u = 0 to the destination
                // values at u = 1, tanV in log space.
                tanV = Math.Exp(Math.Log(departStart.TanV) + (Math.Log(endP.TanV) - Math.Log(departStart.TanV)) * u);
                weight = 0.3 + 0.7 * u;

                // The camera may not come closer to the departure body than the start pose, the
                // destination (when on the same body) or safeRadius; noRise skips this floor.
                double safe = Math.Min(safeRadius, (anchor + departStart.Off - travelPos).magnitude);
                if (departBody == travelBody)
                    safe = Math.Min(safe, (end - travelPos).magnitude);
                if (!noRise)
                {
                    cam = OutsideSphere(cam, travelPos, safe);
                    return;
                }
            }
            else
            {
                // Two legs, the rise and the zoom, cross-faded around flightUMid.
                double mid = flightUMid;
                // The fade window is 30% of the shorter side of mid: mid = 0.4 gives half 0.12, so
                // the legs cross-fade for u between 0.28 and 0.52.
                double half = 0.3 * Math.Min(mid, 1.0 - mid);
                if (half < 1e-4)
                {
                    // With no usable window the legs switch hard at mid. The guards avoid dividing
                    // by zero when mid is 0 or 1.
                    if (u < mid)
                    {
                        RiseLeg(mid > 0.0 ? Math.Min(1.0, u / mid) : 1.0, anchor, out cam, out rot, out tanV, out weight);
                        return;
                    }
                    ZoomLeg(Math.Min(1.0, Math.Max(0.0, (u - mid) / Math.Max(1e-4, 1.0 - mid))),
                        anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                double from = mid - half, to = mid + half;
                // The rise reaches its end at the window's far edge and the zoom starts at its
                // near edge, so both are valid inside the window. At u = 0.4 with the window
                // above, sRise ≈ 0.769 and sZoom ≈ 0.167.
                double sRise = Math.Min(1.0, u / to);
                double sZoom = Math.Min(1.0, Math.Max(0.0, (u - from) / (1.0 - from)));
                if (u <= from)
                {
                    RiseLeg(sRise, anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                if (u >= to)
                {
                    ZoomLeg(sZoom, anchor, out cam, out rot, out tanV, out weight);
                    return;
                }
                Vector3d riseCam; Quaternion riseRot; double riseTanV, riseWeight;
                RiseLeg(sRise, anchor, out riseCam, out riseRot, out riseTanV, out riseWeight);
                Vector3d zoomCam; Quaternion zoomRot; double zoomTanV, zoomWeight;
                ZoomLeg(sZoom, anchor, out zoomCam, out zoomRot, out zoomTanV, out zoomWeight);
                double k = Smooth01((u - from) / (to - from));
                cam = riseCam + (zoomCam - riseCam) * k;
                rot = Quaternion.Slerp(riseRot, zoomRot, (float)k);
                tanV = Math.Exp(Math.Log(riseTanV) + (Math.Log(zoomTanV) - Math.Log(riseTanV)) * k);
                weight = riseWeight + (zoomWeight - riseWeight) * k;
                // The cross-faded position gets the same floor, which uses both the start and mid
                // poses.
                double safe = Math.Min(safeRadius, Math.Min(
                    (anchor + departStart.Off - travelPos).magnitude,
                    (anchor + departMid.Off - travelPos).magnitude));
                cam = OutsideSphere(cam, travelPos, safe);
            }
        }

        // Rise leg: the altitude glides in log space and the direction from
        // the body centre turns once the climb has cleared the terrain; the
        // look stays on the subject, kept above the horizon, with the safety
        // floor.
        void RiseLeg(double s, Vector3d anchor, out Vector3d cam,
            out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d travelPos = departBody.position;
            CamPose mid = CamPose.Blend(departStart, departMid, s);
            tanV = mid.TanV;
            weight = 0.3 * s;
            Vector3d v0 = (anchor + departStart.Off) - travelPos;
            Vector3d v1 = (anchor + departMid.Off) - travelPos;
            double r0 = Math.Max(1.0, v0.magnitude), r1 = Math.Max(1.0, v1.magnitude);
            double R = departBody.Radius;
            double h0 = Math.Max(1.0, r0 - R), h1 = Math.Max(1.0, r1 - R);
            // The altitude profile takes s / 0.7, so it reaches its input of 1 at s = 0.7, ahead
            // of the direction turn.
            double sg = Smooth01(s / 0.7);

            // The clearance height is at least 5 km, or the highest terrain plus 2 km.
            double hi = Math.Max(5000, HighestTerrain(departBody) + 2000);
            // Where the turn toward the mid pose starts: after the climb has
            // cleared the highest terrain.
            double pullS = 0.2;
            if (h1 > hi && h0 < hi)
            {
                // lraw is the fraction of the log-altitude climb at which the camera passes hi.
                double lraw = (Math.Log(hi) - Math.Log(h0))
                    / Math.Max(1e-6, Math.Log(h1) - Math.Log(h0));
                // This is the closed-form inverse of 3x² − 2x³ at lraw, scaled by 0.7 to match the
                // s / 0.7 input above. With h0 = 100, h1 = 10⁶ and hi = 10⁴, lraw is 0.5, sLift is
                // 0.5 and pullS is 0.35.
                double sLift = 0.5 - Math.Sin(Math.Asin(Math.Max(-1.0, Math.Min(1.0, 1.0 - 2.0 * lraw))) / 3.0);
                pullS = Math.Min(0.9, 0.7 * sLift);
            }
            else if (h0 >= hi)
                pullS = 0.0;
            double a = Smooth01((s - pullS) / Math.Max(0.001, 1.0 - pullS));
            Vector3 d = Vector3.Slerp((Vector3)(v0 / r0), (Vector3)(v1 / r1), (float)a).normalized;
            // The radius is the body radius plus an altitude glided in log space, so a climb from
            // 100 m to 1000 km passes 10 km halfway through sg.
            double lr = R + Math.Exp(Math.Log(h0) + (Math.Log(h1) - Math.Log(h0)) * sg);
            cam = travelPos + (Vector3d)d * lr;
            if (s < 0.02)
            {
                // The first instant matches the start pose.
                cam = Vector3d.Lerp(anchor + departStart.Off, cam, s / 0.02);
            }
            Vector3 up = Vector3.Slerp(departStart.Rot * Vector3.up, departMid.Rot * Vector3.up, (float)s);
            // The aim ray is straight ahead, so the subject stays centred except where the horizon
            // tilt moves the look off the body.
            rot = ShotSolver.AimAnyRay(
                AboveHorizonOf(travelSubject() - cam, cam - travelPos, departBody.Radius),
                new Vector3d(0, 0, 1), (Vector3d)up);
            double safe = Math.Min(safeRadius, Math.Min(
                (anchor + departStart.Off - travelPos).magnitude,
                (anchor + departMid.Off - travelPos).magnitude));
            cam = OutsideSphere(cam, travelPos, safe);
        }

        static double HighestTerrain(CelestialBody b)
        {
            try
            {
                if (b == null || b.pqsController == null) return 0.0;
                // Uses the terrain's maximum radius above sea level when that is positive and
                // under 20% of the radius; otherwise 1% of the radius. Radius 600 km with
                // radiusMax 606 km gives 6 km, making the rise's clearance height 8 km.
                double span = b.pqsController.radiusMax - b.Radius;
                return (span > 0.0 && span < 0.2 * b.Radius) ? span : 0.01 * b.Radius;
            }
            catch { return b != null ? 0.01 * b.Radius : 0.0; }
        }

        // A look direction that would hit the body is tilted to just above
        // its horizon.
        static Vector3d AboveHorizonOf(Vector3d dir, Vector3d rel, double R)
        {
            double r = rel.magnitude, dm = dir.magnitude;
            if (r <= R * 1.0001 || dm < 1e-6) return dir;
            Vector3d u = -rel / r, d = dir / dm;
            double margin = 2.0 * Math.PI / 180.0;
            // cap is the body's angular radius seen from the camera plus 2°; at twice the radius,
            // asin(0.5) = 30° gives 32°.
            double cap = Math.Asin(Math.Min(1.0, R / r)) + margin;
            // A look already at least cap away from the body centre cannot hit it and is returned
            // unchanged.
            if (Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(d, u)))) >= cap) return dir;
            double bp = Vector3d.Dot(-rel, d), disc = bp * bp - (rel.sqrMagnitude - R * R);
            if (disc < 0) return dir;
            // t is the nearest ray–sphere hit. A miss, or a hit at or past the target's distance,
            // keeps the look, so a subject in front of the surface stays framed.
            double t = bp - Math.Sqrt(disc);
            if (t <= 0 || t >= dm) return dir;
            Vector3d tn = d - u * Vector3d.Dot(d, u);
            if (tn.sqrMagnitude < 1e-12) tn = ShotSolver.Perp(u);
            tn = tn.normalized;
            // The new look lies in the plane of the old look and the centre direction, exactly cap
            // from the centre, and keeps the original length.
            return (u * Math.Cos(cap) + tn * Math.Sin(cap)) * dm;
        }

        void ZoomLeg(double s, Vector3d anchor, out Vector3d cam,
            out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d travelPos = departBody.position;
            CamPose endP = departTarget(anchor);
            Vector3d end = anchor + endP.Off;
            Vector3d tc = TravelCenter();
            // The zoom leg starts from the mid pose rather than the start pose; the rest matches
            // the single-arc branch. Unlike that branch, it always applies the safety floor.
            Vector3d v0 = (anchor + departMid.Off) - tc;
            Vector3d v1 = end - tc;
            double r0 = Math.Max(1.0, v0.magnitude), r1 = Math.Max(1.0, v1.magnitude);
            double lr = Math.Exp(Math.Log(r0) + (Math.Log(r1) - Math.Log(r0)) * s);
            double wd = directFlight ? DirectDirWeight(lr, r0, r1) : s;
            Vector3d dn = Vector3.Slerp((Vector3)(v0 / r0), (Vector3)(v1 / r1), (float)wd).normalized;
            cam = tc + (Vector3d)dn * lr;

            Vector3d tgt = travelSubject();
            Vector3 lps = (Quaternion.Inverse(endP.Rot) * (Vector3)(tgt - end).normalized).normalized;
            Vector3 lp = Vector3.Lerp(Vector3.forward, lps, (float)s).normalized;

            Vector3 su = departMid.Rot * Vector3.up;
            Vector3 eu = endP.Rot * Vector3.up;
            Vector3 up = Vector3.Slerp(su, eu, (float)s);
            rot = ShotSolver.AimAnyRay(tgt - cam, (Vector3d)lp, (Vector3d)up);
            rot = SpreadEnd(rot, endP.Rot, ShotSolver.AimAnyRay(tgt - end, (Vector3d)lps, (Vector3d)eu), s);
            tanV = Math.Exp(Math.Log(departMid.TanV) + (Math.Log(endP.TanV) - Math.Log(departMid.TanV)) * s);
            weight = 0.3 + 0.7 * s;

            double safe = Math.Min(safeRadius, (anchor + departMid.Off - travelPos).magnitude);
            if (departBody == travelBody)
                safe = Math.Min(safe, (end - travelPos).magnitude);
            cam = OutsideSphere(cam, travelPos, safe);
        }

        // Blends the aim toward the destination's own framing: the correction
        // that turns the end aim into the end pose is applied in full at s = 1.
        static Quaternion SpreadEnd(Quaternion aim, Quaternion endRot, Quaternion aimAtEnd, double s)
        {
            // toEnd is the rotation that turns the end aim into the end pose, pre-multiplied onto
            // the aim by a growing fraction.
            Quaternion toEnd = endRot * Quaternion.Inverse(aimAtEnd);
            return Quaternion.Slerp(Quaternion.identity, toEnd, (float)Smooth01(s)) * aim;
        }

        // u(time): the eased timer when no flight profile was built;
        // otherwise the profile's view change at that time, mapped back to u
        // through the table RetimeFlight built.
        double FlightU(double time)
        {
            if (flightLam == null || flightLen <= 1e-9)
                return Overlay.Ease((float)Math.Min(1.0,
                    time / Math.Max(1e-4, turnSeconds + travelSeconds)));
            // Elapsed time is rescaled from the actual flight duration flightT to profile time, so
            // a profile longer than the duration plays faster.
            double uu = Math.Min(flightProfileT,
                Math.Max(0.0, time * flightProfileT / Math.Max(1e-6, flightT)));
            double l = ProfileAt(uu);
            int n = flightLam.Length;
            if (l <= 0.0) return 0.0;
            if (l >= flightLen) return 1.0;
            // lam never decreases, so a binary search finds samples lo and hi bracketing the view
            // change l.
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (flightLam[mid] < l) lo = mid; else hi = mid;
            }
            double a = flightLam[lo], b2 = flightLam[hi];
            double f = b2 > a ? (l - a) / (b2 - a) : 0.0;
            // This is the fractional sample index over N: with 301 samples, l halfway between
            // lam[150] and lam[151] gives 150.5 / 300 ≈ 0.502.
            return (lo + f) / (n - 1);
        }

        double ProfileAt(double tau)
        {
            double r = flightRamp, p = flightPeak, pT = flightProfileT;
            if (tau <= 0.0) return 0.0;
            if (tau >= pT) return flightLen;
            // During the ramp the rate rises as p·(1 − cos(πτ/r))/2. Its integral over the ramp is
            // p·r/2, which the cruise continues from.
            if (tau < r)
                return p * (0.5 * tau - r / (2.0 * Math.PI) * Math.Sin(Math.PI * tau / r));
            double mid = 0.5 * p * r;
            if (tau <= pT - r) return mid + p * (tau - r);
            double s = pT - tau;
            // The end ramp mirrors the start, so the curve reaches flightLen exactly at pT.
            return flightLen - p * (0.5 * s - r / (2.0 * Math.PI) * Math.Sin(Math.PI * s / r));
        }

        void RetimeFlight(Vector3d anchor)
        {
            flightLam = null;
            double tb = Math.Max(1e-4, turnSeconds + travelSeconds);
            // The rise/zoom split is taken from the eased share of the turn in the timing before
            // retiming.
            flightUMid = Overlay.Ease((float)Math.Min(1.0, turnSeconds / tb));
            try
            {
            const int N = 300;
            double[] lam = new double[N + 1];
            Vector3d tp = departBody.position;
            Vector3d tc = TravelCenter();
            bool sameBody = travelBody == departBody;
            Vector3 pw = Vector3.forward;
            double pr = 1, ph = 1;
            double pl = Math.Max(1.0, departStart.Off.magnitude);
            bool grow = departFromFlight && departVessel != null;
            double pd = pl;
            for (int i = 0; i <= N; i++)
            {
                Vector3d cam; Quaternion rot; double fov, wgt;
                DepartPoseAt(i / (double)N, anchor, out cam, out rot, out fov, out wgt);
                // r is the clearance above the travel body, or the distance to the travel centre
                // when one is set. It also takes the altitude over the departure body where that
                // applies, floored at 1.
                double r = (cam - tc).magnitude - (travelCenter != null ? 0.0 : travelBody.Radius);
                if (!sameBody)
                    r = Math.Min(r, (cam - tp).magnitude - departBody.Radius);
                else if (travelCenter != null)
                    r = Math.Min(r, (cam - tp).magnitude - departBody.Radius);
                r = Math.Max(1.0, r);
                Vector3 lp = rot * Vector3.forward;
                // For departures from flight with a vessel, the distance to the anchor, clamped to
                // 1–20 times the start offset, also counts as view change.
                double lraw = grow ? Math.Max(pl, Math.Min(20.0 * pl, (cam - anchor).magnitude)) : pl;
                if (i == 0) lam[i] = 0;
                else
                {
                // Each step adds the absolute log change of clearance, field of view and distance
                // plus the look's turn in radians, so the total is measured in e-folds.
                double dlam = Math.Abs(Math.Log(r / pr))
                    + Vector3.Angle(pw, lp) * Math.PI / 180.0
                    + Math.Abs(Math.Log(fov / ph))
                    + Math.Abs(Math.Log(lraw / pd));
                lam[i] = lam[i - 1] + dlam;
                }
                pw = lp; ph = fov; pr = r; pd = lraw;
            }
            double L = lam[N];
            double vPeak = Math.Max(0.1, (double)S.flightMaxRate);
            double aMax = Math.Max(0.05, (double)S.flightMaxAccel);
            // A sine ramp whose acceleration peaks at aMax reaches vPeak in vPeak·π/(2·aMax); at
            // rate 1 and accel 0.5 that is π ≈ 3.14 s.
            double tr0 = vPeak * Math.PI / (2.0 * aMax);
            // The two ramps alone cover vPeak·tr0. If that exceeds L, the peak is lowered until
            // they cover exactly L: L = 2 with the numbers above gives a peak of about 0.80, ramps
            // of about 2.51 s and almost no cruise.
            if (L < vPeak * tr0) { vPeak = Math.Sqrt(2.0 * aMax * L / Math.PI); tr0 = vPeak * Math.PI / (2.0 * aMax); }
            double tc0 = vPeak > 0 ? Math.Max(0.0, (L - vPeak * tr0) / vPeak) : 0.0;
            double pT = 2.0 * tr0 + tc0;
            // Too little change or too short a profile leaves flightLam null, so FlightU uses the
            // eased timer.
            if (L < 1e-6 || pT < 1e-3) return;
            flightLam = lam;
            flightLen = L;
            flightPeak = vPeak;
            flightRamp = tr0;
            flightProfileT = pT;
            double baseT = Math.Max(S.departSeconds, S.departTurnSeconds);
            double max = S.departMaxSeconds + (directFlight ? 0.5 * S.zoomInSeconds : 0.0);
            // The profile length is clamped between the base time and the maximum, with direct
            // flights allowed half of zoomInSeconds extra.
            double tF = Math.Min(Math.Max(baseT, pT), Math.Max(baseT, max));
            flightT = tF;
            travelSeconds = Math.Max(0.1, tF - turnSeconds);
            // If retiming leaves less than 0.1 s for travel, the turn and travel are split evenly.
            if (turnSeconds > tF - 0.1)
            {
                turnSeconds = 0.5 * tF;
                travelSeconds = tF - turnSeconds;
            }
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "flight timing: {0:F1} e-folds of view change, {1:F1} s (was {2:F1} s; peak {3:F2}/s, ramps {4:F1} s{5})",
                L, tF, tb, vPeak * pT / tF, tr0 * tF / pT,
                pT > tF + 0.05 ? ", sped up to fit departMaxSeconds" : "")
                + (directFlight ? ", direct to the craft" : ""));
            }
            catch (Exception e)
            {
                // Any failure drops the table, so the eased timer drives the flight instead.
                flightLam = null;
                Log.Warn("flight timing: " + e.Message);
            }
        }

        OverlayFrame DepartCard(Vector3d cam, Quaternion rot, double tanV)
        {
            // g is travel progress after the turn. The title fades in over g 0.55–0.75, the detail
            // over 0.65–0.85 and the line over 0.5–0.8.
            double g = t <= turnSeconds ? 0.0 : Math.Min(1.0, (t - turnSeconds) / travelSeconds);
            var frame = new OverlayFrame
            {
                Bars = (float)(t / 1.2),
                LowerThird = lowerThird,
                TitleAlpha = Mathf.Clamp01((float)((g - 0.55) / 0.2)),
                DetailAlpha = Mathf.Clamp01((float)((g - 0.65) / 0.2)),
                Line = Mathf.Clamp01((float)((g - 0.50) / 0.30)),
            };
            if (directFlight)
            {
                // Direct flights time the card from the raw timer instead, with the title starting
                // at the preload lead.
                frame.TitleAlpha = Mathf.Clamp01((float)((t - preloadLeadSeconds) / 0.6));
                frame.DetailAlpha = Mathf.Clamp01((float)((t - 0.7) / 0.6));
                frame.Line = Mathf.Clamp01((float)((t - 0.30) / 0.6));
            }
            frame.MarkerAlpha = frame.TitleAlpha;
            if (framedBody != null)
            {
                frame.PlanetOnScreen = CameraRig.ProjectSphere(
                    cam, rot, tanV, framedBody.position, framedBody.Radius,
                    out frame.Planet, out frame.PlanetRadius);
            }
            if (switchVessel != null && S.showVesselMarker)
            {
                float fade;
                frame.MarkerOnScreen = CameraRig.ProjectMarker(
                    cam, rot, tanV, switchVessel.GetWorldPos3D(),
                    switchVesselSize, switchVessel.mainBody, S.barFraction,
                    out frame.Marker, out fade);
                // The marker follows the title's fade, further dimmed by the fade its projection
                // returns.
                frame.MarkerAlpha *= fade;
            }
            return frame;
        }

        IEnumerator CaptureAtEndOfFrame()
        {
            // Waiting until rendering finishes makes the capture contain this frame's final pose.
            yield return new WaitForEndOfFrame();
            Freeze(true);
        }

        void Freeze(bool capture)
        {
            // Only departure phases can freeze, which makes a second call do nothing once the
            // phase has moved on.
            if (phase != Phase.Depart && phase != Phase.Capture) return;
            try
            {
                if (capture)
                {
                    Texture2D tex = overlay.TakeSceneCapture()
                        ?? ScreenCapture.CaptureScreenshotAsTexture();
                    // The overlay shows this image unmodified, so the stock
                    // atmosphere's per-pixel alpha must not leak through.
                    Color32[] px = tex.GetPixels32();
                    // Every pixel's alpha is set to 255 before the texture is uploaded.
                    for (int i = 0; i < px.Length; i++) px[i].a = 255;
                    tex.SetPixels32(px);
                    tex.Apply(false, true);
                    overlay.SetFrozen(tex);
                }
                if (framedBody != null)
                    frozenPlanetOnScreen = CameraRig.ProjectSphere(lastCam, lastRot, lastTanV,
                        framedBody.position, framedBody.Radius,
                        out frozenPlanet, out frozenPlanetRadius);
                // The card state at the freeze is the floor the loading card never fades below.
                cardAtFreeze = DepartCard(lastCam, lastRot, lastTanV);
                Log.Info("frozen; " + overlay.Describe());
                RecordTrackingPose();
                switchVessel = null;
                overlay.Apply(LoadingOverlay(0));
            }
            catch (Exception e) { Log.Warn("frame capture: " + e.Message); }
            // Even when capture fails, the driver is released and PendingLoad is set, so the load
            // still goes ahead.
            try { drv.Leave(); } catch { }
            reenableOnFail = null;
            phase = Phase.PendingLoad;
        }

        OverlayFrame LoadingOverlay(double tl)
        {
            const float FrozenZoom = 1f;
            // The frozen image and the planet radius use the same zoom, so a planet ring stays on
            // the image.
            frozenZoom = FrozenZoom;
            // The card fades in from where it stood at the freeze, never back.
            var frame = new OverlayFrame
            {
                Bars = 1f,
                FrozenAlpha = 1f,
                FrozenZoom = FrozenZoom,
                LowerThird = lowerThird || !frozenPlanetOnScreen,
                TitleAlpha = Mathf.Max(cardAtFreeze.TitleAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8))),
                DetailAlpha = Mathf.Max(cardAtFreeze.DetailAlpha, Mathf.Clamp01((float)((tl - 0.7) / 0.8))),
                MarkerOnScreen = cardAtFreeze.MarkerOnScreen,
                Marker = cardAtFreeze.Marker,
                MarkerAlpha = Mathf.Max(cardAtFreeze.MarkerAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8))),
                Line = Mathf.Max(cardAtFreeze.Line, Mathf.Clamp01((float)(tl / 1.0))),
            };
            // The frozen image pivots on the planet's normalized screen position when it was on
            // screen, or on the centre otherwise.
            if (frozenPlanetOnScreen)
            {
                frame.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width,
                    frozenPlanet.y / Screen.height);
                frame.PlanetOnScreen = true;
                frame.Planet = frozenPlanet;
                frame.PlanetRadius = frozenPlanetRadius * FrozenZoom;
            }
            else frame.FrozenPivot = new Vector2(0.5f, 0.5f);
            return frame;
        }
    }
}
