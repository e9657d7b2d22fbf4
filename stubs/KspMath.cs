/*
 * A stand-in for the game's own double-precision maths types (Vector3d and QuaternionD), written
 * for this plug-in so it compiles and runs without Kerbal Space Program. Only the members the
 * plug-in uses are here. They follow Unity's conventions (left-handed frame, q * v rotates v,
 * a * b applies b first) in doubles, and convert implicitly to and from Unity's float types as
 * the game's do.
 */
using System;
using System.Globalization;

/// <summary>A 3D double vector in Unity's left-handed frame: x right, y up, z forward.</summary>
public struct Vector3d
{
    /// <summary>Below this length a vector counts as zero and does not normalise, as in Unity.</summary>
    private const double kEpsilon = 1e-5;

    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero { get { return new Vector3d(0.0, 0.0, 0.0); } }
    public static Vector3d up { get { return new Vector3d(0.0, 1.0, 0.0); } }
    public static Vector3d right { get { return new Vector3d(1.0, 0.0, 0.0); } }
    public static Vector3d forward { get { return new Vector3d(0.0, 0.0, 1.0); } }

    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }

    /// <summary>This vector at length 1, or zero when it is shorter than 1e-5.</summary>
    public Vector3d normalized
    {
        get
        {
            double m = magnitude;
            return m > kEpsilon ? new Vector3d(x / m, y / m, z / m) : zero;
        }
    }

    /// <summary>The y and z components swapped (the game's orbit frame to world frame).</summary>
    public Vector3d xzy { get { return new Vector3d(x, z, y); } }

    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    /// <summary>The plain cross-product formula, as Unity's Vector3.Cross.</summary>
    public static Vector3d Cross(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    /// <summary>Straight-line blend from a to b, t clamped to 0..1.</summary>
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t)
    {
        t = t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);
        return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    /// <summary>Component-wise minimum.</summary>
    public static Vector3d Min(Vector3d a, Vector3d b)
    {
        return new Vector3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    }

    /// <summary>Component-wise maximum.</summary>
    public static Vector3d Max(Vector3d a, Vector3d b)
    {
        return new Vector3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    // A Unity float vector minus a Vector3d, kept in doubles. Without it the plug-in's
    // `transform.position - anchor` would be ambiguous, since each type converts implicitly to
    // the other and both define a subtraction.
    public static Vector3d operator -(UnityEngine.Vector3 a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }

    public static implicit operator UnityEngine.Vector3(Vector3d v)
    {
        return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    public static implicit operator Vector3d(UnityEngine.Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}, {2}]", x, y, z);
    }
}

/// <summary>
/// A rotation as a double quaternion (x, y, z, w), with Unity's conventions: a * b is b followed
/// by a, and q * v rotates v.
/// </summary>
public struct QuaternionD
{
    public double x;
    public double y;
    public double z;
    public double w;

    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static QuaternionD identity { get { return new QuaternionD(0.0, 0.0, 0.0, 1.0); } }

    /// <summary>The opposite rotation.</summary>
    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (n <= 0.0) return identity;
        double k = 1.0 / n;
        return new QuaternionD(-q.x * k, -q.y * k, -q.z * k, q.w * k);
    }

    /// <summary>The rotation rhs followed by lhs.</summary>
    public static QuaternionD operator *(QuaternionD lhs, QuaternionD rhs)
    {
        return new QuaternionD(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
    }

    /// <summary>v turned by the rotation.</summary>
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        // v' = v + 2w (u x v) + 2 u x (u x v), with u the vector part.
        double tx = 2.0 * (q.y * v.z - q.z * v.y);
        double ty = 2.0 * (q.z * v.x - q.x * v.z);
        double tz = 2.0 * (q.x * v.y - q.y * v.x);
        return new Vector3d(
            v.x + q.w * tx + (q.y * tz - q.z * ty),
            v.y + q.w * ty + (q.z * tx - q.x * tz),
            v.z + q.w * tz + (q.x * ty - q.y * tx));
    }

    /// <summary>To Unity's float quaternion (the plug-in casts with (Quaternion)).</summary>
    public static implicit operator UnityEngine.Quaternion(QuaternionD q)
    {
        return new UnityEngine.Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", x, y, z, w);
    }
}
