/*
 * Decides, for each scene change the game requests, whether a camera transition takes it over, and
 * watches the game's log and scene events while one runs. AllowLoadScene routes each request to
 * TryStart, which matches the current and requested scenes in a fixed order and hands off to a
 * Begin or TryStart method. That method sets the shared fields (titles, travel body, pose
 * functions) and starts the run, and a true result holds the stock load back. Scene-load callbacks
 * then set targetLoaded and sceneArrived, and a repeated load of the same target resets them so
 * arrival waits for the newer load. Foreign log lines are time-stamped in a ring so Settled can
 * require a quiet spell first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Seamless
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed partial class Transitions : MonoBehaviour
    {
        private const string LockId = "SeamlessTransition";
        private static Transitions instance;
        /// <summary>
        /// One-shot pass: the next AllowLoadScene call clears it and lets that load through
        /// untouched.
        /// </summary>
        private static bool bypass;

        private Settings S;
        /// <summary>
        /// Idle means no transition. Every other phase makes Busy true, and TryStart then lets a
        /// request through, or absorbs it, without starting a new run.
        /// </summary>
        private Phase phase = Phase.Idle;
        private Kind kind;
        private GameScenes targetScene;
        private double t;
        private bool loadIssued;
        private bool sceneArrived;
        private bool uiHidden;
        private bool targetLoaded;
        private bool awaitReload;
        private int settle;
        private Vessel switchTarget;

        private OrbitLines sceneOrbits;
        private CameraRig kscRig;
        private SpaceCenterCamera2 kscScc;
        private Transform kscCt;
        private double kscHomeTan;
        private double kscSx;
        private Vector3d kscOffB;
        private Quaternion kscRotB;
        private double kscTan;
        private static double kscLon;
        private float clickAt, loadAt;
        private bool measuring;
        private bool stockEndPending;
        private int usableFrames;
        private int smoothFrames;
        private int stallFrames;
        private float maxStall;
        private bool waitUnpack, unpackLogged;
        private bool retakeRequested;
        private int retakes;
        private bool preloaded, cardSkipped, holdCut;
        private bool inSceneSwitch;
        private bool directFlight;
        private bool directArrive;
        private CamPose directEnd;
        private double directSwitchDist;
        private double directDirDist;
        private double directU0;
        private double lastU;
        private int probeLeft, probeFrame;
        private bool probeStarted, probeHasPrev;
        private Quaternion probePrevRot;
        private static bool probeHooked;
        private int frameN;
        private string frameAnchor;
        private bool frameHasPrev;
        private Vector3 framePrevPx;
        private Vector3d framePrevCam;
        private Quaternion framePrevRot;

        private CelestialBody scaledFixBody;
        private Vector3d scaledFixRel;
        private bool scaledFixOn;
        private static bool scaledFixHooked;
        private static bool scaledFixBroken;
        private int scaledFixApartRun;
        private bool departApplied;
        private Vessel inSceneTarget;

        private VesselRanges preloadRanges;
        private bool preloadTried;
        private const double preloadLeadSeconds = 0.4;
        private static bool stockSwitch;

        private float cardEndAt;

        private static Camera maskCam;
        private static int maskCull;
        private static CameraClearFlags maskClear;
        private static bool maskSuppressed;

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
        private double turnSeconds, travelSeconds, safeRadius;
        private Vessel switchVessel;
        private double switchVesselSize;
        private OverlayFrame cardAtFreeze;
        private CelestialBody framedBody;
        private Vector3d lastCam;
        private Quaternion lastRot;
        private const double TurnSettleMax = 1.0;
        private double lastTanV;
        private Overlay overlay;
        private Overlay carriedOverlay;
        private bool qsHold, qsHoldGaveUp;
        private bool lowerThird;
        private Vector2 frozenPlanet;
        private float frozenPlanetRadius;
        private bool frozenPlanetOnScreen;
        private string titleText, detailText;
        private Guid targetId;
        private Vessel arriveVessel;
        private Func<Vector3d, CamPose> estPose;
        private double arriveSize, retDur;
        private CamPose retFrom;
        private Paths.Plan arrivePlan, kscPlan;
        /// <summary>
        /// Index of the next foreignLogs slot to overwrite, which is also the slot holding the
        /// oldest stored time stamp.
        /// </summary>
        private static int foreignLogNext;
        /// <summary>
        /// Count of foreign lines dropped as repeats since the last ResetLogRepeats.
        /// </summary>
        private static int logRepeatsIgnored;
        // Most identical recurring lines a transition log keeps; every one after a
        // line's third occurrence is counted, not written.
        private const int RepeatLimit = 3;
        private double skyWeight;
        private bool pausedByUs;
        private bool sceneHudHidden;
        private bool carryValid;
        private bool carryAerial;
        private CelestialBody carryBody;
        private Vector3d carryOff;
        private Quaternion carryRot;
        private Vector3 carryRay;
        private double carryTanV;
        private bool doorLook;
        private Transform doorCam;
        private Vector3 doorFromPos;
        private Vector3 doorToPos;
        private double doorFromTan;
        private double doorToTan;
        private bool launchCarry;
        private Vector3 launchRelPos;
        private Quaternion launchRelRot;
        private double launchTan;
        private Quaternion doorFromRot;
        private Quaternion doorToRot;
        private Behaviour[] doorCamDrivers;
        private bool baseCarry;
        private Vector3d baseCarryRel;
        private Quaternion baseCarryRot;
        private double baseCarryTan;
        private bool pullBack;
        private double pullFrom;
        private double pullTo;
        private const double PullSeconds = 3.0;
        private static string gameLoadName;
        private bool facadeBoxValid;
        private Vector3d facadeBoxCentre;
        private Vector3 facadeBoxExtents;
        private Quaternion facadeBoxRot;
        private EditorFacility exitFacility;
        private const float AudioFadeOutSeconds = 0.3f;
        private const float AudioFadeInSeconds = 1f;
        private bool audioHeld;
        private double[] flightLam;
        private double flightUMid;
        private double flightRamp;
        private double flightPeak;
        private double flightLen;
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
        private bool sccSyncFailed;
        private bool musicWasPlaying;
        private bool musicLogged;
        private bool kscFromBuilding;
        private Transform kscFacT;
        private Vector3 kscFacPos;
        private Quaternion kscFacRot;
        private double kscFacTan;
        private bool tsCarry;
        private Vector3d tsOffB;
        private PQS kscPqs;
        private double kscPqsOffAbove;
        private bool kscPqsLogged;
        private int kscPqsHeld;
        private PQS detailPqs;
        private Transform detailPrevTarget;
        private GameObject detailProxy;
        private int canvasScanFrame;
        private Vessel recovering;

        /// <summary>
        /// True only while a transition runs and has the interface hidden.
        /// </summary>
        internal static bool HoldingHud { get { return instance != null && instance.phase != Phase.Idle && instance.uiHidden; } }
        internal static bool Busy { get { return instance != null && instance.phase != Phase.Idle; } }

        /// <summary>
        /// Names the run by kind and target: Kind.Launch with FLIGHT gives "Launch FLIGHT".
        /// </summary>
        private string LoadKey { get { return kind + " " + targetScene; } }
        private void Diag(string m) { if (S != null && S.debugLog) Log.Info(m); }
        /// <summary>
        /// Steps the rate- and acceleration-limited turn toward the target by the current Speed().
        /// </summary>
        private Quaternion Turn(Quaternion target)
        {
            // Settings hold degrees and the stepper takes radians, so 90 deg/s becomes about 1.571
            // rad/s. Without settings both limits are zero.
            turn.MaxRate = S != null ? S.maxTurnRate * Math.PI / 180.0 : 0;
            turn.MaxAccel = S != null ? S.maxTurnAccel * Math.PI / 180.0 : 0;
            return turn.Step(target, Speed());
        }

        /// <summary>
        /// Stamps each log line from other code into the foreignLogs ring, overwriting the oldest.
        /// A line already seen more than RepeatLimit times is only counted, so one looping error
        /// cannot keep the ring fresh and hold Settled false forever.
        /// </summary>
        private static void OnLog(string message, string stack, LogType type)
        {
            // Our own lines are never evidence of foreign output.
            if (message != null && (message.StartsWith("[Seamless]", StringComparison.Ordinal) || message.StartsWith("[UIMasterController]", StringComparison.Ordinal)))
                return;
            // A null message reaches Repeating, returns false there, and is still stamped.
            if (Repeating(message)) { logRepeatsIgnored++; return; }
            foreignLogs[foreignLogNext] = Time.realtimeSinceStartup;
            foreignLogNext = (foreignLogNext + 1) % foreignLogs.Length;
        }

        // True once a line recurs too often to count again. Digits fold out first:
        // timestamps and counters differ on every occurrence.
        private static bool Repeating(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;
            // The key holds at most 160 characters of the first line with digits dropped. "Error
            // 12 in part 7" and "Error 13 in part 9" both fold to "Error  in part ".
            var key = new StringBuilder(Math.Min(message.Length, 160));
            for (int i = 0; i < message.Length && key.Length < 160; i++)
            {
                char ch = message[i];
                if (ch == '\r' || ch == '\n') break;   // the first line names the error
                if (!char.IsDigit(ch)) key.Append(ch);
            }
            string stamp = key.ToString();
            // Clearing restarts every count, so after a reset each line may be written up to three
            // more times.
            if (logRepeats.Count > 4000) logRepeats.Clear();   // a defence, not a budget
            int seen;
            logRepeats.TryGetValue(stamp, out seen);
            logRepeats[stamp] = seen + 1;
            // seen is the count before this occurrence. The first to third occurrences return
            // false, and the fourth and later return true.
            return seen >= RepeatLimit;
        }

        private static void ResetLogRepeats()
        {
            logRepeats.Clear();
            logRepeatsIgnored = 0;
        }

        private bool Settled()
        {
            // foreignLogs[foreignLogNext] is the oldest stored stamp. The quiet test passes only
            // when fewer foreign lines than the ring holds arrived within settleQuietSeconds. It
            // also needs the mask hidden and smoothFrames at 10 or more.
            float f = foreignLogs[foreignLogNext];
            return MaskHidden() && smoothFrames >= 10 && Time.realtimeSinceStartup - f >= S.settleQuietSeconds;
        }

        private void Awake()
        {
            // A second copy destroys itself so that only one instance holds the events.
            // DontDestroyOnLoad keeps this one alive across every scene change.
            if (instance != null) { Destroy(gameObject); return; }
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
            // Harmony is detected by assembly name. Without it, the event handlers above stay
            // registered but no hook is installed.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "0Harmony"))
            {
                Log.Info("Harmony not installed - loading-screen transitions off");
                return;
            }
            // A failed install is logged and leaves the add-on running without the hook.
            try { HarmonyHook.Install(); Log.Info("loading-screen transitions ready"); }
            catch (Exception e) { Log.Warn("could not hook scene loading, transitions off: " + e.Message); }
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake never subscribed, so only the live instance
            // unsubscribes.
            if (instance != this) return;
            GameEvents.onVesselSwitchingToUnloaded.Remove(OnSwitchingToUnloaded);
            GameEvents.onLevelWasLoaded.Remove(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            GameEvents.OnVesselRecoveryRequested.Remove(OnRecoveryRequested);
            GameEvents.OnRevertToPrelaunchFlightState.Remove(OnRevertToPrelaunch);
            GameEvents.OnRevertToLaunchFlightState.Remove(OnRevertToLaunch);
            SceneManager.sceneLoaded -= OnUnitySceneLoaded;
            Application.logMessageReceived -= OnLog;
            // Held audio is put back to the game's master volume setting instead of staying at its
            // held level.
            if (audioHeld) AudioListener.volume = GameSettings.MASTER_VOLUME;
        }

        // A repeated load of the target scene is waited out.
        private void OnSceneLoadRequested(GameScenes scene)
        {
            // The mask is restored on every request. It is suppressed again only when this run's
            // load is under way behind an overlay frozen under the interface.
            RestoreMask();
            if (loadIssued && phase == Phase.Loading && overlay != null && overlay.FrozenUnderUi)
                SuppressMask();
            if (stockEndPending) { stockEndPending = false; Log.Info("next scene requested before KSP's loading screen ended"); }
            // All arrival flags are reset so the run waits for the newer load instead of finishing
            // on the first one. OnUnitySceneLoaded later sets targetLoaded and clears awaitReload.
            if (phase == Phase.Loading && loadIssued && targetLoaded && scene == targetScene)
            {
                Log.Info("the " + scene + " scene is being loaded again by the game or another mod - waiting for that load");
                targetLoaded = false;
                awaitReload = true;
                sceneArrived = false;
                sceneHudHidden = false;
                usableFrames = 0;
                settle = 0;
            }
        }

        private void OnUnitySceneLoaded(Scene s, LoadSceneMode mode)
        {
            // Only a single-mode load of the target during this run's Loading phase counts. The
            // build index is compared with the GameScenes value cast to int.
            if (mode == LoadSceneMode.Additive || !loadIssued || phase != Phase.Loading || s.buildIndex != (int)targetScene)
                return;
            targetLoaded = true;
            if (awaitReload) { awaitReload = false; Log.Info("the " + targetScene + " scene was loaded again"); }
        }

        private void OnSwitchingToUnloaded(Vessel from, Vessel to)
        {
            switchTarget = to;
            // TryStart accepts the switch only within this same frame, so a target recorded by an
            // earlier, unrelated switch is ignored.
            switchFrame = Time.frameCount;
        }

        private void OnLevelWasLoaded(GameScenes scene)
        {
            // While a repeated load is awaited, the earlier load's level event does not count as
            // arrival.
            if (loadIssued && scene == targetScene && !awaitReload)
                sceneArrived = true;
            canvasScanFrame = 0;
            if (phase != Phase.Idle)
                hudSceneFrame = Time.frameCount;
        }

        // Other mods' HUDs appear at their own pace after a scene loads: the hide
        // request is repeated a few times while ours is held.
        private void HideModHuds()
        {
            if (hudSceneFrame < 0) return;
            // -1 stops the schedule. It also stops as soon as the interface is no longer held or
            // the run has ended.
            if (!uiHidden || phase == Phase.Idle) { hudSceneFrame = -1; return; }
            int age = Time.frameCount - hudSceneFrame;
            // Ages are counted in frames after the level event: five repeats spread over the first
            // 300 frames, after which the schedule ends.
            if (age == 1 || age == 5 || age == 30 || age == 120 || age == 300)
            {
                try { GameEvents.onHideUI.Fire(); }
                catch (Exception e) { Log.Warn("hide HUDs: " + e.Message); }
            }
            if (age > 300) hudSceneFrame = -1;
        }

        internal static bool AllowLoadScene(GameScenes scene)
        {
            if (bypass) { bypass = false; return true; }
            if (instance == null) return true;
            // TryStart returns true when a transition takes over the request, so the load is
            // refused. Any exception lets the stock load run.
            try { return !instance.TryStart(scene); }
            catch (Exception e) { Log.Warn("transition not started: " + e); return true; }
        }

        /// <summary>
        /// Returns true when a transition takes over the load, and false leaves it to the game.
        /// Checks run in order, so earlier ones win: absorbed requests, game loads, base scenes,
        /// menu exits, editor routes, save loads, then flight.
        /// </summary>
        private bool TryStart(GameScenes scene)
        {
            // While the camera is flying, the load requests belong to the running transition.
            if ((phase == Phase.Depart || phase == Phase.Capture || phase == Phase.PendingLoad))
                return true;
            // In ArriveKsc with qsHold set, the loading-buffer request is absorbed, and other
            // requests may be joined by TryJoinQuickStart.
            if (phase == Phase.ArriveKsc && qsHold && scene == GameScenes.LOADINGBUFFER) return true;
            if (phase == Phase.ArriveKsc && qsHold && TryJoinQuickStart(scene)) return true;
            // Any other running phase lets the request through unchanged.
            if (phase != Phase.Idle) return false;
            // Within 600 frames of gameLoadFrame, a load into the space centre or flight that is
            // not from the main menu is tried as a game-load transition. The stamp is pushed far
            // back first, so the window is used at most once.
            if (Time.frameCount - gameLoadFrame < 600
                && HighLogic.LoadedScene != GameScenes.MAINMENU
                && (scene == GameScenes.SPACECENTER || scene == GameScenes.FLIGHT))
            {
                gameLoadFrame = -100000;
                if (TryStartGameLoad(scene)) return true;
            }
            // && binds tighter than ||, so this reads as flight requested from either the space
            // centre or the tracking station.
            if (scene == GameScenes.FLIGHT && HighLogic.LoadedScene == GameScenes.SPACECENTER
                || scene == GameScenes.FLIGHT && HighLogic.LoadedScene == GameScenes.TRACKSTATION)
            {
                // A resumed vessel departs from the base camera, and a NEW_FROM_FILE start is a
                // launch from the base.
                if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                    return TryStartFromBase();
                return TryStartLaunchFromBase();
            }
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER
                && (scene == GameScenes.EDITOR || scene == GameScenes.TRACKSTATION))
                return TryStartFromKsc(scene);

            // Back to the main menu.
            if (scene == GameScenes.MAINMENU && (HighLogic.LoadedScene == GameScenes.FLIGHT
                || HighLogic.LoadedScene == GameScenes.SPACECENTER
                || HighLogic.LoadedScene == GameScenes.TRACKSTATION
                || HighLogic.LoadedScene == GameScenes.EDITOR))
                return TryStartQuit();

            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.FLIGHT)
            {
                if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                    return TryStartEditorToVessel();
                return TryStartLaunch();
            }

            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.TRACKSTATION)
                return TryStartEditorStatic(GameScenes.TRACKSTATION, Kind.EditorToTracking);
            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.EDITOR)
                return TryStartEditorStatic(GameScenes.EDITOR, Kind.EditorSwitch);
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION && scene == GameScenes.EDITOR)
                return TryStartTrackingToKsc(GameScenes.EDITOR);
            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.SPACECENTER)
                return TryStartEditorExit();
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION && scene == GameScenes.SPACECENTER)
                return TryStartTrackingToKsc(GameScenes.SPACECENTER);

            // A save loaded from the main menu.
            if (HighLogic.LoadedScene == GameScenes.MAINMENU && scene == GameScenes.SPACECENTER)
                return TryStartSaveLoad();

            // From here on, only requests made from flight are handled. They also need an active
            // vessel with its body, a flight camera with a pivot, and a scaled-space camera.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) return false;
            Vessel from = FlightGlobals.ActiveVessel;
            FlightCamera fc = FlightCamera.fetch;
            if (from == null || from.mainBody == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null)
                return false;
            // Settings are reread on every request, so edits take effect on the next scene change.
            S = Settings.Load();
            if (!S.enabled) return false;

            if (scene == GameScenes.SPACECENTER && S.spaceCenterTransition)
                { BeginBase(from, fc, GameScenes.SPACECENTER, "Kerbal Space Center"); return true; }
            if (scene == GameScenes.TRACKSTATION && S.trackingStationTransition)
                { BeginBase(from, fc, GameScenes.TRACKSTATION, "Tracking Station"); return true; }
            if (scene == GameScenes.EDITOR && S.editorTransition)
                { BeginFlightToEditor(from, fc); return true; }
            // A revert counts only when revertLaunchFrame lies within the last 10 frames. If
            // BeginRevertToLaunch declines, the switch test below still runs.
            if (scene == GameScenes.FLIGHT && S.vesselSwitchTransition
                && Time.frameCount - revertLaunchFrame < 10
                && BeginRevertToLaunch(from, fc))
                return true;
            // The switch target is consumed here, so it cannot start a second transition.
            if (scene == GameScenes.FLIGHT && S.vesselSwitchTransition && switchTarget != null
                && switchFrame == Time.frameCount && switchTarget != from && switchTarget.mainBody != null)
                { Vessel t = switchTarget; switchTarget = null; BeginSwitch(from, fc, t); return true; }
            return false;
        }

        /// <summary>
        /// Flies from the space centre's or tracking station's camera toward the vessel the resumed
        /// save will focus. Returning false leaves the stock load in place.
        /// </summary>
        private bool TryStartFromBase()
        {
            // One settings read decides the source scene and the gate.
            S = Settings.Load();
            bool fromCenter = HighLogic.LoadedScene == GameScenes.SPACECENTER;
            // Each source scene has its own gate: flyFromSpaceCenter or flyFromTrackingStation.
            if (!S.enabled || !(fromCenter ? S.flyFromSpaceCenter : S.flyFromTrackingStation))
                return false;
            // Only resumed saves carry a focus index to fly to.
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_FILE
                && FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE)
                return false;
            int focus = FlightDriver.FocusVesselAfterLoad;
            List<Vessel> vessels = FlightGlobals.Vessels;
            // A FocusVesselAfterLoad that is negative or past the end of the vessel list declines
            // the transition.
            if (vessels == null || focus < 0 || focus >= vessels.Count) return false;
            Vessel target = vessels[focus];
            if (target == null || target.mainBody == null || ScaledCamera.Instance == null)
                return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            if (fromCenter)
            {
                if (FlightCamera.fetch == null) return false;
                PrepareTarget(target);
                Log.Info("Space Center -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
                BeginFromKscCamera(GameScenes.FLIGHT, Kind.VesselSwitch);
            }
            else
            {
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                if (pc == null) return false;
                PrepareTarget(target);
                PlanetariumRig rig = new PlanetariumRig(S, pc);
                // The anchor is the planetarium camera's position, converted from scaled to local
                // space once at the start. The alive check holds while PlanetariumCamera.fetch is
                // still this same camera.
                Vector3d anchor = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
                Log.Info("Tracking Station -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
                BeginCommon(rig, () => anchor, () => PlanetariumCamera.fetch == pc,
                    NearestBody(anchor, home), 10.0, false, GameScenes.FLIGHT, Kind.VesselSwitch);
            }
            return true;
        }

        // Departure from the base's FlightCamera; the SpaceCenterCamera2 is
        // disabled while the rig drives it and re-enabled if the transition fails.
        private void BeginFromKscCamera(GameScenes scene, Kind k)
        {
            FlightCamera fc = FlightCamera.fetch;
            SpaceCenterCamera2 scc = UnityEngine.Object.FindObjectOfType<SpaceCenterCamera2>();
            CameraRig rig = new CameraRig(S, fc) { HandBackOnLeave = false };
            // The anchor is captured once, so later moves of the camera do not shift it.
            Vector3d anchor = fc.transform.position;
            if (scc != null) { scc.enabled = false; reenableOnFail = scc; }
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Falls back to the home body when no current main body is set.
            CelestialBody center = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody : home;
            BeginCommon(rig, () => anchor,
                () => FlightCamera.fetch == fc, center,
                10.0, false, scene, k);
        }

        /// <summary>
        /// From the space centre, either flies the camera to a façade shot of the editor's facility
        /// or swings to the Tracking Station's opening view over the home body.
        /// </summary>
        private bool TryStartFromKsc(GameScenes scene)
        {
            S = Settings.Load();
            if (!S.enabled) return false;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || ScaledCamera.Instance == null) return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return false;
            // Clears vessel and body framing left from any earlier run.
            switchVessel = null;
            framedBody = null;
            lowerThird = true;

            if (scene == GameScenes.EDITOR)
            {
                if (!S.editorTransition) return false;
                EditorFacility fac = EditorDriver.editorFacility;
                Vector3d cam = fc.transform.position;
                FacadeShot shot;
                // Without a façade shot for the facility there is no transition, and the stock
                // load runs.
                if (!FacadePose(fac, home, cam, out shot)) return false;
                titleText = FacilityName(shot.Fac, fac == EditorFacility.SPH
                    ? "Spaceplane Hangar" : "Vehicle Assembly Building");
                detailText = SafeDate();
                noRise = true;
                travelBody = home;
                // The shot's values are copied into locals that the lambdas capture, so the travel
                // centre, subject and end pose stay fixed for the run.
                Vector3d mid = shot.Mid, look = shot.Look, end = shot.End;
                Quaternion endRot = shot.Rot;
                double tan0 = shot.Tan;
                travelCenter = () => mid;
                travelSubject = () => look;
                // Turns the fixed end point into an offset from whatever anchor it is given. With
                // the end 300 m north of the anchor, the pose offset is 300 m north.
                departTarget = anchor => new CamPose(end - anchor, endRot, tan0);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Space Center -> {0} ({1}; {2:F0} m from the camera)",
                    titleText, shot.Describe, (end - cam).magnitude));
                BeginFromKscCamera(GameScenes.EDITOR, Kind.Editor);
                return true;
            }

            if (!S.trackingFromSpaceCenter) return false;
            PlanetariumCamera pc = PlanetariumCamera.fetch;
            if (pc == null) return false;
            // Aiming must come first, because TrackingStationOpening reads the heading and pitch
            // set here. The opening then faces the space centre's side of the home body.
            AimTrackingOpening(pc, KscSite(home) - home.position, "the Space Center");
            Quaternion tsRot;
            double tsTan;
            Vector3d tsCam = TrackingStationOpening(pc, home, out tsRot, out tsTan);
            titleText = "Tracking Station";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            noRise = false;
            travelBody = home;
            travelCenter = null;
            // With no travel centre, the home body's live position is the subject.
            travelSubject = () => home.position;
            departTarget = anchor => new CamPose(tsCam - anchor, tsRot, tsTan);
            Log.Info("Space Center -> Tracking Station");
            BeginFromKscCamera(GameScenes.TRACKSTATION, Kind.KscToTracking);
            return true;
        }

        // Turns the PlanetariumCamera's heading and pitch to face the given side,
        // pitch clamped to the camera's own limits.
        private static void AimTrackingOpening(PlanetariumCamera pc, Vector3d side, string what)
        {
            try
            {
                // Below one unit of length the direction is too short to normalise, and the camera
                // is left as it was.
                if (side.sqrMagnitude < 1.0) return;
                Vector3d s = side.normalized;
                // Pitch is the arcsine of the upward component, clamped to [-1, 1] against
                // rounding. A direction straight up gives 90 degrees before the camera's own
                // clamp.
                double pitch = Math.Asin(Clamp(s.y, -1, 1));
                // Heading comes from the horizontal components in degrees, with
                // Planetarium.InverseRotAngle taken off. A direction along -z gives 0 minus that
                // angle, and TrackingStationOpening adds the angle back.
                double hdg = Math.Atan2(-s.x, -s.z) * 180.0 / Math.PI - Planetarium.InverseRotAngle;
                float h0 = pc.camHdg, p0 = pc.camPitch;
                pc.camHdg = (float)(hdg * Math.PI / 180.0);
                pc.camPitch = Mathf.Clamp((float)pitch, pc.minPitch, pc.maxPitch);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "the Tracking Station opens over {0}: heading {1:F0} -> {2:F0} deg, pitch {3:F0} -> {4:F0} deg",
                    what, h0 * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg, p0 * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg));
            }
            catch (Exception e) { Log.Warn("aiming the Tracking Station: " + e.Message); }
        }

        // The Tracking Station's opening pose: its heading and pitch, at its own
        // distance clamped to its zoom range and no closer than the body's diameter.
        private static Vector3d TrackingStationOpening(PlanetariumCamera pc, CelestialBody home, out Quaternion rot, out double tanV)
        {
            float inv = ScaledSpace.InverseScaleFactor;
            // The body's diameter in scaled units is the nearest allowed distance unless
            // minDistance is larger. A camera closer than one diameter is moved out to it, and one
            // beyond maxDistance is pulled in.
            float bodyScaled = (float)home.Radius * inv * 2f;
            float tsDist = Mathf.Clamp(pc.Distance, Mathf.Max(pc.minDistance, bodyScaled), pc.maxDistance);
            // The heading plus InverseRotAngle undoes the subtraction made in AimTrackingOpening.
            // Pitch then turns about the local right axis.
            Quaternion g = Quaternion.AngleAxis(pc.camHdg * Mathf.Rad2Deg + (float)Planetarium.InverseRotAngle, Vector3.up)
                         * Quaternion.AngleAxis(pc.camPitch * Mathf.Rad2Deg, Vector3.right);
            rot = g;
            var pcCam = pc.GetComponent<Camera>();
            // Without a Camera component a 60 degree field of view is assumed. tanV is the tangent
            // of half the view, about 0.577 for 60 degrees.
            float fov = pcCam != null ? pcCam.fieldOfView : 60f;
            tanV = Math.Tan(fov * 0.5 * Math.PI / 180.0);
            // The camera sits behind its rotation, tsDist scaled units from the body, turned into
            // world units by ScaleFactor.
            return home.position + (Vector3d)(g * Vector3.back) * ((double)tsDist * ScaledSpace.ScaleFactor);
        }

        /// <summary>
        /// Starts a launch transition from the editor, only for a fresh NEW_FROM_FILE start.
        /// </summary>
        private bool TryStartLaunch()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition) return false;
            // A resumed flight is a state load, not a launch.
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                return false;
            CelestialBody home = FlightGlobals.GetHomeBody();

            // A failure reading the ship name is ignored, and an empty or missing name becomes
            // "New vessel".
            string name = null;
            try { if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null) name = EditorLogic.fetch.ship.shipName; }
            catch { }
            if (string.IsNullOrEmpty(name)) name = "New vessel";
            launchFacility = EditorDriver.editorFacility;
            titleText = name;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            launchCarry = false;
            baseCarry = false;
            // Carries from earlier runs are cleared, and doorLook holds PlanDoorLook's result for
            // this facility.
            doorLook = PlanDoorLook(launchFacility);
            Log.Info("launching " + name + " from " + launchFacility + " to " + FlightDriver.LaunchSiteName);
            // A launch has no camera to fly out of, so it uses a NullDriver, a zero anchor and an
            // alive check that is always true.
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10.0, false,
                GameScenes.FLIGHT, Kind.Launch);
            return true;
        }
    }
}
