using System;
using UnityEngine;

namespace Seamless
{
    // Camera paths that bend around a body blocking the straight line between two poses.
    internal static class Paths
    {
        // The body's radius plus a margin: 1% of the radius, at most half the anchor's height
        // above the surface.
        private static double BlockRadius(double r, Vector3d anchor, Vector3d centre)
        {
            // The height of the anchor above the surface, zero if it is inside; with radius 600000
            // and height 1000 the margin is min(6000, 500) = 500.
            var height = Math.Max(0.0, (anchor - centre).magnitude - r);
            return r + Math.Min(0.01 * r, 0.5 * height);
        }

        // Whether the segment a-b passes closer than radius to centre.
        public static bool Blocked(Vector3d a, Vector3d b, Vector3d centre, double radius)
        {
            var d = b - a;
            var len2 = d.sqrMagnitude;
            // The nearest point on the segment is found by projecting the centre and clamping to
            // the ends; a zero-length segment tests its only point, a.
            var tt = len2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, Vector3d.Dot(centre - a, d) / len2)) : 0.0;
            return (a + d * tt - centre).magnitude < radius;
        }

        // The bend for a start whose view of the anchor is blocked by the body. It ends where the
        // orbit first sees the anchor again, at least 0.45 of the way. Returns null when the
        // start's view is clear.
        public static Plan Make(CamPose from, CamPose to, Vector3d anchor,
                                Vector3d centre, double radius)
        {
            double block = BlockRadius(radius, anchor, centre);
            // The start camera sits at anchor + from.Off; if it already sees the anchor there is
            // no bend.
            if (!Blocked(anchor + from.Off, anchor, centre, block))
                return null;
            double sw = 0.85;
            // Steps 0.0125 to 0.85 in 68 steps of 0.0125 and keeps the first orbit point that sees
            // the anchor; if none does, Sw stays 0.85.
            for (int i = 1; i <= 68; i++)
            {
                double u = i * 0.0125;
                if (!Blocked(OrbitPos(from, to, anchor, centre, radius, u), anchor, centre, block))
                {
                    sw = u;
                    break;
                }
            }
            // Held at least 0.45, so the orbit gets that share of the path even when the anchor
            // reappears early.
            return new Plan { Sw = Math.Max(0.45, sw) };
        }

        // The pose at s: the orbit up to the end of the bend, then a blend from the orbit into the
        // direct zoom that starts at the bend's exit pose.
        public static CamPose Around(CamPose from, CamPose to, Vector3d anchor,
                                     Vector3d centre, double radius, double s, Plan plan, Zoom direct)
        {
            var curved = OrbitPose(from, to, anchor, centre, radius, s, plan.Sw);

            // Past Sw the orbit pose is still needed as the start of the blend.
            if (s <= plan.Sw) return curved;
            // The blend fraction across the rest of the path: with Sw 0.5, s = 0.75 gives bt =
            // 0.5, and s = 1 gives bt = 1.
            var bt = Math.Min(1.0, (s - plan.Sw) / Math.Max(1e-6, 1.0 - plan.Sw));
            var exit = OrbitPose(from, to, anchor, centre, radius, plan.Sw, plan.Sw);
            var target = direct(exit, to, bt);
            var k = Smooth(bt);
            // Offset blends linearly, rotation by slerp and tanV geometrically; at s = 1 the pose
            // is wholly the direct zoom's end.
            return new CamPose(curved.Off + (target.Off - curved.Off) * k,
                               Quaternion.Slerp(curved.Rot, target.Rot, (float)k),
                               Math.Exp(Math.Log(curved.TanV) +
                                        (Math.Log(target.TanV) - Math.Log(curved.TanV)) * k));
        }

        // A point on the orbit around the body: the direction turns over the first 80% of the way,
        // the height above the surface changes logarithmically over the last 80%.
        private static Vector3d OrbitPos(CamPose from, CamPose to, Vector3d anchor,
                                         Vector3d centre, double radius, double s)
        {
            var fv = anchor + from.Off - centre;
            var tv = anchor + to.Off - centre;
            var lf = Math.Max(1.0, fv.magnitude);
            var lt = Math.Max(1.0, tv.magnitude);
            // Heights above the surface, floored at 1 so the logs below are defined.
            var nf = Math.Max(1.0, lf - radius);
            var nt = Math.Max(1.0, lt - radius);
            var hh = Smooth(s / 0.8);
            // At s = 0.1 the direction has begun turning while the height is still the start's;
            // the direction is final by s = 0.8, and the height starts changing only at s = 0.2.
            var ss = Smooth((s - 0.2) / 0.8);
            var dir = Vector3.Slerp((Vector3)(fv / lf), (Vector3)(tv / lt), (float)hh).normalized;
            // Geometric interpolation: heights 1000 and 100000 give 10000 halfway.
            var height = Math.Exp(Math.Log(nf) + (Math.Log(nt) - Math.Log(nf)) * ss);
            return centre + (Vector3d)dir * (radius + height);
        }

        // The orbit's pose: over the bend the look target moves from the body's centre to the
        // anchor, held where each end shows it in frame (straight ahead when it was behind); the
        // field of view changes logarithmically along the whole way.
        private static CamPose OrbitPose(CamPose from, CamPose to, Vector3d anchor,
                                         Vector3d centre, double radius, double s, double sw)
        {
            var pos = OrbitPos(from, to, anchor, centre, radius, s);
            // b reaches 1 at sw, so past the bend the look target is the anchor.
            var b = Smooth(s / Math.Max(1e-6, sw));
            var startCam = anchor + from.Off;
            // The body centre's direction in the start camera's view, and the anchor's in the end
            // camera's view (the end camera sits at anchor + to.Off, so the anchor lies along
            // -to.Off).
            Vector3 fromRay = Quaternion.Inverse(from.Rot) * (Vector3)(centre - startCam).normalized;
            Vector3 toRay = Quaternion.Inverse(to.Rot) * (Vector3)(-to.Off).normalized;
            // A target behind the camera or nearly sideways, z below 0.05, is replaced by straight
            // ahead.
            if (fromRay.z < 0.05f) fromRay = Vector3.forward;
            if (toRay.z < 0.05f) toRay = Vector3.forward;
            var ray = Vector3.Slerp(fromRay, toRay, (float)b).normalized;
            var look = centre + (anchor - centre) * b;
            var up = Vector3.Slerp(from.Rot * Vector3.up, to.Rot * Vector3.up, (float)Smooth(s));
            var rot = ShotSolver.AimAnyRay(look - pos, (Vector3d)ray, (Vector3d)up);
            // tanV interpolates geometrically over the whole path, linear in s.
            var tanV = Math.Exp(Math.Log(from.TanV) + (Math.Log(to.TanV) - Math.Log(from.TanV)) * s);
            // The position is returned as an offset from the anchor, like CamPose.Off elsewhere.
            return new CamPose(pos - anchor, rot, tanV);
        }

        private static double Smooth(double x)
        {
            if (x <= 0.0) return 0.0;
            if (x >= 1.0) return 1.0;
            // Smoothstep 3x^2 - 2x^3, clamped to 0 and 1 outside the unit interval.
            return x * x * (3.0 - 2.0 * x);
        }

        internal sealed class Plan
        {
            /// <summary>
            /// The fraction of the path after which the pose blends from the orbit into the direct
            /// zoom.
            /// </summary>
            public double Sw;
        }

        internal delegate CamPose Zoom(CamPose from, CamPose to, double s);
    }

    // A driver that controls nothing.
    internal sealed class NullDriver : ICamDriver
    {
        public Action TakenAway { get; set; }

        public void Take() { }

        public CamPose Current(Vector3d anchor)
        {
            // Always reports a zero offset, no rotation and tanV 1, whatever the anchor.
            return new CamPose(Vector3d.zero, Quaternion.identity, 1.0);
        }

        public void Apply(Vector3d cam, Quaternion rot, double tanV, double skyWeight) { }

        public void Leave() { }
    }
}
