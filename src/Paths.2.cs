using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// Timing for a directed camera path: a turn-rate limited profile over the path's measure.
    /// </summary>
    internal sealed class Pace
    {
        /// <summary>
        /// Holds 201 entries, one for each u = i/200.
        /// </summary>
        private double[] lam;          // cumulative measure at 200 equal parameter steps
        private double   len;          // total: e-folds of range and field of view plus radians of bearing
        private double   peak;         // the profile's turn-rate ceiling, per second
        private double   ramp;         // seconds of each acceleration and deceleration ramp
        private double   profT;        // the profile's 2*ramp + coast, in seconds

        public double T { get; private set; }        // realised flight time
        public double EFolds { get { return len; } }

        public static Pace Build(PoseAt pose, Func<Vector3d, double> near,
                                 double maxRate, double maxAccel, double tMin, double tMax)
        {
            // Any failure while sampling the path returns null; the caller falls back to other pacing.
            try
            {
            const int N = 200;
            var lam = new double[N + 1];
            // Overwritten at i = 0 before any use, since lam[0] stays 0.
            var b0 = Vector3.forward; double d0 = 1, t0 = 1;
            for (int i = 0; i <= N; i++)
            {
                Vector3d cam; Quaternion rot; double tanV;
                pose(i / (double)N, out cam, out rot, out tanV);
                // Clamped to at least 1, so the logarithm of the range ratio stays finite.
                double d = Math.Max(1, near(cam));
                var b = rot * Vector3.forward;
                // The clamp keeps the logarithm finite.
                tanV = Math.Max(1e-4, tanV);
                if (i > 0)
                    lam[i] = lam[i - 1] + Math.Abs(Math.Log(d / d0))
                           + Vector3.Angle(b0, b) * Math.PI / 180.0 + Math.Abs(Math.Log(tanV / t0));
                b0 = b; d0 = d; t0 = tanV;
            }
            double total = lam[N];
            // A path whose measure barely changes has nothing to pace, so the result is null.
            if (total < 1e-6) return null;

            double peak = Math.Max(0.1, maxRate), accel = Math.Max(0.05, maxAccel);
            // The sine ramp's acceleration peaks at peak·π/(2·ramp). Each ramp covers peak·ramp/2
            // of measure.
            double ramp = peak * Math.PI / (2 * accel);
            // Too short to reach full rate, so the peak is lowered until the two ramps alone cover
            // the total.
            if (total < peak * ramp)
            {
                peak = Math.Sqrt(2 * accel * total / Math.PI);
                ramp = peak * Math.PI / (2 * accel);
            }
            // For example, rate 1 and accel 0.5 give ramps of π ≈ 3.14 s covering 3.14. A total of
            // 5 leaves a 1.86 s coast and profT ≈ 8.14 s.
            double coast = Math.Max(0, (total - peak * ramp) / peak);
            double profT = 2 * ramp + coast;

            return new Pace { lam = lam, len = total, peak = peak, ramp = ramp, profT = profT,
                              T = Math.Max(tMin, Math.Min(tMax, profT)) };
            }
            catch (Exception e)
            {
                Log.Warn("zoom pacing: " + e.Message);
                return null;
            }
        }

        /// <summary>Parameter fraction at elapsed time t.</summary>
        public double U(double time)
        {
            // Maps real elapsed time 0..T onto profile time 0..profT.
            double tau = Math.Min(profT, Math.Max(0, time * profT / Math.Max(1e-6, T)));
            double lamT = Profile(tau);
            int N = lam.Length;
            if (lamT <= 0) return 0;
            if (lamT >= len) return 1;
            // lam is not uniform in u: the turn-rate and range terms shift with the path.
            int lo = 0, hi = N - 1;
            // lam never decreases, as every step adds non-negative terms, so the search finds
            // lam[lo] < lamT ≤ lam[hi].
            while (hi - lo > 1) { int m = (lo + hi) >> 1; if (lam[m] < lamT) lo = m; else hi = m; }
            double a = lam[lo], b = lam[hi];
            double frac = b > a ? (lamT - a) / (b - a) : 0;
            // N - 1 is 200 steps, so u runs from 0 to 1.
            return (lo + frac) / (N - 1);
        }

        /// <summary>Measure covered at profile time tau: sine-shaped ramps around a constant-rate coast.</summary>
        private double Profile(double tau)
        {
            double r = ramp, peak = this.peak, profT = this.profT;
            if (tau <= 0) return 0;
            if (tau >= profT) return len;
            // Integral of a rate rising as peak·(1 - cos)/2. It reaches peak·r/2 at tau = r,
            // matching head.
            if (tau < r) return peak * (0.5 * tau - r / (2 * Math.PI) * Math.Sin(Math.PI * tau / r));
            double head = 0.5 * peak * r;
            if (tau <= profT - r) return head + peak * (tau - r);
            double f = profT - tau;
            // The deceleration mirrors the first ramp from the end, so the profile ends exactly at
            // len.
            return len - peak * (0.5 * f - r / (2 * Math.PI) * Math.Sin(Math.PI * f / r));
        }

        public delegate void PoseAt(double s, out Vector3d cam, out Quaternion rot, out double tanV);
    }

    /// <summary>The wide cut's geometry, as a function of the interpolation parameter.</summary>
    internal static class Paths
    {
        /// <summary>The target's radius, slightly inflated by the anchor's range above it.</summary>
        private static double BlockRadius(double r, Vector3d anchor, Vector3d centre)
        {
            double range = Math.Max(0, (anchor - centre).magnitude - r);
            // Inflates by at most 1% of the radius or half the altitude. Radius 600000 at altitude
            // 10000 gives 605000.
            return r + Math.Min(0.01 * r, 0.5 * range);
        }

        /// <summary>Whether the sphere meets the segment from a to b.</summary>
        public static bool Blocked(Vector3d a, Vector3d b, Vector3d centre, double radius)
        {
            Vector3d ab = b - a;
            double len2 = ab.sqrMagnitude;
            // The closest point is clamped to the segment. A zero-length segment tests the point a
            // itself.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, Vector3d.Dot(centre - a, ab) / len2)) : 0;
            return (a + ab * t - centre).magnitude < radius;
        }

        /// <summary>
        /// s at which the orbit has first cleared the target, or null if the straight line is
        /// clear.
        /// </summary>
        public static Plan Make(CamPose from, CamPose to, Vector3d anchor, Vector3d centre, double radius)
        {
            double block = BlockRadius(radius, anchor, centre);
            // Only the sight line from the starting camera to the anchor is tested, not the
            // camera's path.
            if (!Blocked(anchor + from.Off, anchor, centre, block)) return null;

            const double margin = 0.45;
            double sw = 0.85;
            // Scans s from 1/80 to 68/80. If no sample sees the anchor, the exit stays at 0.85.
            for (int i = 1; i <= 68; i++)
            {
                double s = i * (1.0 / 80.0);
                if (!Blocked(OrbitPos(from, to, anchor, centre, radius, s), anchor, centre, block))
                { sw = s; break; }
            }
            // The orbit leg always takes at least 45% of the parameter.
            return new Plan { Sw = Math.Max(margin, sw) };
        }

        /// <summary>
        /// One sample along the transition: the orbit for the first leg, the ordinary zoom applied
        /// to the leg's exit and target for the rest.
        /// </summary>
        public static CamPose Around(CamPose from, CamPose to, Vector3d anchor, Vector3d centre,
                                     double radius, double s, Plan plan, Zoom direct)
        {
            CamPose pose = OrbitPose(from, to, anchor, centre, radius, s, plan.Sw);
            if (s <= plan.Sw) return pose;

            double phase = Math.Min(1, (s - plan.Sw) / Math.Max(1e-6, 1 - plan.Sw));
            // The exit pose stays fixed, so the straight leg always starts from the same place
            // however far s has gone.
            CamPose atExit = OrbitPose(from, to, anchor, centre, radius, plan.Sw, plan.Sw);
            CamPose straight = direct(atExit, to, phase);

            // At phase 0 the blend still follows the orbit, so the hand-over has no jump. The
            // field of view blends in log space.
            double a = Smooth(phase);
            return new CamPose(pose.Off + (straight.Off - pose.Off) * a,
                               Quaternion.Slerp(pose.Rot, straight.Rot, (float)a),
                               Math.Exp(Math.Log(pose.TanV) + (Math.Log(straight.TanV) - Math.Log(pose.TanV)) * a));
        }

        private static Vector3d OrbitPos(CamPose from, CamPose to, Vector3d anchor, Vector3d centre,
                                         double radius, double s)
        {
            Vector3d rf = anchor + from.Off - centre, rt = anchor + to.Off - centre;
            double df = Math.Max(1, rf.magnitude), dt = Math.Max(1, rt.magnitude);
            // Altitudes are clamped to at least 1 so their logarithms stay finite.
            double g0 = Math.Max(1, df - radius), g1 = Math.Max(1, dt - radius);
            const double hold = 0.20;
            // The bearing swings over s 0 to 0.8 and the altitude glides over 0.2 to 1, so the two
            // overlap in the middle.
            double arc = Smooth(s / (1 - hold));
            double glide = Smooth((s - hold) / (1 - hold));
            var n = Vector3.Slerp((Vector3)(rf / df), (Vector3)(rt / dt), (float)arc).normalized;
            // Geometric blend: altitudes 1000 and 100000 at glide 0.5 give 10000.
            double dist = Math.Exp(Math.Log(g0) + (Math.Log(g1) - Math.Log(g0)) * glide);
            return centre + (Vector3d)n * (radius + dist);
        }

        private static CamPose OrbitPose(CamPose from, CamPose to, Vector3d anchor, Vector3d centre,
                                         double radius, double s, double sw)
        {
            Vector3d pos = OrbitPos(from, to, anchor, centre, radius, s);
            double w = Smooth(s / Math.Max(1e-6, sw));

            Vector3d fromPos = anchor + from.Off;
            // Where the planet centre sits in the start camera's view, and where the anchor sits
            // in the end camera's view.
            var bf = Quaternion.Inverse(from.Rot) * (Vector3)(centre - fromPos).normalized;
            var bt = Quaternion.Inverse(to.Rot)   * (Vector3)(-to.Off).normalized;
            // A point behind or nearly beside the camera falls back to straight ahead.
            if (bf.z < 0.05f) bf = Vector3.forward;
            if (bt.z < 0.05f) bt = Vector3.forward;
            var edge = Vector3.Slerp(bf, bt, (float)w).normalized;

            // The aim point slides from the planet's centre to the anchor, arriving at sw.
            Vector3d lookAt = centre + (anchor - centre) * w;
            var up = Vector3.Slerp(from.Rot * Vector3.up, to.Rot * Vector3.up, (float)Smooth(s));
            var rot = ShotSolver.AimAnyRay(lookAt - pos, (Vector3d)edge, (Vector3d)up);
            // Field of view changes geometrically across the whole path, not just the orbit leg.
            double tanV = Math.Exp(Math.Log(from.TanV) + (Math.Log(to.TanV) - Math.Log(from.TanV)) * s);

            // Returned as an offset from the anchor, like every CamPose.Off.
            return new CamPose(pos - anchor, rot, tanV);
        }

        private static double Smooth(double x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return x * x * (3 - 2 * x);
        }

        internal sealed class Plan { public double Sw; }
        internal delegate CamPose Zoom(CamPose from, CamPose to, double s);
    }
}
