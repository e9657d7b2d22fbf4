using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// One camera shot at one vessel. The camera moves from where it was to the composed framing,
    /// holds it, and then eases back to the player's own view. The framing is re-aimed at the
    /// vessel every frame, so the shot follows it.
    ///
    /// While this runs the camera is driven here, and the controls that would fight it are locked.
    /// </summary>
    internal sealed class Cinematic
    {
        private const string LockId = "Seamless";

        private readonly Settings S;
        private readonly Vessel vessel;
        private readonly CelestialBody body;
        private readonly CameraRig rig;
        private readonly Shot shot;
        private readonly Overlay overlay;
        private readonly double sx;        // screen x of the planet centre, -1..1
        private readonly double vesselSize;

        private readonly CamPose start;    // camera pose when the shot began
        private double t;
        private double fadeOut;            // when the shot starts easing back
        private double returnDuration;

        // The approach and the return each travel along a path made by Paths. Null means no path
        // could be made, and then the shot blends straight between poses.
        private CamPose retFrom;
        private Paths.Plan approachPlan;
        private Paths.Plan returnPlan;
        private double shotWeight;         // how much of the composed framing is in effect, 0..1

        private readonly bool uiWasShowing;
        private bool finished;

        public bool Done { get { return finished; } }

        public static Cinematic Begin(Settings s, Vessel v, bool preview)
        {
            FlightCamera c = FlightCamera.fetch;
            if (c == null || c.GetPivot() == null || v == null || v.mainBody == null) return null;
            try
            {
                return new Cinematic(s, v, c, preview);
            }
            catch (Exception ex)
            {
                Log.Warn("could not start: " + ex);
                // The constructor may already have taken the camera or set the control lock before
                // it threw. No instance is returned to finish, so both are undone here.
                try { c.ActivateUpdate(); } catch { }
                InputLockManager.RemoveControlLock(LockId);
                return null;
            }
        }

        private Cinematic(Settings s, Vessel v, FlightCamera fc, bool preview)
        {
            S = s;
            vessel = v;
            body = v.mainBody;
            // Maps planetScreenX from 0..1 to -1..1. For example, 0.25 gives -0.5.
            sx = 2 * s.planetScreenX - 1.0;

            rig = new CameraRig(s, fc);
            rig.TakenAway = delegate { Abort("camera retargeted"); };

            vesselSize = Shots.VesselSize(v);

            // Solve the shot for where the vessel is now. From here on it is re-aimed every
            // frame, so the camera keeps composing for the vessel's current position.
            Vector3d anchor0 = rig.Anchor(v);
            shot = ShotSolver.Solve(s, anchor0, body, Shots.SunDir(body), vesselSize,
                CameraRig.Aspect);

            // Captured before rig.Take, so this is the player's own view, and the return eases
            // back towards it.
            start = rig.Current(anchor0);
            // The return starts 0.5 s after this. For example, a 4 s approach and a 3 s hold give
            // fadeOut 7, with the return beginning at 7.5.
            fadeOut = s.approachSeconds + s.holdSeconds;

            approachPlan = Paths.Make(ShotPose(), start, anchor0, body.position, body.Radius);

            string title = ArrivalText.Title(body);
            string detail = ArrivalText.Details(v, body, s);
            overlay = new Overlay(s, title, detail, v.vesselName, false);

            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1} at {2} ({3}): {4} shot, fov {5:F2} deg, camera {6:F0} km from the centre, {7:F0} m from the vessel; vessel size {8:F1} m",
                preview ? "preview" : "arrival", v.vesselName, body.bodyName, detail.Split('\n')[0],
                shot.Mode, 2 * Math.Atan(shot.TanV) * 180 / Math.PI, shot.Distance / 1000, shot.VesselDistance,
                vesselSize));

            if (S.debugLog)
            {
                // The home pose is predicted rather than walked, so check it here, while the camera
                // is still where it was left.
                CamPose home = rig.Home();
                Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "home pose check: predicted vs actual {0:F2} m, {1:F2} deg (mode {2}, FoR {3})",
                    (home.Off - start.Off).magnitude,
                    Quaternion.Angle(home.Rot, start.Rot), fc.mode, fc.FoRMode));
            }

            rig.Take();
            InputLockManager.SetControlLock(ControlTypes.GROUP_ABORT | ControlTypes.GROUP_GEARS
                | ControlTypes.GROUP_LIGHTS | ControlTypes.GROUP_STAGE, LockId);
            uiWasShowing = KSP.UI.UIMasterController.Instance != null
                && KSP.UI.UIMasterController.Instance.IsUIShowing;
            // Hide only a UI that was showing, so Finish shows only what this hid.
            if (uiWasShowing) GameEvents.onHideUI.Fire();
        }

        /// <summary>
        /// Negative until the return has begun.
        /// </summary>
        double returnStart = -1;

        public void Update()
        {
            if (finished) return;

            string interrupted = Interrupted();
            if (interrupted != null) { Abort(interrupted); return; }

            // Time only runs while the game is not paused, and a long frame counts for at most
            // a thirtieth of a second.
            if (!FlightDriver.Pause)
                t += Math.Min(Time.unscaledDeltaTime, 1d / 30);

            // A key or click before the return has begun ends the shot early: the return starts
            // at once and takes no longer than two seconds.
            if (returnStart < 0 && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape)
                || Input.GetMouseButtonDown(0)))
            {
                // A skip during the approach or hold pulls fadeOut back to now, so the return
                // starts half a second later. After fadeOut, fadeOut is left as it is.
                if (t < fadeOut) fadeOut = t;
                returnDuration = Math.Min(S.returnSeconds, 2);
            }

            Frame();
        }

        /// <summary>Called from LateUpdate, which runs after every camera has written its transform for the frame.</summary>
        public void LateUpdate()
        {
            if (finished) return;
            // Frame runs twice a frame. The LateUpdate pass writes the pose again after other
            // cameras have set their transforms. Time only advances in Update, so both passes
            // compute the same pose.
            Frame();
        }

        private void Frame()
        {
            // The return begins half a second after fadeOut. The pose at that moment is where the
            // return path starts, so the return leaves from wherever the shot had reached,
            // including part way through the approach.
            if (returnStart < 0 && t >= fadeOut + 0.5)
            {
                retFrom = Pose();
                returnPlan = Paths.Make(retFrom, rig.Home(), rig.Anchor(vessel), body.position, body.Radius);
                returnStart = t;
                // A skip has already set a shorter duration. Only fill in the configured one when
                // none was set.
                if (returnDuration <= 0) returnDuration = S.returnSeconds;
            }
            // Finish before computing a pose, so nothing is applied to the camera after it has
            // been handed back.
            if (returnStart >= 0 && t >= returnStart + returnDuration) { Finish(); return; }

            CamPose p = Pose();
            Vector3d anchor = rig.Anchor(vessel);

            // Same clamp the rig applies, applied here so the marker and the bars below are
            // computed from where the camera actually is rather than where it was asked to go.
            Vector3d cam = CameraRig.ClampAltitude(anchor + p.Off, anchor, body);

            rig.Apply(cam, p.Rot, p.TanV, shotWeight);
            overlay.Apply(OverlayState(cam, p.Rot, p.TanV));
        }

        /// <summary>
        /// Where the camera is this frame. The shot follows the vessel; the approach and the
        /// return both travel along a path made by Paths when there is one, with the vessel's
        /// current position.
        /// </summary>
        private CamPose Pose()
        {
            if (returnStart >= 0)
            {
                double r = Overlay.Ease((float)((t - returnStart) / returnDuration));
                shotWeight = 1 - r;
                if (returnPlan != null)
                    return Paths.Around(retFrom, rig.Home(), rig.Anchor(vessel), body.position,
                        body.Radius, r, returnPlan, CamPose.Blend);
                return CamPose.Blend(retFrom, rig.Home(), r);
            }

            CamPose shotPose = ShotPose();
            double e = Overlay.Ease((float)(t / S.approachSeconds));
            shotWeight = e;
            if (e >= 1) return shotPose;
            if (approachPlan != null)
                return Paths.Around(shotPose, start, rig.Anchor(vessel), body.position, body.Radius,
                    1 - e, approachPlan, CamPose.Blend);
            return CamPose.Blend(start, shotPose, e);
        }

        private CamPose ShotPose()
        {
            // The push-in starts halfway through the approach and runs until the return begins.
            double span = Math.Max(0.001, (fadeOut + 0.5) - S.approachSeconds * 0.5);
            double p = Overlay.Ease((float)((t - S.approachSeconds * 0.5) / span));
            // pushIn narrows the field of view. At 0.2, tanV ends at 80% of the solved value.
            double tanV = shot.TanV * (1 - S.pushIn * p);
            return Shots.Reaim(shot, rig.Anchor(vessel), body, sx, tanV);
        }

        private OverlayFrame OverlayState(Vector3d cam, Quaternion rot, double tanV)
        {
            var o = new OverlayFrame();
            double approachEnd = S.approachSeconds;

            // The bars grow over the first moments of the camera's journey and shrink as it turns back.
            float grow = (float)(t / 1.2);
            // Before the return this is 1. During the return it reaches 0 as the return ends,
            // shrinking over the last 1.2 s or the whole return if that is shorter.
            float shrink = returnStart >= 0 ? (float)((returnStart + returnDuration - t) / Math.Min(1.2, returnDuration)) : 1f;
            o.Bars = Mathf.Min(grow, shrink);

            // The line once the camera is there, and gone as the camera starts to leave it.
            float show = (float)((t - (approachEnd - 0.4)) / 1.0);
            // Fades in over 1 s from 0.4 s before the approach ends. Fades out between fadeOut +
            // 0.2 and fadeOut + 0.7.
            float hide = (float)((fadeOut + 0.7 - t) / 0.5);
            o.Line = Mathf.Clamp01(Mathf.Min(show, hide));

            float labelHide = (float)((fadeOut + 0.6 - t) / 0.6);
            // Title, detail and marker appear 0.1, 0.5 and 0.8 s after the approach, each over 0.8
            // s. All three fade out together, reaching 0 at fadeOut + 0.6.
            o.TitleAlpha = Mathf.Clamp01(Mathf.Min((float)((t - (approachEnd + 0.1)) / 0.8), labelHide));
            o.DetailAlpha = Mathf.Clamp01(Mathf.Min((float)((t - (approachEnd + 0.5)) / 0.8), labelHide));
            o.MarkerAlpha = Mathf.Clamp01(Mathf.Min((float)((t - (approachEnd + 0.8)) / 0.8), labelHide));

            o.PlanetOnScreen = CameraRig.ProjectSphere(cam, rot, tanV, body.position, body.Radius,
                out o.Planet, out o.PlanetRadius);

            if (S.showVesselMarker)
            {
                float falloff;
                o.MarkerOnScreen = CameraRig.ProjectMarker(cam, rot, tanV, vessel.CoMD, vesselSize,
                    body, S.barFraction, out o.Marker, out falloff);
                o.MarkerAlpha *= falloff;
            }
            return o;
        }

        /// <summary>Reasons to hand the camera back. Null means carry on.</summary>
        private string Interrupted()
        {
            // A replaced flight camera instance counts as gone.
            if (rig.Fc == null || FlightCamera.fetch != rig.Fc) return "flight camera gone";
            if (vessel == null || FlightGlobals.ActiveVessel != vessel) return "vessel switched";
            if (vessel.mainBody != body) return "SOI changed";
            if (MapView.MapIsEnabled) return "map view";
            if (CameraManager.Instance != null
                && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                return "camera mode changed";
            return null;
        }

        public void Abort(string why)
        {
            if (finished) return;
            Log.Info("shot ended early: " + why);
            Finish();
        }

        private void Finish()
        {
            // Finish is reached from Abort, the rig's TakenAway callback and Frame. The flag makes
            // it run once.
            if (finished) return;
            finished = true;
            rig.HandBack();

            InputLockManager.RemoveControlLock(LockId);
            try { overlay.Destroy(); } catch { }
            // Bring the UI back only if it was hidden here and nothing has shown it since.
            if (uiWasShowing
                && KSP.UI.UIMasterController.Instance != null
                && !KSP.UI.UIMasterController.Instance.IsUIShowing)
                GameEvents.onShowUI.Fire();
        }
    }
}
