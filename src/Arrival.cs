namespace Seamless
{
    // What it means for a vessel to arrive at a body: a closed orbit that stays inside the
    // sphere of influence, tested on the orbit's far side (ApR against SOI) rather than at
    // periapsis.
    internal static class Arrival
    {
        public static bool IsCaptured(Orbit o, CelestialBody b)
        {
            if (o == null || b == null) return false;
            if (o.eccentricity >= 1.0) return false;     // a flyby is not an arrival
            if (o.ApR >= b.sphereOfInfluence) return false;
            // A closed orbit inside the sphere may still have an escape flagged as its patch end;
            // that is not counted as captured.
            return o.patchEndTransition != Orbit.PatchTransitionType.ESCAPE;
        }

        // A body's parent chain is SOI-nested, so it follows referenceBody up to the star.
        // The guard is defensive.
        public static CelestialBody StarOf(CelestialBody b)
        {
            CelestialBody cur = b;
            for (int i = 0; i < 16 && cur != null; i++)
            {
                // A star has no star above it, so passing one returns null.
                if (cur.isStar) return cur == b ? null : cur;
                if (cur.referenceBody == null || cur.referenceBody == cur) break;
                cur = cur.referenceBody;
            }
            return null;
        }
    }
}
