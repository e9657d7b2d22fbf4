/*
 * Stand-in for the game's cameras, written for this plug-in: the flight camera on its pivot
 * (which follows its target and turns with the frame of reference, heading and pitch), the map
 * and Tracking Station camera in scaled space, the scaled-space sky camera and the galaxy
 * backdrop. Each places its own transform every frame while its update is on, as the game's do.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Each camera component records itself in a static fetch or Instance field on Awake, and on
/// destroy clears that field only if it still holds itself, so a newer camera replaces an older
/// one. Create builds the flight camera as a child of its own pivot object. In LateUpdate the
/// flight camera moves the pivot onto Target, turns it by FlightGlobals.GetFoR and then by heading
/// and pitch in radians, and sits Distance units behind the pivot on its local -z. The map camera
/// circles the scaled-space position of its MapObject's body or vessel. SetCamCoordsFromPosition
/// derives heading, clamped pitch and clamped distance from a position. ScaledCamera copies a
/// reference transform, with the position divided by ScaleFactor.
/// </summary>
public enum FoRModes { SRF_HDG, SRF_NORTH, SRF_VELOCITY, OBT_ABS, OBT_VELOCITY }

public class FlightCamera : MonoBehaviour
{
    public enum Modes { AUTO, FREE, ORBITAL, CHASE, LOCKED }

    public static FlightCamera fetch;

    public Camera mainCamera;
    public Callback AbortExternalControl;
    public Modes mode = Modes.AUTO;
    public Modes autoMode = Modes.FREE;
    public FoRModes FoRMode = FoRModes.SRF_NORTH;
    public float camHdg, camPitch;
    public float Distance = 50f, startDistance = 50f, minDistance = 3f, maxDistance = 150000f;
    public float vesselSwitchBackoffPadding = 2f, vesselSwitchBackoffFOVFactor = 1.5f;
    public Transform Target;

    private bool updateOn = true;
    private Transform pivot;
    private float offsetHdg, offsetPitch;
    private Quaternion frameOfReference = Quaternion.identity, tgtFoR = Quaternion.identity, lastFoR = Quaternion.identity;
    private float FoRlerp = 1f;

    public bool updateActive { get { return updateOn; } }
    public float FieldOfView { get { return mainCamera != null ? mainCamera.fieldOfView : 60f; } }
    public float minPitch = -1.5f, maxPitch = 1.5f;
    public static float CamHdg { get { return fetch != null ? fetch.camHdg : 0f; } set { if (fetch != null) fetch.camHdg = value; } }
    public static float CamPitch { get { return fetch != null ? fetch.camPitch : 0f; } set { if (fetch != null) fetch.camPitch = value; } }

    /// <summary>Builds the camera under its pivot.</summary>
    public static FlightCamera Create(string name)
    {
        var pivotGo = new GameObject(name + " pivot");
        var go = new GameObject(name);
        go.transform.SetParent(pivotGo.transform, false);
        go.tag = "MainCamera";
        var fc = go.AddComponent<FlightCamera>();
        fc.pivot = pivotGo.transform;
        fc.mainCamera = go.AddComponent<Camera>();
        return fc;
    }

    protected virtual void Awake() { fetch = this; }
    protected virtual void OnDestroy() { if (fetch == this) fetch = null; if (pivot != null) Destroy(pivot.gameObject); }

    public Transform GetPivot() { return pivot; }

    public void SetFoV(float fov) { if (mainCamera != null) mainCamera.fieldOfView = fov; }
    public void SetDistanceImmediate(float d) { Distance = Mathf.Clamp(d, minDistance, maxDistance); }

    public void DeactivateUpdate() { updateOn = false; }
    public void ActivateUpdate() { updateOn = true; }

    /// <summary>Follows a new target; whoever drives the camera from outside is told to let go.</summary>
    public void SetTarget(Transform target)
    {
        Target = target;
        AbortExternalControl?.Invoke();
    }

    public static Modes GetAutoModeForVessel(Vessel v)
    {
        bool high = v.situation == Vessel.Situations.ORBITING || v.situation == Vessel.Situations.ESCAPING
            || v.situation == Vessel.Situations.SUB_ORBITAL;
        return high && !(v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth) ? Modes.ORBITAL : Modes.FREE;
    }

    protected virtual void LateUpdate()
    {
        if (!updateOn || pivot == null) return;
        if (Target != null) pivot.position = Target.position;
        frameOfReference = Quaternion.Slerp(lastFoR, tgtFoR, FoRlerp);
        pivot.rotation = FlightGlobals.GetFoR(FoRMode)
            * Quaternion.AngleAxis(camHdg * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(camPitch * Mathf.Rad2Deg, Vector3.right);
        Quaternion r = Quaternion.identity;
        if (offsetHdg != 0f) r = Quaternion.AngleAxis(offsetHdg * Mathf.Rad2Deg, Vector3.up) * r;
        if (offsetPitch != 0f) r = r * Quaternion.AngleAxis(offsetPitch * Mathf.Rad2Deg, Vector3.right);
        transform.localPosition = Vector3.back * Distance;
        transform.localRotation = r;
    }
}

/// <summary>The body or vessel the map camera looks at.</summary>
public class MapObject : MonoBehaviour
{
    public CelestialBody celestialBody;
    public Vessel vessel;
}

public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch;

    public float camHdg, camPitch;
    public float minPitch = -1.5f, maxPitch = 1.5f;
    public float Distance = 600f, minDistance = 3f, maxDistance = 1e6f;
    public MapObject target;

    protected virtual void Awake() { fetch = this; }
    protected virtual void OnDestroy() { if (fetch == this) fetch = null; }

    /// <summary>Takes heading, pitch and distance from a camera position in scaled space.</summary>
    public void SetCamCoordsFromPosition(Vector3 wPos)
    {
        Vector3 rel = wPos - TargetScaled();
        Distance = Mathf.Clamp(rel.magnitude, minDistance, maxDistance);
        Vector3 back = rel.normalized;
        camPitch = Mathf.Clamp(Mathf.Asin(-back.y), minPitch, maxPitch);
        camHdg = (float)(Math.Atan2(-back.x, -back.z) - Planetarium.InverseRotAngle * Math.PI / 180.0);
    }

    private Vector3 TargetScaled()
    {
        if (target == null) return Vector3.zero;
        Vector3d local = target.celestialBody != null ? target.celestialBody.position
            : target.vessel != null ? target.vessel.GetWorldPos3D() : Vector3d.zero;
        return ScaledSpace.LocalToScaledSpace(local);
    }

    protected virtual void LateUpdate()
    {
        Quaternion g = Quaternion.AngleAxis(camHdg * Mathf.Rad2Deg + (float)Planetarium.InverseRotAngle, Vector3.up)
            * Quaternion.AngleAxis(camPitch * Mathf.Rad2Deg, Vector3.right);
        transform.rotation = g;
        transform.position = TargetScaled() + g * Vector3.back * Distance;
    }
}

/// <summary>Scaled space: the far view, 1/6000 the size of the world.</summary>
public static class ScaledSpace
{
    public static float ScaleFactor = 6000f;
    public static float InverseScaleFactor { get { return 1f / ScaleFactor; } }

    public static Vector3d LocalToScaledSpace(Vector3d localSpacePoint) { return localSpacePoint * InverseScaleFactor; }
    public static Vector3d ScaledToLocalSpace(Vector3d scaledSpacePoint) { return scaledSpacePoint * ScaleFactor; }
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
    public Transform tgtRef;
    public Camera cam;
    public Camera galaxyCamera;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

    // Follows the camera it mirrors, in scaled space.
    protected virtual void LateUpdate()
    {
        if (tgtRef == null) return;
        transform.position = ScaledSpace.LocalToScaledSpace(tgtRef.position);
        transform.rotation = tgtRef.rotation;
        if (galaxyCamera != null) galaxyCamera.transform.rotation = tgtRef.rotation;
    }
}

public class GalaxyCubeControl : MonoBehaviour
{
    public static GalaxyCubeControl Instance;
    public Color maxGalaxyColor = Color.white;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}
