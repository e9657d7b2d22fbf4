/*
 * Supplies the helpers for placing a camera around a vessel: a size estimate, the direction to the
 * sun, a bounded walk up the chain of parent bodies, re-aiming a solved pose at a body or back at
 * the vessel, a test for low flight, and the low oblique aerial pose. Aerial reads the sun
 * direction and the terrain cutoff to pick a height, then uses ShotSolver.Ray and AimAnyRay so the
 * vessel lands on a fixed screen spot. Reaim and ReaimOnVessel keep the offset they are given and
 * only turn the rotation.
 */
using System;
using UnityEngine;

namespace Seamless
{
    // Aerial shots (atmospheric planets) and the vessel-size estimate.
    internal static class Shots
    {
        /// <summary>
        /// Returns the largest side of the craft's bounding box and never less than 2. A loaded
        /// vessel uses the craft-size calculation. An unloaded one uses the spread of its saved
        /// part positions plus 2.5. No parts, or any exception, gives 5.
        /// </summary>
        public static double VesselSize(Vessel v)
        {
            try
            {
                if (v.loaded && v.parts != null && v.parts.Count > 0)
                {
                    var sz = ShipConstruction.CalculateCraftSize(v.parts, v.rootPart);
                    return Math.Max(2.0, Math.Max(sz.x, Math.Max(sz.y, sz.z)));
                }
                if (v.protoVessel != null && v.protoVessel.protoPartSnapshots != null &&
                    v.protoVessel.protoPartSnapshots.Count > 0)
                {
                    // min starts at +MaxValue and max at its negation, so the first part sets
                    // both.
                    var min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
                    var max = -min;
                    foreach (var p in v.protoVessel.protoPartSnapshots)
                    {
                        min = Vector3d.Min(min, p.position);
                        max = Vector3d.Max(max, p.position);
                    }
                    var e = max - min;
                    // Example: parts at x = -1 and x = 3 span 4 and return 6.5. A single part
                    // spans 0 and returns 2.5.
                    return Math.Max(2.0, Math.Max(e.x, Math.Max(e.y, e.z)) + 2.5);
                }
            }
            catch { }
            return 5.0;
        }

        /// <summary>
        /// Returns the unit vector from the body toward its star, or zero when no star is found.
        /// ShotSolver tells the two cases apart by checking sqrMagnitude against 0.5.
        /// </summary>
        public static Vector3d SunDir(CelestialBody body)
        {
            var star = Arrival.StarOf(body);
            return star != null ? (Vector3d)(star.position - body.position).normalized : Vector3d.zero;
        }

        public static bool InSystemOf(CelestialBody b, CelestialBody home)
        {
            // Walks at most 16 steps up the referenceBody chain, so b == home counts as inside. It
            // stops early at a body that has no parent or is its own parent.
            for (int i = 0; i < 16 && b != null; i++, b = b.referenceBody)
            {
                if (b == home) return true;
                if (b.referenceBody == null || b.referenceBody == b) break;
            }
            return false;
        }

        // Re-aim a shot (same offset/screen placement) at `body`.
        public static CamPose Reaim(Shot shot, Vector3d anchor, CelestialBody body, double sx, double tanV)
        {
            // World position of the camera. The offset is kept and only the rotation turns.
            var camPos = anchor + shot.Offset;
            Vector3 toBody = (Vector3)(body.position - camPos).normalized;
            Vector3 ray = (Vector3)ShotSolver.Ray(sx, 0, tanV, CameraRig.Aspect);
            // The minimal turn that takes the screen ray at (sx, 0), as the current rotation sees
            // it, onto the body direction. The rest of the framing turns with it.
            var rot = Quaternion.FromToRotation(shot.Rot * ray, toBody) * shot.Rot;
            return new CamPose(shot.Offset, rot, tanV);
        }

        // Aerial/deep-space-looking camera bound RIGIDLY to the vessel for orbital focus:
        // a fixed ray keeps the vessel pinned at the same screen spot while the world turns under it.
        public static CamPose ReaimOnVessel(Vector3d offset, Quaternion rot, Vector3 ray, double tanV)
        {
            // The camera sits at offset from the vessel, so -offset points at the vessel.
            Vector3 toVessel = (Vector3)(-offset).normalized;
            return new CamPose(offset, Quaternion.FromToRotation(rot * ray, toVessel) * rot, tanV);
        }

        // Whether a vessel is landed/splashed/pre-launch/flying (or below the top of the atmosphere) — any of which
        // reads best from a wide, low view rather than a high ballistic one.
        public static bool SurfaceLike(Vessel v)
        {
            var s = v.situation;
            if (s == Vessel.Situations.LANDED || s == Vessel.Situations.SPLASHED ||
                s == Vessel.Situations.PRELAUNCH || s == Vessel.Situations.FLYING)
                return true;
            var body = v.mainBody;
            // Any other situation counts only below the top of an atmosphere, so an airless body
            // returns false here.
            return body.atmosphere && v.altitude < body.atmosphereDepth;
        }

        // A planet's PQS terrain deactivation altitude (anchored at sea level), or NaN when unknown.
        // Past ~0.5x this remote-sensing camera would drop off the true terrain.
        public static double TerrainOffAltitude(CelestialBody b)
        {
            try
            {
                if (b.pqsController == null) return double.NaN;
                var ctb = b.pqsController.GetComponentInChildren<PQSMod_CelestialBodyTransform>(true);
                // Only a positive altitude is returned. A missing PQS, a missing component, a zero
                // value or an exception all give NaN.
                if (ctb != null && ctb.deactivateAltitude > 0) return ctb.deactivateAltitude;
            }
            catch { }
            return double.NaN;
        }

        // Low wide oblique: above the vessel on the anti-solar side, looking OUT over the surface at
        // an elevation-angled anti-solar ray; the projected offset keeps the vessel at the placed spot.
        // vesselAlt = height above sea level (ASL).
        public static void Aerial(Settings s, Vector3d vesselPos, CelestialBody body, double vesselAlt,
                                  out Vector3d offset, out Quaternion rot, out Vector3 ray, out double tanV)
        {
            Vector3d up = (vesselPos - body.position).normalized;
            Vector3d toSun = SunDir(body);
            // The sun direction projected onto the local horizontal plane. The camera is pushed
            // this way and looks back at the vessel, away from the sun. With the sun overhead, or
            // SunDir zero, the projection vanishes and Perp gives some horizontal direction
            // instead.
            Vector3d sunward = toSun - up * Vector3d.Dot(toSun, up);
            if (sunward.sqrMagnitude < 1e-6) sunward = ShotSolver.Perp(up);
            sunward = sunward.normalized;
            // Stay below ~0.5x the terrain deactivation altitude so it stays detailed.
            double cap = TerrainOffAltitude(body);
            double height = double.IsNaN(cap) ? 20000 : 0.5 * cap - Math.Max(0, vesselAlt);
            // Example: cap 160000 at vesselAlt 10000 gives 70000, clamped to 40000. A NaN cap
            // gives 20000, which puts the camera 20000 up and 44000 out, about 48300 away.
            height = Math.Max(1500, Math.Min(height, 40000));
            offset = up * height + sunward * (2.2 * height);
            tanV = Math.Tan(s.cameraFov * 0.5 * Math.PI / 180.0);
            // The vessel goes at the horizontal centre, 0.12 below the middle in NDC. AimAnyRay
            // turns that ray onto -offset, using up as the roll hint.
            ray = (Vector3)ShotSolver.Ray(0.0, -0.12, tanV, CameraRig.Aspect);
            rot = ShotSolver.AimAnyRay(-offset, ray, up);
        }
    }
}
