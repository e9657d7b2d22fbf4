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
