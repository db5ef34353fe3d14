// Stand-in for Unity's math: vectors, rotations, bounds, colours, Mathf and Random, with Unity's
// meaning (left-handed, +Z forward, angles in degrees). Rotations hand their work to System.Numerics.
using System;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 right => new(1f, 0f, 0f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    // Vectors too short to have a direction normalize to zero, as in Unity.
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 Project(Vector3 v, Vector3 onNormal)
    {
        float sq = onNormal.sqrMagnitude;
        return sq < 1e-10f ? zero : onNormal * (Dot(v, onNormal) / sq);
    }
    public static float Angle(Vector3 from, Vector3 to)
    {
        float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    internal N.Vector3 Num => new(x, y, z);
    internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    N.Quaternion Num => new(x, y, z, w);
    static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    // a * b turns by b first, then by a.
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, q.Num));

    public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Num));
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.Num, b.Num, Mathf.Clamp01(t)));
    public static Quaternion AngleAxis(float angle, Vector3 axis) =>
        From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Num), angle * Mathf.Deg2Rad));

    /// <summary>The rotation that turns +Z onto forward and +Y as near to up as it can.</summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        // A zero forward gives identity with nothing logged, whereas Unity also writes a warning
        // to the console.
        if (forward.sqrMagnitude < 1e-10f) return identity;
        Vector3 z = forward.normalized;
        Vector3 x = Vector3.Cross(up, z).normalized;
        // Looking straight along up leaves right undefined, so any perpendicular serves.
        if (x.sqrMagnitude < 1e-10f) x = Vector3.Cross(Mathf.Abs(z.x) < 0.9f ? Vector3.right : Vector3.forward, z).normalized;
        Vector3 y = Vector3.Cross(z, x);
        // System.Numerics matrices hold each axis's image as a row.
        var m = new N.Matrix4x4(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
        return From(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(m)));
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        Vector3 a = from.normalized, b = to.normalized;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            // Opposite directions: half a turn about any axis perpendicular to them.
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            return AngleAxis(180f, axis);
        }
        Vector3 c = Vector3.Cross(a, b);
        return From(N.Quaternion.Normalize(new N.Quaternion(c.x, c.y, c.z, 1f + d)));
    }

    /// <summary>Angle in degrees, 0 to 360, and the axis it turns about.</summary>
    public void ToAngleAxis(out float angle, out Vector3 axis)
    {
        N.Quaternion q = N.Quaternion.Normalize(Num);
        angle = 2f * MathF.Acos(Mathf.Clamp(q.W, -1f, 1f)) * Mathf.Rad2Deg;
        float s = MathF.Sqrt(MathF.Max(0f, 1f - q.W * q.W));
        axis = s < 1e-4f ? Vector3.right : new Vector3(q.X / s, q.Y / s, q.Z / s);
    }
}

/// <summary>Holds its sixteen values, addressed as [row, column].</summary>
public struct Matrix4x4
{
    N.Matrix4x4 _m;
    public float this[int row, int column] { get => _m[row, column]; set => _m[row, column] = value; }
}

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 extents => size * 0.5f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public bool Intersects(Bounds b) =>
        min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;

    /// <summary>Distance along a unit ray to where it enters the box; false when it misses or starts inside.</summary>
    public bool IntersectRay(Vector3 origin, Vector3 dir, out float distance)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        Vector3 lo = min, hi = max;
        for (int i = 0; i < 3; i++)
        {
            float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z;
            float d = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
            float a = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, b = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
            if (MathF.Abs(d) < 1e-12f) { if (o < a || o > b) { distance = 0f; return false; } continue; }
            float t1 = (a - o) / d, t2 = (b - o) / d;
            near = MathF.Max(near, MathF.Min(t1, t2));
            far = MathF.Min(far, MathF.Max(t1, t2));
        }
        distance = near;
        return near <= far && near >= 0f;
    }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f);
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;

    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Abs(float v) => MathF.Abs(v);
    public static float Exp(float v) => MathF.Exp(v);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static int RoundToInt(float v) => (int)MathF.Round(v);
    public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    public static float MoveTowards(float current, float target, float maxDelta) =>
        MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }

    /// <summary>Smooth 2D gradient noise, 0 to 1.</summary>
    public static float PerlinNoise(float x, float y)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float xf = x - xi, yf = y - yi;
        float u = xf * xf * (3f - 2f * xf), v = yf * yf * (3f - 2f * yf);
        float a = Lerp(Grad(xi, yi, xf, yf), Grad(xi + 1, yi, xf - 1f, yf), u);
        float b = Lerp(Grad(xi, yi + 1, xf, yf - 1f), Grad(xi + 1, yi + 1, xf - 1f, yf - 1f), u);
        // Values come from this stub's own corner hash, not Unity's, so a given x and y need not
        // give the number Unity would.
        return Clamp01(0.5f + 0.5f * Lerp(a, b, v));
    }
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    static float Grad(int xi, int yi, float dx, float dy)
    {
        // A hashed corner picks one of eight gradient directions.
        uint h = (uint)(xi * 374761393 + yi * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        float angle = (h >> 29) * (MathF.PI / 4f);
        return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
    }
}

public static class Random
{
    static System.Random _rng = new();
    /// <summary>
    /// Seeds System.Random, so a seed gives a different sequence from the one Unity's generator
    /// gives for that seed.
    /// </summary>
    public static void InitState(int seed) => _rng = new System.Random(seed);
    public static float value => (float)_rng.NextDouble();
    public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
}
