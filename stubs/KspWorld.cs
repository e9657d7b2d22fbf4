/*
 * Stand-in for the game's solar system and vessels, written for this plug-in: celestial bodies on
 * Keplerian orbits, with their size, gravity, atmosphere and rotation; orbits with real two-body
 * maths (apsides, period, position at a time, true anomaly at a radius); vessels on an orbit or
 * on the surface, with parts, engines and vessel modules. Positions are in the world frame (y up)
 * less the floating origin, which the game keeps near the active vessel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg);
public delegate void Callback<T, U>(T arg1, U arg2);

/// <summary>The world's origin shift: world positions are absolute positions less Offset.</summary>
public static class FloatingOrigin
{
    public static Vector3d Offset;
}

public class CelestialBodyScienceParams
{
    public double spaceAltitudeThreshold = 250000;
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public string displayName;
    public double Radius;
    public double gravParameter;
    public double GeeASL;
    public double sphereOfInfluence = double.PositiveInfinity;
    public bool atmosphere;
    public double atmosphereDepth;
    public double atmospherePressureSeaLevel;
    public bool atmosphereContainsOxygen;
    public bool rotates = true;
    public double rotationPeriod;
    public double initialRotation;
    public bool tidallyLocked;
    public bool isStar;
    public CelestialBody referenceBody;
    public Orbit orbit;
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public CelestialBodyScienceParams scienceValues = new CelestialBodyScienceParams();
    public PQS pqsController;
    public GameObject scaledBody;
    public Transform bodyTransform { get { return transform; } }

    /// <summary>The length of a day seen from the surface: the turn against the parent's direction.</summary>
    public double solarDayLength
    {
        get
        {
            if (!rotates || rotationPeriod <= 0) return double.PositiveInfinity;
            if (orbit == null || referenceBody == null || double.IsInfinity(orbit.period)) return rotationPeriod;
            double turns = 1.0 / rotationPeriod - 1.0 / orbit.period;
            return turns <= 0 ? double.PositiveInfinity : 1.0 / turns;
        }
    }

    /// <summary>Where the body is at a time, in absolute coordinates.</summary>
    public Vector3d AbsoluteAt(double ut)
    {
        if (referenceBody == null || orbit == null) return Vector3d.zero;
        return referenceBody.AbsoluteAt(ut) + orbit.getRelativePositionAtUT(ut);
    }

    public Vector3d getPositionAtUT(double ut) { return AbsoluteAt(ut) - FloatingOrigin.Offset; }

    public Vector3d position { get { return getPositionAtUT(Planetarium.GetUniversalTime()); } }

    /// <summary>The body's turn about its axis (world up) at a time.</summary>
    public Quaternion RotationAt(double ut)
    {
        double deg = initialRotation;
        if (rotates && rotationPeriod > 0) deg += 360.0 * ut / rotationPeriod;
        return Quaternion.AngleAxis((float)(deg % 360.0), Vector3.up);
    }

    /// <summary>The unit direction from the centre to a latitude and longitude, in degrees.</summary>
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0;
        Vector3d local = new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
        return (Vector3d)(RotationAt(Planetarium.GetUniversalTime()) * (Vector3)local);
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return position + GetSurfaceNVector(lat, lon) * (Radius + alt);
    }

    public double GetAltitude(Vector3d worldPos) { return (worldPos - position).magnitude - Radius; }

    /// <summary>Latitude of a world position, in degrees.</summary>
    public double GetLatitude(Vector3d worldPos)
    {
        Vector3d d = (worldPos - position).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, d.y))) * 180.0 / Math.PI;
    }

    /// <summary>Longitude of a world position, in degrees, against the body's turn.</summary>
    public double GetLongitude(Vector3d worldPos)
    {
        Vector3 local = Quaternion.Inverse(RotationAt(Planetarium.GetUniversalTime())) * (Vector3)(worldPos - position);
        return Math.Atan2(local.z, local.x) * 180.0 / Math.PI;
    }

    protected virtual void LateUpdate()
    {
        transform.position = position;
        transform.rotation = RotationAt(Planetarium.GetUniversalTime());
    }
}

public class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE, MANEUVER, IMPACT }

    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public Orbit nextPatch;
    public double StartUT;

    public Orbit() { }

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body; StartUT = t;
    }

    private double Mu { get { return referenceBody.gravParameter; } }
    private double P { get { return semiMajorAxis * (1 - eccentricity * eccentricity); } }
    private double MeanMotion { get { return Math.Sqrt(Mu / Math.Abs(semiMajorAxis * semiMajorAxis * semiMajorAxis)); } }

    public double period { get { return eccentricity < 1 ? 2 * Math.PI / MeanMotion : double.PositiveInfinity; } }
    public double PeR { get { return semiMajorAxis * (1 - eccentricity); } }
    public double ApR { get { return eccentricity < 1 ? semiMajorAxis * (1 + eccentricity) : double.PositiveInfinity; } }
    public double PeA { get { return PeR - referenceBody.Radius; } }
    public double ApA { get { return ApR - referenceBody.Radius; } }

    /// <summary>An orbit that leaves its body's sphere of influence ends in an escape.</summary>
    public PatchTransitionType patchEndTransition
    {
        get
        {
            if (nextPatch != null && nextPatch.referenceBody != null && nextPatch.referenceBody.referenceBody == referenceBody)
                return PatchTransitionType.ENCOUNTER;
            if (referenceBody.referenceBody != null && ApR > referenceBody.sphereOfInfluence) return PatchTransitionType.ESCAPE;
            if (PeR < referenceBody.Radius) return PatchTransitionType.IMPACT;
            return PatchTransitionType.FINAL;
        }
    }

    public double EndUT
    {
        get
        {
            if (patchEndTransition != PatchTransitionType.ESCAPE) return double.PositiveInfinity;
            return GetUTforTrueAnomaly(TrueAnomalyAtRadius(referenceBody.sphereOfInfluence), 0);
        }
    }

    /// <summary>The outgoing true anomaly (radians) at which the orbit reaches the radius.</summary>
    public double TrueAnomalyAtRadius(double r)
    {
        double c = (P / r - 1) / eccentricity;
        return Math.Acos(Math.Max(-1, Math.Min(1, c)));
    }

    private double MeanAnomalyAt(double ut) { return meanAnomalyAtEpoch + MeanMotion * (ut - epoch); }

    private double TrueFromMean(double m)
    {
        double e = eccentricity;
        if (e < 1)
        {
            m = m % (2 * Math.PI);
            double E = e > 0.8 ? Math.PI : m;
            for (int i = 0; i < 50; i++) E -= (E - e * Math.Sin(E) - m) / (1 - e * Math.Cos(E));
            return 2 * Math.Atan2(Math.Sqrt(1 + e) * Math.Sin(E / 2), Math.Sqrt(1 - e) * Math.Cos(E / 2));
        }
        double H = Math.Log(2 * Math.Abs(m) / e + 1.8) * Math.Sign(m);
        for (int i = 0; i < 50; i++) H -= (e * Math.Sinh(H) - H - m) / (e * Math.Cosh(H) - 1);
        return 2 * Math.Atan(Math.Sqrt((e + 1) / (e - 1)) * Math.Tanh(H / 2));
    }

    private double MeanFromTrue(double nu)
    {
        double e = eccentricity;
        if (e < 1)
        {
            double E = 2 * Math.Atan2(Math.Sqrt(1 - e) * Math.Sin(nu / 2), Math.Sqrt(1 + e) * Math.Cos(nu / 2));
            return E - e * Math.Sin(E);
        }
        double H = 2 * Math.Atanh(Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2));
        return e * Math.Sinh(H) - H;
    }

    /// <summary>The next time, from now on, that the orbit passes the true anomaly.</summary>
    public double GetUTforTrueAnomaly(double trueAnomaly, double wrapAfterSeconds)
    {
        double now = Planetarium.GetUniversalTime();
        double ut = epoch + (MeanFromTrue(trueAnomaly) - meanAnomalyAtEpoch) / MeanMotion;
        double per = wrapAfterSeconds > 0 ? wrapAfterSeconds : period;
        if (!double.IsInfinity(per) && per > 0)
        {
            while (ut < now) ut += per;
            while (ut - per >= now) ut -= per;
        }
        return ut;
    }

    public double TrueAnomalyAtUT(double ut) { return TrueFromMean(MeanAnomalyAt(ut)); }

    // The periapsis direction and the in-plane direction of travel there.
    private void Frame(out Vector3d pe, out Vector3d ahead)
    {
        double lan = LAN * Math.PI / 180, inc = inclination * Math.PI / 180, w = argumentOfPeriapsis * Math.PI / 180;
        Vector3d node = new Vector3d(Math.Cos(lan), 0, Math.Sin(lan));
        Vector3d side = new Vector3d(-Math.Sin(lan) * Math.Cos(inc), Math.Sin(inc), Math.Cos(lan) * Math.Cos(inc));
        pe = node * Math.Cos(w) + side * Math.Sin(w);
        ahead = side * Math.Cos(w) - node * Math.Sin(w);
    }

    public Vector3d getRelativePositionAtUT(double ut)
    {
        double nu = TrueAnomalyAtUT(ut);
        double r = P / (1 + eccentricity * Math.Cos(nu));
        Frame(out Vector3d pe, out Vector3d ahead);
        return (pe * Math.Cos(nu) + ahead * Math.Sin(nu)) * r;
    }

    public Vector3d getOrbitalVelocityAtUT(double ut)
    {
        double nu = TrueAnomalyAtUT(ut);
        Frame(out Vector3d pe, out Vector3d ahead);
        return (pe * -Math.Sin(nu) + ahead * (eccentricity + Math.Cos(nu))) * Math.Sqrt(Mu / P);
    }

    public Vector3d getPositionAtUT(double ut) { return referenceBody.getPositionAtUT(ut) + getRelativePositionAtUT(ut); }

    /// <summary>The position relative to the body now.</summary>
    public Vector3d pos { get { return getRelativePositionAtUT(Planetarium.GetUniversalTime()); } }
}

public class OrbitDriver : MonoBehaviour
{
    public Orbit orbit;
    public CelestialBody celestialBody;
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart, DeployedGroundPart }

public class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName { get { return GetType().Name; } }
}

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public bool isOperational = true;
    public float finalThrust;
    public float currentThrottle;
}

public class Part : MonoBehaviour
{
    public string partName;
    public Vessel vessel;
    /// <summary>The part's own extent, in metres along each axis.</summary>
    public Vector3 size = new Vector3(1.25f, 1.25f, 1.25f);
    public readonly List<PartModule> Modules = new List<PartModule>();
}

public static class ShipConstruction
{
    /// <summary>The size of the box around all the parts.</summary>
    public static Vector3 CalculateCraftSize(List<Part> parts, Part rootPart)
    {
        Vector3 root = rootPart != null ? rootPart.transform.position : Vector3.zero;
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
        foreach (Part p in parts)
        {
            Vector3 c = p.transform.position - root, h = p.size * 0.5f;
            min = new Vector3(Math.Min(min.x, c.x - h.x), Math.Min(min.y, c.y - h.y), Math.Min(min.z, c.z - h.z));
            max = new Vector3(Math.Max(max.x, c.x + h.x), Math.Max(max.y, c.y + h.y), Math.Max(max.z, c.z + h.z));
        }
        return parts.Count == 0 ? Vector3.zero : max - min;
    }
}

public class ProtoPartSnapshot
{
    public string partName;
    public Vector3 position;
}

public class ManeuverNode
{
    public double UT;
}

public class PatchedConicSolver : MonoBehaviour
{
    public List<ManeuverNode> maneuverNodes = new List<ManeuverNode>();
}

public class VesselModule : MonoBehaviour
{
    public Vessel vessel;

    protected virtual void OnLoad(ConfigNode node) { }
    protected virtual void OnSave(ConfigNode node) { }

    /// <summary>The game hands the module its saved node.</summary>
    public void Load(ConfigNode node) { OnLoad(node); }
    public void Save(ConfigNode node) { OnSave(node); }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Situations situation;
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public bool loaded;
    public bool packed = true;
    public bool isActiveVessel { get { return FlightGlobals.ActiveVessel == this; } }
    public double launchTime;
    public double latitude, longitude;
    /// <summary>Height above sea level while on the surface.</summary>
    public double surfaceAltitude;
    public OrbitDriver orbitDriver;
    public ProtoVessel protoVessel;
    public PatchedConicSolver patchedConicSolver;
    public ConfigNode flightPlanNode;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public readonly List<VesselModule> vesselModules = new List<VesselModule>();

    public Orbit orbit { get { return orbitDriver != null ? orbitDriver.orbit : null; } }
    public CelestialBody mainBody { get { return orbit != null ? orbit.referenceBody : null; } }
    public bool Landed { get { return situation == Situations.LANDED || situation == Situations.PRELAUNCH; } }
    public bool Splashed { get { return situation == Situations.SPLASHED; } }
    public bool LandedOrSplashed { get { return situation == Situations.LANDED || situation == Situations.SPLASHED || situation == Situations.PRELAUNCH; } }
    public double missionTime { get { return Planetarium.GetUniversalTime() - launchTime; } }

    /// <summary>Where the vessel is now: on the surface, or on its orbit.</summary>
    public Vector3d GetWorldPos3D()
    {
        CelestialBody b = mainBody;
        if (b == null) return (Vector3d)transform.position;
        if (LandedOrSplashed) return b.GetWorldSurfacePosition(latitude, longitude, surfaceAltitude);
        return b.position + orbit.pos;
    }

    public Vector3d CoMD { get { return GetWorldPos3D(); } }
    public Vector3 CoM { get { return GetWorldPos3D(); } }
    public double altitude { get { return mainBody != null ? mainBody.GetAltitude(GetWorldPos3D()) : 0; } }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        return parts.SelectMany(p => p.Modules).OfType<T>().ToList();
    }

    public T FindVesselModuleImplementing<T>() where T : class
    {
        return vesselModules.OfType<T>().FirstOrDefault();
    }

    private int loadedFrames;

    // A loaded vessel comes off rails once its physics has settled for a few frames.
    protected virtual void Update()
    {
        if (loaded && packed && ++loadedFrames > 10) packed = false;
    }

    protected virtual void LateUpdate()
    {
        if (mainBody != null) transform.position = GetWorldPos3D();
    }
}

public class ProtoVessel
{
    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Vessel vesselRef;
    public ConfigNode flightPlan;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
}

public class PQS : MonoBehaviour
{
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
}

public class PQSMod_CelestialBodyTransform : PQSMod
{
    public double deactivateAltitude;
}

public static class Planetarium
{
    /// <summary>The universal time, in seconds; the game advances it.</summary>
    public static double UniversalTime;
    public static double InverseRotAngle;
    /// <summary>The turn of the world frame against the stars.</summary>
    public static QuaternionD Rotation = QuaternionD.identity;

    public static double GetUniversalTime() { return UniversalTime; }
}
