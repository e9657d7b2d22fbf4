/*
 * Stand-in for the game's flight state, written for this plug-in: the bodies and vessels of the
 * flight, the active one, the frames of reference the camera turns with, and the switch between
 * vessels. The game's own switch, setActiveVessel, is what other code may patch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static bool ready;
    public static bool RefFrameIsRotating;

    public static List<Vessel> VesselsLoaded { get { return Vessels.Where(v => v != null && v.loaded).ToList(); } }
    public static CelestialBody currentMainBody { get { return ActiveVessel != null ? ActiveVessel.mainBody : null; } }

    /// <summary>Whether the game may save now, and why not.</summary>
    public static ClearToSaveStatus ClearToSave()
    {
        Vessel v = ActiveVessel;
        if (v == null) return ClearToSaveStatus.CLEAR;
        if (v.mainBody != null && v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth && !v.LandedOrSplashed)
            return ClearToSaveStatus.NOT_IN_ATMOSPHERE;
        if (v.FindPartModulesImplementing<ModuleEngines>().Any(e => e.EngineIgnited && e.finalThrust > 0))
            return ClearToSaveStatus.NOT_UNDER_ACCELERATION;
        return ClearToSaveStatus.CLEAR;
    }

    /// <summary>The player's switch: the game's own switch, forced past the save check.</summary>
    public static void SetActiveVessel(Vessel v) { setActiveVessel(v, false, true); }

    public static bool ForceSetActiveVessel(Vessel v) { return setActiveVessel(v, true, true); }

    /// <summary>
    /// Makes the vessel the active one. A loaded vessel is switched to in the scene; an unloaded
    /// one is reached by saving the flight and loading it again focused on that vessel.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool setActiveVessel(Vessel v, bool force, bool fireEvents)
    {
        if (v == null || v == ActiveVessel) return false;
        if (!force && ClearToSave() != ClearToSaveStatus.CLEAR) return false;
        Vessel from = ActiveVessel;
        if (!v.loaded)
        {
            if (fireEvents) GameEvents.onVesselSwitchingToUnloaded.Fire(from, v);
            SwitchingToUnloaded?.Invoke(v);
            FlightDriver.StartupBehaviour = FlightDriver.StartupBehaviours.RESUME_SAVED_FILE;
            FlightDriver.FocusVesselAfterLoad = Vessels.IndexOf(v);
            HighLogic.LoadScene(GameScenes.FLIGHT);
            return true;
        }
        ActiveVessel = v;
        if (FlightCamera.fetch != null) FlightCamera.fetch.SetTarget(v.transform);
        if (fireEvents) GameEvents.onVesselChange.Fire(v);
        return true;
    }

    /// <summary>The game saves the flight before it reloads it on another vessel.</summary>
    public static System.Action<Vessel> SwitchingToUnloaded;

    /// <summary>The planet the game starts on: the first body that is neither a star nor a moon.</summary>
    public static CelestialBody GetHomeBody()
    {
        return Bodies.FirstOrDefault(b => b != null && !b.isStar && b.referenceBody != null && b.referenceBody.isStar);
    }

    /// <summary>The rotation of a camera frame of reference at the active vessel.</summary>
    public static Quaternion GetFoR(FoRModes mode)
    {
        Vessel v = ActiveVessel;
        if (v == null || v.mainBody == null || mode == FoRModes.OBT_ABS) return Quaternion.identity;
        Vector3 up = ((Vector3)(v.GetWorldPos3D() - v.mainBody.position)).normalized;
        Vector3 north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        if (north.sqrMagnitude < 1e-6f) north = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
        return Quaternion.LookRotation(north.normalized, up);
    }
}

public enum ClearToSaveStatus { CLEAR = 0, NOT_WHILE_ABOUT_TO_CRASH = 1, NOT_IN_ATMOSPHERE = 2, NOT_UNDER_ACCELERATION = 3, NOT_WHILE_THROTTLED_UP = 4, NOT_WHILE_MOVING_OVER_SURFACE = 5, NOT_IN_SPACE = 6 }

/// <summary>What the player's input may do; a lock switches bits off.</summary>
[System.Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1UL << 0, ROLL = 1UL << 1, YAW = 1UL << 2, THROTTLE = 1UL << 3,
    STAGING = 1UL << 4, CAMERAMODES = 1UL << 5,
    GROUP_ABORT = 1UL << 6, GROUP_GEARS = 1UL << 7, GROUP_LIGHTS = 1UL << 8, GROUP_BRAKES = 1UL << 9,
    GROUP_STAGE = 1UL << 10, MAP = 1UL << 11, QUICKSAVE = 1UL << 12, QUICKLOAD = 1UL << 13,
    PAUSE = 1UL << 14, TIMEWARP = 1UL << 15, EDITOR_UI = 1UL << 16, KSC_ALL = 1UL << 17,
    ALL = 0x0FFFFFFFFFFFFFFFUL,
    All = ALL
}

public static class InputLockManager
{
    private static readonly Dictionary<string, ControlTypes> locks = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locked, string lockID) { locks[lockID] = locked; return locked; }
    public static void RemoveControlLock(string lockID) { locks.Remove(lockID); }
    public static ControlTypes GetControlLock(string lockID) { return locks.TryGetValue(lockID, out ControlTypes c) ? c : ControlTypes.None; }
    public static void ClearControlLocks() { locks.Clear(); }
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }

    public static CameraManager Instance;
    public CameraMode currentCameraMode = CameraMode.Flight;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

    public void SetCameraFlight() { currentCameraMode = CameraMode.Flight; MapView.MapIsEnabled = false; }
}

/// <summary>How the next flight starts, and the flight's pause.</summary>
public static class FlightDriver
{
    public enum StartupBehaviours { NEW_FROM_FILE, RESUME_SAVED_FILE, RESUME_SAVED_CACHE, NEW_FROM_CRAFT_NODE }

    public static StartupBehaviours StartupBehaviour = StartupBehaviours.RESUME_SAVED_FILE;
    public static int FocusVesselAfterLoad = -1;
    public static string LaunchSiteName;
    public static string newShipToLoadPath;
    public static Game FlightStateCache;
    public static bool Pause { get; private set; }

    public static void SetPause(bool pause, bool displayMessage = true)
    {
        Pause = pause;
        if (pause) InputLockManager.SetControlLock(ControlTypes.ALL, "gamePause");
        else InputLockManager.RemoveControlLock("gamePause");
    }
}
