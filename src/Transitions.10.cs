using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Seamless
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed partial class Transitions : MonoBehaviour
    {
        private const string LockId = "SeamlessTransition";
        /// <summary>
        /// The single live component. Awake destroys any later copy, and the static members
        /// (HoldingHud, AllowLoadScene) read through this field.
        /// </summary>
        private static Transitions instance;
        /// <summary>
        /// One-shot pass: when set, the next AllowLoadScene call clears it and lets that load
        /// through untouched.
        /// </summary>
        private static bool bypass;

        private Settings S;
        /// <summary>
        /// TryStart only begins a transition from Idle. While in Depart, Capture or PendingLoad it
        /// keeps swallowing load requests.
        /// </summary>
        private Phase phase = Phase.Idle;
        private Kind kind = Kind.VesselSwitch;
        private GameScenes targetScene;
        private double t;
        /// <summary>
        /// Gates the load callbacks: while false, OnUnitySceneLoaded and OnLevelWasLoaded record no
        /// arrival for the target scene.
        /// </summary>
        private bool loadIssued;
        private bool sceneArrived;     // OnLevelWasLoaded fired for the target scene
        private bool uiHidden;
        private bool targetLoaded;     // Unity's sceneLoaded fired for the target scene
        private bool awaitReload;      // a second load of the same scene is under way (someone else asked for it)
        private int settle;
        private Vessel switchTarget;   // the vessel a switch to an unloaded vessel asked for, captured before the scene load
        private OrbitLines sceneOrbits;

        private CameraRig kscRig;
        private SpaceCenterCamera2 kscScc;
        private Transform kscCt;
        private double kscHomeTan;
        private double kscSx;
        private Vector3d kscOffB;
        private Quaternion kscRotB;
        private double kscTan;

        /// <summary>
        /// Static, so it survives scene changes and transitions alike; NaN is its starting value.
        /// </summary>
        private static double kscLon = double.NaN;

        // measurements for the log
        private float clickAt;
        private float loadAt;
        private bool measuring;
        private bool stockEndPending;
        /// <summary>
        /// Cleared again in OnSceneLoadRequested when the target scene is reloaded, so frames
        /// counted in the discarded load do not carry over.
        /// </summary>
        private int usableFrames; // loaded scene frames with settled visibility this attempt
        /// <summary>
        /// Settled requires at least 10 of these in a row.
        /// </summary>
        private int smooth;       // consecutive smooth frames
        private int stallFrames;
        private float maxStall;   // worst frame this attempt, seconds

        private bool waitUnpack;
        private bool unpackLogged;           // one line per transition, not per frame
        private bool retakeRequested;
        private int retakes;                 // retakes this attempt
        private bool preloaded;        // target-scene assets requested while holding
        private bool cardSkipped;      // a key cut the card hold short
        private bool holdCut;
        private bool inSceneSwitch;    // a flight-to-flight focus change, no scene load at all

        // vessel switch bookkeeping
        private bool directFlight;     // both ends are flight scene; no scene load happens at all
        private bool directArrive;     // the stock camera reached the destination; watch it settle
        private CamPose directEnd;
        private double directSwitchDist;
        private double directDirDist;
        private double directU0;       // time of the start position, for the chase profile
        private double lastU;          // the last profile time we drove
        private int probeLeft;
        private int probeFrame;
        private bool probeStarted;
        private bool probeHasPrev;
        private Quaternion probePrevRot;
        private static bool probeHooked;
        private int frameN;
        private string frameAnchor;
        private bool frameHasPrev;
        private Vector3 framePrevPx;
        private Vector3d framePrevCam;
        private Quaternion framePrevRot;

        private CelestialBody scaledFixBody;   // body whose runtime detail renderer needs a close-in scale correction
        private Vector3d scaledFixRel;         // body origin minus scaled-camera position
        private bool scaledFixOn;              // draw phase is under way
        private static bool scaledFixHooked;
        private static bool scaledFixBroken;   // the hooks could not be installed; skip every per-frame branch afterwards
        private int scaledFixApartRun;
        private bool departApplied;
        private Vessel inSceneTarget;  // destination vessel carried through a flight-to-flight focus change
        private VesselRanges preloadRanges;
        private bool preloadTried;
        private const double preloadLeadSeconds = 0.4;   // how far from the cut the scene load is allowed to start
        private static bool stockSwitch;

        private float cardEndAt;       // clock at which the held overlay will clear on its own; 0 when it cannot

        private static Camera maskCam;
        private static int maskCull;
        private static CameraClearFlags maskClear;
        private static bool maskSuppressed;

        // destination, filled in during Capture
        private CameraRig rig;
        private ICamDriver drv;
        private Func<Vector3d> departAnchor;
        private Func<bool> departAlive;
        private bool departFromFlight;
        private Behaviour reenableOnFail;
        private Vessel departVessel;
        private CelestialBody departBody;
        private CamPose departStart;
        private Func<Vector3d, CamPose> departTarget;
        private CelestialBody travelBody;
        private Func<Vector3d> travelSubject;
        private Func<Vector3d> travelCenter;
        private bool noRise;
        private bool riseRequired;
        private bool staticDepart;
        private EditorFacility launchFacility;
        private CamPose departMid;
        private double turnSeconds;
        private double travelSeconds;
        private double safeRadius;
        private Vessel switchVessel;
        private double switchVesselSize;
        private OverlayFrame cardAtFreeze;         // what the held overlay painted, so the first frame matches it exactly
        private CelestialBody framedBody;          // body whose name the held overlay masks, if a body features

        private Vector3d lastCam;
        private Quaternion lastRot;

        // Cap how long the turn may last, in real seconds
        private const double TurnSettleMax = 1.0;
        private double lastTanV;

        private Overlay overlay;
        private bool lowerThird;
        private Vector2 frozenPlanet;
        private float frozenPlanetRadius;
        private bool frozenPlanetOnScreen;
        private string titleText;
        private string detailText;   // optional second line atop the lower third, drawn subordinate
        private Guid targetId;
        private Vessel arriveVessel;
        private Func<Vector3d, CamPose> estPose;  // fresh close-in view per retake
        private double arriveSize;
        private double retDur;       // slow eased pull-out after the swap, seconds
        private CamPose retFrom;     // held camera at the start of it
        private Paths.Plan arrivePlan;   // close-in chase options for this arrival
        private Paths.Plan kscPlan;

        /// <summary>
        /// Write index into the foreignLogs ring. OnLog stores a timestamp here and advances modulo
        /// the buffer length, so this slot always holds the oldest stamp, and Settled reads exactly
        /// that slot.
        /// </summary>
        private static int foreignLogNext;
        private static int logRepeatsIgnored;
        /// <summary>
        /// Example: "Loaded 12 parts" and "Loaded 47 parts" reduce to the same key, so the fourth
        /// such line, whatever its numbers, is dropped.
        /// </summary>
        private const int RepeatLimit = 3;     // at most this many copies of a message, whatever its digits say

        private double skyWeight;
        private bool pausedByUs;
        private bool sceneHudHidden;
        /// <summary>
        /// True only while a transition is running and this component has hidden the UI; false
        /// whenever there is no instance.
        /// </summary>
        internal static bool HoldingHud { get { return instance != null && instance.phase != Phase.Idle && instance.uiHidden; } }

        private bool carryValid;
        private bool carryAerial;       // it was an aerial view, so carry rigidly about the old focus
        private CelestialBody carryBody;
        private Vector3d carryOff;
        private Quaternion carryRot;
        private Vector3 carryRay;       // unit ray from the old camera through the old focus, scaled space
        private double carryTanV;        // tangent of the field the departure camera was shot at

        // doorstep: the arrival camera starts pointed at the thing we left scene for and turns to face the new scene
        private bool doorLook;
        private Transform doorCam;
        private Vector3 doorFromPos, doorToPos;
        private double doorFromTan, doorToTan;

        private bool launchCarry;
        private Vector3 launchRelPos;
        private Quaternion launchRelRot;
        private double launchTan;
        private Quaternion doorFromRot, doorToRot;
        private Behaviour[] doorCamDrivers;
        private bool pullBack;                  // one easing of tangent to arrival shot, no eye translation
        private double pullFrom, pullTo;
        private const double PullSeconds = 3.0;

        private EditorFacility exitFacility;

        private double[] flightLam;
        private double flightUMid, flightRamp;
        private double flightPeak, flightLen;
        private double flightProfileT;
        private double flightT;

        private double directClock;

        private QuaternionD retFromFrame;
        private bool retFromFrameSet;

        private bool rehideUi;
        private Pace arrivePace;
        private Pace kscPace;
        private bool kscAerial;
        private Vector3 kscRay;
        private bool kscMenu;
        private bool menuViewValid;
        private Vector3 menuCamRel;
        private Quaternion menuRotRel;
        private double menuTan;
        private bool sccSyncFailed;  // one failed attempt per inbound, so it logs once and is not retried every frame
        private bool musicWasPlaying; // the KSC music loop paused by this mod, so it can resume
        private bool musicLogged;
        private bool kscFromBuilding;       // this KSC pass started at a building interior camera
        private Transform kscFacT;
        private Vector3 kscFacPos;
        private Quaternion kscFacRot;
        private double kscFacTan;
        private bool tsCarry;
        private Vector3d tsOffB;
        private Vessel recovering;
        private PQS kscPqs;
        private double kscPqsOffAbove;
        private bool kscPqsLogged;       // one line per transition, like waitUnpack
        private int kscPqsHeld;

        /// <summary>
        /// Key naming this kind of transition and its target scene, for example "VesselSwitch
        /// FLIGHT" built from the two enum names.
        /// </summary>
        private string LoadKey
        {
            get { return kind.ToString() + " " + targetScene.ToString(); }
        }

        /// <summary>
        /// Extra log lines appear only when settings are loaded and debugLog is on. Before the
        /// first Settings.Load the message is dropped.
        /// </summary>
        private void Diag(string m)
        {
            if (S != null && S.debugLog)
                Log.Info(m);
        }

        /// <summary>
        /// Degrees from settings are converted to radians on every call, so the turn limiter always
        /// uses the current settings. With no settings loaded, both limits are set to zero.
        /// </summary>
        private Quaternion Turn(Quaternion target)
        {
            turn.MaxRate = S != null ? S.maxTurnRate * Math.PI / 180.0 : 0.0;
            turn.MaxAccel = S != null ? S.maxTurnAccel * Math.PI / 180.0 : 0.0;
            return turn.Step(target, Speed());
        }

        /// <summary>
        /// Sees every Unity log message from any source. This mod's own lines and
        /// UIMasterController lines are ignored, and repeated messages are only counted. Every
        /// other line stamps the real-time clock into the ring, so a busy log pushes back the point
        /// at which Settled reports quiet.
        /// </summary>
        private static void OnLog(string message, string stack, LogType type)
        {
            if (message != null &&
                (message.StartsWith("[Seamless]", StringComparison.Ordinal) || message.StartsWith("[UIMasterController]", StringComparison.Ordinal)))
                return;
            if (Repeating(message))
            {
                logRepeatsIgnored++;
                return;
            }
            foreignLogs[foreignLogNext] = Time.realtimeSinceStartup;
            foreignLogNext = (foreignLogNext + 1) % foreignLogs.Length;
        }

        /// <summary>
        /// Builds a key from the message's first line with every digit removed, capped at 160
        /// characters, and counts how often each key has been seen. The first three sightings
        /// return false and later ones return true. Once more than 4000 keys are stored the table
        /// is emptied, which restarts every count.
        /// </summary>
        private static bool Repeating(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;
            // Example: "Part 12 ready" and "Part 7 ready" both give the key "Part  ready", so they
            // share one count.
            var key = new StringBuilder(Math.Min(message.Length, 160));
            for (int i = 0; i < message.Length && key.Length < 160; i++)
            {
                char ch = message[i];
                if (ch == '\n' || ch == '\r')
                    break;
                if (!char.IsDigit(ch))
                    key.Append(ch);
            }
            string k = key.ToString();
            // Bounds memory when many distinct messages arrive; the cost is that a long-silenced
            // repeat may be logged again after the reset.
            if (logRepeats.Count > 4000)
                logRepeats.Clear();
            int seen;
            logRepeats.TryGetValue(k, out seen);
            logRepeats[k] = seen + 1;
            return seen >= RepeatLimit;
        }

        private static void ResetLogRepeats()
        {
            // Also zeroes the ignored-line counter, so the next attempt's measurements start
            // clean.
            logRepeats.Clear();
            logRepeatsIgnored = 0;
        }

        /// <summary>
        /// The slot at foreignLogNext is the oldest of the last N stamps. If it is older than
        /// settleQuietSeconds, fewer than N foreign lines arrived in that window. For example, with
        /// an 8-slot ring and a 2 s setting, eight lines logged within the last 1.5 s keep this
        /// false. The mask must also be hidden and at least 10 consecutive smooth frames recorded.
        /// </summary>
        private bool Settled()
        {
            float oldest = foreignLogs[foreignLogNext];
            return MaskHidden() && smooth >= 10 && Time.realtimeSinceStartup - oldest >= S.settleQuietSeconds;
        }

        /// <summary>
        /// A later copy is destroyed before it subscribes to anything, so every handler is
        /// registered once. Only the scene-load interception depends on Harmony: the events and the
        /// log listener are hooked even when it is absent or fails to install.
        /// </summary>
        private void Awake()
        {
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);
            GameEvents.onVesselSwitchingToUnloaded.Add(OnSwitchingToUnloaded);
            GameEvents.onLevelWasLoaded.Add(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            GameEvents.OnVesselRecoveryRequested.Add(OnRecoveryRequested);
            GameEvents.OnRevertToPrelaunchFlightState.Add(OnRevertToPrelaunch);
            GameEvents.OnRevertToLaunchFlightState.Add(OnRevertToLaunch);
            SceneManager.sceneLoaded += OnUnitySceneLoaded;
            Application.logMessageReceived += OnLog;

            // Harmony is detected by the assembly name among loaded assemblies. Without it,
            // HarmonyHook.Install is never attempted.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "0Harmony"))
            {
                Log.Info("Harmony not installed - loading-screen transitions off");
                return;
            }
            try
            {
                HarmonyHook.Install();
                Log.Info("loading-screen transitions ready");
            }
            catch (Exception e)
            {
                // A failed install is logged as a warning rather than thrown, so the component
                // stays alive with transitions off.
                Log.Warn("could not hook scene loading, transitions off: " + e.Message);
            }
        }

        /// <summary>
        /// A duplicate destroyed in Awake never subscribed, so it returns here. Unsubscribing from
        /// it would detach the live instance's handlers.
        /// </summary>
        private void OnDestroy()
        {
            if (instance != this)
                return;
            GameEvents.onVesselSwitchingToUnloaded.Remove(OnSwitchingToUnloaded);
            GameEvents.onLevelWasLoaded.Remove(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            GameEvents.OnVesselRecoveryRequested.Remove(OnRecoveryRequested);
            GameEvents.OnRevertToPrelaunchFlightState.Remove(OnRevertToPrelaunch);
            GameEvents.OnRevertToLaunchFlightState.Remove(OnRevertToLaunch);
            SceneManager.sceneLoaded -= OnUnitySceneLoaded;
            Application.logMessageReceived -= OnLog;
        }

        /// <summary>
        /// Runs on every scene request. The mask is restored first and suppressed again only when
        /// this mod's own load is under way with the overlay frozen beneath the UI.
        /// </summary>
        private void OnSceneLoadRequested(GameScenes scene)
        {
            RestoreMask();
            if (loadIssued && phase == Phase.Loading && overlay != null && overlay.FrozenUnderUi)
                SuppressMask();
            if (stockEndPending)
            {
                stockEndPending = false;
                Log.Info("next scene requested before KSP's loading screen ended");
            }
            // The target scene has already been loaded and is now being requested again. The
            // arrival flags and counters are cleared so the transition waits for the second load
            // instead of finishing on the first.
            if (phase == Phase.Loading && loadIssued && targetLoaded && scene == targetScene)
            {
                Log.Info("the " + scene.ToString() + " scene is being loaded again by the game or another mod - waiting for that load");
                targetLoaded = false;
                awaitReload = true;
                sceneArrived = false;
                sceneHudHidden = false;
                usableFrames = 0;
                settle = 0;
            }
        }

        /// <summary>
        /// Only a single-mode load counts, during Loading, after this mod's own load request, and
        /// only when the Unity build index equals the numeric value of the target GameScenes entry.
        /// Additive loads are ignored.
        /// </summary>
        private void OnUnitySceneLoaded(Scene s, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Additive || !loadIssued || phase != Phase.Loading || s.buildIndex != (int)targetScene)
                return;
            targetLoaded = true;
            // The reload that OnSceneLoadRequested began waiting for has now landed, so
            // OnLevelWasLoaded may mark arrival again.
            if (awaitReload)
            {
                awaitReload = false;
                Log.Info("the " + targetScene.ToString() + " scene was loaded again");
            }
        }

        /// <summary>
        /// TryStart only uses this target when the load request comes on the same frame as this
        /// event, so a stale target recorded earlier cannot start a switch.
        /// </summary>
        private void OnSwitchingToUnloaded(Vessel from, Vessel to)
        {
            switchTarget = to;
            switchFrame = Time.frameCount;
        }

        private void OnLevelWasLoaded(GameScenes scene)
        {
            // Arrival is not marked while a reload is pending, so the earlier of two loads of the
            // same scene cannot end the wait.
            if (loadIssued && scene == targetScene && !awaitReload)
                sceneArrived = true;
            // Marks the frame from which HideModHuds counts.
            if (phase != Phase.Idle)
                hudSceneFrame = Time.frameCount;
        }

        /// <summary>
        /// Fires onHideUI at frames 1, 5, 30, 120 and 300 after the scene arrives, so HUDs that
        /// appear late in the new scene are hidden as well. After frame 300, or once the UI is no
        /// longer held or the phase is Idle, hudSceneFrame goes back to -1, which switches this
        /// off.
        /// </summary>
        private void HideModHuds()
        {
            if (hudSceneFrame < 0)
                return;
            if (!uiHidden || phase == Phase.Idle)
            {
                hudSceneFrame = -1;
                return;
            }
            int elapsed = Time.frameCount - hudSceneFrame;
            if (elapsed == 1 || elapsed == 5 || elapsed == 30 || elapsed == 120 || elapsed == 300)
            {
                try
                {
                    GameEvents.onHideUI.Fire();
                }
                catch (Exception e)
                {
                    Log.Warn("hide HUDs: " + e.Message);
                }
            }
            if (elapsed > 300)
                hudSceneFrame = -1;
        }

        /// <summary>
        /// The return value means "let the stock load run". It is false only when TryStart took the
        /// load over, and true for a consumed bypass, no instance, or any exception thrown while
        /// starting.
        /// </summary>
        internal static bool AllowLoadScene(GameScenes scene)
        {
            if (bypass)
            {
                bypass = false;
                return true;
            }
            if (instance == null)
                return true;
            try
            {
                return !instance.TryStart(scene);
            }
            catch (Exception e)
            {
                Log.Warn("transition not started: " + e);
                return true;
            }
        }

        /// <summary>
        /// Returns true when this component has taken the load over. In Depart, Capture and
        /// PendingLoad it keeps returning true, so repeated requests are swallowed while a
        /// departure is still being set up. Any other non-Idle phase lets the request through. From
        /// Idle, the current and requested scenes choose the start routine.
        /// </summary>
        private bool TryStart(GameScenes scene)
        {
            if (phase == Phase.Depart || phase == Phase.Capture || phase == Phase.PendingLoad)
                return true;
            if (phase != Phase.Idle)
                return false;

            GameScenes from = HighLogic.LoadedScene;
            if (scene == GameScenes.FLIGHT && (from == GameScenes.SPACECENTER || from == GameScenes.TRACKSTATION))
            {
                // NEW_FROM_FILE is handled as a fresh launch; any other startup mode goes to the
                // resume path.
                if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                    return TryStartFromBase();
                return TryStartLaunchFromBase();
            }
            if (from == GameScenes.SPACECENTER && (scene == GameScenes.EDITOR || scene == GameScenes.TRACKSTATION))
                return TryStartFromKsc(scene);
            if (scene == GameScenes.MAINMENU &&
                (from == GameScenes.FLIGHT || from == GameScenes.SPACECENTER || from == GameScenes.TRACKSTATION || from == GameScenes.EDITOR))
                return TryStartQuit();
            if (from == GameScenes.EDITOR && scene == GameScenes.FLIGHT)
            {
                if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                    return TryStartEditorToVessel();
                return TryStartLaunch();
            }
            if (from == GameScenes.EDITOR && scene == GameScenes.TRACKSTATION)
                return TryStartEditorStatic(GameScenes.TRACKSTATION, Kind.EditorToTracking);
            if (from == GameScenes.EDITOR && scene == GameScenes.EDITOR)
                return TryStartEditorStatic(GameScenes.EDITOR, Kind.EditorSwitch);
            if (from == GameScenes.TRACKSTATION && scene == GameScenes.EDITOR)
                return TryStartTrackingToKsc(GameScenes.EDITOR);
            if (from == GameScenes.EDITOR && scene == GameScenes.SPACECENTER)
                return TryStartEditorExit();
            if (from == GameScenes.TRACKSTATION && scene == GameScenes.SPACECENTER)
                return TryStartTrackingToKsc(GameScenes.SPACECENTER);
            if (from == GameScenes.MAINMENU && scene == GameScenes.SPACECENTER)
                return TryStartSaveLoad();
            // Every remaining case below needs the flight scene as its origin.
            if (from != GameScenes.FLIGHT)
                return false;

            Vessel active = FlightGlobals.ActiveVessel;
            FlightCamera fc = FlightCamera.fetch;
            // A departure shot from flight needs the active vessel, its body, the flight camera
            // with its pivot, and the scaled camera. If any is missing, the stock load runs.
            if (active == null || active.mainBody == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null)
                return false;

            // Settings are loaded afresh on each attempt rather than kept from a previous one.
            S = Settings.Load();
            if (!S.enabled)
                return false;

            if (scene == GameScenes.SPACECENTER && S.spaceCenterTransition)
            {
                BeginBase(active, fc, GameScenes.SPACECENTER, "Kerbal Space Center");
                return true;
            }
            if (scene == GameScenes.TRACKSTATION && S.trackingStationTransition)
            {
                BeginBase(active, fc, GameScenes.TRACKSTATION, "Tracking Station");
                return true;
            }
            if (scene == GameScenes.EDITOR && S.editorTransition)
            {
                BeginFlightToEditor(active, fc);
                return true;
            }
            // A revert to launch counts only within 10 frames of revertLaunchFrame, and only if
            // BeginRevertToLaunch accepts it.
            if (scene == GameScenes.FLIGHT && S.vesselSwitchTransition && Time.frameCount - revertLaunchFrame < 10 && BeginRevertToLaunch(active, fc))
                return true;
            // The switch event must have fired on this very frame and point at a different vessel
            // with a known body. The target is cleared before starting, so it cannot be used
            // twice.
            if (scene == GameScenes.FLIGHT && S.vesselSwitchTransition && switchTarget != null && switchFrame == Time.frameCount
                && switchTarget != active && switchTarget.mainBody != null)
            {
                Vessel target = switchTarget;
                switchTarget = null;
                BeginSwitch(active, fc, target);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles only resumed flights (RESUME_SAVED_FILE or RESUME_SAVED_CACHE).
        /// FocusVesselAfterLoad indexes FlightGlobals.Vessels, and an index out of range cancels
        /// the transition. From the Space Center the flight camera is driven; from the Tracking
        /// Station a planetarium rig starts at the planetarium camera's position.
        /// </summary>
        private bool TryStartFromBase()
        {
            S = Settings.Load();
            bool fromKsc = HighLogic.LoadedScene == GameScenes.SPACECENTER;
            if (!S.enabled || !(fromKsc ? S.flyFromSpaceCenter : S.flyFromTrackingStation))
                return false;
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_FILE
                && FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE)
                return false;

            int index = FlightDriver.FocusVesselAfterLoad;
            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels == null || index < 0 || index >= vessels.Count)
                return false;
            Vessel target = vessels[index];
            if (target == null || target.mainBody == null || ScaledCamera.Instance == null)
                return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            if (fromKsc)
            {
                if (FlightCamera.fetch == null)
                    return false;
                PrepareTarget(target);
                Log.Info("Space Center -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation.ToString() + ")");
                BeginFromKscCamera(GameScenes.FLIGHT, Kind.VesselSwitch);
                return true;
            }

            PlanetariumCamera pc = PlanetariumCamera.fetch;
            if (pc == null)
                return false;
            PrepareTarget(target);
            var planetRig = new PlanetariumRig(S, pc);
            // Taken once and converted from scaled to local space. The anchor lambda returns this
            // fixed point, and the liveness check fails as soon as PlanetariumCamera.fetch is a
            // different camera.
            Vector3d start = ScaledSpace.ScaledToLocalSpace((Vector3d)pc.transform.position);
            Log.Info("Tracking Station -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation.ToString() + ")");
            BeginCommon(planetRig, () => start, () => PlanetariumCamera.fetch == pc,
                NearestBody(start, home), 10.0, false, GameScenes.FLIGHT, Kind.VesselSwitch);
            return true;
        }

        /// <summary>
        /// SpaceCenterCamera2 is disabled so it stops steering the flight camera while the rig
        /// drives it, and reenableOnFail keeps it for restoring. The start point is frozen at the
        /// camera's current position. The travel body falls back to the home body when there is no
        /// current main body.
        /// </summary>
        private void BeginFromKscCamera(GameScenes scene, Kind k)
        {
            FlightCamera fc = FlightCamera.fetch;
            SpaceCenterCamera2 scc = FindObjectOfType<SpaceCenterCamera2>();
            var kscCamRig = new CameraRig(S, fc) { HandBackOnLeave = false };
            Vector3d start = (Vector3d)fc.transform.position;
            if (scc != null)
            {
                scc.enabled = false;
                reenableOnFail = scc;
            }
            CelestialBody home = FlightGlobals.GetHomeBody();
            CelestialBody body = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody : home;
            BeginCommon(kscCamRig, () => start, () => FlightCamera.fetch == fc, body, 10.0, false, scene, k);
        }

        /// <summary>
        /// The editor branch frames the facility building through FacadePose and gives up if no
        /// shot is found. The tracking branch turns the planetarium camera toward the Space Center
        /// first, because TrackingStationOpening reads that heading and pitch to place the
        /// destination pose. Both branches set the title and detail text, then hand the flight
        /// camera to BeginFromKscCamera.
        /// </summary>
        private bool TryStartFromKsc(GameScenes scene)
        {
            Quaternion tsRot;
            double tsTan;
            S = Settings.Load();
            if (!S.enabled)
                return false;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || ScaledCamera.Instance == null)
                return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null)
                return false;

            switchVessel = null;
            framedBody = null;
            lowerThird = true;

            if (scene == GameScenes.EDITOR)
            {
                if (!S.editorTransition)
                    return false;
                EditorFacility facility = EditorDriver.editorFacility;
                Vector3d camPos = (Vector3d)fc.transform.position;
                FacadeShot shot;
                if (!FacadePose(facility, home, camPos, out shot))
                    return false;
                titleText = FacilityName(shot.Fac, facility == EditorFacility.SPH ? "Spaceplane Hangar" : "Vehicle Assembly Building");
                detailText = SafeDate();
                noRise = true;
                travelBody = home;
                // The shot is copied into locals so the lambdas below capture fixed values.
                // departTarget returns the end pose relative to whatever anchor it is given.
                Vector3d mid = shot.Mid;
                Vector3d look = shot.Look;
                Vector3d end = shot.End;
                Quaternion endRot = shot.Rot;
                double tan0 = shot.Tan;
                travelCenter = () => mid;
                travelSubject = () => look;
                departTarget = anchor => new CamPose(end - anchor, endRot, tan0);
                Log.Info(string.Format(CultureInfo.InvariantCulture, "Space Center -> {0} ({1}; {2:F0} m from the camera)",
                    titleText, shot.Describe, (end - camPos).magnitude));
                BeginFromKscCamera(GameScenes.EDITOR, Kind.Editor);
                return true;
            }

            if (!S.trackingFromSpaceCenter)
                return false;
            PlanetariumCamera pc = PlanetariumCamera.fetch;
            if (pc == null)
                return false;
            // Must run before TrackingStationOpening, which reads the heading and pitch set here.
            AimTrackingOpening(pc, KscSite(home) - home.position, "the Space Center");
            Vector3d tsCam = TrackingStationOpening(pc, home, out tsRot, out tsTan);
            titleText = "Tracking Station";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            noRise = false;
            travelBody = home;
            travelCenter = null;
            travelSubject = () => home.position;
            departTarget = anchor => new CamPose(tsCam - anchor, tsRot, tsTan);
            Log.Info("Space Center -> Tracking Station");
            BeginFromKscCamera(GameScenes.TRACKSTATION, Kind.KscToTracking);
            return true;
        }

        /// <summary>
        /// Converts a direction from the body's centre into planetarium heading and pitch. Pitch is
        /// asin of the vertical component. Heading is atan2(-x, -z) in degrees minus
        /// Planetarium.InverseRotAngle, stored in radians. Example: a unit direction (0, 0, -1)
        /// gives atan2(0, 1) = 0, so heading is just -InverseRotAngle, with pitch 0. Vectors under
        /// 1 m long are ignored, and any error is logged, leaving the camera as it was.
        /// </summary>
        private static void AimTrackingOpening(PlanetariumCamera pc, Vector3d side, string what)
        {
            try
            {
                if (side.sqrMagnitude < 1.0)
                    return;
                Vector3d dir = side.normalized;
                double pitch = Math.Asin(Clamp(dir.y, -1.0, 1.0));
                double heading = Math.Atan2(-dir.x, -dir.z) * 180.0 / Math.PI - Planetarium.InverseRotAngle;
                float oldHdg = pc.camHdg;
                float oldPitch = pc.camPitch;
                pc.camHdg = (float)(heading * Math.PI / 180.0);
                // Pitch is clamped to the camera's own limits, so a site near a pole may be framed
                // at a shallower angle than the raw value.
                pc.camPitch = Mathf.Clamp((float)pitch, pc.minPitch, pc.maxPitch);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "the Tracking Station opens over {0}: heading {1:F0} -> {2:F0} deg, pitch {3:F0} -> {4:F0} deg",
                    what, oldHdg * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg, oldPitch * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg));
            }
            catch (Exception e)
            {
                Log.Warn("aiming the Tracking Station: " + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds where the planetarium camera will sit in local space. The distance is clamped
        /// to at least twice the body radius in scaled units and to the camera's own range. Adding
        /// InverseRotAngle back in the yaw undoes the subtraction made in AimTrackingOpening. The
        /// scaled distance is multiplied by ScaleFactor to return to local units.
        /// </summary>
        private static Vector3d TrackingStationOpening(PlanetariumCamera pc, CelestialBody home, out Quaternion rot, out double tanV)
        {
            float inv = ScaledSpace.InverseScaleFactor;
            float minDist = (float)home.Radius * inv * 2f;
            float dist = Mathf.Clamp(pc.Distance, Mathf.Max(pc.minDistance, minDist), pc.maxDistance);
            Quaternion yaw = Quaternion.AngleAxis(pc.camHdg * Mathf.Rad2Deg + (float)Planetarium.InverseRotAngle, Vector3.up);
            rot = yaw * Quaternion.AngleAxis(pc.camPitch * Mathf.Rad2Deg, Vector3.right);
            Camera cam = pc.GetComponent<Camera>();
            // Without a Camera component a 60° field is assumed, giving tanV = tan(30°) ≈ 0.577.
            float fov = cam != null ? cam.fieldOfView : 60f;
            tanV = Math.Tan(fov * 0.5 * Math.PI / 180.0);
            return home.position + (Vector3d)(rot * Vector3.back) * ((double)dist * (double)ScaledSpace.ScaleFactor);
        }

        /// <summary>
        /// Only NEW_FROM_FILE starts count as launches. The departure is static: a NullDriver with
        /// a zero anchor that is always alive, so no departure camera is moved. A failure reading
        /// the editor's ship is swallowed, and a missing or empty name falls back to "New vessel".
        /// </summary>
        private bool TryStartLaunch()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition)
                return false;
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            string shipName = null;
            try
            {
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                    shipName = EditorLogic.fetch.ship.shipName;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(shipName))
                shipName = "New vessel";

            launchFacility = EditorDriver.editorFacility;
            titleText = shipName;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            launchCarry = false;
            doorLook = PlanDoorLook(launchFacility);
            Log.Info("launching " + shipName + " from " + launchFacility.ToString() + " to " + FlightDriver.LaunchSiteName);
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10.0, false, GameScenes.FLIGHT, Kind.Launch);
            return true;
        }
    }
}
