/*
 * Turns KSP scene loads into camera transitions. The game still loads the same scene it asked for,
 * and this class only animates the seconds around that load. A load request reaches
 * AllowLoadScene, and TryStart picks one of several starters by source and destination scene. Each
 * starter fills the shared card texts, travelBody, travelSubject, departTarget and the carry
 * fields, then calls BeginCommon, which locks controls, hides the HUD, takes a camera driver and
 * enters Depart. From there Update→Step walks the phases in enum order: Depart flies the camera,
 * Capture grabs the last frame, PendingLoad issues the real load with bypass set, and Loading
 * holds the frozen frame until the scene is usable. It then moves to Arrive, ArriveKsc or Reveal,
 * and Cleanup finally returns to Idle. LateUpdate re-applies the pose after other scripts have
 * moved the camera, and Fail undoes everything, issuing the load itself if it was never issued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using KSP.Localization;

namespace Seamless
{
    /// <summary>
    /// Plays the scene transitions. Every one of them ends with KSP loading the
    /// scene it was already going to; this class only looks after the seconds
    /// around that load. The camera flies towards the destination, the last
    /// frame is held still while the load runs, then the new scene is revealed
    /// with a short zoom down to where the player will take over.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Transitions : MonoBehaviour
    {
        /// <summary>
        /// Every control lock this class sets uses this one id, so whichever mask is held at the
        /// time, Cleanup drops it with a single RemoveControlLock call.
        /// </summary>
        private const string LockId = "SeamlessTransition";

        // Control locks held during the flight out, after the new scene arrived and
        // while arriving on a vessel.
        private const ControlTypes AllLocks = (ControlTypes)1152921504606846975L;
        private const ControlTypes SceneLocks = (ControlTypes)1152921504606845695L;
        /// <summary>
        /// BeginArrive sets this narrower mask under the same LockId, so the arrival on a vessel
        /// keeps fewer controls locked than the rest of the transition. BeginArriveKsc and
        /// BeginCommon go back to AllLocks.
        /// </summary>
        private const ControlTypes ArriveLocks = (ControlTypes)1472L;

        /// <summary>
        /// The single live object. Awake destroys any later copy, and the static members
        /// HoldingHud, SpaceCenterTerrainOff and AllowLoadScene reach the running transition
        /// through it.
        /// </summary>
        private static Transitions instance;

        /// <summary>
        /// Lets exactly one load through: the one issued when the transition ends.
        /// </summary>
        private static bool bypass;

        /// <summary>
        /// Reflection handle to LoadingBufferMask's static Instance, read by MaskHidden and
        /// SuppressMask. When the lookup finds nothing, both treat the loading screen as absent:
        /// MaskHidden then reports it hidden, and SuppressMask does nothing.
        /// </summary>
        private static readonly FieldInfo MaskInstanceField =
            typeof(LoadingBufferMask).GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Handle to SpaceCenterCamera2.UpdateTransform. SyncKscCamera invokes it so that the Space
        /// Center camera transform is placed in the current frame before KscPoses reads it. A null
        /// handle only disables that sync.
        /// </summary>
        private static readonly MethodInfo SccUpdateTransform =
            typeof(SpaceCenterCamera2).GetMethod("UpdateTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Settings are reloaded by every TryStart* entry point, so one transition runs on a single
        /// snapshot of the values even if the file changes meanwhile.
        /// </summary>
        private Settings S;
        /// <summary>
        /// Current stage of the state machine. Idle means no transition is running, and Update then
        /// only does its housekeeping.
        /// </summary>
        private Phase phase = Phase.Idle;
        private Kind kind = Kind.SpaceCenter;
        /// <summary>
        /// Scene the transition will finally load. It is issued in Step's PendingLoad case, or by
        /// Fail.
        /// </summary>
        private GameScenes targetScene;
        /// <summary>
        /// Seconds spent in the current phase; every phase change resets it to 0. Depart, Arrive,
        /// ArriveKsc and Reveal add at most 1/30 s per frame, so a 2 s hitch advances the animation
        /// by only 0.033 s. Loading adds the full unscaled delta so that its timeouts stay in real
        /// time.
        /// </summary>
        private double t;
        /// <summary>
        /// loadIssued becomes true only when our own LoadScene call goes out. sceneArrived then
        /// needs OnLevelWasLoaded for targetScene, so a scene event from before the load never
        /// counts.
        /// </summary>
        private bool loadIssued;
        private bool sceneArrived;
        private bool uiHidden;
        /// <summary>
        /// Consecutive frames that were ready and fast, used when live loading is off. LoadingFrame
        /// wants 20 of them.
        /// </summary>
        private int settle;
        /// <summary>
        /// Set by OnSwitchingToUnloaded. TryStart only trusts the pair when switchFrame equals the
        /// current frame, that is, when the announcement and the load request arrive together.
        /// </summary>
        private Vessel switchTarget;
        private int switchFrame = -1;
        /// <summary>
        /// Handle returned by OrbitLines.Hide. It is non-null exactly while the orbit lines are
        /// hidden, which makes HideOrbits and RestoreOrbits safe to call twice.
        /// </summary>
        private OrbitLines sceneOrbits;

        // Camera handed to SpaceCenterCamera2 when arriving at the Space Center, and
        // the poses for bringing the player back to it.
        private CameraRig kscRig;
        /// <summary>
        /// kscScc and kscCt are the Space Center camera script and its camera transform, found in
        /// BeginArriveKsc and read on every KscPoses call. kscHomeTan is the player's own field of
        /// view as a tangent, and kscSx is the planet's horizontal screen position for the reaim.
        /// </summary>
        private SpaceCenterCamera2 kscScc;
        private Transform kscCt;
        private double kscHomeTan, kscSx;
        /// <summary>
        /// kscOffB and kscRotB are the opening shot stored in the body's rotation frame. KscPoses
        /// turns them back by the current body rotation, so the opening keeps up with the planet's
        /// spin.
        /// </summary>
        private Vector3d kscOffB;
        private Quaternion kscRotB;
        private double kscTan;
        /// <summary>
        /// NaN means the Space Center site is not known yet, and KscSite then uses its built-in
        /// coordinates. The field is static, so a site learned in one scene still applies in later
        /// ones.
        /// </summary>
        private static double kscLat = double.NaN;
        private static double kscLon;   // remembered alongside kscLat
        /// <summary>
        /// Real-time stamps of the request and of the load being issued. Milestone logs every step
        /// relative to both.
        /// </summary>
        private float clickAt, loadAt;
        /// <summary>
        /// True from the moment the load is issued until Cleanup. Only during that span does Update
        /// count stalled frames and keep the smooth counter.
        /// </summary>
        private bool measuring;
        /// <summary>
        /// Set by Cleanup when the game's own loading screen is still up after the transition ends.
        /// WatchStockMask then logs the moment it goes away.
        /// </summary>
        private bool stockEndPending;
        /// <summary>
        /// usableFrames counts consecutive frames in which the new scene was usable. smooth counts
        /// consecutive frames under 0.1 s and drops to 0 on any longer frame. Settled wants 30
        /// smooth frames, LoadingFrame 3, and the arrival zooms 10.
        /// </summary>
        private int usableFrames, smooth;
        private int stallFrames;   // Update calls over 0.1 s apart, during the transition
        private float maxStall;
        /// <summary>
        /// When true, the arrival shot waits for the craft to unpack before it is shown live.
        /// unpackLogged keeps the unpack milestone to a single log line.
        /// </summary>
        private bool waitUnpack;
        private bool unpackLogged;
        /// <summary>
        /// Set by the arrival rig's TakenAway callback and served in ArriveStep. retakes caps these
        /// take-backs at 3, after which the arrival ends instead.
        /// </summary>
        private bool retakeRequested;
        private int retakes;

        // The game's loading-screen camera while we keep it from drawing.
        private static Camera maskCam;
        /// <summary>
        /// Original culling mask and clear flags of the loading-screen camera, saved by
        /// SuppressMask. RestoreMask puts them back, and maskSuppressed says whether a restore is
        /// still owed.
        /// </summary>
        private static int maskCull;
        private static CameraClearFlags maskClear;
        private static bool maskSuppressed;

        /// <summary>
        /// Camera rig of the arrival on a vessel. It is separate from drv, which drives the
        /// departure.
        /// </summary>
        private CameraRig rig;
        /// <summary>
        /// Camera driver of the departure: a CameraRig, a PlanetariumRig or a NullDriver, depending
        /// on the starter.
        /// </summary>
        private ICamDriver drv;
        /// <summary>
        /// departAnchor gives the world point that departure poses are offsets from, and
        /// departAlive says whether the departure camera still exists. When it does not, Step
        /// freezes early without taking a screenshot.
        /// </summary>
        private Func<Vector3d> departAnchor;
        private Func<bool> departAlive;
        private bool departFromFlight;
        /// <summary>
        /// The Space Center camera script disabled for the departure. Fail switches it back on,
        /// while Freeze clears the field because by then the new scene's load is committed.
        /// </summary>
        private Behaviour reenableOnFail;
        private Vessel departVessel;
        private CelestialBody departBody;
        /// <summary>
        /// Camera pose at the start of the departure, relative to the anchor. Every departure path
        /// blends away from it.
        /// </summary>
        private CamPose departStart;
        /// <summary>
        /// Maps the current anchor to the destination pose, as an offset from that anchor. It is
        /// re-evaluated every frame, so a moving vessel or a rotating site stays framed.
        /// </summary>
        private Func<Vector3d, CamPose> departTarget;
        private CelestialBody travelBody;
        private Func<Vector3d> travelSubject;
        private Func<Vector3d> travelCenter;
        /// <summary>
        /// noRise stops the climb clear of the planet and the keep-out push. riseRequired records
        /// PlanFlight's decision to climb. staticDepart means the camera stays put and only the
        /// card plays.
        /// </summary>
        private bool noRise;
        private bool riseRequired;
        private bool staticDepart;
        private EditorFacility launchFacility;
        /// <summary>
        /// Intermediate pose at the top of the climb, used only when riseRequired is set.
        /// </summary>
        private CamPose departMid;
        /// <summary>
        /// Turn and travel durations. They start from the settings, and RetimeFlight may replace
        /// both.
        /// </summary>
        private double turnSeconds;
        private double travelSeconds;
        /// <summary>
        /// Radius around the departure body that the flight keeps out of: the body radius plus the
        /// larger of 5% of it and 10 km.
        /// </summary>
        private double safeRadius;
        private Vessel switchVessel;
        private double switchVesselSize;
        /// <summary>
        /// The card as it stood at the freeze. LoadingOverlay only ever raises its values from
        /// here, so no text that was already showing fades back out.
        /// </summary>
        private OverlayFrame cardAtFreeze;
        private CelestialBody framedBody;
        /// <summary>
        /// Last pose applied during the departure. Freeze projects the planet from it, and
        /// RecordTrackingPose stores it.
        /// </summary>
        private Vector3d lastCam;
        private Quaternion lastRot;
        private double lastTanV;
        private Overlay overlay;
        private bool lowerThird;
        /// <summary>
        /// Screen position and radius of the framed planet in the frozen frame, plus whether it was
        /// on screen at all. The loading and reveal overlays use them to draw the planet marker and
        /// to pivot the frozen image.
        /// </summary>
        private Vector2 frozenPlanet;
        private float frozenPlanetRadius;
        private bool frozenPlanetOnScreen;
        private float frozenZoom = 1f;
        private string titleText;
        private string detailText;
        private Guid targetId;
        private Vessel arriveVessel;
        /// <summary>
        /// The arrival's establishing pose as a function of the anchor, chosen once in BeginArrive.
        /// </summary>
        private Func<Vector3d, CamPose> estPose;
        private double arriveSize;
        /// <summary>
        /// Value of t when the craft was first shown live. -1 means it is still waiting to unpack.
        /// </summary>
        private double liveAt = -1;
        /// <summary>
        /// Value of t when the zoom home began, -1 before that. retDur is the zoom's length and
        /// retFrom the pose it starts from.
        /// </summary>
        private double retStart = -1;
        private double retDur;
        private CamPose retFrom;
        /// <summary>
        /// arrivePlan and kscPlan are routes around the planet from Paths.Make. They stay null when
        /// the zoom runs as a plain blend.
        /// </summary>
        private Paths.Plan arrivePlan;
        private Paths.Plan kscPlan;
        /// <summary>
        /// kscSettledAt is -1 until the scene settles. kscWarmDoneAt is -1 while the warm-up is
        /// still running, and 0 when no warm-up is wanted.
        /// </summary>
        private double kscSettledAt = -1;
        private double kscWarmDoneAt = -1;
        /// <summary>
        /// Blend weight passed to the rig: 1 while the establishing shot holds, falling to 0 as the
        /// zoom home eases in.
        /// </summary>
        private double skyWeight;
        /// <summary>
        /// True only when FreezeTime set the time scale to 0. Unpause then restores
        /// timeScaleBefore, falling back to 1 when that was not positive.
        /// </summary>
        private bool pausedByUs;
        private float timeScaleBefore = 1f;
        /// <summary>
        /// sceneHudHidden makes LoadingFrame's arrival handling run once. hudSceneFrame is the
        /// frame of the latest scene load, counted from by HideModHuds, and -1 when there is
        /// nothing to do.
        /// </summary>
        private bool sceneHudHidden;
        private int hudSceneFrame = -1;

        // The shot the outgoing scene ended on, kept relative to the body's rotation
        // so the arrival can start from the same place.
        private bool carryValid;
        private bool carryAerial;
        private CelestialBody carryBody;
        private Vector3d carryOff;
        private Quaternion carryRot;
        private Vector3 carryRay;
        private double carryTanV;

        // The editor being left for the Space Center.
        private EditorFacility exitFacility;

        // Arc-length table and speed profile of the departure flight.
        private double[] flightLam;
        /// <summary>
        /// flightUMid is where along u the climb hands over to the travel. The ramp, peak and
        /// length fields describe the speed profile in units of view change. flightProfileT is the
        /// profile's natural duration, and flightT the real time it is stretched or squeezed onto.
        /// </summary>
        private double flightUMid;
        private double flightRamp;
        private double flightPeak;
        private double flightLen;
        private double flightProfileT;
        private double flightT;

        /// <summary>
        /// Set by the first exception from UpdateTransform, after which SyncKscCamera never calls
        /// it again.
        /// </summary>
        private bool sccSyncFailed;
        /// <summary>
        /// musicWasPlaying is the music state when the card began. musicLogged keeps WatchMusic to
        /// one report.
        /// </summary>
        private bool musicWasPlaying;
        private bool musicLogged;

        // Arriving at the Space Center from outside an editor building.
        private bool kscFromBuilding;
        private Transform kscFacT;
        private Vector3 kscFacPos;
        private Quaternion kscFacRot;
        private double kscFacTan;

        // The frozen frame's camera, carried into the Tracking Station.
        private bool tsCarry;
        private Vector3d tsOffB;

        // The home body's terrain, switched off while the Space Center camera is high up.
        private PQS kscPqs;
        private double kscPqsOffAbove;
        private bool kscPqsLogged;

        public Transitions() { }

        /// <summary>
        /// True while one of our transitions has the HUD hidden.
        /// </summary>
        internal static bool HoldingHud
        {
            // False whenever there is no instance or the phase is Idle, even if uiHidden was left
            // set.
            get { return instance != null && instance.phase != Phase.Idle && instance.uiHidden; }
        }

        /// <summary>
        /// Ring buffer of the arrival times of the last six foreign log lines. foreignLogNext
        /// points at the oldest slot, the next one to be overwritten. Until six lines have arrived,
        /// the empty slots hold 0, so the quiet check then measures from startup.
        /// </summary>
        private static readonly float[] foreignLogs = new float[6];
        private static int foreignLogNext;

        /// <summary>
        /// Remembers when the last few log lines from other code arrived, so that
        /// Settled can wait until the scene has gone quiet.
        /// </summary>
        private static void OnLog(string message, string stack, LogType type)
        {
            // Lines from this mod and from UIMasterController are ignored, so that messages caused
            // by the transition itself cannot keep Settled waiting.
            if (message != null && (message.StartsWith("[Seamless]", StringComparison.Ordinal)
                                 || message.StartsWith("[UIMasterController]", StringComparison.Ordinal)))
                return;
            // Write the time, then advance the index, so the index always lands on the oldest
            // entry.
            foreignLogs[foreignLogNext] = Time.realtimeSinceStartup;
            foreignLogNext = (foreignLogNext + 1) % foreignLogs.Length;
        }

        private bool Settled()
        {
            // The oldest of the remembered log times.
            float lastLog = foreignLogs[foreignLogNext];
            // The six most recent foreign lines must all be at least settleQuietSeconds old. With
            // a setting of 2 s, a sixth-newest line from 1.5 s ago keeps this false. The mask must
            // also be hidden and the last 30 frames smooth.
            return MaskHidden() && smooth >= 30
                   && Time.realtimeSinceStartup - lastLog >= S.settleQuietSeconds;
        }

        // ------------------------------------------------------------------
        // Lifetime
        // ------------------------------------------------------------------

        private void Awake()
        {
            // A second copy destroys itself before subscribing, so every event is handled exactly
            // once.
            if (instance != null) { Destroy(gameObject); return; }
            instance = this;
            // The object must survive scene loads, because a transition spans one.
            DontDestroyOnLoad(gameObject);
            GameEvents.onVesselSwitchingToUnloaded.Add(OnSwitchingToUnloaded);
            GameEvents.onLevelWasLoaded.Add(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneLoadRequested);
            // Feeds OnLog, which Settled relies on.
            Application.logMessageReceived += OnLog;

            // Looks for the assembly by name. Without it HarmonyHook.Install is skipped, although
            // the event subscriptions above stay in place.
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
                Log.Warn("could not hook scene loading, transitions off: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            // Only the registered instance unsubscribes; a destroyed duplicate never subscribed.
            if (instance != this) return;
            GameEvents.onVesselSwitchingToUnloaded.Remove(OnSwitchingToUnloaded);
            GameEvents.onLevelWasLoaded.Remove(OnLevelWasLoaded);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneLoadRequested);
            Application.logMessageReceived -= OnLog;
        }

        private void OnSceneLoadRequested(GameScenes scene)
        {
            // Any new load request first gives the loading-screen camera back its culling mask and
            // clear flags, so the game's own loading screen can draw if this load is not taken
            // over.
            RestoreMask();
            if (stockEndPending) {
                stockEndPending = false;
                Log.Info("next scene requested before KSP's loading screen ended");
            }
        }

        private void OnSwitchingToUnloaded(Vessel from, Vessel to)
        {
            // Recorded together with the frame number. TryStart uses the target only when the load
            // request comes in the same frame.
            switchTarget = to;
            switchFrame = Time.frameCount;
        }

        private void OnLevelWasLoaded(GameScenes scene)
        {
            // A scene only counts as arrived after our own load and only when it is the target
            // scene.
            if (loadIssued && scene == targetScene)
                sceneArrived = true;
            // Other mods bring their HUDs up with the new scene; HideModHuds asks
            // them to hide again over the next few frames.
            if (phase != Phase.Idle)
                hudSceneFrame = Time.frameCount;
        }

        private void HideModHuds()
        {
            // Nothing to do since the last scene load, or the count has run out.
            if (hudSceneFrame < 0) return;
            // The HUD is no longer held by a transition, so other mods may show theirs again.
            if (!uiHidden || phase == Phase.Idle)
            {
                hudSceneFrame = -1;
                return;
            }
            int age = Time.frameCount - hudSceneFrame;
            // Fires the hide event again 1, 5, 30, 120 and 300 frames after the load, catching
            // HUDs that come up late. After frame 300 it stops.
            if (age == 1 || age == 5 || age == 30 || age == 120 || age == 300)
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
            if (age > 300)
                hudSceneFrame = -1;
        }

        // ------------------------------------------------------------------
        // Interception (called from HarmonyHook)
        // ------------------------------------------------------------------

        /// <summary>
        /// Services HighLogic.LoadScene. Returns true to let KSP proceed normally,
        /// false after having taken the transition on ourselves.
        /// </summary>
        internal static bool AllowLoadScene(GameScenes scene)
        {
            // Lets through exactly one load, the one this class issued itself, and clears the flag
            // so the next request is examined again.
            if (bypass)
            {
                bypass = false;
                return true;
            }
            if (instance == null)
                return true;
            // Any exception while starting falls back to the stock load: returning true lets the
            // game go ahead.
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

        private bool TryStart(GameScenes scene)
        {
            // A second request during Depart, Capture or PendingLoad is swallowed. True here makes
            // AllowLoadScene return false, and the transition's own load follows later.
            if (phase == Phase.Depart || phase == Phase.Capture || phase == Phase.PendingLoad) return true;  // the load waits for ours
            if (phase != Phase.Idle) return false;   // an earlier transition is still running; stock handles it

            // Leaving the Space Center or Tracking Station for flight. A NEW_FROM_FILE startup is
            // a launch; anything else is flying to an existing vessel.
            if (scene == GameScenes.FLIGHT
                && (HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedScene == GameScenes.TRACKSTATION))
            {
                if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE)
                    return TryStartFromBase();

                return TryStartLaunchFromBase();
            }
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER
                && (scene == GameScenes.EDITOR || scene == GameScenes.TRACKSTATION))
                return TryStartFromKsc(scene);
            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.FLIGHT)
                return TryStartLaunch();
            if (HighLogic.LoadedScene == GameScenes.EDITOR && scene == GameScenes.SPACECENTER)
                return TryStartEditorExit();
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION && scene == GameScenes.SPACECENTER)
                return TryStartTrackingToKsc();
            if (HighLogic.LoadedScene == GameScenes.MAINMENU && scene == GameScenes.SPACECENTER)
                return TryStartSaveLoad();

            // Every remaining case starts from the flight scene.
            if (HighLogic.LoadedScene != GameScenes.FLIGHT) return false;

            Vessel v = FlightGlobals.ActiveVessel;
            FlightCamera fc = FlightCamera.fetch;
            // The departure needs a vessel, its body, a flight camera with a pivot and the scaled
            // camera. If any is missing, the stock load runs.
            if (v == null || v.mainBody == null || fc == null || fc.GetPivot() == null || ScaledCamera.Instance == null)
                return false;
            // From here on the settings must be loaded, because the flight-scene checks below read
            // them.
            S = Settings.Load();
            if (!S.enabled) return false;

            // From the flight scene itself:
            if (scene == GameScenes.SPACECENTER && S.spaceCenterTransition)
            {
                BeginBase(v, fc, GameScenes.SPACECENTER, "Kerbal Space Center");
                return true;
            }
            if (scene == GameScenes.TRACKSTATION && S.trackingStationTransition)
            {
                BeginBase(v, fc, GameScenes.TRACKSTATION, "Tracking Station");
                return true;
            }

            // Switching vessels: the switch to an unloaded vessel announces its
            // target in the same frame as the load.
            if (scene == GameScenes.FLIGHT && S.vesselSwitchTransition
                && switchTarget != null && switchFrame == Time.frameCount
                && switchTarget != v && switchTarget.mainBody != null)
            {
                // The target is consumed here so it cannot trigger a second switch.
                Vessel target = switchTarget;
                switchTarget = null;
                BeginSwitch(v, fc, target);
                return true;
            }

            return false;
        }

        // Flying to a vessel picked in the Space Center or the Tracking Station.
        private bool TryStartFromBase()
        {
            S = Settings.Load();
            bool fromKsc = HighLogic.LoadedScene == GameScenes.SPACECENTER;
            // Each source scene has its own setting.
            if (!S.enabled || !(fromKsc ? S.flyFromSpaceCenter : S.flyFromTrackingStation)) return false;
            // Only resuming a saved flight is handled; other startup behaviours get the stock
            // load.
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_FILE
                && FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.RESUME_SAVED_CACHE)
                return false;

            // The vessel to focus after the load, as an index into FlightGlobals.Vessels. An index
            // out of range returns false.
            int index = FlightDriver.FocusVesselAfterLoad;
            List<Vessel> vessels = FlightGlobals.Vessels;
            if (vessels == null || index < 0 || index >= vessels.Count) return false;
            Vessel target = vessels[index];
            if (target == null || target.mainBody == null || ScaledCamera.Instance == null) return false;
            CelestialBody home = FlightGlobals.GetHomeBody();

            if (fromKsc)
            {
                if (FlightCamera.fetch == null) return false;
                PrepareTarget(target);
                Log.Info("Space Center -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
                BeginFromKscCamera(GameScenes.FLIGHT, Kind.VesselSwitch);
                return true;
            }

            PlanetariumCamera pc = PlanetariumCamera.fetch;
            if (pc == null) return false;
            PrepareTarget(target);
            // The Tracking Station camera lives in scaled space, so its position is converted to
            // local space once to give a fixed anchor.
            PlanetariumRig tsRig = new PlanetariumRig(S, pc);
            Vector3d anchor0 = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
            Log.Info("Tracking Station -> " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
            // The departure is alive while PlanetariumCamera.fetch is still the same object. The
            // body is the one whose surface is nearest to the camera.
            BeginCommon(tsRig, () => anchor0, () => PlanetariumCamera.fetch == pc,
                        NearestBody(anchor0, home), 10, false, GameScenes.FLIGHT, Kind.VesselSwitch);
            return true;
        }

        // Departs from the Space Center's own camera, which is taken from SpaceCenterCamera2.
        private void BeginFromKscCamera(GameScenes scene, Kind k)
        {
            FlightCamera fc = FlightCamera.fetch;
            SpaceCenterCamera2 scc = FindObjectOfType<SpaceCenterCamera2>();
            // The departure drives the Space Center's flight camera through a CameraRig and
            // anchors at its current world position.
            CameraRig kscCamRig = new CameraRig(S, fc) { HandBackOnLeave = false };
            Vector3d anchor0 = fc.transform.position;
            if (scc != null)
            {
                // SpaceCenterCamera2 is disabled so it does not move the camera under the rig. It
                // is kept in reenableOnFail so that Fail can turn it back on.
                scc.enabled = false;
                reenableOnFail = scc;
            }
            CelestialBody home = FlightGlobals.GetHomeBody();
            // The current main body, or the home body when none is set.
            CelestialBody body = FlightGlobals.currentMainBody != null ? FlightGlobals.currentMainBody : home;
            BeginCommon(kscCamRig, () => anchor0, () => FlightCamera.fetch == fc, body, 10, false, scene, k);
        }

        // Space Center → an editor or the Tracking Station.
        private bool TryStartFromKsc(GameScenes scene)
        {
            S = Settings.Load();
            if (!S.enabled) return false;
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null || ScaledCamera.Instance == null) return false;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return false;

            // These fields may still hold values from an earlier transition, so they are reset.
            switchVessel = null;
            framedBody = null;
            lowerThird = true;

            if (scene == GameScenes.EDITOR)
            {
                if (!S.editorTransition) return false;
                EditorFacility f = EditorDriver.editorFacility;
                Vector3d camPos = fc.transform.position;
                FacadeShot fs;
                // The editor building could not be measured, so the stock load runs.
                if (!FacadePose(f, home, camPos, out fs)) return false;

                titleText = FacilityName(fs.Fac, f == EditorFacility.SPH ? "Spaceplane Hangar" : "Vehicle Assembly Building");
                detailText = SafeDate();
                noRise = true;
                travelBody = home;
                Vector3d mid = fs.Mid;
                Vector3d look = fs.Look;
                Vector3d end = fs.End;
                Quaternion endRot = fs.Rot;
                double tan0 = fs.Tan;
                // The closures capture fixed world points. departTarget subtracts the anchor
                // because every pose is stored as an offset from it.
                travelCenter = () => mid;
                travelSubject = () => look;
                departTarget = anchor => new CamPose(end - anchor, endRot, tan0);
                Log.Info(string.Format(CultureInfo.InvariantCulture, "Space Center -> {0} ({1}; {2:F0} m from the camera)",
                                       titleText, fs.Describe, (end - camPos).magnitude));
                BeginFromKscCamera(GameScenes.EDITOR, Kind.Editor);
                return true;
            }

            if (!S.trackingFromSpaceCenter) return false;
            PlanetariumCamera pc = PlanetariumCamera.fetch;
            if (pc == null) return false;

            // Sets the Tracking Station camera's heading and pitch before the load, so
            // TrackingStationOpening can compute where that camera will open and the flight can
            // end there.
            AimTrackingOpening(pc, KscSite(home) - home.position, "the Space Center");
            Quaternion tsRot;
            double tsTan;
            Vector3d tsCam = TrackingStationOpening(pc, home, out tsRot, out tsTan);
            titleText = "Tracking Station";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            noRise = false;
            travelBody = home;
            travelCenter = null;
            travelSubject = () => home.position;
            // The destination is the Tracking Station camera's own opening pose, so the loaded
            // scene starts where the frozen frame stopped.
            departTarget = anchor => new CamPose(tsCam - anchor, tsRot, tsTan);
            Log.Info("Space Center -> Tracking Station");
            BeginFromKscCamera(GameScenes.TRACKSTATION, Kind.KscToTracking);
            return true;
        }

        // Turns the Tracking Station camera so that it opens looking down on the given side of the planet.
        private static void AimTrackingOpening(PlanetariumCamera pc, Vector3d side, string what)
        {
            try
            {
                // A side vector under 1 m long carries no direction, so the camera is left as it
                // was.
                if (side.sqrMagnitude < 1) return;
                Vector3d dir = side.normalized;
                // Pitch comes from the direction's y component. A side pointing straight along +y
                // gives 90°, which is then clamped into the camera's pitch range.
                double pitch = Math.Asin(Clamp(dir.y, -1, 1));
                // The camera sits behind its look direction, hence the negated atan2. The
                // planetarium's rotation angle is subtracted so that the heading holds in the
                // camera's frame.
                double heading = Math.Atan2(-dir.x, -dir.z) * 180 / Math.PI - Planetarium.InverseRotAngle;
                float hdgBefore = pc.camHdg;
                float pitchBefore = pc.camPitch;
                pc.camHdg = (float)(heading * Math.PI / 180);
                pc.camPitch = Mathf.Clamp((float)pitch, pc.minPitch, pc.maxPitch);
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                                       "the Tracking Station opens over {0}: heading {1:F0} -> {2:F0} deg, pitch {3:F0} -> {4:F0} deg",
                                       what, hdgBefore * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg,
                                       pitchBefore * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg));
            }
            catch (Exception e)
            {
                Log.Warn("aiming the Tracking Station: " + e.Message);
            }
        }

        // Where the Tracking Station camera will open, in world space.
        private static Vector3d TrackingStationOpening(PlanetariumCamera pc, CelestialBody home, out Quaternion rot, out double tanV)
        {
            float inverseScale = ScaledSpace.InverseScaleFactor;
            // The closest allowed distance is twice the home radius from the centre, so at least
            // one radius above the surface.
            float minDist = (float)home.Radius * inverseScale * 2f;
            // The camera's current distance, clamped into its own range and raised to that minimum
            // if needed.
            float dist = Mathf.Clamp(pc.Distance, Mathf.Max(pc.minDistance, minDist), pc.maxDistance);
            Quaternion heading = Quaternion.AngleAxis(pc.camHdg * Mathf.Rad2Deg + (float)Planetarium.InverseRotAngle, Vector3.up);
            rot = heading * Quaternion.AngleAxis(pc.camPitch * Mathf.Rad2Deg, Vector3.right);
            Camera cam = pc.GetComponent<Camera>();
            float fov = cam != null ? cam.fieldOfView : 60f;
            tanV = Math.Tan(fov * 0.5 * Math.PI / 180);
            // Steps back along the rotated view by the scaled distance. A scaled distance d
            // becomes d·ScaleFactor metres from the home body's centre.
            return home.position + (Vector3d)(rot * Vector3.back) * ((double)dist * ScaledSpace.ScaleFactor);
        }

        /// <summary>
        /// Launching from an editor. The card names the craft and the launch site;
        /// the held frame stands for the configured time before the load.
        /// </summary>
        private bool TryStartLaunch()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition) return false;
            // Only a fresh launch from a craft file qualifies.
            if (FlightDriver.StartupBehaviour != FlightDriver.StartupBehaviours.NEW_FROM_FILE) return false;

            CelestialBody home = FlightGlobals.GetHomeBody();

            string craftName = null;
            try
            {
                // Any failure while reading the name keeps it null, which leads to the fallback
                // name below.
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                    craftName = EditorLogic.fetch.ship.shipName;
            }
            catch { /* keep the fallback */ }
            if (string.IsNullOrEmpty(craftName)) craftName = "New vessel";

            launchFacility = EditorDriver.editorFacility;
            titleText = craftName;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;

            Log.Info("launching " + craftName + " from " + launchFacility + " to " + FlightDriver.LaunchSiteName);
            // A NullDriver with a zero anchor that is always alive. Combined with staticDepart,
            // the camera stays put and Depart only shows the card for launchHoldSeconds.
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10, false,
                        GameScenes.FLIGHT, Kind.Launch);
            return true;
        }

        // Launching from the Space Center or the Tracking Station. The name comes
        // from the .craft file being launched.
        private bool TryStartLaunchFromBase()
        {
            S = Settings.Load();
            if (!S.enabled || !S.launchTransition) return false;

            CelestialBody home = FlightGlobals.GetHomeBody();
            string craftName = CraftName(FlightDriver.newShipToLoadPath);
            if (string.IsNullOrEmpty(craftName)) craftName = "New vessel";

            // Outside an editor, the facility comes from the current game, and VAB is used when
            // there is none.
            launchFacility = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.editorFacility : EditorFacility.VAB;
            titleText = craftName;
            detailText = SiteLabel(FlightDriver.LaunchSiteName) + "\n" + SafeDate();
            switchVessel = null;
            framedBody = null;
            lowerThird = true;
            staticDepart = true;
            // Clears any carried shot so the launch arrival cannot pick up a stale one.
            // BeginArrive tries DoorPose first for launches anyway.
            carryValid = false;

            Log.Info("launching " + craftName + " (" + launchFacility + ") to " + FlightDriver.LaunchSiteName
                     + " from the " + (HighLogic.LoadedScene == GameScenes.SPACECENTER ? "Space Center" : "Tracking Station"));
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10, false,
                        GameScenes.FLIGHT, Kind.Launch);
            return true;
        }

        // The ship name from a .craft file's header; null on a missing or broken file.
        private static string CraftName(string path)
        {
            try
            {
                // Reads key = value lines until the first PART line. "ship = Mun Lander" returns
                // "Mun Lander". A line whose '=' comes first is skipped, and an empty value
                // returns "", which callers replace with "New vessel".
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == "ship") return line.Substring(eq + 1).Trim();
                    if (line.StartsWith("PART", StringComparison.Ordinal)) break;
                }
            }
            catch { /* no name */ }
            return null;
        }

        // Tracking Station → Space Center.
        private bool TryStartTrackingToKsc()
        {
            S = Settings.Load();
            if (!S.enabled || !S.spaceCenterFromTrackingStation) return false;

            PlanetariumCamera pc = PlanetariumCamera.fetch;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (pc == null || home == null || ScaledCamera.Instance == null) return false;

            Vector3d site = KscSite(home);
            // A far shot of the Space Center site, carried so that the Space Center arrival opens
            // on the same framing.
            Shot shot = ShotSolver.SolveFar(S, site, home, Shots.SunDir(home), CameraRig.Aspect, true);
            // Maps planetScreenX from the 0…1 range to −1…1; for example 0.25 becomes −0.5.
            double sx = 2 * S.planetScreenX - 1;
            Carry(home, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);

            titleText = ArrivalText.BodyName(home);
            detailText = "Kerbal Space Center\n" + SafeDate();
            framedBody = home;
            lowerThird = false;
            switchVessel = null;
            travelBody = home;
            travelCenter = null;

            travelSubject = () => home.position;
            // Re-aims the shot at the current site on every call, so the site's movement with the
            // planet's spin is followed.
            departTarget = anchor => {
                CamPose p = Shots.Reaim(shot, site, home, sx, shot.TanV);
                return new CamPose(site + p.Off - anchor, p.Rot, p.TanV);
            };

            PlanetariumRig tsRig = new PlanetariumRig(S, pc);
            Vector3d anchor0 = ScaledSpace.ScaledToLocalSpace(pc.transform.position);
            Log.Info("Tracking Station -> Space Center");
            BeginCommon(tsRig, () => anchor0, () => PlanetariumCamera.fetch == pc,
                        NearestBody(anchor0, home), 10, false, GameScenes.SPACECENTER, Kind.ToKsc);
            return true;
        }

        // Save list → Space Center.
        private bool TryStartSaveLoad()
        {
            S = Settings.Load();
            if (!S.enabled || !S.saveLoadTransition) return false;

            Game game = HighLogic.CurrentGame;
            if (game == null) return false;
            string mode;
            // Only these three modes are handled; any other mode gets the stock load.
            switch (game.Mode) {
                case Game.Modes.CAREER: mode = "Career"; break;
                case Game.Modes.SCIENCE_SANDBOX: mode = "Science"; break;
                case Game.Modes.SANDBOX: mode = "Sandbox"; break;
                default: return false;
            }

            // Title fallback: the save folder, then the game title, then a fixed name.
            string title = HighLogic.SaveFolder;
            if (string.IsNullOrEmpty(title)) title = game.Title;
            if (string.IsNullOrEmpty(title)) title = "Kerbal Space Program";
            double ut = 0;
            // Without a flight state the date is printed for time 0.
            try { if (game.flightState != null) ut = game.flightState.universalTime; } catch { /* keep 0 */ }
            string date;
            try { date = KSPUtil.PrintDate(ut, false, false); }
            catch { date = ""; }

            titleText = title;
            detailText = mode + "\n" + date;
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;

            Log.Info("loading save " + title + " (" + mode + ", " + date + ")");
            // Hides the menu before the card appears, so it does not show through while the card
            // builds up.
            HideMenu();
            CelestialBody home = null;
            // The home body may not exist in a bare menu state. It stays null, which is safe only
            // because staticDepart keeps BeginCommon from calling PlanFlight.
            try { home = FlightGlobals.GetHomeBody(); } catch { /* a bare menu state */ }
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10, false,
                        GameScenes.SPACECENTER, Kind.SaveLoad);
            return true;
        }

        // The editor building seen from in front of the side facing its launch
        // pad or runway: where the camera stands, where it looks and the building's
        // middle, all measured from the building's own colliders.
        private struct FacadeShot
        {
            public PSystemSetup.SpaceCenterFacility Fac;
            public Vector3d End, Look, Mid;
            public Quaternion Rot;
            public double Tan;
            public string Describe;
        }

        // Returns false when the building cannot be measured.
        private bool FacadePose(EditorFacility f, CelestialBody home, Vector3d camPos, out FacadeShot fs)
        {
            // Every field is set before the true return. On a false return the caller must ignore
            // fs.
            fs = default(FacadeShot);

            PSystemSetup.SpaceCenterFacility fac = Facility(f == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (fac == null || fac.facilityTransform == null) return false;

            Vector3d centre;
            Vector3 extents;
            Quaternion boxRot;
            string how;
            if (!BuildingBox(fac.facilityTransform, out centre, out extents, out boxRot, out how)) return false;

            // Local up at the building: the direction from the planet's centre to the box centre.
            Vector3d normal = (centre - home.position).normalized;
            string facing = f == EditorFacility.SPH ? "the runway" : "the launch pad";
            PSystemSetup.SpaceCenterFacility site = Facility(f == EditorFacility.SPH ? "Runway" : "LaunchPad");
            // The horizontal direction toward the pad or runway, or toward the current camera when
            // that facility is missing. The log names which one was used.
            Vector3d toward = site != null && site.facilityTransform != null
                              ? (Vector3d)site.facilityTransform.position - centre
                              : camPos - centre;
            if (site == null || site.facilityTransform == null)
                facing = "the camera";
            // The vertical part is removed. A remainder under 1 m (the target straight overhead)
            // falls back to any horizontal direction.
            toward -= normal * Vector3d.Dot(toward, normal);
            toward = toward.sqrMagnitude > 1 ? toward.normalized : ShotSolver.Perp(normal);

            // Half the box's size along the facing direction and along the vertical, measured on
            // the rotated box.
            double halfDepth = Support(extents, boxRot, toward);
            double halfHeight = Support(extents, boxRot, normal);
            // The ground is sampled 6 m in front of the wall, outside the building's own
            // footprint.
            Vector3d front = centre + toward * (halfDepth + 6);
            double ground = BaseGround(home, front, centre);
            // Building height above that ground, kept between 10 m and the box's full height. A
            // box centre 20 m above the ground with a half-height of 30 m gives 50 m.
            double hv = Math.Max(10, Math.Min((centre - home.position).magnitude + halfHeight - ground, 2 * halfHeight));

            // The view stands 1.35 heights in front of the wall, at least 40 m and at most 400 m.
            // A 50 m building gives 67.5 m.
            double vd = Clamp(1.35 * hv, 40, 400);
            Vector3d endFlat = centre + toward * (halfDepth + vd);
            // Ground under the camera, structures included, but never more than 5 m below the
            // ground at the front of the building.
            double g = Math.Max(GroundRadius(home, endFlat, true), ground - 5);
            // The camera is raised 0.3 heights above that ground, at least 12 m and at most 60 m;
            // 15 m for a 50 m building.
            fs.End = home.position + (endFlat - home.position).normalized * (g + Clamp(0.3 * hv, 12, 60));
            Vector3d wall = centre + toward * halfDepth;
            // The look point on the wall and the building's middle are both at 0.45 of the height
            // above the front ground.
            fs.Look = home.position + (wall - home.position).normalized * (ground + 0.45 * hv);
            fs.Mid = home.position + (centre - home.position).normalized * (ground + 0.45 * hv);
            fs.Tan = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180);
            // The forward ray is aimed at the wall point, with the local vertical as up.
            fs.Rot = ShotSolver.AimAnyRay(fs.Look - fs.End, new Vector3d(0, 0, 1), normal);
            fs.Fac = fac;
            fs.Describe = string.Format(CultureInfo.InvariantCulture,
                                        "ground {0:F0} m, building {1:F0} m high, {2:F0} m across, from {3}; view {4:F0} m in front of the side facing {5}, {6:F0} m above the ground, looking at {7:F0} m",
                                        ground - home.Radius, hv, 2 * halfDepth,
                                        how, vd,
                                        facing, (fs.End - home.position).magnitude - g, 0.45 * hv);
            return true;
        }

        // ---- Vehicle editors → Space Center ---------------------------------

        // Leaving an editor for the Space Center. The arrival starts outside the
        // building that was left (BeginArriveKsc).
        private bool TryStartEditorExit()
        {
            S = Settings.Load();
            if (!S.enabled || !S.editorExitTransition) return false;

            CelestialBody home = null;
            try { home = FlightGlobals.GetHomeBody(); } catch { /* no home body yet */ }
            if (home == null) return false;

            titleText = "Kerbal Space Center";
            detailText = ArrivalText.BodyName(home) + "\n" + SafeDate();
            framedBody = null;
            lowerThird = true;
            switchVessel = null;
            staticDepart = true;
            carryValid = false;

            // Remembered here because BeginArriveKsc, after the load, builds the opening shot
            // outside this building.
            exitFacility = EditorDriver.editorFacility;

            Log.Info("leaving the " + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB") + " for the Space Center");
            BeginCommon(new NullDriver(), () => Vector3d.zero, () => true, home, 10, false,
                        GameScenes.SPACECENTER, Kind.EditorExit);
            return true;
        }

        // ---- Space Center site ----------------------------------------------

        private static Vector3d KscSite(CelestialBody home)
        {
            RememberKsc();
            bool known = !double.IsNaN(kscLat);
            // Uses the remembered site when known, otherwise the built-in coordinates, at zero
            // altitude.
            return home.GetWorldSurfacePosition(known ? kscLat : -0.0972, known ? kscLon : -74.5577, 0);
        }

        // SpaceCenter.Instance only exists in some scenes, so its site is remembered.
        private static void RememberKsc()
        {
            try {
                SpaceCenter sc = SpaceCenter.Instance;
                // A site of exactly 0,0 is taken as unset and does not overwrite a remembered one.
                if (sc != null && (sc.Latitude != 0 || sc.Longitude != 0)) { kscLat = sc.Latitude; kscLon = sc.Longitude; }
            } catch { /* keep the remembered site */ }
        }

        // ------------------------------------------------------------------
        // Geometry helpers
        // ------------------------------------------------------------------

        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : v > hi ? hi : v;
        }

        // The ground's distance from the body's centre below a point: the terrain
        // height, or the top of a structure there when asked for.
        private static double GroundRadius(CelestialBody b, Vector3d p, bool withBuildings)
        {
            Vector3d o = p - b.position;
            // o is the point's offset from the body's centre and d its distance, which must exceed
            // 1 m before it is normalised.
            double d = o.magnitude;
            double r = -1;
            if (d < 1) return b.Radius;
            Vector3d n = o / d;

            double terrain = -1;
            try
            {
                if (b.pqsController != null)
                    terrain = b.Radius + b.TerrainAltitude(b.GetLatitude(p, false), b.GetLongitude(p, false), true);
            }
            catch { /* no terrain data near the point */ }
            if (double.IsNaN(terrain)) terrain = -1;

            // Structures are searched only within 30 km of the surface: a ray cast from 3000 m
            // above the point, downward over 6000 m, on layer 15 only.
            if (withBuildings && d - b.Radius < 30000)
            {
                try
                {
                    RaycastHit hit;
                    if (Physics.Raycast(p + n * 3000, -n, out hit, 6000f, 1 << 15, QueryTriggerInteraction.Ignore))
                        r = ((Vector3d)hit.point - b.position).magnitude;
                }
                catch { /* no collider there */ }
                // A hit more than 25 m above the terrain is dropped in favour of the terrain.
                if (r > 0 && terrain > 0 && r > terrain + 25) r = terrain;
            }
            // Fallback order: structure hit, then terrain, then the bare radius.
            if (r < 0) r = terrain;
            if (r < 0) r = b.Radius;
            // On a body with an ocean the result never lies below sea level.
            if (b.ocean) r = Math.Max(r, b.Radius);
            return r;
        }

        // The ground in front of a building: the reading there, unless it lies well
        // below the ground under the building itself.
        private static double BaseGround(CelestialBody b, Vector3d p, Vector3d building)
        {
            double near = GroundRadius(b, p, true);
            double far = GroundRadius(b, building, false);
            // The front reading is kept unless it lies more than 15 m below the ground under the
            // building. With 70 m under the building and 40 m in front, 40 < 55, so 70 m is used.
            if (far > b.Radius + 1 && near < far - 15) return far;
            return near;
        }

        // Lifts a camera that comes close to the ground smoothly above it, keeping
        // at least the margin and easing in over k metres.
        private static Vector3d SoftGround(CelestialBody b, Vector3d cam, double margin, double k)
        {
            if (b == null) return cam;
            Vector3d o = cam - b.position;
            double dist = o.magnitude;
            // Points within 1 m of the centre and points more than 20 km up are left alone.
            if (dist < 1 || dist - b.Radius > 20000) return cam;
            double floor = GroundRadius(b, cam, false) + margin;
            double miss = dist - floor;
            // A smooth maximum: rise tends to miss when far above the floor and to 0 when far
            // below. With k = 8 and miss = 0, rise is 4, so a camera right at the floor is lifted
            // 4 m. At miss = 20 the lift is about 0.77 m.
            double rise = 0.5 * (miss + Math.Sqrt(miss * miss + k * k));
            // Lifts under 1 cm are skipped. With k = 8 that holds once the camera is more than
            // about 1600 m above the floor.
            if (rise - miss < 0.01) return cam;
            return b.position + o * ((floor + rise) / dist);
        }

        private static string SiteLabel(string site)
        {
            // Null, empty and "LaunchPad" all read "Launch Pad". Names other than "Runway" pass
            // through unchanged.
            if (string.IsNullOrEmpty(site) || site == "LaunchPad") return "Launch Pad";
            if (site == "Runway") return "Runway";
            return site;
        }

        private static PSystemSetup.SpaceCenterFacility Facility(string name)
        {
            try
            {
                // Null when the setup instance is missing or the lookup throws.
                return PSystemSetup.Instance != null ? PSystemSetup.Instance.GetSpaceCenterFacility(name) : null;
            }
            catch
            {
                return null;
            }
        }

        private static string FacilityName(PSystemSetup.SpaceCenterFacility fac, string fallback)
        {
            try
            {
                string name = fac.facilityDisplayName;
                // Localizes the display name. A result still starting with "#" was not translated,
                // so the fallback is used instead.
                if (!string.IsNullOrEmpty(name)) name = Localizer.Format(name);
                if (!string.IsNullOrEmpty(name) && !name.StartsWith("#")) return name;
            }
            catch { /* use the fallback */ }
            return fallback;
        }

        /// <summary>
        /// The same measurement without the description string, as DoorPose needs.
        /// </summary>
        private static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents, out Quaternion rot)
        {
            string how;
            return BuildingBox(bt, out centre, out extents, out rot, out how);
        }

        // The building's box in its own rotation, from its solid colliders (low flat
        // ones left out when there is anything taller) or, lacking those, its meshes.
        private static bool BuildingBox(Transform bt, out Vector3d centre, out Vector3 extents, out Quaternion rot, out string how)
        {
            centre = Vector3d.zero;
            extents = Vector3.zero;
            rot = bt.rotation;
            how = "none";

            CelestialBody home = FlightGlobals.GetHomeBody();
            // Up is measured from the home body's centre to the building. The transform's own up
            // is used only when there is no home body.
            Vector3 up = home != null ? ((Vector3)((Vector3d)bt.position - home.position)).normalized : bt.up;

            List<OwnBox> boxes = new List<OwnBox>();
            List<OwnBox> flat = new List<OwnBox>();
            // Only enabled, non-trigger colliders on active children are counted.
            foreach (Collider col in bt.GetComponentsInChildren<Collider>(false))
            {
                if (col == null || !col.enabled || col.isTrigger) continue;
                OwnBox box = ColliderBox(col);
                // A box under 8 m tall along up counts as flat.
                if (box.Height(up) < 8f) flat.Add(box);
                else boxes.Add(box);
            }

            string source = "colliders";
            // Flat boxes are used only when nothing taller exists. Otherwise they are left out and
            // the count of excluded boxes goes into the description.
            if (boxes.Count == 0 && flat.Count > 0)
            {
                boxes = flat;
                source = "flat colliders";
            }
            else if (flat.Count > 0)
                source = "colliders, " + flat.Count + " flat ones left out";

            // Without usable colliders, enabled mesh renderers are measured instead. A renderer
            // with a shared mesh uses that mesh's local bounds; one without uses its world bounds.
            if (boxes.Count == 0)
            {
                source = "meshes";
                foreach (Renderer r in bt.GetComponentsInChildren<Renderer>(false))
                {
                    if (!(r is MeshRenderer) || !r.enabled) continue;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                        boxes.Add(new OwnBox(r.name, r.transform, mf.sharedMesh.bounds));
                    else
                        boxes.Add(new OwnBox(r.name, null, r.bounds));
                }
            }

            // Every corner is expressed in the building's rotation, relative to its position, and
            // gathered into one axis-aligned box. topName records the box with the highest corner,
            // for the log.
            Quaternion inv = Quaternion.Inverse(rot);
            bool any = false;
            Bounds local = default(Bounds);
            string topName = "";
            float topHeight = float.NegativeInfinity;
            Vector3 localUp = inv * up;
            foreach (OwnBox box in boxes)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = inv * (box.Corner(i) - bt.position);
                    if (!any)
                    {
                        local = new Bounds(corner, Vector3.zero);
                        any = true;
                    }
                    else
                        local.Encapsulate(corner);
                    float h = Vector3.Dot(corner, localUp);
                    if (h > topHeight)
                    {
                        topHeight = h;
                        topName = box.Name;
                    }
                }
            }
            // The result is rejected when nothing was found or the half-diagonal is over 2000 m or
            // under 1 m.
            if (!any || local.extents.magnitude > 2000f || local.extents.magnitude < 1f) return false;

            // The box centre is turned back into world space. The extents stay in the building's
            // rotation, which is returned as rot.
            centre = bt.position + rot * local.center;
            extents = local.extents;
            how = source + " (" + boxes.Count + ", top: " + topName + ")";
            return true;
        }

        private static OwnBox ColliderBox(Collider c)
        {
            try
            {
                // Box, mesh and sphere colliders are measured in the collider's own space. Any
                // other kind, or an exception, falls back to the collider's world-space bounds
                // with a null transform.
                BoxCollider box = c as BoxCollider;
                if (box != null)
                    return new OwnBox(c.name, c.transform, new Bounds(box.center, box.size));
                MeshCollider mesh = c as MeshCollider;
                if (mesh != null && mesh.sharedMesh != null)
                    return new OwnBox(c.name, c.transform, mesh.sharedMesh.bounds);
                SphereCollider sphere = c as SphereCollider;
                if (sphere != null)
                    return new OwnBox(c.name, c.transform, new Bounds(sphere.center, Vector3.one * (2f * sphere.radius)));
            }
            catch { /* use the world bounds */ }
            return new OwnBox(c.name, null, c.bounds);
        }

        // Half the box's extent along a direction.
        private static double Support(Vector3 ext, Quaternion rot, Vector3d dir)
        {
            // Sums the half-extents weighted by the direction's components in box space. Extents
            // (10, 20, 30) along local x give 10; along (1, 1, 0)/√2 they give (10 + 20)/√2 ≈
            // 21.2.
            Vector3 local = Quaternion.Inverse(rot) * (Vector3)dir.normalized;
            return Math.Abs(ext.x * local.x) + Math.Abs(ext.y * local.y) + Math.Abs(ext.z * local.z);
        }

        // The launch shot: a camera just outside the editor building, on the side
        // facing the craft, looking at it.
        private bool DoorPose(Vessel v, Vector3d anchor, out Vector3d off, out Quaternion rot, out Vector3 ray, out double tanV)
        {
            off = Vector3d.zero;
            rot = Quaternion.identity;
            ray = Vector3.forward;
            // The defaults are returned alongside false, so callers must check the result.
            tanV = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180);

            PSystemSetup.SpaceCenterFacility fac = Facility(launchFacility == EditorFacility.SPH ? "SpaceplaneHangar" : "VehicleAssemblyBuilding");
            if (fac == null || fac.facilityTransform == null) return false;
            Vector3d centre;
            Vector3 extents;
            Quaternion boxRot;
            if (!BuildingBox(fac.facilityTransform, out centre, out extents, out boxRot)) return false;

            Vector3d up = (centre - v.mainBody.position).normalized;
            Vector3d toCraft = anchor - centre;
            // Horizontal direction from the building to the craft. It fails when the craft is
            // within 1 m of straight above the centre.
            Vector3d side = toCraft - up * Vector3d.Dot(toCraft, up);
            if (side.sqrMagnitude < 1) return false;
            side = side.normalized;

            double halfDepth = Support(extents, boxRot, side);
            double halfHeight = Support(extents, boxRot, up);
            // The door point is 12 m outside the wall facing the craft.
            Vector3d door = centre + side * (halfDepth + 12);
            CelestialBody body = v.mainBody;
            double ground = BaseGround(body, door, centre);
            double height = Math.Max(10, Math.Min((centre - body.position).magnitude + halfHeight - ground, 2 * halfHeight));
            // Base lift is 15% of the building height, between 5 and 15 m. For the SPH, the lift
            // grows with the horizontal run to the craft: 20% of it, between 60 and 200 m, so a
            // craft 1000 m down the runway gives 200 m.
            double lift = Clamp(0.15 * height, 5, 15);
            if (launchFacility == EditorFacility.SPH)
            {
                Vector3d run = anchor - door;
                run -= up * Vector3d.Dot(run, up);
                lift = Math.Max(lift, Clamp(0.2 * run.magnitude, 60, 200));
            }
            Vector3d cam = body.position + (door - body.position).normalized * (ground + lift);

            Log.Info(string.Format(CultureInfo.InvariantCulture,
                                   "launch shot: entrance ground {0:F0} m, camera {1:F0} m above it, {2:F0} m from the craft ({3})",
                                   ground - body.Radius, (cam - body.position).magnitude - ground, (cam - anchor).magnitude, launchFacility));
            // Shots closer than 50 m or farther than 5000 m are rejected, and BeginArrive then
            // falls back to another opening.
            if ((cam - anchor).magnitude < 50) return false;
            if ((cam - anchor).magnitude > 5000) return false;

            off = cam - anchor;
            // rot aims the ray from ShotSolver.Ray at the craft, with the building's up as up.
            ray = (Vector3)ShotSolver.Ray(0, -0.05, tanV, CameraRig.Aspect);
            rot = ShotSolver.AimAnyRay(anchor - cam, (Vector3d)ray, up);
            return true;
        }

        private static CelestialBody NearestBody(Vector3d p, CelestialBody fallback)
        {
            // Chooses by altitude above each surface rather than by distance to the centre, so a
            // large body can win over a nearer small one. With no bodies, fallback is returned.
            CelestialBody nearest = fallback;
            double best = double.MaxValue;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body == null) continue;
                double alt = (body.position - p).magnitude - body.Radius;
                if (alt < best)
                {
                    best = alt;
                    nearest = body;
                }
            }
            return nearest;
        }

        // ------------------------------------------------------------------
        // Departure
        // ------------------------------------------------------------------

        private void BeginFromFlight(Vessel v, FlightCamera fc, GameScenes scene, Kind k)
        {
            CameraRig flightRig = new CameraRig(S, fc);
            departVessel = v;
            // The anchor follows the vessel through the rig. The departure stays alive until
            // departVessel is cleared or FlightCamera.fetch changes.
            BeginCommon(flightRig, () => flightRig.Anchor(v), () => departVessel != null && FlightCamera.fetch == fc,
                        v.mainBody, Shots.VesselSize(v), true, scene, k);
        }

        private void BeginCommon(ICamDriver driver, Func<Vector3d> anchorFn, Func<bool> alive, CelestialBody fromBody,
                                 double size, bool fromFlight, GameScenes scene, Kind k)
        {
            // Everything a new transition reads is reset here, so nothing leaks in from an earlier
            // one.
            kind = k;
            targetScene = scene;
            departBody = fromBody;
            departAnchor = anchorFn;
            departAlive = alive;
            departFromFlight = fromFlight;
            t = 0;
            loadIssued = sceneArrived = false;
            settle = 0;
            clickAt = Time.realtimeSinceStartup;
            measuring = false;
            usableFrames = 0;
            stallFrames = 0;
            maxStall = 0f;
            liveAt = -1;
            waitUnpack = unpackLogged = false;
            retStart = -1;
            riseRequired = false;
            Director.AbortActive("scene transition");

            drv = driver;
            // If the driver loses the camera during Depart, t jumps past the flight's end, and the
            // next Step moves on to Capture.
            drv.TakenAway = () => {
                if (phase == Phase.Depart) t = 1e9;
            };
            Vector3d anchor = anchorFn();
            // The starting pose is read before the driver takes the camera, so it is the view the
            // player last saw.
            departStart = drv.Current(anchor);
            flightLam = null;
            // A static departure has no flight: no turn, and the hold lasts launchHoldSeconds.
            if (staticDepart)
            {
                turnSeconds = 0;
                travelSeconds = S.launchHoldSeconds;
            }
            else
                PlanFlight(size, anchor);

            InputLockManager.SetControlLock(AllLocks, LockId);
            HideHud();
            // Map view and any non-flight camera mode are left first, so the flight camera is what
            // gets driven.
            if (fromFlight)
            {
                if (MapView.MapIsEnabled) MapView.ExitMapView();
                try
                {
                    if (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                        CameraManager.Instance.SetCameraFlight();
                }
                catch { /* stay in the current mode */ }
            }
            // Called again every Depart and Capture step, so vessels stay packed.
            HoldVessels();
            drv.Take();
            // Time is frozen except for the save load, launch and editor exit, which set
            // staticDepart.
            if (k != Kind.SaveLoad && k != Kind.Launch && k != Kind.EditorExit)
                FreezeTime();
            musicWasPlaying = MusicPlaying();
            musicLogged = false;
            // The vessel name also goes to the overlay's marker text, but only for a vessel
            // switch.
            overlay = new Overlay(S, titleText, detailText, kind == Kind.VesselSwitch ? titleText : "", true);
            frozenZoom = 1f;
            frozenPlanetOnScreen = false;
            phase = Phase.Depart;
            if (S.preloadScene)
                ScenePreload.Start(scene);
        }

        internal static void LoadDirect(GameScenes scene)
        {
            // For a load that must skip the transition: the next AllowLoadScene call consumes
            // bypass and lets the stock load through.
            bypass = true;
            HighLogic.LoadScene(scene);
        }

        // Flight → Space Center or Tracking Station: the camera flies out to frame the home planet.
        private void BeginBase(Vessel v, FlightCamera fc, GameScenes scene, string place)
        {
            CelestialBody body = FlightGlobals.GetHomeBody();
            titleText = ArrivalText.BodyName(body);
            detailText = place + "\n" + SafeDate();
            framedBody = body;
            lowerThird = false;
            // Planet position on screen, mapped from 0…1 to −1…1.
            double sx = 2 * S.planetScreenX - 1;

            if (scene == GameScenes.SPACECENTER)
            {
                Vector3d site = KscSite(body);
                Shot ks = ShotSolver.SolveFar(S, site, body, Shots.SunDir(body), CameraRig.Aspect, true);
                // The Space Center shot is carried, and departTarget re-aims at the site's current
                // position each frame.
                Carry(body, false, ks.Offset, ks.Rot, Vector3.forward, ks.TanV);
                departTarget = anchor => {
                    Vector3d s = KscSite(body);
                    CamPose p = Shots.Reaim(ks, s, body, sx, ks.TanV);
                    return new CamPose(s + p.Off - anchor, p.Rot, p.TanV);
                };
            }
            else
            {
                // No carried shot for the Tracking Station. The shot is solved around the camera
                // pivot, and the Tracking Station camera is pre-aimed at the same side of the
                // planet.
                carryValid = false;
                Vector3d pivot = fc.GetPivot().position;
                Shot shot = ShotSolver.SolveFar(S, pivot, body, Shots.SunDir(body), CameraRig.Aspect, true);
                departTarget = anchor => Shots.Reaim(shot, anchor, body, sx, shot.TanV);
                if (scene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null)
                {
                    CamPose end = departTarget(pivot);
                    AimTrackingOpening(PlanetariumCamera.fetch, pivot + end.Off - body.position, "the side of the planet shot");
                }
            }
            travelBody = body;
            travelSubject = () => body.position;
            Log.Info("to the " + place + ": flying to " + body.bodyName);
            // Kind.SpaceCenter is used for both destinations. LoadingFrame starts the Space Center
            // arrival only when the loaded scene really is the Space Center.
            BeginFromFlight(v, fc, scene, Kind.SpaceCenter);
        }

        private void BeginSwitch(Vessel v, FlightCamera fc, Vessel target)
        {
            PrepareTarget(target);
            Log.Info("switching to " + target.vesselName + " (" + target.mainBody.bodyName + ", " + target.situation + ")");
            BeginFromFlight(v, fc, GameScenes.FLIGHT, Kind.VesselSwitch);
        }

        // The card and the shot the departure ends on, for flying to a vessel.
        private void PrepareTarget(Vessel target)
        {
            // targetId is kept so that LoadingFrame can check that the loaded active vessel is the
            // one picked.
            targetId = target.id;
            switchVessel = target;
            switchVesselSize = Shots.VesselSize(target);
            titleText = target.vesselName;
            detailText = SwitchDetails(target);
            framedBody = null;
            lowerThird = true;
            double sx = 2 * S.planetScreenX - 1;
            CelestialBody tb = target.mainBody;
            Vector3d pos = target.GetWorldPos3D();
            travelBody = tb;

            // Near-surface targets get an aerial shot that moves with the vessel. Others get a
            // solved shot of the vessel against its body, and the flight then travels about the
            // body's centre.
            if (Shots.SurfaceLike(target))
            {
                Vector3d off;
                Quaternion rot;
                Vector3 ray;
                double tan;
                travelSubject = () => target.GetWorldPos3D();
                Shots.Aerial(S, pos, tb, target.altitude, out off, out rot, out ray, out tan);
                Carry(tb, true, off, rot, ray, tan);
                departTarget = anchor => {
                    CamPose p = Shots.ReaimOnVessel(off, rot, ray, tan);
                    // The target's world position is read on every call, so the shot follows a
                    // moving vessel.
                    return new CamPose(target.GetWorldPos3D() + p.Off - anchor, p.Rot, p.TanV);
                };
                return;
            }

            travelSubject = () => tb.position;
            Shot shot = ShotSolver.Solve(S, pos, tb, Shots.SunDir(tb), Shots.VesselSize(target), CameraRig.Aspect);
            Carry(tb, false, shot.Offset, shot.Rot, Vector3.forward, shot.TanV);
            departTarget = anchor => {
                Vector3d now = target.GetWorldPos3D();
                CamPose p = Shots.Reaim(shot, now, tb, sx, shot.TanV);
                return new CamPose(now + p.Off - anchor, p.Rot, p.TanV);
            };
        }

        private static Quaternion BodyRotation(CelestialBody b)
        {
            return (b.bodyTransform != null ? b.bodyTransform : b.transform).rotation;
        }

        // Keeps the departure's final shot, relative to the body's rotation, for the arrival.
        private void Carry(CelestialBody b, bool aerial, Vector3d off, Quaternion rot, Vector3 ray, double tanV)
        {
            // The shot is stored in the body's rotation frame. When the arrival turns it back with
            // the body's rotation at that time, a planet that spun 10° during the load turns the
            // opening by 10° too, so the same ground stays in view.
            Quaternion inv = Quaternion.Inverse(BodyRotation(b));
            carryBody = b;
            carryAerial = aerial;
            carryOff = (Vector3d)(inv * (Vector3)off);
            carryRot = inv * rot;
            carryRay = ray;
            carryTanV = tanV;
            carryValid = true;
        }

        // Plans the departure: a turn away from the start (rising clear of the planet
        // first when the camera is low or the destination is behind it), then the
        // flight to the destination shot.
        private void PlanFlight(double size, Vector3d anchor)
        {
            // Field-of-view tangent of the intermediate pose.
            double tanV = Math.Tan(S.cameraFov * 0.5 * Math.PI / 180);
            Vector3d subject = travelSubject();
            Vector3d centre = departBody.position;
            // Radius plus the larger of 5% of it and 10 km: 630 km for a 600 km body.
            safeRadius = departBody.Radius + Math.Max(0.05 * departBody.Radius, 10000);
            double dist = Math.Max(1, (anchor - centre).magnitude);
            Vector3d outward = (anchor - centre) / dist;
            bool sameBody = travelBody == departBody;

            Vector3d look = (subject - anchor).normalized;
            // The starting camera's up, made perpendicular to the view of the subject. When the
            // two are parallel, any perpendicular is used.
            Vector3d up = (Vector3d)(departStart.Rot * Vector3.up);
            up -= look * Vector3d.Dot(up, look);
            if (up.sqrMagnitude < 1e-6) up = ShotSolver.Perp(look);
            up = up.normalized;

            // The turn pulls back max(30 m, 7 vessel sizes) along the view and rises by 22% of
            // that.
            double back = Math.Max(30, 7 * size);
            Vector3d midOff = -look * back + up * (0.22 * back);
            bool low = dist < safeRadius;
            // The destination counts as hidden when, on another body, the line from the
            // pulled-back point to the subject passes within safeRadius of the departure body's
            // centre.
            bool hidden = !sameBody && !SegmentClears(anchor + midOff, subject, centre, safeRadius);
            bool rise = !noRise && (low || hidden);
            riseRequired = rise;

            if (rise)
            {
                // The climb reaches at least 1.3 safe radii, or the current distance if that is
                // larger.
                double riseRadius = Math.Max(dist, 1.3 * safeRadius);
                Vector3d dir = outward;
                if (!sameBody)
                {
                    Vector3d toSubject = (subject - centre).normalized;
                    double angle = Math.Acos(Math.Max(-1, Math.Min(1, Vector3d.Dot(outward, toSubject))));
                    // limit is the widest angle from the outward direction whose line to the
                    // subject can still clear the sphere, less 5°. With safeRadius/riseRadius =
                    // 1/1.3 it is about 180° − 50.3° − 5° ≈ 124.7°. Beyond that, the climb
                    // direction is swung toward the subject by the excess.
                    double limit = Math.PI - Math.Asin(Math.Min(1, safeRadius / riseRadius)) - 5 * Math.PI / 180;
                    if (angle > limit)
                    {
                        Vector3d axis = Vector3d.Cross(outward, toSubject);
                        if (axis.sqrMagnitude < 1e-10) axis = Vector3d.Cross(outward, up);
                        if (axis.sqrMagnitude < 1e-10) axis = ShotSolver.Perp(outward);
                        dir = ShotSolver.Rotate(outward, axis.normalized, angle - limit).normalized;
                    }
                }
                // The mid pose sits on the climb sphere, and up becomes the outward direction
                // there.
                midOff = centre + dir * riseRadius - anchor;
                up = dir;
            }

            Quaternion midRot = ShotSolver.AimAnyRay(subject - (anchor + midOff), new Vector3d(0, 0, 1), up);
            departMid = new CamPose(midOff, midRot, tanV);
            CamPose target = departTarget(anchor);
            Vector3d travelCentre = TravelCenter();
            double fromDist = Math.Max(1, (anchor + midOff - travelCentre).magnitude);
            double toDist = Math.Max(1, (anchor + target.Off - travelCentre).magnitude);
            // e-folds of distance change about the travel centre: from 10 km to 1000 km is ln 100
            // ≈ 4.6.
            double folds = Math.Abs(Math.Log(fromDist / toDist));

            turnSeconds = S.departTurnSeconds;
            // A departure without a climb turns for at most 1 s. A climb adds up to 2 s, 0.2 s per
            // e-fold of growth in distance from the anchor.
            if (noRise) turnSeconds = Math.Min(turnSeconds, 1);
            if (rise)
                turnSeconds += Math.Min(2, 0.2 * Math.Log(Math.Max(1, midOff.magnitude / Math.Max(1, departStart.Off.magnitude))));
            // Each e-fold adds 0.35 s, so 4.6 e-folds add about 1.6 s, capped at departMaxSeconds.
            travelSeconds = Math.Min((double)S.departMaxSeconds, S.departSeconds + 0.35 * folds);
            // May replace both durations with ones fitted to the measured view change.
            RetimeFlight(anchor);
            Log.Info(string.Format(CultureInfo.InvariantCulture, "flight: {0}{1:F0} km to {2:F0} km from {3}'s centre, {4:F1} s",
                                   rise ? (low ? "rise first (low), " : "rise first (destination behind the planet), ") : "",
                                   fromDist / 1000, toDist / 1000, travelBody.bodyName, turnSeconds + travelSeconds));
        }

        private Vector3d TravelCenter()
        {
            // The travel centre is the body's position unless a starter gave a fixed centre, such
            // as an editor building's middle.
            if (travelCenter == null) return travelBody.position;
            return travelCenter();
        }

        private static bool SegmentClears(Vector3d a, Vector3d b, Vector3d centre, double radius)
        {
            Vector3d ab = b - a;
            double len2 = ab.sqrMagnitude;
            // Parameter of the point on the segment closest to the centre, clamped to 0…1. A
            // zero-length segment uses a itself.
            double f = len2 > 0 ? Math.Max(0, Math.Min(1, Vector3d.Dot(centre - a, ab) / len2)) : 0;
            return (a + ab * f - centre).magnitude >= radius;
        }

        private static Vector3d OutsideSphere(Vector3d p, Vector3d centre, double radius)
        {
            Vector3d o = p - centre;
            double d = o.magnitude;
            // Points outside the radius, within 1 m of the centre, or NaN (where every comparison
            // fails) are returned unchanged. Any other point is pushed out onto the sphere.
            if (!(d < radius) || !(d > 1)) return p;
            return centre + o * (radius / d);
        }

        private Vector3d TerrainClamp(Vector3d cam)
        {
            try
            {
                // A 4 m margin eased over 8 m, measured on the departure body. Any exception
                // leaves the camera where it was.
                return SoftGround(departBody, cam, 4, 8);
            }
            catch
            {
                return cam;
            }
        }

        private static string SwitchDetails(Vessel v)
        {
            List<string> lines = new List<string>();
            string situation;
            try
            {
                situation = Vessel.GetSituationString(v);
            }
            catch
            {
                situation = v.situation.ToString();
            }
            lines.Add(situation);

            try
            {
                // The apoapsis line is added only for closed orbits; an escaping or hyperbolic
                // path shows only Pe. The two parts are joined on one line.
                if (v.orbit != null
                    && (v.situation == Vessel.Situations.ORBITING || v.situation == Vessel.Situations.SUB_ORBITAL
                        || v.situation == Vessel.Situations.ESCAPING))
                {
                    string pe = "Pe " + ArrivalText.Dist(v.orbit.PeA);
                    lines.Add(v.orbit.eccentricity < 1 ? "Ap " + ArrivalText.Dist(v.orbit.ApA) + "   ·   " + pe : pe);
                }
            }
            catch { /* no orbit line */ }

            int crew = 0;
            try
            {
                // Unloaded vessels are counted from their proto-vessel crew list, and no crew line
                // is shown for 0.
                crew = v.loaded ? v.GetCrewCount() : v.protoVessel != null ? v.protoVessel.GetVesselCrew().Count : 0;
            }
            catch { /* no crew line */ }
            if (crew > 0)
                lines.Add(crew + (crew == 1 ? " Kerbal aboard" : " Kerbals aboard"));

            // Omitted when ArrivalText.MissionTime returns null.
            string missionTime = ArrivalText.MissionTime(v.missionTime);
            if (missionTime != null) lines.Add(missionTime);
            return string.Join("\n", lines.ToArray());
        }

        private static string SafeDate()
        {
            try
            {
                return KSPUtil.PrintDate(Planetarium.GetUniversalTime(), false, false);
            }
            catch
            {
                return "";
            }
        }

        private void HideOrbits()
        {
            if (sceneOrbits != null) return;
            // Does nothing while already hidden, so the handle of the first hide is the one
            // restored.
            sceneOrbits = OrbitLines.Hide();
        }

        private void RestoreOrbits()
        {
            if (sceneOrbits == null) return;
            sceneOrbits.Restore();
            sceneOrbits = null;
        }

        // ------------------------------------------------------------------
        // Per frame
        // ------------------------------------------------------------------

        private void Update()
        {
            // These three run every frame, even when idle, so the stock loading-screen watch, the
            // preload and the HUD re-hide keep working after a transition has ended.
            WatchStockMask();
            ScenePreload.Poll(phase == Phase.Idle);
            HideModHuds();
            if (phase == Phase.Idle)
            {
                // The site is learned from the first idle frame in the Space Center and kept from
                // then on.
                if (double.IsNaN(kscLat) && HighLogic.LoadedScene == GameScenes.SPACECENTER)
                    RememberKsc();
                return;
            }
            if (measuring)
            {
                float dt = Time.unscaledDeltaTime;
                // A frame over 0.1 s counts as a stall and resets the smooth counter.
                if (dt > 0.1f)
                {
                    stallFrames++;
                    if (dt > maxStall) maxStall = dt;
                    smooth = 0;
                }
                else
                    smooth++;
            }
            // Any exception in a step aborts the transition through Fail, which still gets the
            // scene loaded.
            try
            {
                Step();
            }
            catch (Exception e)
            {
                Log.Warn("transition failed, loading normally: " + e);
                Fail();
            }
        }

        private void LateUpdate()
        {
            // Runs after the other scripts, so the pose re-applied here is what renders this
            // frame. The overlay is left to Update.
            if (phase == Phase.ArriveKsc)
            {
                try { KscApply(false); } catch { /* next frame */ }
                return;
            }
            if (phase != Phase.Depart && phase != Phase.Capture && phase != Phase.Arrive) return;
            try { ApplyCurrent(false); } catch { /* next frame */ }
        }

        private void Step()
        {
            switch (phase)
            {
                case Phase.Depart:
                    // The departure advances by at most 1/30 s per frame.
                    t += Math.Min(Time.unscaledDeltaTime, 1.0 / 30);
                    WatchMusic();
                    HoldVessels();
                    // The departure camera is gone, so the transition freezes without a screenshot
                    // and goes straight to PendingLoad.
                    if (!departAlive())
                    {
                        Freeze(false);
                        return;
                    }
                    ApplyCurrent(true);
                    // Capture keeps driving the camera until the screenshot, which is taken at the
                    // end of the frame once rendering has finished.
                    if (t >= turnSeconds + travelSeconds)
                    {
                        phase = Phase.Capture;
                        StartCoroutine(CaptureAtEndOfFrame());
                    }
                    break;
                case Phase.Capture:
                    HoldVessels();
                    ApplyCurrent(true);
                    break;
                case Phase.PendingLoad:
                    // Terrain is back on and time unpaused before the load, so the scene being
                    // left is not handed over altered.
                    KscTerrainOn();
                    Unpause();
                    phase = Phase.Loading;
                    t = 0;
                    loadIssued = true;
                    loadAt = Time.realtimeSinceStartup;
                    measuring = true;
                    stockEndPending = false;
                    // bypass lets this one LoadScene call pass through AllowLoadScene untouched.
                    bypass = true;
                    HighLogic.LoadScene(targetScene);
                    break;
                case Phase.Loading:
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
                    t += Math.Min(Time.unscaledDeltaTime, 1.0 / 30);
                    RevealFrame();
                    break;
            }
        }

        private void ApplyCurrent(bool withOverlay)
        {
            if (phase == Phase.Arrive)
            {
                ArriveApply(withOverlay);
                return;
            }
            if (staticDepart)
            {
                // A static departure only animates the card.
                if (withOverlay) overlay.Apply(DepartCard(Vector3d.zero, Quaternion.identity, 1));
                return;
            }
            Vector3d anchor = departAnchor();
            Vector3d cam;
            Quaternion rot;
            double tanV, weight;
            // t becomes a flight position through the speed profile, the pose is taken there, and
            // it is then kept off the ground.
            DepartPoseAt(FlightU(t), anchor, out cam, out rot, out tanV, out weight);
            cam = TerrainClamp(cam);
            drv.Apply(cam, rot, tanV, weight);
            // In the Space Center the home terrain is switched off once the camera climbs high.
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER && drv is CameraRig)
                KscTerrainSwitch(FlightGlobals.GetHomeBody(), cam);
            lastCam = cam;
            lastRot = rot;
            lastTanV = tanV;
            if (withOverlay) overlay.Apply(DepartCard(cam, rot, tanV));
        }

        // The departure camera at u (0…1) along the flight.
        private void DepartPoseAt(double u, Vector3d anchor, out Vector3d cam, out Quaternion rot, out double tanV, out double weight)
        {
            Vector3d bodyPos = departBody.position;
            if (!riseRequired)
            {
                // Without a climb, the camera travels on a log-distance spiral about the travel
                // centre. From 1 km to 100 km, u = 0.5 sits at 10 km, with its direction slerped
                // between the start and end directions.
                CamPose target = departTarget(anchor);
                Vector3d end = anchor + target.Off;
                Vector3d centre = TravelCenter();
                Vector3d from = anchor + departStart.Off - centre;
                Vector3d to = end - centre;
                double fromDist = Math.Max(1, from.magnitude);
                double toDist = Math.Max(1, to.magnitude);
                double dist = Math.Exp(Math.Log(fromDist) + (Math.Log(toDist) - Math.Log(fromDist)) * u);
                Vector3 dir = Vector3.Slerp((Vector3)(from / fromDist), (Vector3)(to / toDist), (float)u).normalized;
                cam = centre + (Vector3d)dir * dist;

                Vector3d subject = travelSubject();
                Vector3 endRay = (Quaternion.Inverse(target.Rot) * (Vector3)(subject - end).normalized).normalized;
                Vector3d start = anchor + departStart.Off;
                Vector3 startRay = (Quaternion.Inverse(departStart.Rot) * (Vector3)(subject - start).normalized).normalized;
                // If the subject was behind or far off the start view (ray z < 0.2), the screen
                // ray starts from the centre of the screen instead.
                if (startRay.z < 0.2f) startRay = Vector3.forward;
                Vector3 ray = Vector3.Lerp(startRay, endRay, (float)u).normalized;
                Vector3 up = Vector3.Slerp(departStart.Rot * Vector3.up, target.Rot * Vector3.up, (float)u);
                rot = ShotSolver.AimAnyRay(subject - cam, (Vector3d)ray, (Vector3d)up);
                // The roll and aim of the start, relative to a pure aim at the subject, are kept
                // and eased out over the first half of the flight, so the move starts without a
                // jump.
                Quaternion startTwist = Quaternion.Inverse(ShotSolver.AimAnyRay(subject - start, (Vector3d)startRay, (Vector3d)(departStart.Rot * Vector3.up))) * departStart.Rot;
                rot = rot * Quaternion.Slerp(startTwist, Quaternion.identity, Overlay.Ease((float)Math.Min(1, u / 0.5)));
                // Over the last 15% the rotation slerps to the exact target, so the flight ends
                // exactly on departTarget.
                if (u > 0.85)
                    rot = Quaternion.Slerp(rot, target.Rot, Overlay.Ease((float)((u - 0.85) / 0.15)));
                // The field of view is interpolated in log space, and the rig weight grows from
                // 0.3 to 1.
                tanV = Math.Exp(Math.Log(departStart.TanV) + (Math.Log(target.TanV) - Math.Log(departStart.TanV)) * u);
                weight = 0.3 + 0.7 * u;

                // Keep-out radius: never larger than safeRadius or the start distance, and, on the
                // same body, the end distance. This way the push never moves the camera off points
                // the flight must reach.
                double keepOut = Math.Min(safeRadius, (anchor + departStart.Off - bodyPos).magnitude);
                if (departBody == travelBody)
                    keepOut = Math.Min(keepOut, (end - bodyPos).magnitude);
                if (!noRise)
                    cam = OutsideSphere(cam, bodyPos, keepOut);
                return;
            }

            if (u < flightUMid)
            {
                double uMid = flightUMid;
                // During the climb the pose blends from the start to the mid pose, and the weight
                // rises from 0 to 0.3.
                double s = uMid > 0 ? Math.Min(1, u / uMid) : 1;
                CamPose pose = CamPose.Blend(departStart, departMid, s);
                cam = anchor + pose.Off;
                rot = pose.Rot;
                tanV = pose.TanV;
                weight = 0.3 * s;
                double keepOut = Math.Min(safeRadius, Math.Min((anchor + departStart.Off - bodyPos).magnitude,
                                                               (anchor + departMid.Off - bodyPos).magnitude));
                cam = OutsideSphere(cam, bodyPos, keepOut);
                return;
            }

            double mid = flightUMid;
            // p is the position after the climb, rescaled to 0…1. The spiral then runs from the
            // mid pose to the destination, as in the path without a climb.
            double p = Math.Min(1, Math.Max(0, (u - mid) / Math.Max(0.0001, 1 - mid)));
            CamPose dest = departTarget(anchor);
            Vector3d destCam = anchor + dest.Off;
            Vector3d travelCentre = TravelCenter();
            Vector3d fromMid = anchor + departMid.Off - travelCentre;
            Vector3d toDest = destCam - travelCentre;
            double midDist = Math.Max(1, fromMid.magnitude);
            double destDist = Math.Max(1, toDest.magnitude);
            double along = Math.Exp(Math.Log(midDist) + (Math.Log(destDist) - Math.Log(midDist)) * p);
            Vector3 way = Vector3.Slerp((Vector3)(fromMid / midDist), (Vector3)(toDest / destDist), (float)p).normalized;
            cam = travelCentre + (Vector3d)way * along;

            Vector3d subj = travelSubject();
            Vector3 destRay = (Quaternion.Inverse(dest.Rot) * (Vector3)(subj - destCam).normalized).normalized;
            // The screen ray starts at the centre of the screen, where the mid pose aims.
            Vector3 aim = Vector3.Lerp(Vector3.forward, destRay, (float)p).normalized;
            Vector3 upDir = Vector3.Slerp(departMid.Rot * Vector3.up, dest.Rot * Vector3.up, (float)p);
            rot = ShotSolver.AimAnyRay(subj - cam, (Vector3d)aim, (Vector3d)upDir);
            if (p > 0.85)
                rot = Quaternion.Slerp(rot, dest.Rot, Overlay.Ease((float)((p - 0.85) / 0.15)));
            tanV = Math.Exp(Math.Log(departMid.TanV) + (Math.Log(dest.TanV) - Math.Log(departMid.TanV)) * p);
            weight = 0.3 + 0.7 * p;
            double outside = Math.Min(safeRadius, (anchor + departMid.Off - bodyPos).magnitude);
            if (departBody == travelBody)
                outside = Math.Min(outside, (destCam - bodyPos).magnitude);
            cam = OutsideSphere(cam, bodyPos, outside);
        }

        // Position along the flight at a time, following the speed profile over the
        // flight's arc length (falling back to a plain ease).
        private double FlightU(double time)
        {
            if (flightLam == null || flightLen <= 1e-9)
                return Overlay.Ease((float)Math.Min(1, time / Math.Max(0.0001, turnSeconds + travelSeconds)));

            // Real time is scaled onto the profile's own duration. A profile longer than flightT
            // is played faster, and a shorter one slower.
            double tau = Math.Min(flightProfileT, Math.Max(0, time * flightProfileT / Math.Max(1e-6, flightT)));
            double s = ProfileAt(tau);
            int n = flightLam.Length;
            if (s <= 0) return 0;
            if (s >= flightLen) return 1;

            // Binary search for the table entries around distance s, then linear interpolation.
            // With 301 entries and s halfway between lam[150] and lam[151], u = 150.5/300.
            int lo = 0;
            int hi = n - 1;
            while (hi - lo > 1)
            {
                int m = (lo + hi) >> 1;
                if (flightLam[m] < s) lo = m;
                else hi = m;
            }
            double a = flightLam[lo];
            double b = flightLam[hi];
            double f = b > a ? (s - a) / (b - a) : 0;
            return (lo + f) / (n - 1);
        }

        // Distance covered by tau: a sine ramp up, constant peak rate, a sine ramp down.
        private double ProfileAt(double tau)
        {
            double ramp = flightRamp;
            double peak = flightPeak;
            double total = flightProfileT;
            if (tau <= 0) return 0;
            if (tau >= total) return flightLen;
            if (tau < ramp)
                return peak * (0.5 * tau - ramp / (2 * Math.PI) * Math.Sin(Math.PI * tau / ramp));
            double afterRamp = 0.5 * peak * ramp;
            if (tau <= total - ramp)
                return afterRamp + peak * (tau - ramp);
            double left = total - tau;
            // The ramp down mirrors the ramp up from the far end, so the distance reaches
            // flightLen exactly at the total time.
            return flightLen - peak * (0.5 * left - ramp / (2 * Math.PI) * Math.Sin(Math.PI * left / ramp));
        }

        // Measures how much the view changes along the flight and fits a speed
        // profile within the configured rate and acceleration.
        private void RetimeFlight(Vector3d anchor)
        {
            flightLam = null;
            double planned = Math.Max(0.0001, turnSeconds + travelSeconds);
            // Fraction of u spent on the climb: the eased ratio of turn time to total time.
            flightUMid = Overlay.Ease((float)Math.Min(1, turnSeconds / planned));
            try
            {
                const int Steps = 300;
                double[] lam = new double[Steps + 1];
                Vector3d bodyPos = departBody.position;
                Vector3d centre = TravelCenter();
                bool sameBody = travelBody == departBody;
                Vector3 lastFwd = Vector3.forward;
                double lastTan = 1;
                double lastDist = 1;
                for (int i = 0; i <= Steps; i++)
                {
                    double u = i / (double)Steps;
                    Vector3d cam;
                    Quaternion rot;
                    double tan, weight;
                    DepartPoseAt(u, anchor, out cam, out rot, out tan, out weight);
                    double dist = (cam - centre).magnitude;
                    // Between different bodies the distance is the nearer of the travel centre and
                    // the departure body, so leaving the departure body also counts as change.
                    if (!sameBody) dist = Math.Min(dist, (cam - bodyPos).magnitude);
                    dist = Math.Max(1, dist);
                    Vector3 fwd = rot * Vector3.forward;
                    if (i == 0)
                        lam[i] = 0;
                    else
                    {
                        // View change per step: e-folds of distance, plus radians turned, plus
                        // e-folds of field of view.
                        double change = Math.Abs(Math.Log(dist / lastDist)) + Vector3.Angle(lastFwd, fwd) * Math.PI / 180
                                      + Math.Abs(Math.Log(tan / lastTan));
                        lam[i] = lam[i - 1] + change;
                    }
                    lastFwd = fwd;
                    lastTan = tan;
                    lastDist = dist;
                }

                double len = lam[Steps];
                double peak = Math.Max(0.1, (double)S.flightMaxRate);
                double accel = Math.Max(0.05, (double)S.flightMaxAccel);
                // Ramp time for a sine ramp whose peak acceleration is accel.
                double ramp = peak * Math.PI / (2 * accel);
                // Too little change to reach the peak: the peak is lowered so that the two ramps
                // cover len alone. Peak 1 and accel 0.5 give a 3.14 s ramp; with len = 2 the peak
                // becomes √(2·0.5·2/π) ≈ 0.80, each ramp about 2.51 s, 5.01 s in all.
                if (len < peak * ramp)
                {
                    peak = Math.Sqrt(2 * accel * len / Math.PI);
                    ramp = peak * Math.PI / (2 * accel);
                }
                double cruise = peak > 0 ? Math.Max(0, (len - peak * ramp) / peak) : 0;
                double profileT = 2 * ramp + cruise;
                // Nearly no view change: the table is left null and the plain ease is used.
                if (len < 1e-6 || profileT < 0.001) return;

                flightLam = lam;
                flightLen = len;
                flightPeak = peak;
                flightRamp = ramp;
                flightProfileT = profileT;
                // At least the planned time. A longer profile is allowed only up to max(planned,
                // departMaxSeconds), and FlightU speeds it up beyond that.
                double total = Math.Min(Math.Max(planned, profileT), Math.Max(planned, (double)S.departMaxSeconds));
                flightT = total;
                travelSeconds = Math.Max(0.1, total - turnSeconds);
                // If the turn would swallow almost the whole flight, the time is split in half
                // instead.
                if (turnSeconds > total - 0.1)
                {
                    turnSeconds = 0.5 * total;
                    travelSeconds = total - turnSeconds;
                }
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                                       "flight timing: {0:F1} e-folds of view change, {1:F1} s (was {2:F1} s; peak {3:F2}/s, ramps {4:F1} s{5})",
                                       len, total, planned, peak * profileT / total, ramp * total / profileT,
                                       profileT > total + 0.05 ? ", sped up to fit departMaxSeconds" : ""));
            }
            catch (Exception e)
            {
                flightLam = null;
                Log.Warn("flight timing: " + e.Message);
            }
        }

        private OverlayFrame DepartCard(Vector3d cam, Quaternion rot, double tanV)
        {
            // Travel progress is 0 during the turn and then rises to 1. The bars come in over 1.2
            // s, the title fades in between 55% and 75% of the travel, the detail between 65% and
            // 85%, and the rule between 50% and 80%.
            double travel = t <= turnSeconds ? 0 : Math.Min(1, (t - turnSeconds) / travelSeconds);
            OverlayFrame frame = new OverlayFrame
            {
                Bars = (float)(t / 1.2),
                LowerThird = lowerThird,
                TitleAlpha = Mathf.Clamp01((float)((travel - 0.55) / 0.2)),
                DetailAlpha = Mathf.Clamp01((float)((travel - 0.65) / 0.2)),
                Line = Mathf.Clamp01((float)((travel - 0.5) / 0.3))
            };
            frame.MarkerAlpha = frame.TitleAlpha;
            if (framedBody != null)
                frame.PlanetOnScreen = CameraRig.ProjectSphere(cam, rot, tanV, framedBody.position, framedBody.Radius,
                                                               out frame.Planet, out frame.PlanetRadius);
            if (switchVessel != null && S.showVesselMarker)
                frame.MarkerOnScreen = CameraRig.ProjectMarker(cam, rot, tanV, switchVessel.GetWorldPos3D(), switchVesselSize,
                                                               switchVessel.mainBody, S.barFraction, out frame.Marker);
            return frame;
        }

        private IEnumerator CaptureAtEndOfFrame()
        {
            // Waits until the frame is fully rendered before the screenshot is taken.
            yield return new WaitForEndOfFrame();
            Freeze(true);
        }

        // Holds the last frame on screen and hands the load over.
        private void Freeze(bool capture)
        {
            // A second call, such as an early freeze followed by the capture coroutine, is
            // ignored.
            if (phase != Phase.Depart && phase != Phase.Capture) return;
            try
            {
                if (capture)
                {
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    Color32[] pixels = shot.GetPixels32();
                    // Every pixel is made opaque so that the held frame shows no transparent
                    // holes.
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i].a = 255;
                    shot.SetPixels32(pixels);
                    // Uploads the pixels and drops the CPU copy.
                    shot.Apply(false, true);
                    overlay.SetFrozen(shot);
                }
                if (framedBody != null)
                    frozenPlanetOnScreen = CameraRig.ProjectSphere(lastCam, lastRot, lastTanV, framedBody.position, framedBody.Radius,
                                                                   out frozenPlanet, out frozenPlanetRadius);
                cardAtFreeze = DepartCard(lastCam, lastRot, lastTanV);
                Log.Info("frozen; " + overlay.Describe());
                RecordTrackingPose();
                // Clearing the target vessel stops DepartCard from projecting the marker again
                // after the freeze.
                switchVessel = null;
                overlay.Apply(LoadingOverlay(0));
            }
            catch (Exception e)
            {
                Log.Warn("frame capture: " + e.Message);
            }
            // The departure camera is released whether or not the capture worked.
            try { drv.Leave(); } catch { /* already gone */ }
            reenableOnFail = null;
            // The load itself is issued by the next Step, one frame later.
            phase = Phase.PendingLoad;
        }

        private OverlayFrame LoadingOverlay(double tl)
        {
            float zoom = 1f;
            frozenZoom = zoom;
            OverlayFrame frame = new OverlayFrame
            {
                Bars = 1f,
                FrozenAlpha = 1f,
                FrozenZoom = zoom,
                LowerThird = lowerThird || !frozenPlanetOnScreen,
                TitleAlpha = Mathf.Max(cardAtFreeze.TitleAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8))),
                DetailAlpha = Mathf.Max(cardAtFreeze.DetailAlpha, Mathf.Clamp01((float)((tl - 0.7) / 0.8))),
                MarkerOnScreen = cardAtFreeze.MarkerOnScreen,
                Marker = cardAtFreeze.Marker,
                MarkerAlpha = Mathf.Max(cardAtFreeze.MarkerAlpha, Mathf.Clamp01((float)((tl - 0.3) / 0.8)))
            };
            frame.Line = Mathf.Max(cardAtFreeze.Line, Mathf.Clamp01((float)(tl / 1.0)));
            if (frozenPlanetOnScreen)
            {
                // The frozen image zooms about the planet's position, as a fraction of the screen,
                // or about the centre when the planet was off screen.
                frame.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width, frozenPlanet.y / Screen.height);
                frame.PlanetOnScreen = true;
                frame.Planet = frozenPlanet;
                frame.PlanetRadius = frozenPlanetRadius * zoom;
            }
            else
                frame.FrozenPivot = new Vector2(0.5f, 0.5f);
            return frame;
        }

        private void LoadingFrame()
        {
            overlay.Apply(LoadingOverlay(t));
            MatchTrackingPose(false);
            // Runs once, when the scene arrives: the stock mask stops drawing, the HUD is hidden
            // again, and outside flight the lock mask becomes SceneLocks.
            if (sceneArrived && !sceneHudHidden)
            {
                sceneHudHidden = true;
                Milestone("scene loaded");
                SuppressMask();
                HideHud();
                if (targetScene != GameScenes.FLIGHT)
                {
                    InputLockManager.RemoveControlLock(LockId);
                    InputLockManager.SetControlLock(SceneLocks, LockId);
                }
            }
            KeepHudOff();
            if (sceneArrived) SuppressMask();

            bool ready;
            if (S.liveLoading)
            {
                // Live loading shows the scene early: 5 frames in a row usable or ready, and the
                // last 3 frames under 0.1 s.
                bool usable = sceneArrived && (Usable() || Ready());
                usableFrames = usable ? usableFrames + 1 : 0;
                ready = usableFrames >= 5 && smooth >= 3;
            }
            else
            {
                // Otherwise the scene must be ready for 20 frames in a row, each under 0.05 s.
                bool done = sceneArrived && Ready();
                settle = done && Time.unscaledDeltaTime < 0.05f ? settle + 1 : 0;
                ready = settle >= 20;
            }

            // After 120 s the reveal starts anyway.
            if (t > 120)
            {
                Log.Warn("scene never looked ready - revealing");
                BeginReveal();
                return;
            }
            if (!ready || t < S.loadingMinSeconds) return;

            Milestone("scene shown");
            Vessel active = FlightGlobals.ActiveVessel;
            // The arrival shot runs only when the loaded active vessel is the one picked;
            // otherwise the scene is simply revealed.
            if (kind == Kind.VesselSwitch && active != null && active.id == targetId)
            {
                BeginArrive(active);
                return;
            }
            if (kind == Kind.Launch && active != null && HighLogic.LoadedSceneIsFlight)
            {
                BeginArrive(active);
                return;
            }
            if ((kind == Kind.ToKsc || kind == Kind.SaveLoad || kind == Kind.SpaceCenter || kind == Kind.EditorExit)
                && HighLogic.LoadedScene == GameScenes.SPACECENTER)
            {
                BeginArriveKsc();
                return;
            }
            BeginReveal();
        }

        // The new scene can be shown even though the game's loading screen may still be up.
        private bool Usable()
        {
            switch (targetScene)
            {
                case GameScenes.FLIGHT:
                    Vessel v = FlightGlobals.ActiveVessel;
                    return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && v != null && v.loaded
                           && FlightCamera.fetch != null && FlightCamera.fetch.GetPivot() != null;
                case GameScenes.SPACECENTER:
                    if (HighLogic.LoadedScene != GameScenes.SPACECENTER) return false;
                    FlightCamera fc = FlightCamera.fetch;
                    // The Space Center is usable once the flight camera is parented to the
                    // transform named "CameraTransform" and its camera script exists.
                    return fc != null && fc.transform.parent != null && fc.transform.parent.name == "CameraTransform"
                           && FindObjectOfType<SpaceCenterCamera2>() != null;
                case GameScenes.TRACKSTATION:
                    return HighLogic.LoadedScene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null
                           && PlanetariumCamera.fetch.target != null;
                case GameScenes.EDITOR:
                    return HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch != null;
                default:
                    return HighLogic.LoadedScene == targetScene;
            }
        }

        private bool Ready()
        {
            // Ready also needs the stock loading screen's camera to be off, which SuppressMask
            // leaves untouched.
            if (!MaskHidden()) return false;
            if (targetScene != GameScenes.FLIGHT) return HighLogic.LoadedScene == targetScene;
            return HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null
                   && FlightGlobals.ActiveVessel.loaded && FlightCamera.fetch != null && FlightCamera.fetch.GetPivot() != null;
        }

        private static bool MaskHidden()
        {
            try
            {
                LoadingBufferMask mask = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
                // A missing mask or camera counts as hidden, and so does any exception.
                if (mask == null || mask.camera == null) return true;
                return !mask.camera.enabled;
            }
            catch
            {
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Arriving on a vessel
        // ------------------------------------------------------------------

        private void BeginArrive(Vessel v)
        {
            FlightCamera fc = FlightCamera.fetch;
            rig = new CameraRig(S, fc);
            retakes = 0;
            retakeRequested = false;
            // While the arrival holds its establishing shot, up to 3 losses of the camera are
            // taken back in ArriveStep. A loss during the zoom, or a fourth loss, ends the
            // arrival.
            rig.TakenAway = () => {
                if (phase == Phase.Arrive && retStart < 0 && retakes < 3)
                {
                    retakeRequested = true;
                    return;
                }
                EndArrive("camera retargeted");
            };
            arriveVessel = v;
            arrivePlan = null;
            arriveSize = Shots.VesselSize(v);
            CelestialBody body = v.mainBody;
            Vector3d anchor = rig.Anchor(v);
            double sx = 2 * S.planetScreenX - 1;

            Vector3d dOff;
            Quaternion dRot;
            Vector3 dRay;
            double dTan;
            // Opening shot, in order: the door shot for a launch, the carried shot when it is on
            // the same body, an aerial shot for near-surface craft, and a solved orbital shot.
            if (kind == Kind.Launch && DoorPose(v, anchor, out dOff, out dRot, out dRay, out dTan))
            {
                estPose = a => Shots.ReaimOnVessel(dOff, dRot, dRay, dTan);
            }
            else if (carryValid && carryBody == body)
            {
                Quaternion bodyRot = BodyRotation(body);
                // The carried offset and rotation are turned back with the body's current
                // rotation.
                Vector3d off = (Vector3d)(bodyRot * (Vector3)carryOff);
                Quaternion rot = bodyRot * carryRot;
                if (carryAerial)
                {
                    Vector3 ray = carryRay;
                    double tan = carryTanV;
                    estPose = a => Shots.ReaimOnVessel(off, rot, ray, tan);
                }
                else
                {
                    Shot shot = new Shot { Mode = "carried", Offset = off, Rot = rot, TanV = carryTanV };
                    estPose = a => Shots.Reaim(shot, a, body, sx, shot.TanV);
                }
            }
            else if (Shots.SurfaceLike(v))
            {
                Vector3d off;
                Quaternion rot;
                Vector3 ray;
                double tan;
                Shots.Aerial(S, anchor, body, v.altitude, out off, out rot, out ray, out tan);
                estPose = a => Shots.ReaimOnVessel(off, rot, ray, tan);
            }
            else
            {
                Shot shot = ShotSolver.Solve(S, anchor, body, Shots.SunDir(body), arriveSize, CameraRig.Aspect);
                estPose = a => Shots.Reaim(shot, a, body, sx, shot.TanV);
            }
            // The carried shot is used at most once.
            carryValid = false;

            // Waits for unpacking only with live loading, and only for a launch or a near-surface
            // craft that is still packed.
            waitUnpack = S.liveLoading && (kind == Kind.Launch || Shots.SurfaceLike(v)) && v.packed;
            titleText = v.vesselName;
            detailText = SwitchDetails(v);
            overlay.SetTexts(titleText, detailText);
            Log.Info("arriving on " + v.vesselName + "; " + overlay.Describe());
            InputLockManager.SetControlLock(ArriveLocks, LockId);
            HideHud();
            rig.Take();
            HideOrbits();
            t = 0;
            retStart = -1;
            // liveAt 0 shows the craft at once; −1 waits for the unpack.
            liveAt = waitUnpack ? -1 : 0;
            unpackLogged = !v.packed;
            phase = Phase.Arrive;
            ArriveApply(true);
        }

        private void ArriveStep()
        {
            t += Math.Min(Time.unscaledDeltaTime, 1.0 / 30);
            Vessel v = arriveVessel;
            // The arrival ends and the reveal takes over if the active vessel or the flight camera
            // changes.
            if (v == null || FlightGlobals.ActiveVessel != v || rig.Fc != FlightCamera.fetch)
            {
                EndArrive("vessel or camera gone");
                return;
            }
            if (MapView.MapIsEnabled
                || (CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight))
            {
                EndArrive("camera mode changed");
                return;
            }
            KeepHudOff();
            if (retakeRequested)
            {
                retakeRequested = false;
                retakes++;
                rig.Retake();
                Log.Info("the game re-targeted the camera while loading - taken back (" + retakes + ")");
            }
            if (!unpackLogged && !v.packed)
            {
                unpackLogged = true;
                Milestone("craft unpacked");
            }
            // The craft goes live once it unpacks, or after 60 s regardless.
            if (liveAt < 0 && (!v.packed || t > 60))
            {
                liveAt = t;
                if (v.packed) Log.Warn("craft still packed after 60 s - showing it anyway");
            }
            if (liveAt >= 0 && retStart < 0)
            {
                double live = t - liveAt;
                // A skip key, Escape or a click more than 0.5 s after going live starts the zoom
                // home, lasting at most 2 s.
                if (live > 0.5
                    && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0)))
                {
                    StartReturn(Math.Min((double)S.zoomInSeconds, 2));
                }
                else if (live >= S.establishSeconds && (smooth >= 10 || live > 45 || !S.liveLoading))
                {
                    Milestone("zoom in");
                    StartReturn(S.zoomInSeconds);
                }
            }
            // When the zoom has ended, the rig hands the camera to the player and the transition
            // ends.
            if (retStart >= 0 && t >= retStart + retDur)
            {
                rig.HandBack();
                Cleanup();
                return;
            }
            ArriveApply(true);
        }

        private void StartReturn(double duration)
        {
            Vector3d anchor = rig.Anchor(arriveVessel);
            // The zoom starts from wherever the establishing pose is at this moment.
            retFrom = ArrivePose(anchor);
            // Except for launches, the player's camera is turned to look along the opening shot,
            // so the zoom ends facing the same way.
            if (kind != Kind.Launch && S.keepShotAngle)
                AimHomeAlongShot(anchor, retFrom);
            CelestialBody body = arriveVessel.mainBody;
            // Paths.Make returns a route around the body when it plans one. Otherwise the zoom is
            // a plain ZoomTo blend.
            arrivePlan = Paths.Make(retFrom, rig.Home(), anchor, body.position, body.Radius);
            if (arrivePlan != null)
                Log.Info(string.Format(CultureInfo.InvariantCulture, "the craft is behind {0}: zooming around it (in view at {1:F0} % of the zoom)",
                                       body.bodyName, arrivePlan.Sw * 100));
            retStart = t;
            retDur = duration;
        }

        // Turns the player's flight camera to look along the opening shot.
        private void AimHomeAlongShot(Vector3d anchor, CamPose shot)
        {
            try
            {
                FlightCamera fc = rig.Fc;
                // The direction from the camera to the vessel, expressed in the flight camera's
                // frame of reference.
                Vector3d toward = -shot.Off;
                if (fc == null || toward.sqrMagnitude < 1e-6) return;
                Vector3 local = Quaternion.Inverse(FlightGlobals.GetFoR(fc.FoRMode)) * (Vector3)toward.normalized;
                // Heading from the horizontal components, pitch from the vertical. For
                // near-surface craft the pitch is capped at 0.6 rad, then clamped to the camera's
                // own range.
                float heading = Mathf.Atan2(local.x, local.z);
                float pitch = Mathf.Asin(Mathf.Clamp(-local.y, -1f, 1f));
                if (Shots.SurfaceLike(arriveVessel)) pitch = Mathf.Min(pitch, 0.6f);
                pitch = Mathf.Clamp(pitch, fc.minPitch, fc.maxPitch);
                float hdgBefore = fc.camHdg;
                float pitchBefore = fc.camPitch;
                // Set through the static properties, which the player's camera takes up when it is
                // handed back.
                FlightCamera.CamHdg = heading;
                FlightCamera.CamPitch = pitch;
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                                       "camera ends looking along the opening shot: heading {0:F0} -> {1:F0} deg, pitch {2:F0} -> {3:F0} deg",
                                       hdgBefore * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, pitchBefore * Mathf.Rad2Deg, pitch * Mathf.Rad2Deg));
            }
            catch (Exception e)
            {
                Log.Warn("camera heading not set: " + e.Message);
            }
        }

        private CamPose ArrivePose(Vector3d anchor)
        {
            if (retStart < 0)
            {
                // Before the zoom, the establishing pose holds at full sky weight.
                skyWeight = 1;
                return estPose(anchor);
            }
            // During the zoom, eased progress s moves the pose home while the sky weight falls as
            // 1 − s.
            double s = Overlay.Ease((float)((t - retStart) / retDur));
            skyWeight = 1 - s;
            if (arrivePlan != null)
            {
                CelestialBody body = arriveVessel.mainBody;
                return Paths.Around(retFrom, rig.Home(), anchor, body.position, body.Radius, s, arrivePlan, ZoomTo);
            }
            return ZoomTo(retFrom, rig.Home(), s);
        }

        // Blends two poses, keeping the subject at a steadily moving place on screen.
        private static CamPose ZoomTo(CamPose from, CamPose to, double s)
        {
            CamPose blend = CamPose.Blend(from, to, s);
            Vector3 fromRay = Quaternion.Inverse(from.Rot) * (Vector3)(-from.Off).normalized;
            // If the subject was not in front of the start view (ray z < 0.2), a plain blend is
            // used.
            if (fromRay.z < 0.2f) return blend;
            Vector3 toRay = Quaternion.Inverse(to.Rot) * (Vector3)(-to.Off).normalized;
            // Otherwise the subject's screen position and the up direction are slerped, so the
            // subject slides steadily across the screen. Over the last 15% the rotation snaps
            // exactly to the end pose.
            Vector3 ray = Vector3.Slerp(fromRay, toRay, (float)s).normalized;
            Vector3 up = Vector3.Slerp(from.Rot * Vector3.up, to.Rot * Vector3.up, (float)s);
            Quaternion rot = ShotSolver.AimAnyRay(-blend.Off, (Vector3d)ray, (Vector3d)up);
            if (s > 0.85)
                rot = Quaternion.Slerp(rot, to.Rot, Overlay.Ease((float)((s - 0.85) / 0.15)));
            return new CamPose(blend.Off, rot, blend.TanV);
        }

        private void ArriveApply(bool withOverlay)
        {
            Vessel v = arriveVessel;
            Vector3d anchor = rig.Anchor(v);
            CamPose pose = ArrivePose(anchor);
            // The camera is first limited by CameraRig.ClampAltitude.
            Vector3d cam = CameraRig.ClampAltitude(anchor + pose.Off, anchor, v.mainBody);
            if (kind == Kind.Launch)
            {
                double zoom = retStart >= 0 ? Overlay.Ease((float)((t - retStart) / retDur)) : 0;
                // For launches, the camera is kept just above the ground, and the hold fades as
                // the zoom completes: zoom 0 gives the fully lifted point, zoom 1 the raw one.
                if (zoom < 1)
                {
                    Vector3d soft = SoftGround(v.mainBody, cam, 3, 6);
                    cam = soft + (cam - soft) * zoom;
                }
            }
            rig.Apply(cam, pose.Rot, pose.TanV, skyWeight);
            if (!withOverlay) return;

            // The text fades out over 0.6 s, ending min(1.5 s, 0.3·retDur) after the zoom starts.
            // With retDur 3 it fades from 0.3 s to 0.9 s in. Before the zoom the value is huge and
            // clamps to 1.
            float text = (float)(((retStart >= 0 ? retStart + Math.Min(1.5, 0.3 * retDur) : double.MaxValue) - t) / 0.6);
            OverlayFrame frame = new OverlayFrame
            {
                Bars = retStart >= 0 ? (float)((retStart + retDur - t) / Math.Min(1.2, retDur)) : 1f,
                LowerThird = true,
                FrozenAlpha = liveAt < 0 ? 1f : 1f - Overlay.Ease((float)((t - liveAt) / Mathf.Clamp(S.establishSeconds, 0.4f, 1.2f))),
                FrozenZoom = 1f,
                FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = Mathf.Clamp01(Mathf.Min(1f, text)),
                DetailAlpha = Mathf.Clamp01(Mathf.Min(1f, text)),
                MarkerAlpha = Mathf.Clamp01(text)
            };
            if (S.showVesselMarker)
                frame.MarkerOnScreen = CameraRig.ProjectMarker(cam, pose.Rot, pose.TanV, v.CoMD, arriveSize, v.mainBody,
                                                               S.barFraction, out frame.Marker);
            overlay.Apply(frame);
        }

        private void EndArrive(string why)
        {
            // Ignored outside Arrive, so a second cause cannot start a second reveal.
            if (phase != Phase.Arrive) return;
            Log.Info("vessel shot ended early: " + why);
            try { rig.HandBack(); } catch { /* already released */ }
            BeginReveal();
        }

        // ------------------------------------------------------------------
        // Arriving at the Space Center
        // ------------------------------------------------------------------

        private void BeginArriveKsc()
        {
            FlightCamera fc = FlightCamera.fetch;
            Transform ct = fc != null ? fc.transform.parent : null;
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Without the camera transform, the home body or the scaled camera, there is nothing
            // to fly, so the scene is just revealed.
            if (ct == null || home == null || ScaledCamera.Instance == null)
            {
                BeginReveal();
                return;
            }

            kscScc = FindObjectOfType<SpaceCenterCamera2>();
            kscCt = ct;
            kscHomeTan = Math.Tan(fc.FieldOfView * 0.5 * Math.PI / 180);
            // The planet's screen side is mirrored when the card sits in the lower third.
            kscSx = lowerThird ? 1 - 2 * S.planetScreenX : 2 * S.planetScreenX - 1;
            Quaternion bodyRot = BodyRotation(home);
            // A non-aerial shot carried for the home body becomes the opening; otherwise a far
            // shot of the site is solved now.
            if (carryValid && carryBody == home && !carryAerial)
            {
                kscOffB = carryOff;
                kscRotB = carryRot;
                kscTan = carryTanV;
            }
            else
            {
                Shot shot = ShotSolver.SolveFar(S, KscSite(home), home, Shots.SunDir(home), CameraRig.Aspect, true);
                Quaternion inv = Quaternion.Inverse(bodyRot);
                kscOffB = (Vector3d)(inv * (Vector3)shot.Offset);
                kscRotB = inv * shot.Rot;
                kscTan = shot.TanV;
            }
            carryValid = false;
            kscPlan = null;
            kscSettledAt = -1;
            kscFromBuilding = false;

            // When leaving an editor, the opening is the facade shot of the building left. It is
            // stored relative to the facility transform, so it follows the building.
            if (kind == Kind.EditorExit)
            {
                try
                {
                    FacadeShot fs;
                    if (FacadePose(exitFacility, home, ct.position, out fs))
                    {
                        kscFacT = fs.Fac.facilityTransform;
                        kscFacPos = kscFacT.InverseTransformPoint(fs.End);
                        kscFacRot = Quaternion.Inverse(kscFacT.rotation) * fs.Rot;
                        kscFacTan = fs.Tan;
                        kscFromBuilding = true;
                        Log.Info("arriving at the Space Center from outside the " + (exitFacility == EditorFacility.SPH ? "SPH" : "VAB")
                                 + " (" + fs.Describe + ")");
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("building view: " + e.Message);
                }
            }

            // kscWarmDoneAt −1 starts a warm-up phase, used only with live loading and a positive
            // warm-up time.
            kscWarmDoneAt = S.warmUpSeconds > 0f && S.liveLoading ? -1 : 0;
            kscRig = new CameraRig(S, fc) { HandBackOnLeave = false };
            kscRig.TakenAway = () => EndKsc("camera taken");
            InputLockManager.SetControlLock(AllLocks, LockId);
            HideHud();
            kscRig.Take();
            t = 0;
            retStart = -1;
            phase = Phase.ArriveKsc;

            CamPose from, to;
            Vector3d anchor;
            // Poses are computed once here, for the log, before the first frame is applied.
            KscPoses(home, out from, out to, out anchor);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                                   "arriving at the Space Center from {0:F0} km, ending {1:F0} m above sea level, {2:F0} m from the camera pivot{3}; {4}",
                                   from.Off.magnitude / 1000, (anchor + to.Off - home.position).magnitude - home.Radius, to.Off.magnitude,
                                   sccSyncFailed || SccUpdateTransform == null ? " (camera not placed)" : "", overlay.Describe()));
            KscApply(true);
        }

        private void KscPoses(CelestialBody home, out CamPose from, out CamPose to, out Vector3d anchor)
        {
            // The camera transform must be placed before its pose is read.
            SyncKscCamera();
            // Poses are offsets from the camera script's own position, or from the camera
            // transform when the script is missing.
            anchor = kscScc != null ? (Vector3d)kscScc.transform.position : (Vector3d)kscCt.position;
            // The end pose is the player's Space Center camera exactly as that script placed it.
            to = new CamPose((Vector3d)kscCt.position - anchor, kscCt.rotation, kscHomeTan);
            if (kscFromBuilding && kscFacT != null)
            {
                from = new CamPose((Vector3d)kscFacT.TransformPoint(kscFacPos) - anchor, kscFacT.rotation * kscFacRot, kscFacTan);
                return;
            }
            Quaternion bodyRot = BodyRotation(home);
            Shot shot = new Shot { Mode = "ksc", Offset = (Vector3d)(bodyRot * (Vector3)kscOffB), Rot = bodyRot * kscRotB, TanV = kscTan };
            Vector3d site = KscSite(home);
            // The stored shot is turned back with the body's current rotation and re-aimed at the
            // site.
            CamPose p = Shots.Reaim(shot, site, home, kscSx, shot.TanV);
            from = new CamPose(site + p.Off - anchor, p.Rot, p.TanV);
        }

        // Has SpaceCenterCamera2 place its camera transform now.
        private void SyncKscCamera()
        {
            if (kscScc == null || SccUpdateTransform == null || sccSyncFailed) return;
            try
            {
                SccUpdateTransform.Invoke(kscScc, null);
            }
            catch (Exception e)
            {
                sccSyncFailed = true;
                Log.Warn("placing the Space Center camera: " + e.Message);
            }
        }

        // Hides the main menu's buttons and text under the card.
        private static void HideMenu()
        {
            int hidden = 0;
            try
            {
                UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Buttons are deactivated, including inactive children, but only those active
                    // themselves get counted. Text and canvases are disabled instead.
                    foreach (TextProButton3D button in root.GetComponentsInChildren<TextProButton3D>(true))
                    {
                        if (button != null && button.gameObject.activeSelf)
                        {
                            button.gameObject.SetActive(false);
                            hidden++;
                        }
                    }
                    foreach (TMPro.TextMeshPro text in root.GetComponentsInChildren<TMPro.TextMeshPro>(false))
                    {
                        if (text != null && text.enabled)
                        {
                            text.enabled = false;
                            hidden++;
                        }
                    }
                    foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(false))
                    {
                        if (canvas != null && canvas.enabled)
                        {
                            canvas.enabled = false;
                            hidden++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("hiding the menu: " + e.Message);
            }
            Log.Info("main menu hidden (" + hidden + " objects)");
        }

        private static bool MusicPlaying()
        {
            try
            {
                MusicLogic music = MusicLogic.fetch;
                return music != null && ((music.audio1 != null && music.audio1.isPlaying) || (music.audio2 != null && music.audio2.isPlaying));
            }
            catch
            {
                return false;
            }
        }

        private void WatchMusic()
        {
            // Reports the moment the music stops, once per transition, and only if it was playing
            // when the card began.
            if (musicLogged || !musicWasPlaying) return;
            if (MusicPlaying()) return;
            musicLogged = true;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                                   "the game's music stopped {0:F2} s into the card (time scale {1}, preloaded scene held: {2}, audio listener paused: {3})",
                                   Time.realtimeSinceStartup - clickAt, Time.timeScale, ScenePreload.Stalling, AudioListener.pause));
        }

        private void KscStep()
        {
            t += Math.Min(Time.unscaledDeltaTime, 1.0 / 30);
            // The arrival ends if the rig, the camera transform or the scene is lost.
            if (kscRig == null || kscCt == null || kscRig.Fc != FlightCamera.fetch || HighLogic.LoadedScene != GameScenes.SPACECENTER)
            {
                EndKsc("camera or scene gone");
                return;
            }
            KeepHudOff();
            // The save load holds its card for saveHoldSeconds; every other kind uses
            // establishSeconds.
            double hold = kind == Kind.SaveLoad ? S.saveHoldSeconds : S.establishSeconds;

            // Warm-up ends once warmUpSeconds have passed and the scene is Settled, or after
            // settleMaxSeconds regardless.
            if (kscWarmDoneAt < 0 && ((t >= S.warmUpSeconds && Settled()) || t > S.settleMaxSeconds))
            {
                kscWarmDoneAt = t;
                Milestone(t > S.settleMaxSeconds ? "Space Center view still busy, going on" : "Space Center view built");
            }
            // Settling is checked at least 0.3 s after warm-up, and gives up after
            // settleMaxSeconds more. Without live loading it is immediate.
            if (kscWarmDoneAt >= 0 && kscSettledAt < 0 && t >= kscWarmDoneAt + 0.3
                && (Settled() || t > kscWarmDoneAt + S.settleMaxSeconds || !S.liveLoading))
            {
                kscSettledAt = t;
                Milestone(t > kscWarmDoneAt + S.settleMaxSeconds ? "scene still busy, going on" : "scene settled");
            }

            // A skip more than 0.5 s in fills in any missing warm-up and settle times and zooms
            // within at most 2 s.
            if (retStart < 0 && t > 0.5
                && (Input.GetKeyDown(S.skipKey) || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(0)))
            {
                if (kscWarmDoneAt < 0) kscWarmDoneAt = t;
                if (kscSettledAt < 0) kscSettledAt = t;
                retStart = t;
                retDur = Math.Min((double)S.zoomInSeconds, 2);
                PlanKsc();
            }
            else if (retStart < 0 && kscSettledAt >= 0 && t >= kscSettledAt + hold
                     && (smooth >= 10 || t > kscSettledAt + hold + 45 || !S.liveLoading))
            {
                Milestone("zoom down");
                retStart = t;
                retDur = S.zoomInSeconds;
                PlanKsc();
            }

            if (retStart >= 0 && t >= retStart + retDur)
            {
                ReleaseKsc();
                Cleanup();
                return;
            }
            KscApply(true);
        }

        private void PlanKsc()
        {
            kscPlan = null;
            // A building opening is always close to the site, so no route around the planet is
            // planned for it.
            if (kscFromBuilding) return;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null || kscCt == null) return;
            CamPose from, to;
            Vector3d anchor;
            KscPoses(home, out from, out to, out anchor);
            kscPlan = Paths.Make(from, to, anchor, home.position, home.Radius);
            if (kscPlan != null)
                Log.Info(string.Format(CultureInfo.InvariantCulture, "the Space Center is behind {0}: zooming around it (in view at {1:F0} % of the zoom)",
                                       home.bodyName, kscPlan.Sw * 100));
        }

        private void KscApply(bool withOverlay)
        {
            if (kscRig == null || kscCt == null) return;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (home == null) return;

            double zoom = retStart >= 0 ? Overlay.Ease((float)((t - retStart) / retDur)) : 0;
            CamPose from, to;
            Vector3d anchor;
            KscPoses(home, out from, out to, out anchor);
            CamPose pose = kscPlan != null
                           ? Paths.Around(from, to, anchor, home.position, home.Radius, zoom, kscPlan, ZoomTo)
                           : ZoomTo(from, to, zoom);
            Vector3d cam = anchor + pose.Off;
            bool warming = kscWarmDoneAt < 0;
            // During warm-up the camera sits at the player's end pose at weight 0, so the scene
            // builds its view there behind the frozen frame.
            if (warming)
                kscRig.Apply(anchor + to.Off, to.Rot, to.TanV, 0);
            else if (zoom < 1)
            {
                // Below full zoom, the camera is kept 50 m outside the planet and softly above the
                // ground. The hold fades with the square of the zoom, so it lets go late in the
                // move.
                Vector3d soft = SoftGround(home, OutsideSphere(cam, home.position, home.Radius + 50), 4, 8);
                cam = soft + (cam - soft) * (zoom * zoom);
            }
            if (!warming)
                kscRig.Apply(cam, pose.Rot, pose.TanV, 1 - zoom);
            // The terrain switch follows the position that was actually applied.
            KscTerrainSwitch(home, warming ? anchor + to.Off : cam);
            if (!withOverlay) return;

            float text = Mathf.Clamp01((float)(((retStart >= 0 ? retStart + Math.Min(1.5, 0.3 * retDur) : double.MaxValue) - t) / 0.6));
            OverlayFrame frame = new OverlayFrame
            {
                Bars = retStart >= 0 ? (float)((retStart + retDur - t) / Math.Min(1.2, retDur)) : 1f,
                LowerThird = lowerThird,
                FrozenAlpha = kscSettledAt < 0 ? 1f : 1f - Overlay.Ease((float)((t - kscSettledAt) / 0.6)),
                FrozenZoom = 1f,
                FrozenPivot = new Vector2(0.5f, 0.5f),
                TitleAlpha = text,
                DetailAlpha = text,
                Line = text
            };
            if (framedBody != null)
                frame.PlanetOnScreen = CameraRig.ProjectSphere(cam, pose.Rot, pose.TanV, home.position, home.Radius,
                                                               out frame.Planet, out frame.PlanetRadius);
            overlay.Apply(frame);
        }

        // ------------------------------------------------------------------
        // Tracking Station
        // ------------------------------------------------------------------

        private void RecordTrackingPose()
        {
            tsCarry = false;
            // Only the Space Center → Tracking Station flight carries its frozen camera. The
            // offset is stored in the body's rotation frame.
            if (kind != Kind.KscToTracking || travelBody == null) return;
            tsOffB = (Vector3d)(Quaternion.Inverse(BodyRotation(travelBody)) * (Vector3)(lastCam - travelBody.position));
            tsCarry = true;
        }

        // Places the Tracking Station camera where the frozen frame was taken.
        private void MatchTrackingPose(bool log)
        {
            if (!tsCarry || HighLogic.LoadedScene != GameScenes.TRACKSTATION) return;
            try
            {
                PlanetariumCamera pc = PlanetariumCamera.fetch;
                CelestialBody home = FlightGlobals.GetHomeBody();
                if (pc == null || pc.target == null || home == null || home.scaledBody == null) return;
                // Matched only while the Tracking Station is focused on the home body.
                if (pc.target.celestialBody != home) return;

                Vector3 off = BodyRotation(home) * (Vector3)tsOffB;
                // The stored offset is turned back with the current body rotation and shrunk into
                // scaled space. The camera then sets its heading, pitch and distance from that
                // point.
                Vector3 scaledPos = home.scaledBody.transform.position + off * ScaledSpace.InverseScaleFactor;
                float hdgBefore = pc.camHdg;
                float pitchBefore = pc.camPitch;
                float distBefore = pc.Distance;
                pc.SetCamCoordsFromPosition(scaledPos);
                if (log)
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                                           "the Tracking Station opens on the frozen frame: heading {0:F1} -> {1:F1} deg, pitch {2:F1} -> {3:F1} deg, distance {4:F0} -> {5:F0} km",
                                           hdgBefore * Mathf.Rad2Deg, pc.camHdg * Mathf.Rad2Deg, pitchBefore * Mathf.Rad2Deg, pc.camPitch * Mathf.Rad2Deg,
                                           distBefore * ScaledSpace.ScaleFactor / 1000.0, pc.Distance * ScaledSpace.ScaleFactor / 1000.0));
            }
            catch (Exception e)
            {
                tsCarry = false;
                Log.Warn("matching the Tracking Station view: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Space Center terrain
        // ------------------------------------------------------------------

        internal static bool SpaceCenterTerrainOff
        {
            get
            {
                Transitions current = instance;
                // True while a Space Center transition has switched the terrain off.
                return current != null && current.kscPqs != null && !current.kscPqs.isActive;
            }
        }

        // Switches the home body's terrain off while the camera is high above it, as flight does.
        private void KscTerrainSwitch(CelestialBody home, Vector3d cam)
        {
            try
            {
                if (kscPqs == null)
                {
                    kscPqs = home.pqsController;
                    if (kscPqs == null) return;
                    kscPqsOffAbove = 0;
                    // The switch-off height is taken from the first body-transform mod with a
                    // positive deactivation altitude. Without one it is the larger of 90 km and a
                    // quarter of the radius.
                    foreach (PQSMod_CelestialBodyTransform mod in kscPqs.GetComponentsInChildren<PQSMod_CelestialBodyTransform>(true))
                    {
                        if (mod != null && mod.deactivateAltitude > 0)
                        {
                            kscPqsOffAbove = mod.deactivateAltitude;
                            break;
                        }
                    }
                    if (kscPqsOffAbove <= 0)
                        kscPqsOffAbove = Math.Max(90000, 0.25 * home.Radius);
                    kscPqsLogged = false;
                }
                double alt = (cam - home.position).magnitude - home.Radius;
                // Hysteresis: off above 105% of the height, back on below 100%. With 100 km, the
                // terrain goes off above 105 km and comes back below 100 km.
                if (kscPqs.isActive && alt > kscPqsOffAbove * 1.05)
                {
                    kscPqs.DeactivateSphere();
                    if (!kscPqsLogged)
                    {
                        kscPqsLogged = true;
                        Log.Info(string.Format(CultureInfo.InvariantCulture,
                                               "{0}'s terrain off above {1:F0} km while the camera is up (atmosphere and clouds from space, as in flight)",
                                               home.bodyName, kscPqsOffAbove / 1000));
                    }
                }
                else if (!kscPqs.isActive && alt < kscPqsOffAbove)
                    kscPqs.ActivateSphere();
            }
            catch (Exception e)
            {
                Log.Warn("terrain switch: " + e.Message);
                // On an error the controller is forgotten, and the next call looks it up again.
                kscPqs = null;
            }
        }

        private void KscTerrainOn()
        {
            try
            {
                if (kscPqs != null && !kscPqs.isActive) kscPqs.ActivateSphere();
            }
            catch { /* nothing to restore */ }
            // The controller is forgotten in every case, so the next Space Center transition looks
            // it up afresh.
            kscPqs = null;
        }

        private void ReleaseKsc()
        {
            KscTerrainOn();
            // The fields are cleared before the release, so a callback during Release sees no rig.
            CameraRig released = kscRig;
            kscRig = null;
            kscCt = null;
            kscScc = null;
            if (released == null) return;
            try { released.Release(); } catch { /* already released */ }
            try
            {
                if (released.Fc != null && released.Fc.transform.parent != null)
                {
                    // The camera is put back onto its parent transform, where SpaceCenterCamera2
                    // expects it.
                    released.Fc.transform.localPosition = Vector3.zero;
                    released.Fc.transform.localRotation = Quaternion.identity;
                }
            }
            catch { /* camera gone */ }
        }

        private void EndKsc(string why)
        {
            if (phase != Phase.ArriveKsc) return;
            Log.Info("Space Center shot ended early: " + why);
            ReleaseKsc();
            Cleanup();
        }

        private void Milestone(string what)
        {
            float now = Time.realtimeSinceStartup;
            Log.Info(string.Format(CultureInfo.InvariantCulture, "{0}: {1:F1} s after the load started ({2:F1} s after the click)",
                                   what, now - loadAt, now - clickAt));
        }

        // ------------------------------------------------------------------
        // The game's own loading screen
        // ------------------------------------------------------------------

        // Keeps the game's loading-screen camera from drawing over the card.
        private static void SuppressMask()
        {
            // Saves the camera's culling mask and clear flags, then sets them so it draws nothing.
            // The camera stays enabled, so MaskHidden and Ready still wait for the game to turn it
            // off.
            if (maskSuppressed) return;
            try
            {
                LoadingBufferMask mask = MaskInstanceField != null ? MaskInstanceField.GetValue(null) as LoadingBufferMask : null;
                if (mask == null || mask.camera == null) return;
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
            if (!maskSuppressed) return;
            // Cleared first, so a failed restore is not tried again.
            maskSuppressed = false;
            try
            {
                if (maskCam != null)
                {
                    maskCam.cullingMask = maskCull;
                    maskCam.clearFlags = maskClear;
                }
            }
            catch { /* camera gone */ }
            maskCam = null;
        }

        // Restores the loading-screen camera once the game ends its own loading screen.
        private void WatchStockMask()
        {
            if (!maskSuppressed && !stockEndPending) return;
            // Only while idle or once the new scene is showing; during the departure and loading
            // the mask stays suppressed.
            if (phase != Phase.Idle && phase != Phase.Arrive && phase != Phase.ArriveKsc && phase != Phase.Reveal) return;
            bool ended;
            try
            {
                // The stock loading screen has ended when its camera is gone or disabled.
                ended = maskCam == null || !maskCam.enabled;
            }
            catch
            {
                ended = true;
            }
            if (!ended) return;
            if (stockEndPending || measuring)
                Milestone(measuring ? "KSP's own loading screen ended (transition still running)" : "KSP's own loading screen ended");
            stockEndPending = false;
            RestoreMask();
        }

        // ------------------------------------------------------------------
        // Reveal and ending
        // ------------------------------------------------------------------

        private void BeginReveal()
        {
            MatchTrackingPose(true);
            tsCarry = false;
            HideHud();
            // Orbit lines stay visible in the Tracking Station and are hidden anywhere else.
            if (targetScene != GameScenes.TRACKSTATION) HideOrbits();
            phase = Phase.Reveal;
            t = 0;
        }

        private void RevealFrame()
        {
            if (t < 1.5) KeepHudOff();
            // The frozen frame and the text fade between 0.3 and 1.5 s, and the bars between 0.6
            // and 1.8 s. Cleanup runs at 1.9 s, and the HUD is kept off for the first 1.5 s.
            float fade = 1f - Overlay.Ease((float)((t - 0.3) / 1.2));
            float text = fade;
            OverlayFrame frame = new OverlayFrame
            {
                Bars = 1f - Overlay.Ease((float)((t - 0.6) / 1.2)),
                FrozenAlpha = fade,
                FrozenZoom = frozenZoom,
                LowerThird = lowerThird || !frozenPlanetOnScreen,
                TitleAlpha = Mathf.Clamp01(text),
                DetailAlpha = Mathf.Clamp01(text),
                Line = Mathf.Clamp01(text)
            };
            if (frozenPlanetOnScreen)
            {
                frame.FrozenPivot = new Vector2(frozenPlanet.x / Screen.width, frozenPlanet.y / Screen.height);
                frame.PlanetOnScreen = true;
                frame.Planet = frozenPlanet;
                frame.PlanetRadius = frozenPlanetRadius * frozenZoom;
            }
            overlay.Apply(frame);
            if (t >= 1.9) Cleanup();
        }

        private void Unpause()
        {
            if (!pausedByUs) return;
            pausedByUs = false;
            Time.timeScale = timeScaleBefore > 0f ? timeScaleBefore : 1f;
        }

        private void FreezeTime()
        {
            try
            {
                // The game's own pause is lifted and its "gamePause" lock removed, so time is held
                // only by the zero time scale. Unpause later restores it.
                if (FlightDriver.Pause) FlightDriver.SetPause(false, false);
            }
            catch { /* not in flight */ }
            InputLockManager.RemoveControlLock("gamePause");
            // A non-positive scale is remembered as 1, so Unpause never restores a frozen game.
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
                if (KSP.UI.UIMasterController.Instance != null)
                    KSP.UI.UIMasterController.Instance.HideUI();
            }
            catch (Exception e)
            {
                Log.Warn("hide HUD: " + e.Message);
            }
            uiHidden = true;
        }

        private void KeepHudOff()
        {
            try
            {
                KSP.UI.UIMasterController ui = KSP.UI.UIMasterController.Instance;
                // The HUD is hidden again only when one of its cameras or canvases has come back
                // on.
                if (ui != null
                    && ((ui.uiCamera != null && ui.uiCamera.enabled)
                        || (ui.mainCanvas != null && ui.mainCanvas.enabled)
                        || (ui.appCanvas != null && ui.appCanvas.enabled)))
                    ui.HideUI();
            }
            catch { /* next frame */ }
            uiHidden = true;
        }

        // Undoes everything and, if our load was never issued, lets the game load as usual.
        private void Fail()
        {
            Unpause();
            // The phase is saved before Cleanup sets it to Idle, because the load decision below
            // depends on it.
            Phase was = phase;
            try
            {
                if (phase == Phase.Arrive && rig != null) rig.HandBack();
            }
            catch { /* already released */ }
            try
            {
                if (phase == Phase.ArriveKsc) ReleaseKsc();
            }
            catch { /* already released */ }
            try
            {
                // The departure driver is released only if it still held the camera.
                if (drv != null && (was == Phase.Depart || was == Phase.Capture)) drv.Leave();
            }
            catch { /* already released */ }
            try
            {
                if (reenableOnFail != null) reenableOnFail.enabled = true;
            }
            catch { /* gone */ }
            reenableOnFail = null;
            Cleanup();
            // If the departure never reached its load, the target scene is loaded now with bypass
            // set, so the game's request is not lost.
            if (!loadIssued && (was == Phase.Depart || was == Phase.Capture || was == Phase.PendingLoad))
            {
                loadIssued = true;
                bypass = true;
                HighLogic.LoadScene(targetScene);
            }
        }

        private void Cleanup()
        {
            // The stall summary is logged, and if the stock loading screen is still up,
            // WatchStockMask reports when it ends.
            if (measuring)
            {
                measuring = false;
                Milestone(string.Format(CultureInfo.InvariantCulture, "transition done ({0} frames over 0.1 s, longest {1:F1} s)",
                                        stallFrames, maxStall));
                if (!MaskHidden())
                    stockEndPending = true;
                else
                    Log.Info("KSP's own loading screen had already ended");
            }
            phase = Phase.Idle;
            KscTerrainOn();
            try
            {
                if (overlay != null) overlay.Destroy();
            }
            catch { /* already gone */ }
            overlay = null;
            RestoreOrbits();
            InputLockManager.RemoveControlLock(LockId);
            Unpause();
            // The HUD is shown again only if a transition hid it.
            if (uiHidden)
            {
                try
                {
                    GameEvents.onShowUI.Fire();
                    if (KSP.UI.UIMasterController.Instance != null)
                        KSP.UI.UIMasterController.Instance.ShowUI();
                }
                catch { /* the scene brings its own HUD */ }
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
            departVessel = null;
            arriveVessel = null;
            switchVessel = null;
            // Every closure is dropped, so nothing from this transition stays alive.
            departTarget = estPose = null;
        }

        // Keeps loaded vessels on rails while the camera is away.
        private static void HoldVessels()
        {
            try
            {
                List<Vessel> loaded = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < loaded.Count; i++)
                {
                    // Each unpacked loaded vessel goes on rails, and unpacking is held off.
                    if (loaded[i] != null && !loaded[i].packed)
                        loaded[i].GoOnRails();
                }
                OrbitPhysicsManager.HoldVesselUnpack(10);
            }
            catch { /* not in flight */ }
        }

        // A box in a transform's space (or in world space when T is null).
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
                // Bits 0, 1 and 2 of i choose the x, y and z signs; i = 5 (binary 101) is the +x,
                // −y, +z corner. Corners are in world space when T is set, and as stored
                // otherwise.
                Vector3 local = B.center + Vector3.Scale(B.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                if (T == null) return local;
                return T.TransformPoint(local);
            }

            public float Height(Vector3 up)
            {
                // Spread of the eight corners along up, as used for the flat-box test in
                // BuildingBox.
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

        /// <summary>
        /// Which departure and arrival a transition uses. LoadingFrame chooses the arrival shot
        /// from it.
        /// </summary>
        private enum Kind
        {
            SpaceCenter = 0,
            VesselSwitch = 1,
            Editor = 2,
            KscToTracking = 3,
            Launch = 4,
            ToKsc = 5,
            SaveLoad = 6,
            EditorExit = 7,
        }

        /// <summary>
        /// Step handles the phases mostly in this order. An arrival may end directly in Cleanup,
        /// skipping Reveal.
        /// </summary>
        private enum Phase
        {
            Idle = 0,
            Depart = 1,
            Capture = 2,
            PendingLoad = 3,
            Loading = 4,
            Arrive = 5,
            ArriveKsc = 6,
            Reveal = 7,
        }
    }
}
