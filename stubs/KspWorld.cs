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
    public bool ocean;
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
        return referenceBody.AbsoluteAt(ut) + orbit.getRelativePositionAtUT(ut).xzy;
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

    /// <summary>The terrain's height above sea level, never below it unless asked.</summary>
    public double TerrainAltitude(double latitude, double longitude, bool allowNegative)
    {
        double h = pqsController != null ? pqsController.surfaceHeight : 0;
        return allowNegative ? h : Math.Max(0, h);
    }

    /// <summary>Latitude of a world position, in degrees.</summary>
    public double GetLatitude(Vector3d worldPos, bool worldIsScaled = false)
    {
        if (worldIsScaled) worldPos = ScaledSpace.ScaledToLocalSpace(worldPos);
        Vector3d d = (worldPos - position).normalized;
        return Math.Asin(Math.Max(-1, Math.Min(1, d.y))) * 180.0 / Math.PI;
    }

    /// <summary>Longitude of a world position, in degrees, against the body's turn.</summary>
    public double GetLongitude(Vector3d worldPos, bool worldIsScaled = false)
    {
        if (worldIsScaled) worldPos = ScaledSpace.ScaledToLocalSpace(worldPos);
        Vector3 local = Quaternion.Inverse(RotationAt(Planetarium.GetUniversalTime())) * (Vector3)(worldPos - position);
        return Math.Atan2(local.z, local.x) * 180.0 / Math.PI;
    }

    protected virtual void LateUpdate() { UpdatePosition(); }

    /// <summary>Places the body, and its scaled-space model, where it is at this time.</summary>
    public void UpdatePosition()
    {
        transform.position = position;
        transform.rotation = RotationAt(Planetarium.GetUniversalTime());
        if (scaledBody != null)
        {
            scaledBody.transform.position = ScaledSpace.LocalToScaledSpace(position);
            scaledBody.transform.rotation = transform.rotation;
        }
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

    /// <summary>The position relative to the body, in the orbit frame (the world's y and z swapped).</summary>
    public Vector3d getRelativePositionAtUT(double ut)
    {
        double nu = TrueAnomalyAtUT(ut);
        double r = P / (1 + eccentricity * Math.Cos(nu));
        Frame(out Vector3d pe, out Vector3d ahead);
        return ((pe * Math.Cos(nu) + ahead * Math.Sin(nu)) * r).xzy;
    }

    public Vector3d getPositionAtUT(double ut) { return referenceBody.getPositionAtUT(ut) + getRelativePositionAtUT(ut).xzy; }

    /// <summary>The position relative to the body now, in the orbit frame.</summary>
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
    public List<ConfigNode> modules = new List<ConfigNode>();

    public ProtoPartSnapshot(ConfigNode node)
    {
        partName = node.GetValue("name");
        string pos = node.GetValue("pos");
        if (pos != null)
        {
            double[] f = pos.Split(',').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            position = new Vector3((float)f[0], (float)f[1], (float)f[2]);
        }
        modules.AddRange(node.GetNodes("MODULE"));
    }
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

/// <summary>How far from the active vessel another one is loaded and unloaded, by situation.</summary>
public class VesselRanges
{
    public class Situation
    {
        public float load, unload, pack, unpack;

        public Situation(float load, float unload, float pack, float unpack)
        {
            this.load = load; this.unload = unload; this.pack = pack; this.unpack = unpack;
        }

        public Situation(Situation s) : this(s.load, s.unload, s.pack, s.unpack) { }
    }

    public Situation prelaunch = new Situation(2250, 2500, 350, 200), landed = new Situation(2250, 2500, 350, 200),
        splashed = new Situation(2250, 2500, 350, 200), flying = new Situation(2250, 22500, 25000, 2000),
        subOrbital = new Situation(2250, 15000, 10000, 200), orbit = new Situation(2250, 2500, 350, 200),
        escaping = new Situation(2250, 2500, 350, 200);

    public VesselRanges() { }

    public VesselRanges(VesselRanges r)
    {
        prelaunch = new Situation(r.prelaunch); landed = new Situation(r.landed); splashed = new Situation(r.splashed);
        flying = new Situation(r.flying); subOrbital = new Situation(r.subOrbital); orbit = new Situation(r.orbit);
        escaping = new Situation(r.escaping);
    }

    public Situation GetSituationRanges(Vessel.Situations s)
    {
        switch (s)
        {
            case Vessel.Situations.PRELAUNCH: return prelaunch;
            case Vessel.Situations.LANDED: return landed;
            case Vessel.Situations.SPLASHED: return splashed;
            case Vessel.Situations.FLYING: return flying;
            case Vessel.Situations.SUB_ORBITAL: return subOrbital;
            case Vessel.Situations.ESCAPING: return escaping;
            default: return orbit;
        }
    }
}

public enum DiscoveryLevels { None = 0, Presence = 1, Name = 4, StateVectors = 8, Appearance = 16, Owned = 29 }

public class DiscoveryInfo
{
    public DiscoveryLevels Level = DiscoveryLevels.Owned;
}

public class ProtoCrewMember
{
    public string name;
}

/// <summary>Where the vessels' physics goes on and off rails.</summary>
public static class OrbitPhysicsManager
{
    /// <summary>The frame before which no vessel comes off rails.</summary>
    public static int HoldUntilFrame;

    public static void HoldVesselUnpack(int frames = 1) { HoldUntilFrame = Math.Max(HoldUntilFrame, Time.frameCount + frames); }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum State { INACTIVE, ACTIVE, DEAD }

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
    public VesselRanges vesselRanges = new VesselRanges();
    public DiscoveryInfo DiscoveryInfo = new DiscoveryInfo();
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public State state { get { return destroyed ? State.DEAD : isActiveVessel ? State.ACTIVE : State.INACTIVE; } }

    public Orbit orbit { get { return orbitDriver != null ? orbitDriver.orbit : null; } }
    public CelestialBody mainBody { get { return orbit != null ? orbit.referenceBody : null; } }
    public bool LandedOrSplashed { get { return situation == Situations.LANDED || situation == Situations.SPLASHED || situation == Situations.PRELAUNCH; } }
    public double missionTime { get { return Planetarium.GetUniversalTime() - launchTime; } }

    /// <summary>Where the vessel is now: on the surface, or on its orbit.</summary>
    public Vector3d GetWorldPos3D()
    {
        CelestialBody b = mainBody;
        if (b == null) return (Vector3d)transform.position;
        if (LandedOrSplashed) return b.GetWorldSurfacePosition(latitude, longitude, surfaceAltitude);
        return b.position + orbit.pos.xzy;
    }

    public Vector3d CoMD { get { return GetWorldPos3D(); } }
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

    public int GetCrewCount() { return crew.Count; }

    /// <summary>The situation as the game words it, with the body.</summary>
    public static string GetSituationString(Vessel v)
    {
        string b = v.mainBody != null ? LingoonaGrammarExtensions.LocalizeRemoveGender(v.mainBody.displayName) : "";
        switch (v.situation)
        {
            case Situations.LANDED: return "Landed at " + b;
            case Situations.SPLASHED: return "Splashed down at " + b;
            case Situations.PRELAUNCH: return "Ready to launch from " + b;
            case Situations.FLYING: return "Flying over " + b;
            case Situations.SUB_ORBITAL: return "Sub-orbital, " + b;
            case Situations.ORBITING: return "Orbiting " + b;
            case Situations.ESCAPING: return "Escaping " + b;
            default: return "Docked";
        }
    }

    /// <summary>Brings the vessel's parts into the scene; it starts on rails.</summary>
    public void Load()
    {
        if (loaded) return;
        loaded = true;
        packed = true;
        loadedFrames = 0;
    }

    public void Unload() { loaded = false; packed = true; }

    public void GoOnRails() { packed = true; loadedFrames = 0; }

    // The game's ranges: a loaded vessel far from the active one is unloaded; one that has
    // settled for a few frames comes off rails unless unpacking is held.
    protected virtual void Update()
    {
        Vessel active = FlightGlobals.ActiveVessel;
        if (loaded && active != null && active != this
            && (GetWorldPos3D() - active.GetWorldPos3D()).magnitude > vesselRanges.GetSituationRanges(situation).unload)
            Unload();
        if (loaded && packed && ++loadedFrames > 10 && Time.frameCount >= OrbitPhysicsManager.HoldUntilFrame) packed = false;
    }

    protected virtual void LateUpdate()
    {
        if (mainBody != null) transform.position = GetWorldPos3D();
    }
}

/// <summary>A saved orbit (an ORBIT node), around a body named by REF.</summary>
public class OrbitSnapshot
{
    public double semiMajorAxis, eccentricity, inclination, argOfPeriapsis, LAN, meanAnomalyAtEpoch, epoch;
    public int ReferenceBodyIndex;

    public OrbitSnapshot(ConfigNode node)
    {
        semiMajorAxis = ConfigNum.Get(node, "SMA"); eccentricity = ConfigNum.Get(node, "ECC");
        inclination = ConfigNum.Get(node, "INC"); argOfPeriapsis = ConfigNum.Get(node, "LPE");
        LAN = ConfigNum.Get(node, "LAN"); meanAnomalyAtEpoch = ConfigNum.Get(node, "MNA"); epoch = ConfigNum.Get(node, "EPH");
        ReferenceBodyIndex = FlightGlobals.Bodies.FindIndex(b => b.bodyName == node.GetValue("REF"));
    }

    public Orbit Load()
    {
        return new Orbit(inclination, eccentricity, semiMajorAxis, LAN, argOfPeriapsis, meanAnomalyAtEpoch, epoch,
            FlightGlobals.Bodies[ReferenceBodyIndex]);
    }
}

internal static class ConfigNum
{
    public static double Get(ConfigNode n, string key)
    {
        string v = n.GetValue(key);
        return v != null ? double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }
}

/// <summary>A vessel as the save holds it (a VESSEL node).</summary>
public class ProtoVessel
{
    public Guid vesselID = Guid.NewGuid();
    public uint persistentId;
    public Vessel.Situations situation;
    public double latitude, longitude, altitude, launchTime;
    public OrbitSnapshot orbitSnapShot;
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Vessel vesselRef;
    public ConfigNode flightPlan;
    public ConfigNode vesselModules;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();

    public ProtoVessel(ConfigNode node)
    {
        vesselName = node.GetValue("name");
        vesselType = (VesselType)Enum.Parse(typeof(VesselType), node.GetValue("type") ?? "Ship", true);
        situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), node.GetValue("sit") ?? "ORBITING", true);
        launchTime = ConfigNum.Get(node, "lct");
        persistentId = (uint)ConfigNum.Get(node, "persistentId");
        latitude = ConfigNum.Get(node, "lat");
        longitude = ConfigNum.Get(node, "lon");
        altitude = ConfigNum.Get(node, "alt");
        orbitSnapShot = new OrbitSnapshot(node.GetNode("ORBIT"));
        foreach (ConfigNode p in node.GetNodes("PART"))
        {
            protoPartSnapshots.Add(new ProtoPartSnapshot(p));
            foreach (string c in p.GetValues("crew")) crew.Add(new ProtoCrewMember { name = c });
        }
        flightPlan = node.GetNode("FLIGHTPLAN");
        vesselModules = node.GetNode("VESSELMODULES") ?? new ConfigNode("VESSELMODULES");
    }

    public List<ProtoCrewMember> GetVesselCrew() { return crew; }
}

/// <summary>
/// A body's terrain sphere: on or off, with the transform it builds its detail around, and a
/// surface at a set height above sea level.
/// </summary>
public class PQS : MonoBehaviour
{
    public bool isActive = true;
    public Transform target;
    public double radiusMax;
    /// <summary>The terrain's height above the body's radius.</summary>
    public double surfaceHeight;

    public void ActivateSphere() { isActive = true; }
    public void DeactivateSphere() { isActive = false; }
    public void SetTarget(Transform t) { target = t; }

    /// <summary>The body's transform module runs before each terrain update.</summary>
    protected virtual void Update()
    {
        foreach (PQSMod_CelestialBodyTransform m in GetComponentsInChildren<PQSMod_CelestialBodyTransform>()) m.OnPreUpdate();
    }
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
}

/// <summary>Switches its body's terrain off while the camera is above deactivateAltitude, on below it.</summary>
public class PQSMod_CelestialBodyTransform : PQSMod
{
    public double deactivateAltitude;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPreUpdate()
    {
        Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        CelestialBody body = GetComponentInParent<CelestialBody>();
        if (cam == null || body == null) return;
        double alt = ((Vector3d)cam.transform.position - body.position).magnitude - body.Radius;
        if (alt > deactivateAltitude && sphere.isActive) sphere.DeactivateSphere();
        else if (alt < deactivateAltitude && !sphere.isActive) sphere.ActivateSphere();
    }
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
