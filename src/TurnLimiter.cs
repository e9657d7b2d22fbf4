/*
 * Rate-limits the camera's facing, one step per frame. Step takes the wanted facing each frame.
 * The first call after Reset, or after MaxRate was zero, adopts the target. Later calls in the
 * same frame only record the newest target. Each new frame either passes the target through while
 * no gap is held and its own turn stays within the limits, or engages and slews the held facing
 * toward it. Gap, Settled and Engaged read the same held state, so they describe the last Step.
 */
using UnityEngine;

namespace Seamless
{
    /// <summary>
    /// Limits how fast a camera facing may turn: a goal that would turn faster than
    /// MaxRate is followed at a bounded rate and acceleration, and the planetarium's
    /// own rotation between frames is carried along with the held facing.
    /// </summary>
    internal sealed class TurnLimiter
    {
        /// <summary>
        /// has is false until the first Step after Reset or after a release by a zero MaxRate.
        /// While it is false, cur and prevTarget carry no meaning.
        /// </summary>
        private bool has;
        private bool engaged;
        private Quaternion cur;
        private Quaternion prevTarget;
        private Vector3 omega;                 // held rate, rad/s in Unity's left-handed frame

        // The planetarium's rotation at the last step, so held rotations follow the
        // sky's turn between frames.
        private QuaternionD lastFrameRot;
        private bool frameRotSet;

        /// <summary>Rad/s. Zero passes the target through untouched.</summary>
        public double MaxRate;
        /// <summary>Rad/s².</summary>
        public double MaxAccel;

        public void Reset()
        {
            // Clearing has makes the next Step adopt its target without change.
            has = false; engaged = false;
            omega = Vector3.zero; lastFrame = -1; frameRotSet = false;
        }

        public bool Engaged { get { return has && engaged; } }

        /// <summary>Angle, in degrees, the limiter is holding the camera behind the goal.</summary>
        public float Gap { get { return has ? Quaternion.Angle(cur, prevTarget) : 0f; } }

        /// <summary>
        /// True once the limiter holds nothing back (unlimited, or not yet started) or
        /// has settled onto the goal.
        /// </summary>
        public bool Settled
        {
            // Settled uses the same angle as Gap, with a threshold of 0.1 degrees.
            get { return !has || MaxRate <= 0 || !engaged || Quaternion.Angle(cur, prevTarget) < 0.1f; }
        }

        // The planetarium's frame rotation; false if it cannot be read.
        private static bool TryFrameRot(out QuaternionD q)
        {
            q = QuaternionD.identity;
            // An exception from reading Planetarium.Rotation is reported as false, and Step then
            // skips the sky carry for that frame.
            try { q = Planetarium.Rotation; return true; }
            catch { return false; }
        }

        private int lastFrame = -1;

        /// <summary>
        /// The facing the rig should be written this frame: the goal, slewed if it
        /// would otherwise turn faster than MaxRate. speed scales the time step.
        /// </summary>
        public Quaternion Step(Quaternion target, double speed)
        {
            if (MaxRate <= 0) { has = false; return target; }   // released: the target was never held back
            int frame = Time.frameCount;
            if (!has)
            {
                has = true; cur = prevTarget = target;
                omega = Vector3.zero; engaged = false; lastFrame = frame;
                frameRotSet = TryFrameRot(out lastFrameRot);
                return cur;
            }
            // Only one time step runs per frame. Repeat calls update the target but return the
            // held facing, so dt is never applied twice.
            if (frame == lastFrame) { prevTarget = target; return cur; }
            lastFrame = frame;
            // dt is capped at 1/30 s before scaling, so a hitch moves the camera at most one 30
            // fps frame's worth. For example a 0.2 s frame at speed 1 gives dt = 0.0333.
            double dt = System.Math.Min(Time.unscaledDeltaTime, 1.0 / 30.0) * speed;
            // A zero speed or a tiny dt freezes the facing while still tracking the target.
            if (dt <= 1e-6) { prevTarget = target; return cur; }

            // Carry the held rotations (cur, prevTarget, omega) across the sky's own turn.
            if (TryFrameRot(out QuaternionD skyRot))
            {
                if (frameRotSet)
                {
                    // fix is the sky's turn since the last step. Applying it on the left carries
                    // cur, prevTarget and the rate vector along with it. Turns under 1e-5 degrees
                    // are skipped.
                    var fix = (Quaternion)(skyRot * QuaternionD.Inverse(lastFrameRot));
                    if (Quaternion.Angle(Quaternion.identity, fix) > 1e-5f)
                    {
                        cur = Norm(fix * cur);
                        prevTarget = Norm(fix * prevTarget);
                        omega = fix * omega;
                    }
                }
                lastFrameRot = skyRot;
                frameRotSet = true;
            }

            Vector3 goal = AngVel(prevTarget, target, dt);   // the target's own turn
            // A repeat or frozen step may have moved the target away from the held facing.
            bool gapClear = Quaternion.Angle(cur, prevTarget) < 0.02f;
            prevTarget = target;
            if (!engaged)
            {
                // While not engaged, the target passes through if no gap is held, its rate is within
                // 5% of MaxRate and it differs from the held rate by at most twice the step's
                // acceleration plus 0.05 rad/s. For example, with MaxRate 1, MaxAccel 2 and dt 0.02,
                // a goal of 1.04 with omega 1 passes (0.04 ≤ 0.13).
                bool vClear = goal.magnitude <= MaxRate * 1.05;
                bool aClear = (goal - omega).magnitude <= MaxAccel * dt * 2.0 + 0.05;
                if (gapClear && vClear && aClear) { cur = target; omega = goal; return cur; }
                engaged = true;
            }
            // Hand velocity v: the goal's own rate up to the cap, plus a demand that
            // closes the gap at the highest speed whose braking still reaches it.
            Vector3 v = Clamp(goal, MaxRate);
            Vector3 gap = AngVel(cur, target, 1.0);
            double mag = gap.magnitude;
            Vector3 dem = Vector3.zero;
            if (mag > 1e-7)
            {
                // The closing speed is the least of MaxRate, the braking speed
                // sqrt(2·MaxAccel·gap), and gap/dt, so one step cannot overshoot. For example, gap
                // 0.5 rad, MaxAccel 1 and MaxRate 2 give sqrt(1) = 1 rad/s.
                double brake = System.Math.Min(MaxRate, System.Math.Sqrt(2.0 * MaxAccel * mag));
                brake = System.Math.Min(brake, mag / dt);
                dem = gap * (float)(brake / mag);
            }
            Vector3 seek = Clamp(v + dem, MaxRate) - omega;      // desired change of omega
            Vector3 excess = omega - v;
            // The acceleration cap doubles when the change opposes omega's excess over the hand
            // velocity, so braking is twice as hard as speeding up.
            double amax = MaxAccel * dt * (Vector3.Dot(seek, excess) < 0 ? 2.0 : 1.0);
            omega += Clamp(seek, amax);
            // cur advances on omega alone.
            Vector3 step = omega;
            double angle = step.magnitude * dt;
            if (angle > 1e-9)
                cur = Norm(Quaternion.AngleAxis((float)(angle * 180.0 / System.Math.PI), step.normalized) * cur);
            // Within 0.02 degrees of the target and 0.05 rad/s of its rate, the facing snaps on
            // and disengages, so the next frame runs the pass-through test again.
            if (Quaternion.Angle(cur, target) < 0.02f && (omega - goal).magnitude < 0.05f) { cur = target; omega = goal; engaged = false; }
            return cur;
        }

        /// <summary>
        /// The rotation from a to b over dt, as an angular velocity in Unity's
        /// left-handed frame.
        /// </summary>
        private static Vector3 AngVel(Quaternion a, Quaternion b, double dt)
        {
            Quaternion d = b * Quaternion.Inverse(a);
            // q and −q are the same rotation. Making w non-negative picks the turn of 180 degrees
            // or less.
            if (d.w < 0) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);   // shorter way round
            d.ToAngleAxis(out float angDeg, out Vector3 axis);
            if (float.IsNaN(angDeg) || angDeg < 1e-6f || axis.sqrMagnitude < 1e-12f) return Vector3.zero;
            if (angDeg > 180f) angDeg -= 360f;                          // reflex wraparound
            return axis.normalized * (float)(angDeg * System.Math.PI / 180.0 / dt);
        }

        private static Vector3 Clamp(Vector3 v, double max)
        {
            double m = v.magnitude;
            // A vector at or under max comes back unchanged. A longer one keeps its direction and
            // is scaled to length max, and a max of zero gives zero.
            return m > max && m > 0 ? v * (float)(max / m) : v;
        }

        // Composition drifts quaternions away from unit length.
        private static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero quaternion falls back to identity instead of dividing by almost nothing.
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
    }
}
