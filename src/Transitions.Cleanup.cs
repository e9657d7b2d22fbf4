/*
 * Tears down a running camera transition and puts the game back around it, whether the run ended
 * normally or failed. Game events record the frame a recovery or revert began, and raise a rehide
 * request when a launcher appears mid-run. KeepHudOff keeps the stock interface hidden while the
 * phase is not Idle. Fail hands the camera back according to the phase it failed in, then runs
 * Cleanup, and for failures before loading it loads the target scene directly, only once. Cleanup
 * returns every field the run touched to its idle value, so the next run starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Seamless
{
    public sealed partial class Transitions : MonoBehaviour
    {
        // ---------------- takeover ----------------

        private void RestoreCanvases()
        {
            // Only canvases this class disabled are re-enabled. A destroyed canvas compares equal
            // to null and is skipped, and the empty catch keeps one bad canvas from stopping the
            // rest.
            foreach (var c in hiddenCanvases)
            {
                try { if (c != null) c.enabled = true; } catch { }
            }
            // Clearing the list leaves nothing owed a restore, so a later call does not re-enable
            // canvases from an earlier run.
            hiddenCanvases.Clear();
        }

        /// <summary>
        /// Note the vessel being recovered, and the frame the recovery was requested.
        /// </summary>
        private void OnRecoveryRequested(Vessel v)
        {
            recovering = v;
            // The frame counters start at -100, so on a fresh instance frame 0 does not read as a
            // recent recovery or revert.
            recoveringFrame = Time.frameCount;
        }

        /// <summary>The frame the last recovery was requested.</summary>
        private int recoveringFrame = -100;

        /// <summary>The frame the last revert to prelaunch began.</summary>
        private int revertFrame = -100;

        private void OnRevertToPrelaunch(FlightState fs)
        {
            revertFrame = Time.frameCount;
        }

        private void OnRevertToLaunch(FlightState fs)
        {
            revertLaunchFrame = Time.frameCount;
        }

        /// <summary>The frame the last revert to launch began.</summary>
        private int revertLaunchFrame = -100;

        /// <summary>
        /// While a transition has the HUD hidden, a launcher that comes up asks for the
        /// HUD to be hidden once more on the next pass of KeepHudOff.
        /// </summary>
        private void OnLauncherReady()
        {
            if (phase != Phase.Idle && uiHidden) rehideUi = true;
        }

        /// <summary>
        /// Keeps the game's HUD hidden while a transition runs.
        /// </summary>
        private void KeepHudOff()
        {
            try
            {
                var m = KSP.UI.UIMasterController.Instance;
                // HideUI is called only while the UI camera, main canvas or app canvas is still
                // enabled, so calling this every frame stops repeating it once all three are off.
                if (m != null && ((m.uiCamera != null && m.uiCamera.enabled) ||
                    (m.mainCanvas != null && m.mainCanvas.enabled) ||
                    (m.appCanvas != null && m.appCanvas.enabled)))
                    m.HideUI();
            }
            catch { }
            // The flag is cleared before onHideUI fires, so one launcher event gives one broadcast
            // even if firing throws. A failure is logged as a warning and does not end the pass.
            if (rehideUi) { rehideUi = false; try { GameEvents.onHideUI.Fire(); } catch (Exception e) { Log.Warn("hide HUDs: " + e.Message); } }
            // uiHidden is set even when HideUI threw, so Cleanup will still fire onShowUI and call
            // ShowUI.
            uiHidden = true;
        }

        // ---------------- risk gating & resilience ----------------

        private void Fail()
        {
            Unpause();
            // The phase is copied because Cleanup resets it to Idle, and the load decision below
            // needs the phase the failure happened in.
            var failedPhase = phase;
            // Each hand-back matches the phase: an arriving rig hands the camera back, a
            // space-center arrival is released, and a departing or capturing driver leaves. Each
            // has its own try, so one throwing does not skip the others.
            try { if (phase == Phase.Arrive && rig != null) rig.HandBack(); } catch { }
            try { if (phase == Phase.ArriveKsc) ReleaseKsc(); } catch { }
            try { if (drv != null && (failedPhase == Phase.Depart || failedPhase == Phase.Capture)) drv.Leave(); } catch { }
            try { if (reenableOnFail != null) reenableOnFail.enabled = true; } catch { }
            // Forgetting the behaviour after re-enabling it keeps a second Fail from touching it
            // again.
            reenableOnFail = null;
            Cleanup();                       // restores time, locks, UI, everything we changed
            // A direct load happens only when no load was issued yet and the run failed in Depart,
            // Capture or PendingLoad. A failure in Arrive, ArriveKsc, Loading or Reveal skips it.
            if (!loadIssued && (failedPhase == Phase.Depart || failedPhase == Phase.Capture || failedPhase == Phase.PendingLoad))
            {
                // Both flags are set before LoadScene is called, so they are already in place for
                // anything that runs during the call.
                loadIssued = true; bypass = true;
                HighLogic.LoadScene(targetScene);
            }
        }

        private void Cleanup()
        {
            if (measuring)
            {
                // measuring is cleared before the milestone is logged, so the timing line appears
                // once per run. The invariant culture keeps the decimal format the same in any
                // locale.
                measuring = false;
                Milestone(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "transition done ({0} frames over 0.1 s, longest {1:F1} s)", stallFrames, maxStall));
                if (!MaskHidden()) stockEndPending = true;   // waits for the stock screen
                else Log.Info("KSP's own loading screen had already ended");
            }
            // With the phase at Idle, OnLauncherReady stops asking for rehides from here on.
            phase = Phase.Idle;
            doorLook = false;
            if (doorCamDrivers != null)
            {
                // The camera drivers set aside for the door look are re-enabled only when the
                // editor is the loaded scene. Elsewhere the list is just dropped.
                if (HighLogic.LoadedScene == GameScenes.EDITOR) foreach (var b in doorCamDrivers) if (b != null) b.enabled = true;
                doorCamDrivers = null;
            }
            KscTerrainOn(false);
            try { overlay?.Destroy(); } catch { }
            overlay = null;
            RestoreOrbits();
            InputLockManager.RemoveControlLock(LockId);
            Unpause();
            RestoreCanvases();
            // onShowUI and ShowUI are sent only if this run hid the HUD, so a run that never hid
            // it leaves a HUD the player hid alone.
            if (uiHidden)
            {
                try
                {
                    GameEvents.onShowUI.Fire();
                    if (KSP.UI.UIMasterController.Instance != null) KSP.UI.UIMasterController.Instance.ShowUI();
                }
                catch { }
            }
            uiHidden = false;
            sceneHudHidden = false;
            rig = null; kscRig = null; drv = null; departAnchor = null; departAlive = null;
            travelCenter = null; noRise = false; riseRequired = false; staticDepart = false;
            pullBack = false;
            inSceneSwitch = false;
            recovering = null;
            // The preloaded vessel gets its own ranges back.
            if (preloadRanges != null && inSceneTarget != null)
            {
                try { inSceneTarget.vesselRanges = preloadRanges; } catch { }
            }
            // These fields are reset even when the restore was skipped or threw.
            preloadRanges = null; preloadTried = false; inSceneTarget = null;
            directFlight = directArrive = false;
            scaledFixOn = false; scaledFixBody = null; scaledFixApartRun = 0;
            departVessel = arriveVessel = switchVessel = null;
            departTarget = estPose = null;
        }

        /// <summary>
        /// Puts every loaded vessel that is not yet packed on rails and holds vessel
        /// unpacking for a few frames.
        /// </summary>
        private static void HoldVessels()
        {
            try
            {
                // Only vessels not yet packed are sent on rails. Any exception ends the pass
                // silently and leaves the remaining vessels as they were.
                var lv = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < lv.Count; i++)
                {
                    var v = lv[i];
                    if (v != null && !v.packed) v.GoOnRails();
                }
                OrbitPhysicsManager.HoldVesselUnpack(10);
            }
            catch { }
        }

        private int switchFrame = -1;
        private double liveAt = -1;
        private double directSwitchU = 1;
        private double turnW = 1;
        private Quaternion turnFix = Quaternion.identity;
        private readonly TurnLimiter turn = new TurnLimiter();
        private float frozenZoom = 1f;
        private double retStart = -1;
        private double kscSettledAt = -1;
        private double kscWarmDoneAt = -1;
        private float timeScaleBefore = 1f;
        private int hudSceneFrame = -1;
        private float audioGain = 1f;
        private double groundWaitFrom = -1;
        /// <summary>
        /// The canvases this class disabled, so RestoreCanvases turns exactly those back on.
        /// </summary>
        private readonly List<Canvas> hiddenCanvases = new List<Canvas>();

        /// <summary>
        /// Looked up by reflection once, with public and non-public flags, and null if the type has
        /// no such field. The same holds for the UpdateTransform lookup below.
        /// </summary>
        private static readonly FieldInfo MaskInstanceField =
            typeof(LoadingBufferMask).GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        private static double kscLat = double.NaN;
        private static readonly float[] foreignLogs = new float[6];
        private static readonly Dictionary<string, int> logRepeats = new Dictionary<string, int>();
        private static int gameLoadFrame = -100000;
        private static readonly MethodInfo SccUpdateTransform =
            typeof(SpaceCenterCamera2).GetMethod("UpdateTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>A named bounding box, local to a transform when one is given.</summary>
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

            public Vector3 Corner(int i)
            {
                // Bits 0, 1 and 2 of i choose the low or high side along x, y and z, so i from 0
                // to 7 names all eight corners. For example i = 5, binary 101, gives center +
                // (+ex, −ey, +ez). A set transform moves the corner into world space.
                Vector3 p = B.center + Vector3.Scale(B.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1,
                    (i & 2) == 0 ? -1 : 1,
                    (i & 4) == 0 ? -1 : 1));
                return T != null ? T.TransformPoint(p) : p;
            }

            /// <summary>The box's extent along the given up direction.</summary>
            public float Height(Vector3 up)
            {
                // lo and hi start at the infinities so the first corner sets both. up is used as
                // given, so an up vector that is not unit length scales the result.
                float lo = float.PositiveInfinity;
                float hi = float.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    float h = Vector3.Dot(Corner(i), up);
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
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
    }
}
