/*
 * Paces a camera zoom so its speed along the path follows a smooth ramp-cruise-ramp law. Build
 * samples the caller's pose function at 201 points and accumulates a metric from changes in log
 * distance to the nearest surface, heading and log tanV, then fits a half-sine velocity profile to
 * that total under caps on rate and acceleration. U maps clock time back to the path parameter by
 * evaluating the profile and bisecting the sampled table. Build returns null when the path does
 * not move or the sampling throws, so callers must handle no pacing.
 */
using System;
using UnityEngine;

namespace Seamless
{
    // The zoom's pace law: progress along the path's metric (log distance, heading turn and log
    // field of view) rises on a half-sine velocity ramp to a capped rate, holds it, and ramps back
    // down the same way.
    internal sealed class Pace
    {
        /// <summary>
        /// Clamped between tMin and tMax; when clamping changes it, U stretches or squeezes the
        /// profile so it still spans exactly T.
        /// </summary>
        public double T { get; private set; }   // total zoom time, seconds
        public double EFolds { get { return len; } }

        private double[] lam;        // lam[i] = arc metric at s = i/(lam.Length - 1)
        /// <summary>
        /// len is the total metric, peak the cruise rate, ramp the duration of each velocity ramp,
        /// and profT the unclamped profile duration.
        /// </summary>
        private double len, peak, ramp, profT;

        public delegate void PoseAt(double s, out Vector3d cam, out Quaternion rot, out double tanV);

        public static Pace Build(PoseAt pose, Func<Vector3d, double> near,
                                 double maxRate, double maxAccel,
                                 double tMin, double tMax)
        {
            try
            {
                const int n = 201;
                var lam = new double[n];
                Vector3 hPrev = Vector3.forward;
                double dPrev = 1.0, vPrev = 1.0;
                for (int i = 0; i < n; i++)
                {
                    double s = i / (double)(n - 1);
                    Vector3d cam;
                    Quaternion rot;
                    double tanV;
                    pose(s, out cam, out rot, out tanV);
                    // The distance from near is floored at 1, so the log ratios below stay finite.
                    double d = Math.Max(1.0, near(cam));
                    var h = rot * Vector3.forward;
                    // Floored so the log ratio below cannot see zero or a negative tanV.
                    tanV = Math.Max(0.0001, tanV);
                    // For example, halving the distance adds ln 2 = 0.693, and a 90-degree turn of
                    // the view direction adds pi/2 = 1.571.
                    if (i > 0)
                        lam[i] = lam[i - 1] + Math.Abs(Math.Log(d / dPrev)) + Vector3.Angle(hPrev, h) * Math.PI / 180.0 + Math.Abs(Math.Log(tanV / vPrev)); // unit weights
                    hPrev = h;
                    dPrev = d;
                    vPrev = tanV;
                }
                double len = lam[n - 1];
                if (len < 1e-6) return null; // degenerate

                double peak = Math.Max(0.1, maxRate);
                double accel = Math.Max(0.05, maxAccel);
                // With velocity peak*(1 - cos(pi*tau/ramp))/2 the steepest acceleration is
                // peak*pi/(2*ramp), so this ramp makes that equal to the allowed acceleration.
                // Each ramp then covers peak*ramp/2, and both together cover peak*ramp.
                double ramp = peak * Math.PI / (2.0 * accel);
                // Too short to reach the cap: lower the peak so the two ramps meet.
                if (len < peak * ramp)
                {
                    // Solving peak*ramp = len with ramp = peak*pi/(2*accel) gives this peak, so
                    // the two ramps exactly cover the path and the cruise below is zero.
                    peak = Math.Sqrt(2.0 * accel * len / Math.PI);
                    ramp = peak * Math.PI / (2.0 * accel);
                }
                // For example maxRate 1 and maxAccel 0.5 give ramp = pi; with len 10 the cruise
                // lasts (10 - 3.14)/1 = 6.86 s and profT = 6.28 + 6.86 = 13.14 s.
                double cruise = Math.Max(0.0, (len - peak * ramp) / peak);
                double profT = 2.0 * ramp + cruise;
                return new Pace { lam = lam, len = len, peak = peak, ramp = ramp, profT = profT,
                                  T = Math.Max(tMin, Math.Min(tMax, profT)) };
            }
            catch (Exception e) { Log.Warn("zoom pacing: " + e.Message); return null; }
        }

        // The inverse: elapsed clock (0..T) -> path parameter s (0..1), by bisection over lam.
        public double U(double time)
        {
            // The clock is mapped onto profile time: with profT 13.14 and T clamped to 10, time 5
            // maps to tau 6.57. Out-of-range times are held at the ends.
            double tau = Math.Min(profT, Math.Max(0.0, time * profT / Math.Max(1e-6, T)));
            double target = Profile(tau);
            int m = lam.Length;
            if (target <= 0.0) return 0.0;
            if (target >= len) return 1.0;
            int lo = 0, hi = m - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                // Finds adjacent samples with lam[lo] < target <= lam[hi]; the table never
                // decreases because every step adds non-negative terms.
                if (lam[mid] < target) lo = mid; else hi = mid;
            }
            double l0 = lam[lo], l1 = lam[hi];
            // A flat stretch between two samples gives f = 0, so s lands on the earlier sample.
            double f = l1 > l0 ? (target - l0) / (l1 - l0) : 0.0;
            return (lo + f) / (m - 1);
        }

        // The law itself: metric distance covered at profile time tau. A ramp of width `ramp` up
        // to `peak`, constant between, and the mirrored ramp down, so 0 at tau = 0 and len at
        // tau = profT.
        private double Profile(double tau)
        {
            if (tau <= 0.0) return 0.0;
            if (tau >= profT) return len;
            if (tau < ramp)
                return peak * (0.5 * tau - ramp / (2.0 * Math.PI) * Math.Sin(Math.PI * tau / ramp));
            double d0 = 0.5 * peak * ramp;     // distance covered by the ramp
            if (tau <= profT - ramp) return d0 + peak * (tau - ramp);
            double r = profT - tau;            // mirror image, remaining time to the end
            return len - peak * (0.5 * r - ramp / (2.0 * Math.PI) * Math.Sin(Math.PI * r / ramp));
        }
    }
}
