// Stand-in for Unity.Mathematics (float2/float3/float4/int2/float4x4 and math), the engine's vector library.
using System.Runtime.InteropServices;

namespace Unity.Mathematics;

[StructLayout(LayoutKind.Sequential)]
public struct float2 : IEquatable<float2>
{
    public float x, y;

    public float2(float x, float y) { this.x = x; this.y = y; }

    public static float2 zero => default;

    public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
    public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
    public static float2 operator -(float2 a) => new(-a.x, -a.y);
    public static float2 operator *(float2 a, float s) => new(a.x * s, a.y * s);
    public static float2 operator *(float s, float2 a) => a * s;
    public static float2 operator /(float2 a, float s) => new(a.x / s, a.y / s);

    public bool Equals(float2 other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is float2 other && Equals(other);
    /// <summary>
    /// Hash codes here come from HashCode.Combine, which is seeded afresh in each process, unlike
    /// Unity.Mathematics, which hashes with math.hash and gives the same value on every run;
    /// float3, float4 and int2 below do the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"float2({x}f, {y}f)";
}

[StructLayout(LayoutKind.Sequential)]
public struct float3 : IEquatable<float3>
{
    public float x, y, z;

    public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static float3 zero => default;

    public float2 xz
    {
        get => new(x, z);
        set { x = value.x; z = value.y; }
    }

    public float2 xy => new(x, y);

    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
    public static float3 operator *(float3 a, float s) => new(a.x * s, a.y * s, a.z * s);
    public static float3 operator *(float s, float3 a) => a * s;
    public static float3 operator /(float3 a, float s) => new(a.x / s, a.y / s, a.z / s);

    public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
    public override bool Equals(object obj) => obj is float3 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"float3({x}f, {y}f, {z}f)";
}

[StructLayout(LayoutKind.Sequential)]
public struct float4 : IEquatable<float4>
{
    public float x, y, z, w;

    public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public float3 xyz => new(x, y, z);

    public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
    public override bool Equals(object obj) => obj is float4 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
}

[StructLayout(LayoutKind.Sequential)]
public struct int2 : IEquatable<int2>
{
    public int x, y;

    public int2(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(int2 other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is int2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"int2({x}, {y})";
}

// Column-major 4x4 matrix; c3 holds the translation.
[StructLayout(LayoutKind.Sequential)]
public struct float4x4
{
    public float4 c0, c1, c2, c3;

    public static float4x4 identity => new()
    {
        c0 = new float4(1, 0, 0, 0), c1 = new float4(0, 1, 0, 0), c2 = new float4(0, 0, 1, 0), c3 = new float4(0, 0, 0, 1),
    };

    public static float4x4 Translate(float3 vector)
    {
        float4x4 matrix = identity;
        matrix.c3 = new float4(vector.x, vector.y, vector.z, 1);
        return matrix;
    }
}

public static class math
{
    public static float distance(float3 a, float3 b) => MathF.Sqrt(lengthsq(a - b));
    public static float distance(float2 a, float2 b) => MathF.Sqrt(lengthsq(a - b));
    public static float lengthsq(float3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
    public static float lengthsq(float2 v) => v.x * v.x + v.y * v.y;
    public static float length(float3 v) => MathF.Sqrt(lengthsq(v));
    public static float length(float2 v) => MathF.Sqrt(lengthsq(v));
    public static float3 normalize(float3 v) => v / length(v);
    public static float2 normalize(float2 v) => v / length(v);
    public static float cos(float x) => MathF.Cos(x);
    public static float sin(float x) => MathF.Sin(x);
    public static float max(float a, float b) => MathF.Max(a, b);
    public static int max(int a, int b) => Math.Max(a, b);
}
