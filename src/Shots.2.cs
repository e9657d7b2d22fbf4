/*
 * Geometry helpers for camera shots: a rough vessel size, the direction to a body's star, whether
 * one body lies in another's system, and turning a stored camera rotation so a given screen ray
 * points at a planet or a vessel. Aerial builds a pose above a vessel and offset toward the sun,
 * using the body's terrain cutoff altitude to choose the distance. Shot holds one stored pose.
 */
using System;
using UnityEngine;

namespace Seamless
{
    internal static class Shots
    {
        /// <summary>
        /// Loaded vessels use the craft bounding size; unloaded ones use the spread of part
        /// positions plus 2.5; either result is at least 2, and 5 is returned when no parts are
        /// found or an exception occurs.
        /// </summary>
        public static double VesselSize(Vessel v)
        {
            try
            {
                if (v.loaded && v.parts != null && v.parts.Count > 0)
                {
                    Vector3 s = ShipConstruction.CalculateCraftSize(v.parts, v.rootPart);
                    return Math.Max(2.0, (double)Math.Max(s.x, Math.Max(s.y, s.z)));
                }
                if (v.protoVessel != null && v.protoVessel.protoPartSnapshots != null && v.protoVessel.protoPartSnapshots.Count > 0)
                {
                    Vector3d min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
                    // Starting min at the largest values and max at their negation makes the first
                    // part position set both.
                    Vector3d max = -min;
                    foreach (ProtoPartSnapshot p in v.protoVessel.protoPartSnapshots)
                    {
                        min = Vector3d.Min(min, p.position);
                        max = Vector3d.Max(max, p.position);
                    }
                    Vector3d d = max - min;
                    // E.g. positions spanning at most 3 on their widest axis give 5.5.
                    return Math.Max(2.0, Math.Max(d.x, Math.Max(d.y, d.z)) + 2.5);
                }
            }
            catch { }
            return 5.0;
        }

        public static Vector3d SunDir(CelestialBody body)
        {
            CelestialBody star = Arrival.StarOf(body);
            // A zero vector when no star is found, which Aerial then handles through its fallback.
            if (star == null) return Vector3d.zero;
            return (star.position - body.position).normalized;
        }

        public static bool InSystemOf(CelestialBody b, CelestialBody home)
        {
            // Walks up through reference bodies at most 16 levels, stopping at a body that has no
            // reference body or references itself.
            for (int i = 0; i < 16 && b != null; i++)
            {
                if (b == home) return true;
                if (b.referenceBody == null || b.referenceBody == b) break;
                b = b.referenceBody;
            }
            return false;
        }

        /// <summary>
        /// Keeps the offset and tanV and rotates the stored rotation by the smallest turn that
        /// points the screen ray at horizontal position sx, vertical centre, straight at the body's
        /// centre as seen from anchor plus offset.
        /// </summary>
        public static CamPose Reaim(Shot shot, Vector3d anchor, CelestialBody body, double sx, double tanV)
        {
            Vector3d v = anchor + shot.Offset;
            Vector3 toPlanet = (Vector3)(body.position - v).normalized;
            Vector3 ray = (Vector3)ShotSolver.Ray(sx, 0.0, tanV, CameraRig.Aspect);
            Quaternion q = Quaternion.FromToRotation(shot.Rot * ray, toPlanet) * shot.Rot;
            return new CamPose(shot.Offset, q, tanV);
        }

        public static CamPose ReaimOnVessel(Vector3d offset, Quaternion rot, Vector3 ray, double tanV)
        {
            // The offset is measured from the vessel, so its negation points from the camera back
            // to the vessel.
            Vector3 toVessel = (Vector3)(-offset).normalized;
            return new CamPose(offset, Quaternion.FromToRotation(rot * ray, toVessel) * rot, tanV);
        }

        public static bool SurfaceLike(Vessel v)
        {
            Vessel.Situations s = v.situation;
            if (s == Vessel.Situations.LANDED || s == Vessel.Situations.SPLASHED ||
                s == Vessel.Situations.PRELAUNCH || s == Vessel.Situations.FLYING) return true;
            CelestialBody b = v.mainBody;
            // Also true for any vessel still below the top of its body's atmosphere.
            return b.atmosphere && v.altitude < b.atmosphereDepth;
        }

        public static double TerrainOffAltitude(CelestialBody b)
        {
            try
            {
                // NaN, not zero, stands for "no cutoff known", so callers can tell it apart from a
                // real altitude.
                if (b.pqsController == null) return double.NaN;
                PQSMod_CelestialBodyTransform m = b.pqsController.GetComponentInChildren<PQSMod_CelestialBodyTransform>(true);
                if (m != null && m.deactivateAltitude > 0.0) return m.deactivateAltitude;
            }
            catch { }
            return double.NaN;
        }

        public static void Aerial(Settings s, Vector3d vesselPos, CelestialBody body, double vesselAlt,
                                  out Vector3d offset, out Quaternion rot, out Vector3 ray, out double tanV)
        {
            Vector3d up = (vesselPos - body.position).normalized;
            Vector3d toward = SunDir(body);
            // Projects the sun direction onto the local horizontal plane; when the sun is straight
            // overhead, straight below or unknown, a perpendicular to up is used instead.
            Vector3d o = toward - up * Vector3d.Dot(toward, up);
            if (o.sqrMagnitude < 1e-6) o = ShotSolver.Perp(up);
            o = o.normalized;

            double cut = TerrainOffAltitude(body);
            // Without a cutoff the distance is 20 km; otherwise half the cutoff minus the vessel's
            // altitude, e.g. cutoff 60000 and altitude 5000 give 25000, then clamped to
            // 1500..40000.
            double d = double.IsNaN(cut) ? 20000.0 : 0.5 * cut - Math.Max(0.0, vesselAlt);
            d = Math.Max(1500.0, Math.Min(d, 40000.0));

            // The camera sits d above the vessel and 2.2 d toward the sun horizontally.
            offset = up * d + o * (2.2 * d);
            // Tangent of half the vertical field of view, e.g. 50 degrees gives tan 25° ≈ 0.466.
            tanV = Math.Tan(s.cameraFov * 0.5 * Math.PI / 180.0);
            // A ray slightly below screen centre, so the vessel sits a little low in the frame.
            ray = (Vector3)ShotSolver.Ray(0.0, -0.12, tanV, CameraRig.Aspect);
            rot = ShotSolver.AimAnyRay(-offset, ray, up);
        }
    }

    /// <summary>
    /// A stored pose: offset from its anchor, rotation, tangent of the half vertical field of view,
    /// and distances.
    /// </summary>
    internal sealed class Shot
    {
        public string Mode;
        public Vector3d Offset;
        public Quaternion Rot;
        public double TanV;
        public double Distance;
        public double VesselDistance;
    }
}
