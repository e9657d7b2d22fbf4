// The angular velocity limit for the transitions' camera rotation: a rate and acceleration
// limit on turning toward the wanted rotation.

using System;
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// Limits how fast the camera's rotation may turn (MaxRate) and how fast that turn may
    /// change (MaxAccel). A wanted rotation that moves slowly enough is followed exactly; a
    /// larger jump engages the limit until the rotation has caught up. The planetarium's
    /// rotation is carried along from frame to frame.
    /// </summary>
    internal sealed class TurnLimiter
    {
        private bool has;
        private bool engaged;
        private Quaternion cur;
        private Quaternion prevTarget;
        private Vector3 omega;
        private int lastFrame = -1;
        public double MaxRate;
        public double MaxAccel;

        // Forget the limiter's state: the next step starts from the target.
        public void Reset()
        {
            has = false;
            engaged = false;
            omega = Vector3.zero;
            lastFrame = -1;
            frameRotSet = false;
        }

        public bool Engaged
        {
            get
            {
                return has && engaged;
            }
        }

        // Degrees to the wanted rotation after the current step.
        public float Gap
        {
            get
            {
                if (!has) return 0f;
                return Quaternion.Angle(cur, prevTarget);
            }
        }

        // The turn has finished: not limited, or within 0.1 degree of the wanted rotation.
        public bool Settled
        {
            get
            {
                return !has || MaxRate <= 0.0 || !engaged || Quaternion.Angle(cur, prevTarget) < 0.1f;
            }
        }

        // The limiter's rotation for the frame, toward target, with the frame time scaled by `speed`.
        public Quaternion Step(Quaternion target, double speed)
        {
            // A rate of zero or less turns the limit off and passes the target through.
            if (MaxRate <= 0.0)
            {
                has = false;
                return target;
            }
            int frame = Time.frameCount;
            if (!has)
            {
                has = true;
                cur = prevTarget = target;
                omega = Vector3.zero;
                engaged = false;
                lastFrame = frame;
                frameRotSet = TryFrameRot(out lastFrameRot);
                return cur;
            }
            // A second call in one frame only updates the target.
            if (frame == lastFrame)
            {
                prevTarget = target;
                return cur;
            }
            lastFrame = frame;
            // Each step covers at most 1/30 s, so a hitch cannot make one large turn. A speed of 0
            // makes no step.
            double dt = Math.Min((double)Time.unscaledDeltaTime, 0.5 / 15.0) * speed;
            if (dt <= 1e-6)
            {
                prevTarget = target;
                return cur;
            }
            // The planetarium's frame turned since the last frame: every rotation held here,
            // and the angular velocity, turns along with it.
            QuaternionD fqf;
            if (TryFrameRot(out fqf))
            {
                if (frameRotSet)
                {
                    // The frame's turn is the new reading times the inverse of the old.
                    Quaternion fq = (Quaternion)(fqf * QuaternionD.Inverse(lastFrameRot));
                    if (Quaternion.Angle(Quaternion.identity, fq) > 1e-5f)
                    {
                        cur = Norm(fq * cur);
                        prevTarget = Norm(fq * prevTarget);
                        omega = fq * omega;
                    }
                }
                lastFrameRot = fqf;
                frameRotSet = true;
            }
            Vector3 needed = AngVel(prevTarget, target, dt);
            // A repeat or frozen step may have moved the target away from the held rotation.
            bool caughtUp = Quaternion.Angle(cur, prevTarget) < 0.02f;
            prevTarget = target;
            if (!engaged)
            {
                // Follow the target exactly while no gap is held, it turns within the rate limit
                // and its turn changes within the acceleration limit.
                bool slow = needed.magnitude <= MaxRate * 1.05;
                // The slack is twice one frame's acceleration plus 0.05 rad/s. MaxAccel 1 at 60
                // fps allows about 0.083.
                bool gentle = (needed - omega).magnitude <= MaxAccel * dt * 2.0 + 0.05;
                if (caughtUp && slow && gentle)
                {
                    cur = target;
                    omega = needed;
                    return cur;
                }
                engaged = true;
            }
            Vector3 req = Clamp(needed, MaxRate);
            // The braking velocity the remaining angle allows.
            Vector3 rem = AngVel(cur, target, 1.0);
            double remaining = rem.magnitude;
            Vector3 haveNeeded = Vector3.zero;
            if (remaining > 1e-7)
            {
                // sqrt(2·a·θ) is the fastest speed that a constant deceleration a can stop within
                // θ: a = 2 and θ = 0.25 rad give 1 rad/s. Capping at remaining/dt stops one frame
                // from passing the target.
                double brake = Math.Min(MaxRate, Math.Sqrt(2.0 * MaxAccel * remaining));
                brake = Math.Min(brake, remaining / dt);
                haveNeeded = rem * (float)(brake / remaining);
            }
            Vector3 target2 = Clamp(req + haveNeeded, MaxRate);
            Vector3 gap = target2 - omega;
            Vector3 accel = omega - req;
            // Changes that shrink the excess over req may use twice the acceleration.
            double accMax = MaxAccel * dt * (Vector3.Dot(gap, accel) < 0f ? 2.0 : 1.0);
            omega += Clamp(gap, accMax);
            double step = omega.magnitude * dt;
            if (step > 1e-9)
            {
                cur = Norm(Quaternion.AngleAxis((float)(step * 180.0 / Math.PI), omega.normalized) * cur);
            }
            // Snaps to the target and disengages once within 0.02 degree at a matching velocity.
            if (Quaternion.Angle(cur, target) < 0.02f && (omega - needed).magnitude < 0.05f)
            {
                cur = target;
                omega = needed;
                engaged = false;
            }
            return cur;
        }

        // The planetarium's rotation; false while it cannot be read.
        private static bool TryFrameRot(out QuaternionD q)
        {
            q = QuaternionD.identity;
            try
            {
                q = Planetarium.Rotation;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The frame's turn since its last reading.
        private bool frameRotSet;
        private QuaternionD lastFrameRot;

        // The world-space angular velocity that turns from a to b over dt seconds.
        private static Vector3 AngVel(Quaternion a, Quaternion b, double dt)
        {
            Quaternion d = b * Quaternion.Inverse(a);
            // q and −q are the same turn; the one with positive w takes the short way.
            if (d.w < 0f) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
            d.ToAngleAxis(out float ang, out Vector3 axis);
            if (float.IsNaN(ang) || ang < 1e-6f || axis.sqrMagnitude < 1e-12f) return Vector3.zero;
            // Keeps the angle signed, within ±180 degrees.
            if (ang > 180f) ang -= 360f;
            return axis.normalized * (float)((ang * Math.PI / 180.0) / dt);
        }

        private static Vector3 Clamp(Vector3 v, double max)
        {
            double m = v.magnitude;
            if (m <= max || m <= 0.0) return v;
            return v * (float)(max / m);
        }

        private static Quaternion Norm(Quaternion q)
        {
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (n <= 1e-6f) return Quaternion.identity;
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
    }
}
