/*
 * Drives the arrival shot and its diagnostics for a partial MonoBehaviour whose static hooks reach
 * it through a shared instance. Each frame ArriveStep advances the shot clock and ends the shot if
 * the craft, camera or camera mode changes. It waits for the craft to unpack, or for 60 s, then
 * starts the return on a skip input or after the establishing time, and hands the camera back once
 * the return has run out. StartReturn plans the route and pace that ArrivePose and ReturnS read,
 * and ArriveApply turns that pose into a camera placement and an overlay frame. Two pre-cull hooks
 * place the scaled camera and log probe lines, and CaptureMenuView separately records the menu
 * camera relative to the planet's sun-and-axis frame.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        //Place the scaled camera from where the shot's math says it stands, frame by
        //frame, ahead of its render (the scaled model updates after the scaled camera's
        //cull, so that render used the model's position from the previous frame).
        private static void ScaledFixPreCull(Camera c)
        {
            // The hook runs for every camera's pre-cull, so it first filters to an active Arrive,
            // Depart or Capture phase with placement switched on, and then to the scaled camera
            // itself.
            Transitions self = instance;
            if (self == null || !self.scaledFixOn
                || (self.phase != Phase.Arrive && self.phase != Phase.Depart
                    && self.phase != Phase.Capture))
                return;
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc == null || c != sc.cam || self.scaledFixBody == null
                || self.scaledFixBody.scaledBody == null)
                return;
            try
            {
                // scaledFixRel is a local-space offset from the body, and InverseScaleFactor
                // converts it to scaled units before it is added to the scaled model's position.
                // Any exception switches placement off, so the following frames return early
                // instead of throwing again.
                sc.transform.position = (Vector3d)self.scaledFixBody.scaledBody.transform.position
                    + self.scaledFixRel * ScaledSpace.InverseScaleFactor;
            }
            catch { self.scaledFixOn = false; }
        }

        //One probe per scene switch: 15 frames bracketing it, logged in the moment - no
        //coroutine to unwind, so no log for the rest of the flight to lose.
        void StartSwitchProbe()
        {
            // probeLeft counts the frames still to log. Resetting probeFrame and probeHasPrev
            // makes the first logged frame report a zero view turn rather than a turn measured
            // against an earlier switch's rotation.
            probeStarted = true;
            probeLeft = 15;
            probeFrame = 0;
            probeHasPrev = false;
            if (!probeHooked)
            {
                // The handler is added only once and tracked by probeHooked, so repeated switches
                // rearm the counters without stacking handlers.
                Camera.onPreCull += ProbePreCull;
                probeHooked = true;
            }
        }

        private static void ProbePreCull(Camera c)
        {
            Transitions self = instance;
            if (self == null)
                return;
            // Per-frame logging runs whenever the frameProbe setting is on during Depart, Arrive
            // or ArriveKsc, independent of the 15-frame switch probe.
            bool frames = self.S.frameProbe
                && (self.phase == Phase.Depart || self.phase == Phase.Arrive
                    || self.phase == Phase.ArriveKsc);
            //The anchor tracked on the launch the instant it starts, not on the first
            //frame probed: the switch's own bounce rebases launches more than once, and a
            //launch can end before its first failed frame gets sampled.
            if (frames && self.phase == Phase.Depart && self.scaledFixOn
                && self.scaledFixBody != null)
                self.frameAnchor = self.scaledFixBody.bodyName;
            // When neither probe wants this frame, it returns before touching the scaled camera.
            if (self.probeLeft <= 0 && !frames)
                return;
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc == null || c != sc.cam)
                return;
            // A failing switch probe zeroes its counter, which stops it for this switch. A failing
            // frame probe only warns and runs again on the next frame.
            if (self.probeLeft > 0)
                try { self.ProbeLog(sc); }
                catch (Exception e) { self.probeLeft = 0; Log.Warn("switch probe: " + e.Message); }
            if (frames)
                try { self.FrameLog(sc); }
                catch (Exception e) { Log.Warn("frame probe: " + e.Message); }
        }

        private void FrameLog(ScaledCamera sc)
        {
            // The invariant culture keeps decimals in the log written with a dot.
            CultureInfo inv = CultureInfo.InvariantCulture;
            Camera main = Camera.main;
            // The focus falls back from the arriving craft to the in-scene target, then to the
            // craft being switched to. The body is the focus's own only during Arrive; otherwise
            // it is the travel body, else the current main body.
            Vessel focus = arriveVessel != null ? arriveVessel
                : inSceneTarget != null ? inSceneTarget : switchVessel;
            CelestialBody body = phase == Phase.Arrive && focus != null ? focus.mainBody
                : travelBody != null ? travelBody : FlightGlobals.currentMainBody;
            Vector3d camP = main != null ? (Vector3d)main.transform.position
                : Vector3d.zero;
            Quaternion camR = main != null ? main.transform.rotation : sc.transform.rotation;
            //On the ground the kept camera stands where the scene left it, not at the
            //current orbital position: the body moves on under it while the craft waits.
            if (phase == Phase.Depart || phase == Phase.Capture)
                camP = lastCam;
            // When the body or its scaled model is missing, bodyLine stays "no planet" and hadPx
            // stays false, so the last stored screen point survives for the next frame's movement.
            string bodyLine = "no planet";
            Vector3 bodyPx = Vector3.zero; bool hadPx = false;
            if (body != null && body.scaledBody != null)
            {
                Vector3 p = sc.transform.position;
                bodyPx = sc.cam.WorldToScreenPoint(body.scaledBody.transform.position);
                hadPx = true;
                // aim compares the bearing to the body from the local camera with the bearing from
                // the scaled camera; 0 means both see it in the same direction. It is -1 when
                // there is no main camera or either vector is zero.
                double aim = main != null
                    ? AngleDeg(body.position - camP, (Vector3d)body.scaledBody.transform.position - (Vector3d)p) : -1;
                // Movement is measured against the last frame that had a body point, and is 0 on
                // the first probed frame.
                float movedPx = frameHasPrev
                    ? Vector2.Distance(new Vector2(bodyPx.x, bodyPx.y), new Vector2(framePrevPx.x, framePrevPx.y)) : 0f;
                bodyLine = string.Format(inv, "{0} at ({1:F1}, {2:F1}) px{3}, moved {4:F1} px, local/scaled {5:F3} deg, {6:F0} km away",
                    body.bodyName, bodyPx.x, bodyPx.y, bodyPx.z < 0f ? " (behind)" : "",
                    movedPx, aim, (body.position - camP).magnitude / 1e3);
            }
            // The turn and move deltas are 0 on the first frame, because there is no previous
            // rotation or position yet.
            double camTurn = frameHasPrev ? Quaternion.Angle(framePrevRot, camR) : 0;
            double camMove = frameHasPrev ? (camP - framePrevCam).magnitude : 0;
            string craft = "";
            // The craft, altitude and limiter details are best-effort. An exception keeps whatever
            // text was built so far, and the line is logged anyway.
            try
            {
                if (focus != null)
                    craft += string.Format(inv, ", craft {0:F2} km", (focus.GetWorldPos3D() - camP).magnitude / 1e3);
                if (departBody != null)
                    craft += string.Format(inv, ", {0:F2} km above {1}",
                        ((camP - departBody.position).magnitude - departBody.Radius) / 1e3, departBody.bodyName);
                craft += string.Format(inv, ", turn limiter {0} gap {1:F2} deg, turnW {2:F3}",
                    turn.Engaged ? "smoothing" : "follows", turn.Gap, turnW);
            }
            catch { }
            // u is computed only in Depart, where FlightU maps the shot time to progress; -1 marks
            // every other phase.
            Log.Info(string.Format(inv,
                "frame {0}: {1}, dt {2:F3} s, t {3:F3}, u {4:F4}, camera turned {5:F3} deg, moved {6:F0} m, {7}, camera {8:F0} km from the origin{9}{10}",
                frameN, phase, Time.unscaledDeltaTime, t, phase == Phase.Depart ? FlightU(t) : -1.0,
                camTurn, camMove, bodyLine, camP.magnitude / 1e3,
                phase == Phase.Depart && scaledFixOn && frameAnchor != null ? ", scaled camera placed from " + frameAnchor : "", craft));
            // The previous values are stored after logging, so the next frame's deltas compare
            // against this frame.
            frameN++;
            framePrevRot = camR; framePrevCam = camP;
            if (hadPx) framePrevPx = bodyPx;
            frameHasPrev = true;
        }

        /// <summary>
        /// Returns the angle in degrees from the clamped cosine; clamping keeps Acos in range when
        /// rounding pushes the ratio just past ±1. Example: (1,0,0) and (0,1,0) have a dot of 0,
        /// giving 90. A vector shorter than 1e-12 returns -1, which the callers log as no angle.
        /// </summary>
        private static double AngleDeg(Vector3d a, Vector3d b)
        {
            double am = a.magnitude, bm = b.magnitude;
            if (am < 1e-12 || bm < 1e-12) return -1;
            return Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(a, b) / (am * bm)))) * 180 / Math.PI;
        }

        private void ProbeLog(ScaledCamera sc)
        {
            // The counter drops before the null check, so frames without a flight camera still use
            // up the probe's budget.
            probeLeft--;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return;
            Transform ct = fc.transform;
            Vessel v = arriveVessel != null ? arriveVessel
                : inSceneTarget != null ? inSceneTarget : switchVessel;
            CelestialBody body = v != null ? v.mainBody : travelBody;
            Vector3d camP = ct.position;
            Quaternion camR = ct.rotation;
            Vector3d scP = sc.transform.position;
            Quaternion scR = sc.transform.rotation;
            // frameAngle is the flight camera's turn since the previous probed frame. scaledAngle holds
            // the angle in degrees between the flight camera's rotation and the scaled camera's
            // rotation.
            double frameAngle = probeHasPrev ? Quaternion.Angle(probePrevRot, camR) : 0;
            double scaledAngle = Quaternion.Angle(camR, scR);
            //Do the planet's two cameras point at the same place? The map-frame model has to
            //sit where the two long-distance positions it comes from agree: one camera 0.2 deg
            //off and the model draws where the craft's real position from the far one.
            double bodyAngle = -1;
            bool bodyTerrain = false;
            double configAngle = -1;
            if (body != null)
            {
                if (body.scaledBody != null)
                {
                    bodyAngle = AngleDeg(body.position - camP,
                        (Vector3d)body.scaledBody.transform.position - scP);
                    // configAngle compares the offset the scaled placement uses, negated to point
                    // from camera to body, with the scaled camera's actual direction to the body.
                    // It is computed only when placement works from this same body.
                    if (scaledFixOn && body == scaledFixBody)
                        configAngle = AngleDeg(-scaledFixRel,
                            (Vector3d)body.scaledBody.transform.position - scP);
                }
                bodyTerrain = body.pqsController != null && body.pqsController.isActive;
            }
            double craftAngle = -1, craftKm = -1;
            if (v != null)
            {
                // craftAngle is how far the craft sits from the flight camera's forward axis, that
                // is, from the centre of the view.
                Vector3d w = v.GetWorldPos3D() - camP;
                craftAngle = AngleDeg(camR * Vector3.forward, w);
                craftKm = w.magnitude / 1e3;
            }
            Vessel act = FlightGlobals.ActiveVessel;
            // The active craft's distance from the world origin is taken in metres, as the log
            // line labels it.
            double actDist = act != null ? ((Vector3d)act.transform.position).magnitude : -1;
            // Placeholder 14 (configAngle) sits inside the body clause of the message, so it comes
            // last in the argument list.
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "switch probe {0}: {1}, frame dt {2:F3} s, u {3:F4}, view turned {4:F2} deg, "
                + "local/scaled cameras {5:F2} deg apart, {6} {7:F3} deg apart in local / scaled space ({14:F3} deg from where the craft's orbit puts it), terrain {8}, craft {9:F1} deg from centre {10:F0} km away, "
                + "active craft {11} {12:F0} m from the origin, rotating frame {13}",
                probeFrame, phase, Time.unscaledDeltaTime, FlightU(t), frameAngle, scaledAngle,
                body != null ? body.bodyName : "?", bodyAngle, bodyTerrain ? "on" : "off",
                craftAngle, craftKm,
                act != null ? act.vesselName : "?", actDist, FlightGlobals.RefFrameIsRotating, configAngle));
            probePrevRot = camR;
            probeHasPrev = true;
            probeFrame++;
        }

        /// <summary>
        /// Inverts FlightU by bisection over the whole shot (turn plus travel seconds), which
        /// relies on FlightU not decreasing with time. Forty halvings shrink the bracket to T/2^40,
        /// so a 20 s shot resolves to about 2e-11 s. It returns the upper end, and a u above
        /// FlightU(T) returns T.
        /// </summary>
        double TimeAtU(double u)
        {
            double T = turnSeconds + travelSeconds;
            double lo = 0, hi = T;
            for (int i = 0; i < 40; i++)
            {
                double m = 0.5 * (lo + hi);
                if (FlightU(m) < u) lo = m; else hi = m;
            }
            return hi;
        }

        //PhysicsHold parks a ship floating at its spawn site; its hold flag is read by
        //name, and anything missing counts as not held.
        static bool HeldByPhysicsHold(Vessel v)
        {
            // The component is looked up by type name and the field by name, as a public field.
            // Any failure returns false, including a field whose value is not a bool, because the
            // failed cast is caught.
            try
            {
                Component p = v.GetComponent("VesselPhysicsHold");
                if (p == null) return false;
                FieldInfo f = p.GetType().GetField("physicsHold");
                return f != null && (bool)f.GetValue(p);
            }
            catch { return false; }
        }

        void ArriveStep()
        {
            // Tick supplies this frame's step; t is the arrival shot's own clock and drives every
            // timing test below.
            t += Tick();
            Vessel v = arriveVessel;
            // The shot ends early through EndArrive if the arriving craft is no longer active, the
            // rig no longer holds the current flight camera, or the map view or a non-flight
            // camera mode takes over.
            if (v == null || FlightGlobals.ActiveVessel != v || rig.Fc != FlightCamera.fetch)
            { EndArrive("vessel or camera gone"); return; }
            if (MapView.MapIsEnabled || (CameraManager.Instance != null
                    && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight))
            { EndArrive("camera mode changed"); return; }

            KeepHudOff();
            // When retakeRequested is set, the rig takes the camera back once and the flag clears,
            // so each request is handled on one frame; retakes counts them for the log.
            if (retakeRequested)
            {
                retakeRequested = false;
                retakes++;
                rig.Retake();
                Log.Info("the game re-targeted the camera while loading - taken back (" + retakes + ")");
            }
            if (!unpackLogged && !v.packed)
            { unpackLogged = true; Milestone("craft unpacked"); }

            // liveAt is negative until the craft goes live. That happens on the first unpacked
            // frame, or after 60 s even if the craft is still packed, so a craft that never
            // unpacks cannot hold the shot forever.
            if (liveAt < 0 && (!v.packed || t > 60))
            {
                liveAt = t;
                if (v.packed) Log.Warn("craft still packed after 60 s - showing it anyway");
            }
            // This branch runs only once the craft is live and no return has started. A skip input
            // counts only after the first half second live. Example with establishSeconds 3:
            // without input, the zoom starts 3 s after going live if smoothFrames has reached 3,
            // 45·Speed() seconds have passed, or live loading is off.
            if (liveAt >= 0 && retStart < 0)
            {
                double since = t - liveAt;
                if (since > 0.5 && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape)
                        || Input.GetMouseButtonDown(0)))
                {
                    //A skip pays back fast, not at ambient speed: fifteen seconds of
                    //zooming to sit waiting for the click being answered.
                    StartReturn(Math.Min(S.zoomInSeconds, 2.0));
                }
                else if (since >= S.establishSeconds && (smoothFrames >= 3 || since > 45 * Speed() || !S.liveLoading))
                {
                    Milestone("zoom in");
                    StartReturn(S.zoomInSeconds);
                }
            }

            // Hand-back waits for the return's duration to run out and then for the turn limiter
            // to settle, or for one more second, so a limiter that never settles cannot keep the
            // shot running.
            if (retStart >= 0 && t >= retStart + retDur
                && (turn.Settled || t >= retStart + retDur + 1.0))
            {
                rig.HandBack();
                Cleanup();
                return;
            }

            ArriveApply(true);
        }

        void StartReturn(double duration)
        {
            // retFrom captures the pose at the moment the return starts, so the blend begins
            // exactly where the held shot stood.
            Vector3d anchor = rig.Anchor(arriveVessel);
            retFrom = ArrivePose(anchor);
            //The pass out of the planet's way goes to the opening shot. A launch is exempt:
            //the real shot waits - launching - until the zoom-in ends, and aiming early draws
            //the pad the craft is still about to be.
            if (kind != Kind.Launch && S.keepShotAngle)
                AimHomeAlongShot(anchor, retFrom);
            // Paths.Make plans the route from retFrom to the rig's home pose around the body. A
            // null plan makes ArrivePose fall back to a straight ZoomTo blend.
            CelestialBody bp = arriveVessel.mainBody;
            arrivePlan = Paths.Make(retFrom, rig.Home(), anchor, bp.position, bp.Radius);
            //The pass back out sits outside the zoomed radius, so the band test describes
            //the view the camera has while still behind the planet while arriving.
            if (arrivePlan != null)
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "the craft is behind {0}: zooming around it (in view at {1:F0} % of the zoom)",
                    bp.bodyName, arrivePlan.Sw * 100));
            // retStart stays negative until this call, and setting it is what switches ArrivePose
            // and the overlay from holding to returning.
            retStart = t;
            retDur = duration;
            arrivePace = null;
            // Pacing is built only for the full-length zoom. Example: with zoomInSeconds 6, a skip
            // passes 2, leaves arrivePace null and uses the eased fraction in ReturnS. If
            // zoomInSeconds is 2 or less, a skip passes that same value and is paced too.
            if (Math.Abs(duration - S.zoomInSeconds) < 1e-6)
            {
                // The delegate captures these locals rather than the fields, so later reassignment
                // of retFrom or arrivePlan does not change the sampled path.
                CamPose home = rig.Home(), f0 = retFrom;
                Paths.Plan plan = arrivePlan;
                Vector3d bpos = bp.position;
                double R = bp.Radius;
                // Each sample gives the camera position, rotation and view tangent at progress k
                // along the same path ArrivePose takes. The second delegate is the camera's
                // distance to the anchor or to the surface, whichever is smaller; the rate and
                // acceleration limits and 0.6 and 2 times zoomInSeconds are passed as well.
                arrivePace = Pace.Build(
                    (double k, out Vector3d c, out Quaternion r, out double tn) =>
                    {
                        CamPose shot = plan != null ? Paths.Around(f0, home, anchor, bpos, R, k, plan, new Paths.Zoom(ZoomTo))
                                                    : ZoomTo(f0, home, k);
                        c = anchor + shot.Off;
                        r = shot.Rot;
                        tn = shot.TanV;
                    },
                    c => Math.Min((c - anchor).magnitude, (c - bpos).magnitude - R),
                    S.flightMaxRate, S.flightMaxAccel,
                    0.6 * S.zoomInSeconds, 2 * S.zoomInSeconds);
                if (arrivePace != null)
                {
                    // When pacing succeeds, its length T replaces the requested duration, so every
                    // end test and overlay fade uses the paced time.
                    retDur = arrivePace.T;
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "zoom in paced: {0:F1} e-folds of view change, {1:F1} s",
                        arrivePace.EFolds, retDur));
                }
            }
        }

        //progress of the pass back out: the estimate while it holds, the planned speed once away
        double ReturnS(Pace pace)
        {
            // Progress is 0 before the return starts. With a pace it is pace.U of the elapsed
            // return time; without one it is the eased fraction of retDur, so 1 s into a 2 s skip
            // gives Ease(0.5).
            if (retStart < 0) return 0;
            return pace != null ? pace.U(t - retStart)
                : Overlay.Ease((float)((t - retStart) / retDur));
        }

        //During the follow the camera sits beside the craft; when the still shot is the
        //low one that is as far down as the camera can see. Returning along the follow's
        //line is what showed the opening jump straight to the limit: the same shot
        //reached straight would still be in view and would still be its own build again.
        //Aim the home shot straight at the craft instead - it comes back into view at
        //the velocity arrow and holds there: the orbital shot is looking away from it.
        void AimHomeAlongShot(Vector3d anchor, CamPose shot)
        {
            try
            {
                FlightCamera cam = rig.Fc;
                // along points back from the offset toward the anchor. A near-zero offset gives no
                // direction, so the camera heading is left as it was.
                Vector3d along = -shot.Off;
                if (cam == null || along.sqrMagnitude < 1e-6) return;
                // The direction is expressed in the camera's frame of reference, then split into a
                // heading (atan2 of x over z) and a pitch (asin of the downward part). The pitch
                // input is clamped so rounding cannot push Asin out of range.
                Vector3 local = Quaternion.Inverse(FlightGlobals.GetFoR(cam.FoRMode))
                    * (Vector3)along.normalized;
                float hdg = Mathf.Atan2(local.x, local.z);
                float p = Mathf.Asin(Mathf.Clamp(-local.y, -1f, 1f));
                // For surface-like craft the pitch is capped at 0.6 radians, and then the camera's
                // own pitch limits apply.
                if (Shots.SurfaceLike(arriveVessel)) p = Mathf.Min(p, 0.6f);
                p = Mathf.Clamp(p, cam.minPitch, cam.maxPitch);
                float oldH = cam.camHdg, oldP = cam.camPitch;
                // The new values go through the static setters, while the log reads the old values
                // saved from the instance fields.
                FlightCamera.CamHdg = hdg; FlightCamera.CamPitch = p;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "camera ends looking along the opening shot: heading {0:F0} -> {1:F0} deg, "
                    + "pitch {2:F0} -> {3:F0} deg",
                    oldH * Mathf.Rad2Deg, hdg * Mathf.Rad2Deg,
                    oldP * Mathf.Rad2Deg, p * Mathf.Rad2Deg));
            }
            catch (Exception e) { Log.Warn("camera heading not set: " + e.Message); }
        }

        private CamPose ArrivePose(Vector3d anchor)
        {
            if (directArrive && retStart >= 0)
            {
                //The band follows where the world anchor has drifted. Only once the pass
                //back out has begun: before that, rebasing would follow the craft down to
                //the ground - the estimate is meant to hold.
                RebaseRetFrom();
                // ws rescales FlightU from directU0..1 onto 0..1 and clamps it. Example: with
                // directU0 0.6, a u of 0.8 gives ws 0.5, and skyWeight 0.5 goes on to rig.Apply.
                double u = FlightU(t);
                double ws = Math.Max(0, Math.Min(1, (u - directU0) / (1 - directU0)));
                skyWeight = 1 - ws;
                CelestialBody bp = arriveVessel.mainBody;
                return arrivePlan != null
                    ? Paths.Around(retFrom, rig.Home(), anchor, bp.position, bp.Radius, ws,
                        arrivePlan, ZoomTo)
                    : ZoomTo(retFrom, rig.Home(), ws);
            }
            //Holding the estimate until the zoom out begins: the ascent draws the planet
            //from where the craft and then its orbit are - exactly the place being left -
            //so the last picture of it stays put until the pass back out has started.
            if (retStart < 0) { skyWeight = 1; return estPose(anchor); }
            // From here the same route is used as in the direct case, but progress comes from
            // ReturnS, and skyWeight again is its complement.
            double s = ReturnS(arrivePace);
            skyWeight = 1 - s;
            if (arrivePlan != null)
            {
                CelestialBody bp = arriveVessel.mainBody;
                return Paths.Around(retFrom, rig.Home(), anchor, bp.position, bp.Radius, s, arrivePlan,
                    ZoomTo);
            }
            return ZoomTo(retFrom, rig.Home(), s);
        }

        //Same real shot - the same camera distance; the framing blends through a common
        //optical size measured along the displacement.
        //Where the two shots in view occupy different parts of the screen, the aim turns
        //toward the straight angular path through the middle of the crossing instead.
        //When the two shots agree the mix is no move at all. The displacement itself stays
        //as computed.
        static CamPose ZoomTo(CamPose from, CamPose to, double s)
        {
            // d is the plain blend; it supplies the offset and view tangent, and only its rotation
            // is replaced.
            CamPose d = CamPose.Blend(from, to, s);
            // af and at are the anchor's direction in each pose's camera space. An af.z below 0.2
            // puts the anchor more than about 78 degrees off the starting view axis, and the plain
            // blend is returned.
            Vector3 af = Quaternion.Inverse(from.Rot) * (Vector3)(-from.Off).normalized;
            if (af.z < 0.2f) return d;      //Other side: nothing visible, no crossing to ease through.
            Vector3 at = Quaternion.Inverse(to.Rot) * (Vector3)(-to.Off).normalized;
            // want is the rotation ShotSolver.AimAnyRay builds for the blended offset from the
            // slerped camera-space ray and the slerped up vector.
            Vector3 path = Vector3.Slerp(af, at, (float)s).normalized;
            Vector3 up = Vector3.Slerp(from.Rot * Vector3.up, to.Rot * Vector3.up, (float)s);
            Quaternion want = ShotSolver.AimAnyRay(-d.Off, (Vector3d)path, (Vector3d)up);
            Quaternion forF = ShotSolver.AimAnyRay(-from.Off, (Vector3d)af, (Vector3d)(from.Rot * Vector3.up));
            Quaternion forT = ShotSolver.AimAnyRay(-to.Off, (Vector3d)at, (Vector3d)(to.Rot * Vector3.up));
            // rF and rT are what each end pose's rotation adds on top of its own AimAnyRay
            // solution. Slerping them by Smooth01(s) gives exactly from.Rot at s 0 and to.Rot at s
            // 1, provided Blend returns the end poses and Smooth01 keeps 0 and 1.
            Quaternion rF = from.Rot * Quaternion.Inverse(forF);
            Quaternion rT = to.Rot * Quaternion.Inverse(forT);
            want = Quaternion.Slerp(rF, rT, (float)Smooth01(s)) * want;
            return new CamPose(d.Off, want, d.TanV);
        }

        void ArriveApply(bool withOverlay)
        {
            Vessel v = arriveVessel;
            // The anchor is taken once per frame and shared by the pose and the altitude clamp.
            Vector3d anchor = rig.Anchor(v);
            CamPose shape = ArrivePose(anchor);
            Vector3d p = CameraRig.ClampAltitude(anchor + shape.Off, anchor, v.mainBody);
            //Wherever the switch put the camera, the descent needs it on the ground:
            //below terrain-only range PQS colliders turn off, every ray passes the planet,
            //and the camera sinks with the sun sitting still.
            if (directArrive) KscTerrainSwitch(v.mainBody, p);
            // The ground switch and the scaled placement receive p before the near-ground
            // softening below.
            SetScaledFix(v, p);
            double s = ReturnS(arrivePace);
            if (s < 1 && v.mainBody != null)
            {
                //Close to the ground the camera starts from a softened ground position and
                //is carried back to its own place as the pass back out proceeds.
                double rad = (p - v.mainBody.position).magnitude;
                double g0 = GroundRadius(v.mainBody, p, false);
                if (rad - g0 < 5000)
                {
                    Vector3d soft = SoftGround(v.mainBody, p, 3.0, 6.0);
                    p = soft + (p - soft) * s;
                }
            }
            // Turn filters the rotation before the rig applies it together with the view tangent
            // and skyWeight.
            shape.Rot = Turn(shape.Rot);
            rig.Apply(p, shape.Rot, shape.TanV, skyWeight);
            if (!withOverlay) return;

            // mg counts down to zero at min(1.5, 0.3·retDur) after the return starts. Example:
            // with retDur 4, titles, detail and marker fade between 0.6 s and 1.2 s. Before any
            // return mg is MaxValue, and the clamps hold these alphas at 1.
            float mg = retStart >= 0 ? (float)((retStart + Math.Min(1.5, 0.3 * retDur) - t) / 0.6)
                : float.MaxValue;
            // Bars is the time left over min(1.2, retDur), so it reaches 0 at the end and is not
            // clamped here. FrozenAlpha fades out over establishSeconds, clamped to 0.4–1.2 s,
            // after the craft goes live.
            var frame = new OverlayFrame {
                Bars = retStart >= 0 ? (float)((retStart + retDur - t) / Math.Min(1.2, retDur)) : 1f,
                LowerThird = true,
                FrozenAlpha = liveAt < 0 ? 1f : 1f - Overlay.Ease((float)((t - liveAt)
                    / Mathf.Clamp(S.establishSeconds, 0.4f, 1.2f))),
                FrozenZoom = 1f, FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = Mathf.Clamp01(Mathf.Min(1f, mg)),
                DetailAlpha = Mathf.Clamp01(Mathf.Min(1f, mg)),
                MarkerAlpha = Mathf.Clamp01(mg)
            };
            //The direct arrival keeps its posters to its end: the trajectory's length,
            //not the menu zoom's limit, decides how long the cinematics spend.
            if (directArrive && retStart >= 0)
            {
                // Direct arrivals fade titles, detail, marker and line over 0.8 s, ending 0.2 s
                // before the end. They also clamp the bars and drop the frozen view at once.
                double endT = retStart + retDur;
                float mm = Mathf.Clamp01((float)((endT - 0.2 - t) / 0.8));
                frame.Bars = Mathf.Clamp01((float)((endT - t) / 1.2));
                frame.TitleAlpha = frame.DetailAlpha = frame.MarkerAlpha = frame.Line = mm;
                frame.FrozenAlpha = 0;
            }
            if (S.showVesselMarker)
            {
                float ma;
                // The marker is projected from the final camera point and rotation, and its own
                // alpha multiplies the fade set above.
                frame.MarkerOnScreen = CameraRig.ProjectMarker(p, shape.Rot, shape.TanV,
                    v.CoMD, arriveSize, v.mainBody, S.barFraction, out frame.Marker, out ma);
                frame.MarkerAlpha *= ma;
            }
            overlay.Apply(frame);
        }

        void EndArrive(string why)
        {
            // Only acts during Arrive, so calls after the phase has moved on do nothing. HandBack
            // failures are swallowed so that BeginReveal still runs.
            if (phase != Phase.Arrive) return;
            Log.Info("vessel shot ended early: " + why);
            try { rig.HandBack(); } catch { }
            BeginReveal();
        }

        //One try only, before anything moves: the menu scene's coroutine has rebuilt
        //the camera by the second attempt, and a second dark mix is what the lost
        //position would show as.
        void CaptureMenuView()
        {
            // menuViewValid is cleared first and set only at the very end, so any early return or
            // exception leaves no stale capture behind.
            menuViewValid = false;
            try
            {
                MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
                MainMenuEnvLogic env = menu != null ? menu.envLogic : null;
                Camera cam = env != null ? env.landscapeCamera : null;
                if (cam == null || env.areas == null)
                { Log.Info("menu view: no menu camera"); return; }
                CelestialBody home = FlightGlobals.GetHomeBody();
                // Renderers named after the home body's transform or "Kerbin" both count; without
                // a home body only "Kerbin" is looked for.
                string hb = home != null ? home.transform.name : "Kerbin";
                //The planet is the biggest renderer reachable under the menu's enabled area
                //objects under that name - the scene's placement of the body.
                Renderer planet = null;
                double radius = 0;
                foreach (GameObject area in env.areas)
                {
                    if (area == null || !area.activeInHierarchy) continue;
                    // Inactive children and disabled renderers are skipped. The largest extent
                    // wins, and among equal sizes the first one found is kept.
                    foreach (Renderer r in area.GetComponentsInChildren<Renderer>(false))
                    {
                        if (r == null || !r.enabled || r.name != hb && r.name != "Kerbin") continue;
                        Vector3 e = r.bounds.extents;
                        double m = Math.Max(e.x, Math.Max(e.y, e.z));
                        if (m > radius) { radius = m; planet = r; }
                    }
                }
                if (planet == null || radius <= 0)
                { Log.Info("menu view: no planet named " + hb + " in the menu scene"); return; }
                Vector3 center = planet.bounds.center;
                // boxSize keeps the world-box size only for the log line after radius is replaced.
                double boxSize = radius;
                MeshFilter mf = planet.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh != null)
                {
                    //A renderer's bounds carry whatever extent the mesh gives in its longest
                    //direction; the mesh's own box is the sphere's.
                    Vector3 s = planet.transform.lossyScale;
                    Vector3 e = mesh.bounds.extents;
                    // Without readable vertices, the radius is the smallest scaled local
                    // half-extent; extents (1,1,1) with scale (2,2,3) give 2.
                    double r0 = Math.Min(Math.Abs(e.x * s.x), Math.Min(Math.Abs(e.y * s.y), Math.Abs(e.z * s.z)));
                    center = planet.transform.TransformPoint(mesh.bounds.center);
                    if (mesh.isReadable)
                    {
                        //The radius from its vertices: the mean distance from the mesh's
                        //centre, scaled to the world.
                        Vector3[] vs = mesh.vertices;
                        double sum = 0;
                        Vector3 c = mesh.bounds.center;
                        for (int i = 0; i < vs.Length; i++) sum += (vs[i] - c).magnitude;
                        // With readable vertices, the mean vertex distance replaces that value,
                        // scaled by the absolute x scale. An empty vertex array keeps the bounds
                        // value.
                        if (vs.Length > 0) r0 = sum / vs.Length * Math.Abs(s.x);
                    }
                    // A zero radius from the mesh leaves the renderer's largest extent in place.
                    if (r0 > 0) radius = r0;
                    Diag(string.Format(CultureInfo.InvariantCulture,
                        "menu view: planet radius {0:G5} from its mesh ({1}), world box {2:G5}, scale ({3:G4}, {4:G4}, {5:G4})",
                        radius, mesh.isReadable ? "mean vertex distance" : "local bounds",
                        boxSize, s.x, s.y, s.z));
                }
                Vector3 awayPlanet = (cam.transform.position - center).normalized;
                Light sun = null;
                double facing = 0;
                System.Text.StringBuilder all = new System.Text.StringBuilder();
                foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                {
                    // Only enabled directional lights, active in the camera's scene and whose
                    // culling mask includes the planet's layer, are considered. Each scores its
                    // intensity times how much it shines from the camera's side; lights from
                    // behind score 0, and the highest positive score wins.
                    if (l == null || !l.enabled || l.type != LightType.Directional) continue;
                    if (!l.gameObject.activeInHierarchy || l.gameObject.scene != cam.gameObject.scene) continue;
                    if ((l.cullingMask & (1 << planet.gameObject.layer)) == 0) continue;
                    double g = Vector3.Dot(-l.transform.forward, awayPlanet);
                    double w = l.intensity * Math.Max(0, g);
                    all.Append(string.Format(CultureInfo.InvariantCulture, " '{0}' {1:F2} facing {2:F2};",
                        l.gameObject.name, l.intensity, g));
                    if (w > facing) { facing = w; sun = l; }
                }
                Diag("menu view: directional lights on the planet:" + all);
                if (sun == null)
                { Log.Info("menu view: no light on the planet's camera side"); return; }
                //The camera is kept in the frame of the planet's sun and spin axis. The
                //spin's axis is the planet's: the planet's own turner, else the renderer's.
                Rotato spinner = planet.GetComponentInParent<Rotato>();
                Vector3 north = spinner != null ? spinner.transform.up : planet.transform.up;
                // The frame's forward is the sun direction with its north component removed, and
                // its up is north.
                Quaternion frame = LightFrame(-sun.transform.forward, north);
                // rel is the camera's position from the centre in this frame, measured in planet
                // radii, so a rho of 3 means three radii out.
                Vector3 rel = Quaternion.Inverse(frame)
                    * ((cam.transform.position - center) / (float)radius);
                double rho = rel.magnitude;
                Vector3 back = (center - cam.transform.position).normalized;
                double tanv = Math.Tan(cam.fieldOfView * 0.5 * Math.PI / 180);
                // asin(1/rho) is the half-angle the sphere subtends, compared against the half
                // field of view. Example: rho 2 gives 30 degrees (tan 0.577); with a 60 degree
                // field tanv is also 0.577, so r1 is 1.
                double r1 = rho > 1 ? Math.Tan(Math.Asin(1.0 / rho)) / tanv : 1;
                // dot near 1 means the camera looks straight at the planet's centre.
                float dot = Vector3.Dot(cam.transform.forward, back);
                Vector3 vp = cam.WorldToViewportPoint(center);
                Diag(string.Format(CultureInfo.InvariantCulture,
                    "menu view: planet centre at viewport ({0:F3}, {1:F3}), camera aspect {2:F3} (screen {3:F3}), axis from {4}",
                    vp.x, vp.y, cam.aspect, (double)Screen.width / Math.Max(1, Screen.height),
                    spinner != null ? "'" + spinner.gameObject.name + "' (turning)" : "the renderer"));
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "menu view: planet '{0}' r {1:G4} (layer {2}), light '{3}' {4:F2}, camera {5:F2} radii out, fov {6:F1} deg, planet {7:F2} of the half-height, facing {8:F2}",
                    planet.gameObject.name, radius, planet.gameObject.layer, sun.gameObject.name, sun.intensity, rho,
                    cam.fieldOfView, r1, dot));
                // A camera within 1.05 radii is logged and not captured, while loose framing is
                // logged and still captured.
                if (rho <= 1.05f)
                { Log.Info("menu view: the camera is inside the planet - the usual shot"); return; }
                if (dot < 0.3f || r1 < 0.05)
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "menu view: loose framing (planet {0:F2} of the half-height, facing {1:F2}) - still carried",
                        r1, dot));
                // Position and rotation are kept relative to the sun-and-axis frame, with the
                // position in radii, together with the tangent of the half field of view.
                menuCamRel = rel;
                menuRotRel = Quaternion.Inverse(frame) * cam.transform.rotation;
                menuTan = tanv;
                menuViewValid = true;
            }
            catch (Exception e) { Log.Warn("menu view: " + e.Message); }
        }

        static Quaternion LightFrame(Vector3 toLight, Vector3 north)
        {
            north = north.normalized;
            // The north component is removed so forward lies in the equatorial plane. If the light
            // runs along the axis, the remainder is near zero, and ShotSolver.Perp supplies a
            // perpendicular so LookRotation gets a usable forward.
            Vector3 y = toLight - north * Vector3.Dot(toLight, north);
            if (y.sqrMagnitude < 1e-8f) y = (Vector3)ShotSolver.Perp((Vector3d)north);
            return Quaternion.LookRotation(y.normalized, north);
        }
    }
}
