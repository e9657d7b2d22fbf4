/*
 * Runs parts of a scene-change shot: planning and posing the Space Center zoom-down, switching the
 * home body's terrain by camera altitude, carrying the camera's offset into the Tracking Station,
 * and the closing reveal fade. PlanKsc builds the path and pace once, and KscApply reads them each
 * frame through ReturnS to pose the Space Center rig and fill an OverlayFrame. SuppressMask blanks
 * the stock loading mask camera, and WatchStockMask gives it back through RestoreMask once that
 * camera is gone or disabled. Fail and Cleanup undo the shared state (pause, hidden HUD, overlay,
 * terrain, control lock), and Fail issues the target scene's load itself when it fails before any
 * load was issued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KSP.Localization;
using KSP.UI;
using KSP.UI.Flight;
using UnityEngine;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        public Transitions()
        {
        }

        /// <summary>
        /// Which scene change is running; RecordTrackingPose keeps the camera's offset only for
        /// KscToTracking.
        /// </summary>
        private enum Kind
        {
            SpaceCenter,
            VesselSwitch,
            Editor,
            KscToTracking,
            Launch,
            ToKsc,
            SaveLoad,
            EditorExit,
            FlightToEditor,
            EditorToTracking,
            TrackingToEditor,
            EditorSwitch,
            RevertToLaunch,
            ToMainMenu,
        }

        /// <summary>
        /// Where the transition stands. WatchStockMask acts only in Idle, Arrive, ArriveKsc or
        /// Reveal, and Fail chooses what to hand back by phase: the rig in Arrive, the Space Center
        /// rig in ArriveKsc, the driver in Depart or Capture.
        /// </summary>
        private enum Phase
        {
            Idle,
            Depart,
            Capture,
            PendingLoad,
            Loading,
            Arrive,
            ArriveKsc,
            Reveal,
        }

        /// <summary>
        /// A named box whose bounds are in the local space of T; with no transform, the bounds are
        /// taken as world coordinates.
        /// </summary>
        private struct OwnBox
        {
            public string Name;
            public Transform T;
            public Bounds B;

            public OwnBox(string n, Transform t, Bounds b)
            {
                Name = n;
                T = t;
                B = b;
            }

            // the box's eight corners in world space
            public Vector3 Corner(int i)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i runs 0..7; i = 5 (binary
                // 101) gives the corner at +x, -y, +z of the extents.
                Vector3 local = B.center + Vector3.Scale(B.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                return T == null ? local : T.TransformPoint(local);
            }

            // how tall the box is, along up
            public float Height(Vector3 up)
            {
                // Projects all eight corners onto up and returns the span between the lowest and
                // highest; with a non-unit up, the result is scaled by up's length.
                float lo = float.PositiveInfinity;
                float hi = float.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    float h = Vector3.Dot(Corner(i), up);
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                }
                return hi - lo;
            }
        }

        private struct FacadeShot
        {
            public PSystemSetup.SpaceCenterFacility Fac;
            public Vector3d End;
            public Vector3d Look;
            public Vector3d Mid;
            public Quaternion Rot;
            public double Tan;
            public string Describe;
        }

        /// <summary>
        /// Reflects LoadingBufferMask's static Instance field, public or not; when it is absent,
        /// SuppressMask finds no mask and does nothing.
        /// </summary>
        private static readonly FieldInfo MaskInstanceField = typeof(LoadingBufferMask).GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private static double kscLat = double.NaN;
        private static readonly float[] foreignLogs = new float[6];
        private static readonly Dictionary<string, int> logRepeats = new Dictionary<string, int>();
        /// <summary>
        /// Reflects SpaceCenterCamera2's instance method UpdateTransform, public or not.
        /// </summary>
        private static readonly MethodInfo SccUpdateTransform = typeof(SpaceCenterCamera2).GetMethod("UpdateTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// KscApply resets it while warming and otherwise passes each pose's rotation through Turn.
        /// </summary>
        private readonly TurnLimiter turn = new TurnLimiter();

        /// <summary>
        /// Negative while no return has started; KscApply then holds the bars and text fully shown.
        /// </summary>
        private double retStart = -1;
        private float frozenZoom = 1f;
        /// <summary>
        /// Saved by FreezeTime and put back by Unpause; it is never stored as zero or less.
        /// </summary>
        private float timeScaleBefore = 1f;
        private double groundWaitFrom = -1;
        /// <summary>
        /// These three are set to Time.frameCount by the recovery and revert handlers below and
        /// start at -100, before any real frame.
        /// </summary>
        private int recoveringFrame = -100;
        private int revertFrame = -100;
        private int revertLaunchFrame = -100;
        private int switchFrame = -1;
        private double liveAt = -1;
        private double directSwitchU = 1;
        private double turnW = 1;
        private Quaternion turnFix = Quaternion.identity;
        private int hudSceneFrame = -1;
        /// <summary>
        /// Both stay negative until set. While kscWarmDoneAt is negative, KscApply holds the rig at
        /// the end pose; while kscSettledAt is negative, the frozen image stays fully opaque.
        /// </summary>
        private double kscSettledAt = -1;
        private double kscWarmDoneAt = -1;

        /// <summary>
        /// Clears the previous plan and pace, then plans nothing when starting from a building or
        /// when the home body or kscCt is missing. Paths.Make returns a route around the home body,
        /// or null, and a null route means a direct ZoomTo between the two poses.
        /// </summary>
        private void PlanKsc()
        {
            kscPlan = null;
            kscPace = null;
            if (kscFromBuilding)
            {
                return;
            }
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || kscCt == null)
            {
                return;
            }
            CamPose fromPose, toPose;
            Vector3d anchor;
            KscPoses(home, out fromPose, out toPose, out anchor);
            kscPlan = Paths.Make(fromPose, toPose, anchor, home.position, home.Radius);
            if (kscPlan != null)
            {
                Log.Info(string.Format(CultureInfo.InvariantCulture, "the Space Center is behind {0}: zooming around it (in view at {1:F0} % of the zoom)", home.bodyName, kscPlan.Sw * 100.0));
            }
            // The duration is paced only while it still equals the configured zoom time, within
            // 1e-6; any other retDur is left as it is. The call passes 0.6 and 2.0 times
            // S.zoomInSeconds, so a 4 s setting passes 2.4 and 8 s, along with the flight rate and
            // acceleration limits.
            if (Math.Abs(retDur - S.zoomInSeconds) < 1e-6)
            {
                // Locals are captured so the sampling lambda keeps this plan, body position and
                // radius even if the fields change later.
                Paths.Plan plan = kscPlan;
                Vector3d hp = home.position;
                double R = home.Radius;
                // The sampler reproduces KscApply's pose formula, so the pace is measured along
                // the path that is shown. The distance measure is the smaller of the camera's
                // distance to the anchor and its height above the home sphere.
                kscPace = Pace.Build(
                    (double x, out Vector3d c, out Quaternion r, out double tn) =>
                    {
                        CamPose pose = plan != null ? Paths.Around(fromPose, toPose, anchor, hp, R, x, plan, ZoomTo) : ZoomTo(fromPose, toPose, x);
                        c = anchor + pose.Off;
                        r = pose.Rot;
                        tn = pose.TanV;
                    },
                    c => Math.Min((c - anchor).magnitude, (c - hp).magnitude - R),
                    S.flightMaxRate, S.flightMaxAccel, 0.6 * S.zoomInSeconds, 2.0 * S.zoomInSeconds);
                // With no pace built, retDur keeps its earlier value.
                if (kscPace != null)
                {
                    retDur = kscPace.T;
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "zoom down paced: {0:F1} e-folds of view change, {1:F1} s", kscPace.EFolds, retDur));
                }
            }
        }

        /// <summary>
        /// Poses the Space Center rig at u = ReturnS(kscPace) along the same plan or direct zoom
        /// that PlanKsc sampled, then switches terrain for that position and, when asked, draws the
        /// overlay.
        /// </summary>
        private void KscApply(bool withOverlay)
        {
            if (kscRig == null || kscCt == null)
            {
                return;
            }
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null)
            {
                return;
            }
            double u = ReturnS(kscPace);
            CamPose fromPose, toPose;
            Vector3d anchor;
            KscPoses(home, out fromPose, out toPose, out anchor);
            CamPose pose = kscPlan != null ? Paths.Around(fromPose, toPose, anchor, home.position, home.Radius, u, kscPlan, ZoomTo) : ZoomTo(fromPose, toPose, u);
            Vector3d cam = anchor + pose.Off;
            // While warming, the rig sits at the end pose with sky weight 0 and the turn limiter
            // is reset, so the first live frame turns from a fresh state.
            bool warming = kscWarmDoneAt < 0.0;
            if (warming)
            {
                kscRig.Apply(anchor + toPose.Off, toPose.Rot, toPose.TanV, 0.0);
                turn.Reset();
            }
            else
            {
                pose.Rot = Turn(pose.Rot);
                if (u < 1.0)
                {
                    // Before the end, the camera is blended toward the point SoftGround gives for
                    // a position kept 50 m outside the home sphere, weighted by u squared. At u =
                    // 0.5 a quarter of the offset remains; at u = 1 the camera is unchanged.
                    Vector3d ground = SoftGround(home, OutsideSphere(cam, home.position, home.Radius + 50.0), 4.0, 8.0);
                    cam = ground + (cam - ground) * (u * u);
                }
                // Sky weight is 1 - u: full at the start of the zoom, none at its end.
                kscRig.Apply(cam, pose.Rot, pose.TanV, 1.0 - u);
            }
            // Terrain is switched for the position the rig was actually given: the end pose while
            // warming, the moving camera otherwise.
            KscTerrainSwitch(home, warming ? anchor + toPose.Off : cam);
            if (!withOverlay)
            {
                return;
            }
            // Text fades from 1 to 0 over the 0.6 s ending at retStart + min(1.5, 0.3 × retDur).
            // For retDur = 4, that end is 1.2 s after the start, so the text is full until 0.6 s.
            // With no start, the end is double.MaxValue and the text stays at 1.
            float text = Mathf.Clamp01((float)(((retStart >= 0.0 ? retStart + Math.Min(1.5, 0.3 * retDur) : double.MaxValue) - t) / 0.6));
            OverlayFrame frame = new OverlayFrame
            {
                Bars = retStart >= 0.0 ? (float)((retStart + retDur - t) / Math.Min(1.2, retDur)) : 1f,
                LowerThird = lowerThird,
                FrozenAlpha = kscSettledAt < 0.0 ? 1f : 1f - Overlay.Ease((float)((t - kscSettledAt) / 0.6)),
                FrozenZoom = 1f,
                FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = text,
                DetailAlpha = text,
                Line = text,
            };
            // The planet circle is projected only when framedBody is set, using the camera
            // position, rotation and view tangent of this frame.
            if (framedBody != null)
            {
                frame.PlanetOnScreen = CameraRig.ProjectSphere(cam, pose.Rot, pose.TanV, home.position, home.Radius, out frame.Planet, out frame.PlanetRadius);
            }
            overlay.Apply(frame);
        }

        /// <summary>
        /// Stores the last camera offset from travelBody, rotated into the body's own frame, so
        /// MatchTrackingPose can turn it back by the body's later rotation. Every other kind clears
        /// tsCarry so nothing is matched.
        /// </summary>
        private void RecordTrackingPose()
        {
            tsCarry = false;
            if (kind != Kind.KscToTracking || travelBody == null)
            {
                return;
            }
            tsOffB = (Vector3d)(Quaternion.Inverse(BodyRotation(travelBody)) * (Vector3)(lastCam - travelBody.position));
            tsCarry = true;
        }

        /// <summary>
        /// Only in the Tracking Station, with the planetarium camera targeting the home body, is
        /// the stored offset rotated by the home body's current rotation and converted into scaled
        /// space. The camera is then set from that point; the old heading, pitch and distance are
        /// kept only for the log.
        /// </summary>
        private void MatchTrackingPose(bool log)
        {
            if (!tsCarry || HighLogic.LoadedScene != GameScenes.TRACKSTATION)
            {
                return;
            }
            try
            {
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (pc == null || pc.target == null || home == null || home.scaledBody == null)
                {
                    return;
                }
                if (pc.target.celestialBody != home)
                {
                    return;
                }
                Vector3 off = BodyRotation(home) * (Vector3)tsOffB;
                Vector3 pos = home.scaledBody.transform.position + off * ScaledSpace.InverseScaleFactor;
                float hdg = pc.camHdg;
                float pitch = pc.camPitch;
                float dist = pc.Distance;
                pc.SetCamCoordsFromPosition(pos);
                if (log)
                {
                    Log.Info(string.Format(CultureInfo.InvariantCulture, "the Tracking Station opens on the frozen frame: heading {0:F1} -> {1:F1} deg, pitch {2:F1} -> {3:F1} deg, distance {4:F0} -> {5:F0} km",
                        hdg * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg, pitch * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg,
                        dist * ScaledSpace.ScaleFactor / 1000.0, pc.Distance * ScaledSpace.ScaleFactor / 1000.0));
                }
            }
            catch (Exception e)
            {
                // Any failure stops the carry, so later calls return at once.
                tsCarry = false;
                Log.Warn("matching the Tracking Station view: " + e.Message);
            }
        }

        /// <summary>
        /// True while a transition is holding a home-body PQS that is currently inactive.
        /// </summary>
        internal static bool SpaceCenterTerrainOff
        {
            get
            {
                Transitions self = instance;
                return self != null && self.kscPqs != null && !self.kscPqs.isActive;
            }
        }

        /// <summary>
        /// Answers true only for the very PQS this transition switched off and only while it is
        /// inactive. That holds in the Space Center, or in flight during a direct arrival. Each
        /// true answer counts a frame in kscPqsHeld, which KscTerrainOn reports.
        /// </summary>
        internal static bool HoldsTerrainOff(PQS pqs)
        {
            Transitions self = instance;
            if (self == null || pqs == null || !ReferenceEquals(pqs, self.kscPqs) || pqs.isActive)
            {
                return false;
            }
            if (HighLogic.LoadedScene != GameScenes.SPACECENTER)
            {
                if (!HighLogic.LoadedSceneIsFlight || !self.directArrive)
                {
                    return false;
                }
            }
            self.kscPqsHeld++;
            return true;
        }

        private void KscTerrainSwitch(CelestialBody home, Vector3d cam)
        {
            try
            {
                // On the first call, finds the home PQS and takes the first positive
                // deactivateAltitude among its PQSMod_CelestialBodyTransform children, inactive
                // ones included. Failing that, it uses max(90 km, a quarter of the radius); a 600
                // km radius gives 150 km.
                if (kscPqs == null)
                {
                    kscPqs = home.pqsController;
                    if (kscPqs == null)
                    {
                        return;
                    }
                    kscPqsOffAbove = 0.0;
                    foreach (PQSMod_CelestialBodyTransform mod in kscPqs.GetComponentsInChildren<PQSMod_CelestialBodyTransform>(true))
                    {
                        if (mod != null && mod.deactivateAltitude > 0.0)
                        {
                            kscPqsOffAbove = mod.deactivateAltitude;
                            break;
                        }
                    }
                    if (kscPqsOffAbove <= 0.0)
                    {
                        kscPqsOffAbove = Math.Max(90000.0, 0.25 * home.Radius);
                    }
                    kscPqsLogged = false;
                    kscPqsHeld = 0;
                }
                double alt = (cam - home.position).magnitude - home.Radius;
                // The gap between the off and on heights stops flicker. With a 100 km threshold,
                // terrain goes off above 105 km and comes back below 100 km, and nothing changes
                // in between.
                if (kscPqs.isActive && alt > kscPqsOffAbove * 1.05)
                {
                    kscPqs.DeactivateSphere();
                    if (!kscPqsLogged)
                    {
                        kscPqsLogged = true;
                        Log.Info(string.Format(CultureInfo.InvariantCulture, "{0}'s terrain off above {1:F0} km while the camera is up (atmosphere and clouds from space, as in flight)", home.bodyName, kscPqsOffAbove / 1000.0));
                    }
                }
                else if (!kscPqs.isActive && alt < kscPqsOffAbove)
                {
                    kscPqs.ActivateSphere();
                }
            }
            catch (Exception e)
            {
                Log.Warn("terrain switch: " + e.Message);
                // Dropping the reference makes the next call look the PQS up again.
                kscPqs = null;
            }
        }

        /// <summary>
        /// Switches terrain back on outside flight only; in flight it is left as it is. Then it
        /// logs how many frames were held and clears the state, so the next switch re-reads the
        /// threshold.
        /// </summary>
        private void KscTerrainOn()
        {
            if (!HighLogic.LoadedSceneIsFlight)
            {
                try
                {
                    if (kscPqs != null && !kscPqs.isActive)
                    {
                        kscPqs.ActivateSphere();
                    }
                }
                catch
                {
                }
            }
            if (kscPqs != null && kscPqsHeld > 0)
            {
                Log.Info("terrain back on (KSP's own terrain update was held off for " + kscPqsHeld.ToString() + " frames while it was off)");
            }
            kscPqsHeld = 0;
            kscPqs = null;
        }

        /// <summary>
        /// The fields are cleared before releasing, so a throwing Release still leaves no rig
        /// recorded. The camera's local pose is then zeroed under its parent.
        /// </summary>
        private void ReleaseKsc()
        {
            KscTerrainOn();
            CameraRig old = kscRig;
            kscRig = null;
            kscCt = null;
            kscScc = null;
            if (old == null)
            {
                return;
            }
            try
            {
                old.Release();
            }
            catch
            {
            }
            try
            {
                if (old.Fc != null && old.Fc.transform.parent != null)
                {
                    old.Fc.transform.localPosition = Vector3.zero;
                    old.Fc.transform.localRotation = Quaternion.identity;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only while the Space Center shot is running; otherwise it does nothing.
        /// </summary>
        private void EndKsc(string why)
        {
            if (phase != Phase.ArriveKsc)
            {
                return;
            }
            Log.Info("Space Center shot ended early: " + why);
            ReleaseKsc();
            Cleanup();
        }

        private void Milestone(string what)
        {
            // realtimeSinceStartup ignores Time.timeScale, so the timings stay right while
            // FreezeTime holds time at 0.
            float now = Time.realtimeSinceStartup;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "{0}: {1:F1} s after the load started ({2:F1} s after the click)", what, now - loadAt, now - clickAt));
        }

        /// <summary>
        /// Saves the mask camera's culling mask and clear flags, then sets them so it draws and
        /// clears nothing. If no mask or camera is found, the flag stays unset and a later call
        /// tries again.
        /// </summary>
        private static void SuppressMask()
        {
            if (maskSuppressed)
            {
                return;
            }
            try
            {
                LoadingBufferMask mask = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
                if (mask == null || mask.camera == null)
                {
                    return;
                }
                maskCam = mask.camera;
                maskCull = maskCam.cullingMask;
                maskClear = maskCam.clearFlags;
                maskCam.cullingMask = 0;
                maskCam.clearFlags = CameraClearFlags.Nothing;
                maskSuppressed = true;
            }
            catch (Exception e)
            {
                Log.Warn("loading screen: " + e.Message);
            }
        }

        private static void RestoreMask()
        {
            if (!maskSuppressed)
            {
                return;
            }
            // The flag is cleared first, so a throwing restore is not retried; maskCam is dropped
            // either way.
            maskSuppressed = false;
            try
            {
                if (maskCam != null)
                {
                    maskCam.cullingMask = maskCull;
                    maskCam.clearFlags = maskClear;
                }
            }
            catch
            {
            }
            maskCam = null;
        }

        /// <summary>
        /// Gives the mask back once its camera is null, disabled or unreadable. It does so only
        /// while the mask is suppressed or its end is awaited, and only in a phase past loading or
        /// idle. The milestone is logged only when the end was awaited or timing is still running.
        /// </summary>
        private void WatchStockMask()
        {
            if (!maskSuppressed && !stockEndPending)
            {
                return;
            }
            if (phase != Phase.Idle && phase != Phase.Arrive && phase != Phase.ArriveKsc && phase != Phase.Reveal)
            {
                return;
            }
            bool gone;
            try
            {
                gone = maskCam == null || !maskCam.enabled;
            }
            catch
            {
                gone = true;
            }
            if (!gone)
            {
                return;
            }
            if (stockEndPending || measuring)
            {
                Milestone(measuring ? "KSP's own loading screen ended (transition still running)" : "KSP's own loading screen ended");
            }
            stockEndPending = false;
            RestoreMask();
        }

        /// <summary>
        /// Matches the Tracking Station view once with logging, then ends the carry. Orbits stay
        /// visible when arriving at the Tracking Station. t restarts at 0 because RevealFrame times
        /// everything from here.
        /// </summary>
        private void BeginReveal()
        {
            MatchTrackingPose(true);
            tsCarry = false;
            HideHud();
            if (targetScene != GameScenes.TRACKSTATION)
            {
                HideOrbits();
            }
            phase = Phase.Reveal;
            t = 0.0;
        }

        /// <summary>
        /// The HUD is forced off until t = 0.9. The frozen image and text ease over t 0.1 to 0.8
        /// and the bars over 0.3 to 1.1, then Cleanup ends the transition at 1.1.
        /// </summary>
        private void RevealFrame()
        {
            if (t < 0.9)
            {
                KeepHudOff();
            }
            float frozen = 1f - Overlay.Ease((float)((t - 0.1) / 0.7));
            float text = frozen;
            OverlayFrame frame = new OverlayFrame
            {
                Bars = 1f - Overlay.Ease((float)((t - 0.3) / 0.8)),
                FrozenAlpha = frozen,
                FrozenZoom = frozenZoom,
                LowerThird = lowerThird || !frozenPlanetOnScreen,
                TitleAlpha = Mathf.Clamp01(text),
                DetailAlpha = Mathf.Clamp01(text),
                Line = Mathf.Clamp01(text),
            };
            if (frozenPlanetOnScreen)
            {
                // The pivot is normalised by screen size: a planet at (960, 540) on 1920×1080
                // gives (0.5, 0.5). Its radius is scaled by frozenZoom to follow the zoomed image.
                frame.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width, frozenPlanet.y / Screen.height);
                frame.PlanetOnScreen = true;
                frame.Planet = frozenPlanet;
                frame.PlanetRadius = frozenPlanetRadius * frozenZoom;
            }
            overlay.Apply(frame);
            if (t >= 1.1)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Undoes only a pause this class made, never one the game set.
        /// </summary>
        private void Unpause()
        {
            if (!pausedByUs)
            {
                return;
            }
            pausedByUs = false;
            Time.timeScale = timeScaleBefore > 0f ? timeScaleBefore : 1f;
        }

        /// <summary>
        /// Lifts the game's own pause and its gamePause lock first, then saves the scale. The
        /// fallback of 1 keeps a save taken at scale 0 from restoring 0.
        /// </summary>
        private void FreezeTime()
        {
            try
            {
                if (FlightDriver.Pause)
                {
                    FlightDriver.SetPause(false, false);
                }
            }
            catch
            {
            }
            InputLockManager.RemoveControlLock("gamePause");
            timeScaleBefore = Time.timeScale > 0f ? Time.timeScale : 1f;
            Time.timeScale = 0f;
            pausedByUs = true;
            HideHud();
        }

        /// <summary>
        /// uiHidden is set even if the calls threw, so Cleanup still fires onShowUI.
        /// </summary>
        private void HideHud()
        {
            try
            {
                GameEvents.onHideUI.Fire();
                if (UIMasterController.Instance != null)
                {
                    UIMasterController.Instance.HideUI();
                }
            }
            catch (Exception e)
            {
                Log.Warn("hide HUD: " + e.Message);
            }
            uiHidden = true;
        }

        private void OnRecoveryRequested(Vessel v)
        {
            recovering = v;
            recoveringFrame = Time.frameCount;
        }

        private void OnRevertToPrelaunch(FlightState fs)
        {
            revertFrame = Time.frameCount;
        }

        private void OnRevertToLaunch(FlightState fs)
        {
            revertLaunchFrame = Time.frameCount;
        }

        /// <summary>
        /// When the launcher becomes ready while a transition has hidden the UI, KeepHudOff is told
        /// to fire onHideUI again.
        /// </summary>
        private void OnLauncherReady()
        {
            if (phase != Phase.Idle && uiHidden)
            {
                rehideUi = true;
            }
        }

        /// <summary>
        /// Called per frame: hides the UI again if its camera, main canvas or app canvas has come
        /// back on.
        /// </summary>
        private void KeepHudOff()
        {
            try
            {
                UIMasterController ui = UIMasterController.Instance;
                if (ui != null)
                {
                    if ((ui.uiCamera != null && ui.uiCamera.enabled) || (ui.mainCanvas != null && ui.mainCanvas.enabled) || (ui.appCanvas != null && ui.appCanvas.enabled))
                    {
                        ui.HideUI();
                    }
                }
            }
            catch
            {
            }
            if (rehideUi)
            {
                rehideUi = false;
                try
                {
                    GameEvents.onHideUI.Fire();
                }
                catch (Exception e)
                {
                    Log.Warn("hide HUDs: " + e.Message);
                }
            }
            uiHidden = true;
        }

        /// <summary>
        /// Each hand-back sits in its own try, so one failure does not stop the rest. The phase is
        /// saved in was because Cleanup sets it to Idle. A failure before any load was issued still
        /// loads targetScene, with bypass set.
        /// </summary>
        private void Fail()
        {
            Unpause();
            Phase was = phase;
            try
            {
                if (phase == Phase.Arrive && rig != null)
                {
                    rig.HandBack();
                }
            }
            catch
            {
            }
            try
            {
                if (phase == Phase.ArriveKsc)
                {
                    ReleaseKsc();
                }
            }
            catch
            {
            }
            try
            {
                if (drv != null && (was == Phase.Depart || was == Phase.Capture))
                {
                    drv.Leave();
                }
            }
            catch
            {
            }
            try
            {
                if (reenableOnFail != null)
                {
                    reenableOnFail.enabled = true;
                }
            }
            catch
            {
            }
            reenableOnFail = null;
            Cleanup();
            if (!loadIssued && (was == Phase.Depart || was == Phase.Capture || was == Phase.PendingLoad))
            {
                loadIssued = true;
                bypass = true;
                HighLogic.LoadScene(targetScene);
            }
        }

        /// <summary>
        /// Resets everything to Idle and undoes the transition's side effects. If timing was
        /// running and the stock mask still shows, stockEndPending makes WatchStockMask log its
        /// end.
        /// </summary>
        private void Cleanup()
        {
            if (measuring)
            {
                measuring = false;
                Milestone(string.Format(CultureInfo.InvariantCulture, "transition done ({0} frames over 0.1 s, longest {1:F1} s)", stallFrames, maxStall));
                if (!MaskHidden())
                {
                    stockEndPending = true;
                }
                else
                {
                    Log.Info("KSP's own loading screen had already ended");
                }
            }
            phase = Phase.Idle;
            doorLook = false;
            if (doorCamDrivers != null)
            {
                // Door camera drivers are re-enabled only if the editor is loaded; elsewhere the
                // list is just dropped.
                if (HighLogic.LoadedScene == GameScenes.EDITOR)
                {
                    foreach (Behaviour b in doorCamDrivers)
                    {
                        if (b != null)
                        {
                            b.enabled = true;
                        }
                    }
                }
                doorCamDrivers = null;
            }
            KscTerrainOn();
            try
            {
                if (overlay != null)
                {
                    overlay.Destroy();
                }
            }
            catch
            {
            }
            overlay = null;
            RestoreOrbits();
            InputLockManager.RemoveControlLock(LockId);
            Unpause();
            if (uiHidden)
            {
                try
                {
                    GameEvents.onShowUI.Fire();
                    if (UIMasterController.Instance != null)
                    {
                        UIMasterController.Instance.ShowUI();
                    }
                }
                catch
                {
                }
            }
            uiHidden = false;
            sceneHudHidden = false;
            rig = null;
            kscRig = null;
            drv = null;
            departAnchor = null;
            departAlive = null;
            travelCenter = null;
            noRise = false;
            riseRequired = false;
            staticDepart = false;
            pullBack = false;
            inSceneSwitch = false;
            recovering = null;
            // Puts back the vessel ranges saved in preloadRanges on inSceneTarget.
            if (preloadRanges != null && inSceneTarget != null)
            {
                try
                {
                    inSceneTarget.vesselRanges = preloadRanges;
                }
                catch
                {
                }
            }
            preloadRanges = null;
            preloadTried = false;
            inSceneTarget = null;
            directFlight = directArrive = false;
            scaledFixOn = false;
            scaledFixBody = null;
            scaledFixApartRun = 0;
            departVessel = null;
            arriveVessel = null;
            switchVessel = null;
            departTarget = estPose = null;
        }

        /// <summary>
        /// Puts each loaded, unpacked vessel on rails, then calls
        /// OrbitPhysicsManager.HoldVesselUnpack with 10; any exception is swallowed.
        /// </summary>
        private static void HoldVessels()
        {
            try
            {
                List<Vessel> loaded = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < loaded.Count; i++)
                {
                    if (loaded[i] != null && !loaded[i].packed)
                    {
                        loaded[i].GoOnRails();
                    }
                }
                OrbitPhysicsManager.HoldVesselUnpack(10);
            }
            catch
            {
            }
        }
    }
}
