using System.Collections.Generic;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// Decides when an arrival shot should play, and keeps at most one playing at a time.
    ///
    /// An arrival is the active vessel in orbit (or sub-orbital) around a body it has not visited
    /// before, outside any atmosphere, captured, and with its periapsis above the surface. The
    /// shot only starts once no engine has been thrusting for a while, the vessel has settled
    /// after a switch or a change of body, and it has been off rails for a moment. While the
    /// camera is busy the arrival waits.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Director : MonoBehaviour
    {
        private static Director instance;

        private Settings S;
        private Cinematic active;

        private Vessel watched;
        private CelestialBody watchedBody;
        private float quiet;      // seconds off rails with no engine thrusting
        private float settled;    // seconds since the vessel was switched in or changed body
        private float offRails;   // seconds since the vessel last came off rails
        private float engineScanAge = 999f;
        private List<ModuleEngines> engines = new List<ModuleEngines>();
        private float lastNote = -999f;

        private const float SettleSeconds = 5f;
        private const float OffRailsSeconds = 1f;

        /// <summary>
        /// Hand the camera back if an arrival shot is running.
        /// </summary>
        public static void AbortActive(string why)
        {
            // Clear the reference so Update stops driving the ended shot.
            if (instance != null && instance.active != null) { instance.active.Abort(why); instance.active = null; }
        }

        private void Awake()
        {
            instance = this;
            S = Settings.Load();
            GameEvents.onVesselWasModified.Add(OnVesselModified);
            Log.Info("v" + AssemblyInfo.Version + " ready" + (S.enabled ? "" : " (disabled in settings.cfg)")
                + (S.previewKey != KeyCode.None ? ", preview key " + S.previewKey : ""));
        }

        private void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(OnVesselModified);
            // Clear the static only if it still points here, since a newer instance may already
            // have set itself.
            if (instance == this) instance = null;
            if (active != null) { active.Abort("scene ended"); active = null; }
        }

        private void OnVesselModified(Vessel v)
        {
            // Re-scan the engines at once when the active vessel's parts change, rather than
            // waiting out the scan interval.
            if (v != null && v == FlightGlobals.ActiveVessel) engineScanAge = 999f;
        }

        private void Update()
        {
            // While a shot runs, no arrival checks are made and the timers below do not advance.
            if (active != null)
            {
                active.Update();
                if (active.Done) active = null;
                return;
            }

            if (!S.enabled || !FlightGlobals.ready) return;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.mainBody == null) return;

            // A different vessel restarts every timer and forces an engine scan on this frame.
            if (v != watched) { watched = v; quiet = 0; settled = 0; offRails = 0; engineScanAge = 999f; }
            // A change of body resets quiet and settled, but offRails keeps counting.
            if (v.mainBody != watchedBody) { watchedBody = v.mainBody; quiet = 0; settled = 0; }
            settled += Time.deltaTime;
            if (v.packed) offRails = 0; else offRails += Time.deltaTime;

            engineScanAge += Time.deltaTime;
            // Engines are scanned at most every 2 s. Setting the age to 999 forces the next frame
            // to scan.
            if (engineScanAge > 2)
            {
                engines = v.FindPartModulesImplementing<ModuleEngines>() ?? new List<ModuleEngines>();
                engineScanAge = 0;
            }
            bool burning = AnyEngineThrusting();
            if (burning) quiet = 0;
            else if (!v.packed) quiet += Time.deltaTime;

            if (S.previewKey != KeyCode.None && Input.GetKeyDown(S.previewKey))
            {
                string reason = CameraBusy(v, false);
                // A preview skips the visit record and the arrival checks. Returning here keeps
                // the same frame from also triggering an arrival.
                if (reason == null) active = Cinematic.Begin(S, v, true);
                else Log.Info("preview not possible: " + reason);
                return;
            }

            ArrivalTracker tracker = v.FindVesselModuleImplementing<ArrivalTracker>();
            if (tracker == null) return;
            tracker.EnsureSeeded();

            CelestialBody body = v.mainBody;
            // The timers are checked before the first-visit mark and the orbit.
            if (quiet < S.quietSeconds || settled < SettleSeconds || offRails < OffRailsSeconds) return;
            if (tracker.HasVisited(body)) return;
            if (body.isStar && !S.includeStars) return;
            if (!Arrived(v, body)) return;

            string busy = CameraBusy(v, true);
            if (busy != null)
            {
                // Leave the first-visit mark alone while the camera is busy, so the shot can still
                // trigger the moment it is free. Log it once in a while rather than every frame.
                if (S.debugLog && Time.unscaledTime - lastNote > 10)
                {
                    lastNote = Time.unscaledTime;
                    Log.Info("arrived at " + body.bodyName + ", waiting: " + busy);
                }
                return;
            }

            // The body is marked only once the camera is free, just before the shot starts.
            tracker.MarkVisited(body);
            active = Cinematic.Begin(S, v, false);
        }

        private void LateUpdate()
        {
            if (active != null)
            {
                active.LateUpdate();
                if (active.Done) active = null;
            }
        }

        private static bool Arrived(Vessel v, CelestialBody body)
        {
            if (v.situation != Vessel.Situations.ORBITING && v.situation != Vessel.Situations.SUB_ORBITAL)
                return false;
            // Inside the atmosphere a shot would frame the vessel being torn apart.
            if (body.atmosphere && v.altitude < body.atmosphereDepth) return false;

            Orbit o = v.orbit;
            if (!Arrival.IsCaptured(o, body)) return false;
            // A periapsis below the surface means the vessel is still falling in.
            return o.PeR > body.Radius;
        }

        /// <summary>Why a shot cannot start right now, or null if it can.</summary>
        private string CameraBusy(Vessel v, bool forTrigger)
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return "no flight camera";
            // updateActive is false when something else has taken over the camera's update.
            if (!fc.updateActive) return "another mod is driving the camera";
            if (fc.Target == null) return "camera has no target";
            if (MapView.MapIsEnabled) return "map view";
            if (CameraManager.Instance == null
                || CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Flight)
                return "not in the flight camera";
            if (FlightDriver.Pause) return "paused";
            if (!v.loaded) return "vessel not loaded";
            // Warp is only waited out for triggering; a manually requested preview plays wherever
            // you are, because that is what checking it is for.
            if (forTrigger && TimeWarp.CurrentRate > 1.01f) return "time warp";
            return null;
        }

        private bool AnyEngineThrusting()
        {
            for (int i = 0; i < engines.Count; i++)
            {
                ModuleEngines e = engines[i];
                if (e == null || !e.EngineIgnited || !e.isOperational) continue;
                // A raised throttle counts even before any thrust has built up.
                if (e.finalThrust > 0.001f || e.currentThrottle > 0.001f) return true;
            }
            return false;
        }
    }
}
