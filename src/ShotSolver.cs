/*
 * Solves a camera pose that shows a planet disc at a chosen screen spot and size and, when asked,
 * the vessel at its own spot. Solve fills one Ctx with screen targets and geometry. It then tries,
 * in order, a far shot at the distance where the disc fills its fraction, a near shot that fits
 * planet and vessel together, and a fallback straight above the vessel. A badly lit near shot is
 * swapped for the far shot. Every result is a Shot holding an offset from the anchor, a rotation
 * and the vertical half-FOV tangent. The math helpers at the end build rotations that send a
 * camera-space ray onto a world direction.
 */
using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// One solved pose. Distance is the camera's distance from the body centre, and VesselDistance
    /// is its distance from the anchor.
    /// </summary>
    internal sealed class Shot
    {
        public string Mode;
        public Vector3d Offset;     // camera position relative to the vessel
        public Quaternion Rot;
        public double TanV;
        public double Distance, VesselDistance;
    }

    internal static class ShotSolver
    {
        // Direction (camera space, +z forward) of a point at NDC (x,y) for a vertical tangent =tanV.
        public static Vector3d Ray(double ndcX, double ndcY, double tanV, double aspect)
            => new Vector3d(ndcX * tanV * aspect, ndcY * tanV, 1).normalized;

        /// <summary>
        /// horizonDist is the distance from the planet centre at which sin(alpha) = R/d, with
        /// tan(alpha) taken from TanAlpha. sizeNeed is the distance at which the vessel spans
        /// vesselFraction of the view height. A far shot is used only when horizonDist reaches at
        /// least sizeNeed beyond the vessel's own radius Rv.
        /// </summary>
        public static Shot Solve(Settings s, Vector3d anchor, CelestialBody body,
                                 Vector3d sunDir, double vesselSize, double aspect)
        {
            var c = MakeCtx(s, anchor, body, sunDir, vesselSize, aspect);
            c.SunSide = s.sunFromTextSide;
            c.WantVessel = true;
            double tanH = Math.Tan(s.cameraFov * 0.5 * Math.PI / 180.0);
            // Example: TanAlpha 0.3 gives sin(alpha) = 0.2873, so R = 600000 puts the camera about
            // 2.088e6 from the centre.
            double horizonDist = c.R / Math.Sin(Math.Atan(c.TanAlpha(tanH)));
            // Example: Size 10, a 60° FOV (tanH 0.577) and vesselFraction 0.2 give 10 / 0.231 =
            // 43.3.
            double sizeNeed = c.Size / (2.0 * tanH * s.vesselFraction);

            if (body.isStar)
            {
                // Around a star: a far shot when the cap distance leaves room for the vessel,
                // else a zoomed-out near shot at the vessel's natural size.
                if (horizonDist >= c.Rv + sizeNeed) return Far(c, tanH, horizonDist);
                var zoomed = Near(c, tanH, true, s.starShotZoomOut);
                // When no zoomed near shot exists, the star case continues through the normal
                // steps below.
                if (zoomed != null) return zoomed;
            }
            if (c.SunSide)
            {
                // Sun-side look: allow zooming out (up to maxZoomOut) until the vessel's tilt
                // from the planet ray closes.
                var sunRay = Ray(c.Sx, 0, tanH, c.Aspect);
                var vRayZero = Ray(c.Vx, c.Vy, tanH, c.Aspect);
                // baseTilt is the angle between the planet and vessel screen rays. distForTilt is
                // the distance at which an offset of Rv subtends that angle. Example: 0.3 rad with
                // Rv 700000 gives about 2.26e6. The 0.05 floor keeps the tangent from nearing
                // zero.
                double baseTilt = Math.Acos(Clamp(Vector3d.Dot(sunRay, vRayZero)));
                double distForTilt = c.Rv / Math.Tan(Math.Max(0.05, baseTilt));
                // horizonDist can only grow, and by at most a factor of maxZoomOut.
                horizonDist = Math.Max(horizonDist, Math.Min(horizonDist * s.maxZoomOut, distForTilt));
            }
            if (horizonDist >= c.Rv + sizeNeed) return Far(c, tanH, horizonDist);

            // MIDDLE: a near shot fitting both the planet and the vessel, else the fallback.
            var near = Near(c, tanH) ?? Fallback(c);
            if (c.SunSide && !WellLit(c, near))             // never settle for a badly lit near shot
            {
                var far = Far(c, tanH, horizonDist);
                // The far shot keeps its own label, followed by the name of the near shot it
                // replaced.
                far.Mode += " (instead of a badly lit " + near.Mode + " shot)";
                return far;
            }
            return near;
        }

        // The far-camera solve, independent of the vessel:
        // the planet disc radius pinned to Kv at the base FOV.
        public static Shot SolveFar(Settings s, Vector3d anchor, CelestialBody body, Vector3d sunDir, double aspect,
                                     bool sunSide = true)
        {
            // Size gets 5, but Far never reads Size, and WantVessel stays false, so the vessel is
            // never searched for.
            var c = MakeCtx(s, anchor, body, sunDir, 5.0, aspect);
            c.SunSide = sunSide && s.sunFromTextSide;
            double tanH = Math.Tan(s.cameraFov * 0.5 * Math.PI / 180.0);
            return Far(c, tanH, c.R / Math.Sin(Math.Atan(c.TanAlpha(tanH))));
        }

        /// <summary>
        /// Screen fractions 0..1 become NDC -1..1: planetScreenX 0.75 gives Sx 0.5. Kv shrinks
        /// planetFraction by the bars at top and bottom: 0.6 with barFraction 0.1 gives 0.48.
        /// </summary>
        private static Ctx MakeCtx(Settings s, Vector3d anchor, CelestialBody body, Vector3d sunDir,
                                   double vesselSize, double aspect)
        {
            var c = new Ctx
            {
                S = s, Aspect = aspect,
                Sx = 2.0 * s.planetScreenX - 1.0,
                Kv = s.planetFraction * (1.0 - 2.0 * s.barFraction),
                Vx = 2.0 * s.vesselScreenX - 1.0,
                Vy = 2.0 * s.vesselScreenY - 1.0,
                Anchor = anchor, P = body.position, R = body.Radius,
                SunDir = sunDir, Size = Math.Max(2.0, vesselSize)
            };
            var rel = anchor - c.P;
            // Rv and the unit radial VHat are what Far, Near and Fallback measure from.
            c.Rv = rel.magnitude;
            c.VHat = rel / c.Rv;
            c.Up = UpHint(body, c.VHat);
            return c;
        }

        private static Vector3d UpHint(CelestialBody body, Vector3d vHat)
        {
            // Uses the body transform's up, or world up when there is no transform or its up has
            // zero length.
            Vector3d up = body.transform != null ? (Vector3d)body.transform.up : Vector3d.up;
            if (up.sqrMagnitude < 1e-12) up = Vector3d.up;
            return up.normalized;
        }

        // FAR: camera at distance d from the planet centre — sun-side with the vessel in view when
        // asked, else any sun-side direction, else above the vessel turned toward the sun up to the cap.
        private static Shot Far(Ctx c, double tanV, double d)
        {
            // dir is the unit direction from the planet centre to the camera. By default it is the
            // vessel's radial, so the camera sits straight above the vessel.
            Vector3d dir = c.VHat;
            Vector3d alt;
            string mode = "far";
            if (c.SunSide && c.WantVessel && VesselInViewDir(c, tanV, d, out alt))
            {
                dir = alt;
                mode = "far, sun-side, vessel in view";
            }
            else if (c.SunSide && SunSideDir(c, tanV, out alt))
            {
                dir = alt;
                mode = c.WantVessel ? "far, sun-side (no lit angle shows the vessel)" : "far, sun-side";
            }
            else if (c.SunDir.sqrMagnitude > 0.5)
            {
                double ang = AngleDeg(dir, c.SunDir);
                // If the radial is more than maxSunAngle from the sun, it is turned toward the sun
                // by the excess and ends exactly at the cap. Example: 110° with a cap of 60° turns
                // it 50°. The up hint or Perp supplies an axis when dir is parallel to the sun.
                if (ang > c.S.maxSunAngle)
                {
                    var axis = Vector3d.Cross(dir, c.SunDir);
                    if (axis.sqrMagnitude < 1e-10) axis = Vector3d.Cross(dir, c.Up);
                    if (axis.sqrMagnitude < 1e-10) axis = Perp(dir);
                    dir = Rotate(dir, axis.normalized, (ang - c.S.maxSunAngle) * Math.PI / 180.0).normalized;
                }
            }
            var cam = c.P + dir * d;
            // Aims the planet's screen ray (Sx, 0) at the planet centre. The vessel's screen
            // position is whatever results.
            var rot = Aim(-dir, Ray(c.Sx, 0, tanV, c.Aspect), c.Up);
            return new Shot
            {
                Mode = mode, Offset = cam - c.Anchor, Rot = rot,
                TanV = tanV, Distance = d, VesselDistance = (cam - c.Anchor).magnitude
            };
        }

        // A direction at sunSideAngle from the sun, picked around the sun axis so the camera's
        // right side faces the sun the most.
        private static bool SunSideDir(Ctx c, double tanV, out Vector3d dir)
        {
            // Builds the frame (sun, e1, e2) and tries 72 azimuths, 5° apart, on the cone of
            // half-angle sunSideAngle around the sun. Each camera is aimed at the planet, and the
            // one whose right axis points most toward the sun wins. Returns false only when there
            // is no sun direction.
            dir = c.VHat;
            if (c.SunDir.sqrMagnitude < 0.5) return false;
            var sun = c.SunDir.normalized;
            var e1 = Vector3d.Cross(c.Up, sun);
            if (e1.magnitude < 1e-6) e1 = Perp(sun);
            e1 = e1.normalized;
            var e2 = Vector3d.Cross(sun, e1).normalized;
            double ang = c.S.sunSideAngle * Math.PI / 180.0;
            var ray = Ray(c.Sx, 0, tanV, c.Aspect);
            double best = double.NegativeInfinity;
            for (int i = 0; i < 72; i++)
            {
                double az = i * (Math.PI / 36.0);
                var ring = e1 * Math.Cos(az) + e2 * Math.Sin(az);
                var cand = (sun * Math.Cos(ang) + ring * Math.Sin(ang)).normalized;
                var rot = Aim(-cand, ray, c.Up);
                double lit = Vector3d.Dot(sun, (Vector3d)(rot * Vector3.right));
                if (lit > best) { best = lit; dir = cand; }
            }
            return true;
        }

        // Sample directions evenly over the sphere and keep the lit one that shows the vessel
        // unblocked on screen, closest to its placed spot and the sun-side angle.
        private static bool VesselInViewDir(Ctx c, double tanV, double d, out Vector3d dir)
        {
            // Candidate camera directions from the planet centre come from a golden-angle spiral
            // of 1500 points. In it, y drops evenly from near 1 to near -1, which spreads the
            // points over equal areas.
            dir = c.VHat;
            if (c.SunDir.sqrMagnitude < 0.5) return false;
            var sun = c.SunDir.normalized;
            var ray = Ray(c.Sx, 0, tanV, c.Aspect);
            // Keeps the vessel 0.08 inside the bars. Example: barFraction 0.1 gives 1 - 0.2 - 0.08
            // = 0.72.
            double yMax = 1.0 - 2.0 * c.S.barFraction - 0.08;
            double wantX = 2.0 * c.S.vesselScreenX - 1.0;
            double wantY = 2.0 * c.S.vesselScreenY - 1.0;
            double best = double.PositiveInfinity;
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            const int samples = 1500;
            for (int i = 0; i < samples; i++)
            {
                double y = 1.0 - 2.0 * (i + 0.5) / samples;
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - y * y));
                double th = golden * i;
                var cand = new Vector3d(Math.Cos(th) * r, y, Math.Sin(th) * r);
                double sunAng = AngleDeg(cand, sun);
                // Skips any camera more than 80° from the sun as seen from the planet centre.
                if (sunAng > 80) continue;
                var cam = c.P + cand * d;
                var toVessel = c.Anchor - cam;
                double dist = toVessel.magnitude;
                if (dist < 1) continue;
                var rot = Aim(-cand, ray, c.Up);
                Vector3 local = Quaternion.Inverse(rot) * (Vector3)(toVessel / dist);
                // The direction to the vessel in camera space. z at or below 0.05 means the vessel
                // is behind the camera or too far off-axis to project.
                if (local.z <= 0.05f) continue;
                // Perspective projection to NDC: divide by z and by the view's half-extent
                // tangents.
                double sx = local.x / (local.z * tanV * c.Aspect);
                double sy = local.y / (local.z * tanV);
                // Rejects the vessel if it falls within 0.1 of the side edges, beyond yMax, or
                // behind the planet's sphere.
                if (Math.Abs(sx) > 0.9 || Math.Abs(sy) > yMax || Paths.Blocked(cam, c.Anchor, c.P, c.R)) continue;
                double lit = Vector3d.Dot(sun, (Vector3d)(rot * Vector3.right));
                double da = (sunAng - c.S.sunSideAngle) / 15.0;
                // Cost terms: the squared miss from sunSideAngle, counted in 15° units (55°
                // against 40° adds 1); a penalty when the right-side light is under 0.5; a penalty
                // only when the vessel lies left of its wanted x; and a light penalty on vertical
                // mismatch.
                double cost = da * da + Math.Max(0.0, 0.5 - lit) * 4.0
                              + Math.Max(0.0, wantX - sx) * 1.5 + Math.Abs(sy - wantY) * 0.3;
                if (cost < best) { best = cost; dir = cand; }
            }
            // Returns false when no sample passed every test, and dir is then left at VHat.
            return !double.IsPositiveInfinity(best);
        }

        // Camera within the sun-side angle band and lit from its right.
        private static bool WellLit(Ctx c, Shot shot)
        {
            // A null shot counts as badly lit. A missing sun counts as well lit.
            if (shot == null) return false;
            if (c.SunDir.sqrMagnitude < 0.5) return true;
            var sun = c.SunDir.normalized;
            double ang = AngleDeg(c.Anchor + shot.Offset - c.P, sun);
            double lit = Vector3d.Dot(sun, (Vector3d)(shot.Rot * Vector3.right));
            // The camera's angle from the sun, seen from the planet centre, must lie from
            // sunSideAngle - 25 to sunSideAngle + 20 (15..60° for 40). Its right axis must also
            // lean toward the sun by more than 0.2.
            return ang >= c.S.sunSideAngle - 25 && ang <= c.S.sunSideAngle + 20 && lit > 0.2;
        }

        // NEAR: the camera sized so the vessel fills its fraction and the planet disc its own;
        // the roll around the vessel's up axis is searched for the most upright view.
        private static Shot Near(Ctx c, double tanV0, bool naturalSize = false, double zoomOut = 1.0)
        {
            double tanV = tanV0, dist = 0, vesselDist = 0, psi = 0, alpha = 0;
            // Natural size skips the loop and takes the vessel distance straight from Size, scaled
            // by zoomOut.
            if (naturalSize) vesselDist = zoomOut * c.Size / (2.0 * tanV * c.S.vesselFraction);
            // Solves the triangle planet centre, camera, vessel, with sides dist, vesselDist and
            // Rv and the screen angle psi at the camera. Rv² = dist² + L² - 2·dist·L·cos psi gives
            // dist = L cos psi + sqrt(Rv² - L² sin² psi). The FOV that makes the disc span Kv at
            // that dist is then fed back into the next pass.
            for (int it = 0; it < (naturalSize ? 0 : 12); it++)     // planet disc and vessel fraction, iterated together
            {
                var sv = Ray(c.Sx, 0, tanV, c.Aspect);
                var ev = Ray(c.Vx, c.Vy, tanV, c.Aspect);
                psi = Math.Acos(Clamp(Vector3d.Dot(sv, ev)));
                vesselDist = c.Size / (2.0 * tanV * c.S.vesselFraction);
                double sp = Math.Sin(psi), Cq = c.Rv * c.Rv - vesselDist * vesselDist * sp * sp;
                // A negative discriminant means no camera can see both targets at that separation.
                if (Cq <= 0) return null;
                dist = vesselDist * Math.Cos(psi) + Math.Sqrt(Cq);
                // A camera inside, or nearly inside, the planet has no shot.
                if (dist <= c.R * 1.001) return null;
                alpha = Math.Asin(c.R / dist);
                tanV = c.TanVFor(Math.Tan(alpha));
            }
            // Below the minimum FOV (or unsolved): no near shot.
            double tanMin = Math.Tan(c.S.minFov * 0.5 * Math.PI / 180.0);
            // NaN catches an Asin or Sqrt that failed during the loop.
            if (tanV < tanMin || double.IsNaN(tanV))
                return null;
            var sPtv = Ray(c.Sx, 0, tanV, c.Aspect);
            var ePtv = Ray(c.Vx, c.Vy, tanV, c.Aspect);
            psi = Math.Acos(Clamp(Vector3d.Dot(sPtv, ePtv)));
            double sp2 = Math.Sin(psi), Cq2 = c.Rv * c.Rv - vesselDist * vesselDist * sp2 * sp2;
            if (Cq2 <= 0) return null;
            dist = vesselDist * Math.Cos(psi) + Math.Sqrt(Cq2);
            // From here on psi means the angle at the planet centre between VHat and the camera
            // direction, found by the law of cosines. Score expects it in this form.
            psi = Math.Acos(Clamp((dist * dist + c.Rv * c.Rv - vesselDist * vesselDist)
                              / (2.0 * dist * c.Rv)));
            var axis = Vector3d.Cross(c.VHat, c.Up);
            if (axis.sqrMagnitude < 1e-8) axis = Perp(c.VHat);
            axis = axis.normalized;
            // axis and axis2 span the plane perpendicular to VHat. The camera direction is swept
            // around VHat by the angle phi.
            var axis2 = Vector3d.Cross(c.VHat, axis).normalized;
            double best = double.NegativeInfinity;
            double phi = 0;
            // 72 steps of 5° each, keeping the phi whose camera up best matches the up hint.
            for (int s = 0; s < 72; s++)                          // coarse wrap search
            {
                double ph = s * (Math.PI / 36.0);
                double sc = Score(c, psi, dist, vesselDist, axis, axis2, ph, sPtv, ePtv, out _, out _);
                if (sc > best) { best = sc; phi = ph; }
            }
            double step = Math.PI / 36.0;
            // Three passes of 21 samples over ±step around the best phi, with sample spacing 0.5°,
            // then 0.05°, then 0.005°.
            for (int pass = 0; pass < 3; pass++)                     // refine the wrap
            {
                double lo = phi - step, hi = phi + step;
                for (int s = 0; s <= 20; s++)
                {
                    double ph = lo + (hi - lo) * s / 20.0;
                    double sc = Score(c, psi, dist, vesselDist, axis, axis2, ph, sPtv, ePtv, out _, out _);
                    if (sc > best) { best = sc; phi = ph; }
                }
                step /= 10.0;
            }
            // Recomputes the best phi to fill in its camera position and rotation.
            Score(c, psi, dist, vesselDist, axis, axis2, phi, sPtv, ePtv, out var cam, out var rot);
            return new Shot
            {
                Mode = naturalSize ? "near, natural size" : "near",
                Offset = cam - c.Anchor, Rot = rot,
                TanV = tanV, Distance = dist,
                VesselDistance = vesselDist
            };
        }

        // Score one candidate direction. e1/e2: where planet and vessel appear in camera space.
        private static double Score(Ctx c, double psi, double d, double L, Vector3d w0, Vector3d w1, double phi,
                                    Vector3d e1, Vector3d e2,
                                    out Vector3d cam, out Quaternion rot)
        {
            // dir points from the planet centre to the camera, tilted psi away from VHat toward
            // azimuth phi. b = anchor - cam divided by L, which is unit length when the triangle
            // holds. The score is the dot product of the camera's up with the up hint, and 1 is
            // the best.
            var wraps = w0 * Math.Cos(phi) + w1 * Math.Sin(phi);
            var dir = c.VHat * Math.Cos(psi) + wraps * Math.Sin(psi);
            cam = c.P + dir * d;
            var a = -dir;                                      // toward the planet centre
            var b = c.VHat * c.Rv - dir * d;
            b /= L;
            // Sends the camera-space planet ray e1 onto a and turns e2 into the a-b plane, which
            // puts the vessel on its ray.
            rot = PairRotation(a, b, e1, e2);
            return Vector3.Dot(rot * Vector3.up, (Vector3)c.Up);
        }

        // FALLBACK (no near shot): the minimum FOV, straight above the vessel.
        private static Shot Fallback(Ctx c)
        {
            double tanMin = Math.Tan(c.S.minFov * 0.5 * Math.PI / 180.0);
            // The camera goes on the vessel's radial, at the distance where the disc fills its
            // fraction at minFov.
            double distMin = c.R / Math.Sin(Math.Atan(c.TanAlpha(tanMin)));
            var cam = c.P + c.VHat * distMin;
            var rot = Aim(-c.VHat, Ray(c.Sx, 0, tanMin, c.Aspect), c.Up);
            return new Shot
            {
                Mode = "fallback", Offset = cam - c.Anchor, Rot = rot,
                TanV = tanMin, Distance = distMin, VesselDistance = (cam - c.Anchor).magnitude
            };
        }

        // ------------------------------------------------------------------ math

        public static Quaternion Aim(Vector3d worldDir, Vector3d camRay, Vector3d up)
        {
            Vector3 f = (Vector3)worldDir.normalized;
            Vector3 u = (Vector3)up;
            if (Mathf.Abs(Vector3.Dot(f, u)) > 0.999f) u = (Vector3)Perp(worldDir);
            // LookRotation faces +z along worldDir. The right-hand factor first turns camRay onto
            // +z, so the combined rotation maps camRay onto worldDir. An up hint within 0.999 of
            // the view axis is replaced by Perp.
            return Quaternion.LookRotation(f, u) * Quaternion.FromToRotation((Vector3)camRay, Vector3.forward);
        }

        // As Aim, with the up hint and the camera ray normalized first.
        public static Quaternion AimAnyRay(Vector3d worldDir, Vector3d camRay, Vector3d up)
        {
            Vector3 f = (Vector3)worldDir.normalized, u = (Vector3)up.normalized;
            if (Mathf.Abs(Vector3.Dot(f, u)) > 0.999f) u = (Vector3)Perp(worldDir);
            return Quaternion.LookRotation(f, u) * Quaternion.FromToRotation((Vector3)camRay.normalized, Vector3.forward);
        }

        // Rotation taking e1 onto a, with e2 turned into the plane of a and b.
        public static Quaternion PairRotation(Vector3d a, Vector3d b, Vector3d e1, Vector3d e2)
        {
            // Each LookRotation builds a frame from a forward vector and the perpendicular part of
            // its partner. Composing q1 with q2 inverted maps e1's frame onto a's frame.
            Vector3d bp = (b - a * Vector3d.Dot(a, b)).normalized;
            Vector3d ep = (e2 - e1 * Vector3d.Dot(e1, e2)).normalized;
            var q1 = Quaternion.LookRotation((Vector3)a, (Vector3)bp);
            var q2 = Quaternion.LookRotation((Vector3)e1, (Vector3)ep);
            return q1 * Quaternion.Inverse(q2);
        }

        public static Vector3d Rotate(Vector3d v, Vector3d k, double theta)
        {
            double c = Math.Cos(theta), s = Math.Sin(theta);
            // Rodrigues' rotation of v about the unit axis k. Example: (1,0,0) turned 90° about
            // (0,0,1) gives (0,1,0).
            return v * c + Vector3d.Cross(k, v) * s + k * (Vector3d.Dot(k, v) * (1 - c));
        }

        public static Vector3d Perp(Vector3d v)
        {
            // Uses world right, or forward when v lies along right, and returns a unit vector.
            var p = Vector3d.Cross(v, Vector3d.right);
            if (p.sqrMagnitude < 1e-8) p = Vector3d.Cross(v, Vector3d.forward);
            return p.normalized;
        }

        public static double AngleDeg(Vector3d a, Vector3d b)
            => Math.Acos(Clamp(Vector3d.Dot(a.normalized, b.normalized))) * 180.0 / Math.PI;

        private static double Clamp(double x) => x < -1 ? -1 : (x > 1 ? 1 : x);

        /// <summary>
        /// State for one solve, shared by Far, Near, Fallback and the searches. Kv is the planet
        /// disc's fraction of the view half-height. Vx and Vy are the vessel's NDC target. P and R
        /// are the planet centre and radius, and Size is the vessel size.
        /// </summary>
        private sealed class Ctx
        {
            public Settings S;
            public double Aspect;
            public double Sx;                  // planet's ndc-x
            public double Kv, Vx, Vy;
            public Vector3d Anchor, P, SunDir, Up;
            public double R, Rv, Size;
            public Vector3d VHat;
            public bool SunSide;
            public bool WantVessel;

            // Tangent of the planet disc's angular radius when it spans Kv of the view
            // at the planet's screen position.
            public double TanAlpha(double tanV)
            {
                var sv = ShotSolver.Ray(Sx, 0, tanV, Aspect);
                // Kv·tanV is the disc's half-height in tangent units at screen centre. Scaling by
                // sv.z, the cosine of the planet ray's angle off the view axis, shrinks the disc
                // when it sits off-centre. Sx 0 gives exactly Kv·tanV.
                return Kv * tanV * sv.z;
            }

            public double TanVFor(double tanAlpha)
            {
                // Inverts TanAlpha by fixed-point iteration, starting from the centred answer.
                // With Sx 0, sv.z is 1 and the first value is already exact.
                double tanV = tanAlpha / Kv;
                for (int i = 0; i < 8; i++)
                {
                    var sv = ShotSolver.Ray(Sx, 0, tanV, Aspect);
                    tanV = tanAlpha / (Kv * sv.z);
                }
                return tanV;
            }
        }
    }
}
