using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// The ground under a camera: the terrain and the buildings standing on it, and a camera
    /// position kept clear of it.
    /// </summary>
    internal static class TerrainFloor
    {
        /// <summary>
        /// The height of the ground a camera at p will see, as a distance from the
        /// body's centre. PQS gives the terrain; with buildings asked for, a ray
        /// against the scenery tops it up with the buildings on it, but a building is
        /// only counted when it stands no more than 25 metres over the terrain.
        /// </summary>
        internal static double GroundRadius(CelestialBody b, Vector3d p, bool withBuildings)
        {
            Vector3d u0 = (p - b.position);
            double r = u0.magnitude;
            double bld = -1.0;
            // A point at the centre has no direction, so the radius is the answer.
            if (r < 1.0) return b.Radius;
            Vector3d u = u0 / r;

            double terrain = -1.0;
            try
            {
                if (b.pqsController != null)
                    terrain = b.Radius + b.TerrainAltitude(
                        b.GetLatitude(p, false), b.GetLongitude(p, false), true);
            }
            catch { }
            // A NaN terrain height counts as no terrain.
            if (double.IsNaN(terrain)) terrain = -1.0;

            // Buildings are only looked for within 30 km above the radius.
            if (withBuildings && r - b.Radius < 30000.0)
            {
                try
                {
                    // The ray starts 3 km above p and runs 6 km straight down toward the centre,
                    // so it covers from 3 km above p to 3 km below it.
                    Vector3 org = (Vector3)(p + u * 3000.0), dir = (Vector3)(-u);
                    RaycastHit hit;
                    if (Physics.Raycast(org, dir, out hit, 6000.0f, 32768,
                            QueryTriggerInteraction.Ignore))
                        bld = ((Vector3d)hit.point - b.position).magnitude;
                }
                catch { }
                // A building floating over a crater or a ridge did not set the camera
                // height: say the terrain is what a camera there will see.
                if (bld > 0 && terrain > 0 && bld > terrain + 25.0) bld = terrain;
            }
            double surf;
            if (bld >= 0) surf = bld;
            else if (terrain >= 0) surf = terrain;
            else surf = b.Radius;
            // On a body with an ocean the answer is never below sea level.
            if (b.ocean) surf = Math.Max(surf, b.Radius);
            return surf;
        }

        /// <summary>
        /// A camera position with clearance over the terrain. `cam` keeps its radius
        /// where it can, and is pushed outward only as far as it must be. Where it is
        /// far from the ground there is nothing to do.
        /// </summary>
        internal static Vector3d SoftGround(CelestialBody b, Vector3d cam, double margin, double k)
        {
            if (b == null) return cam;
            Vector3d v = cam - b.position;
            double r = v.magnitude;
            // A camera more than 20 km above the body's radius is left alone, and so is one at the
            // centre.
            if (r < 1.0 || r - b.Radius > 20000.0) return cam;
            double gr = GroundRadius(b, cam, false) + margin;
            double f  = r - gr;
            // A smooth maximum keeps the camera above the ground plus margin without a sudden
            // step. With f the clearance over it, ro is about f when f is large and shrinks toward
            // zero when f is deeply negative, but never quite reaches it. For k = 10: f = 20 gives
            // ro ≈ 21.18, f = 0 gives ro = 5, and f = -10 gives ro ≈ 2.07. So the camera is always
            // pushed to gr + ro, above gr.
            double ro = 0.5 * (f + Math.Sqrt(f * f + k * k));
            // A push of under a centimetre leaves the camera where it is.
            if (ro - f < 0.01) return cam;
            return b.position + v * ((gr + ro) / r);
        }
    }
}
