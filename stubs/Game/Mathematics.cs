// Stand-in for Unity.Mathematics: the vector types and math functions the plug-ins call.
using System.Globalization;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static readonly float2 zero = default;
        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float s) => new(a.x * s, a.y * s);
        public static float2 operator /(float2 a, float s) => new(a.x / s, a.y / s);
        /// <summary>
        /// Gives one bool over both components here; in Unity.Mathematics == compares per component
        /// and gives a bool2.
        /// </summary>
        public static bool operator ==(float2 a, float2 b) => a.Equals(b);
        public static bool operator !=(float2 a, float2 b) => !a.Equals(b);
        public bool Equals(float2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is float2 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float2({0}f, {1}f)", x, y);
    }

    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static readonly float3 zero = default;
        public float2 xz => new(x, z);
        public float2 xy => new(x, y);
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float s) => new(a.x * s, a.y * s, a.z * s);
        public static float3 operator *(float s, float3 a) => a * s;
        public static float3 operator /(float3 a, float s) => new(a.x / s, a.y / s, a.z / s);
        /// <summary>
        /// As with float2, this gives one bool, where Unity.Mathematics gives a bool3 of
        /// per-component results.
        /// </summary>
        public static bool operator ==(float3 a, float3 b) => a.Equals(b);
        public static bool operator !=(float3 a, float3 b) => !a.Equals(b);
        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
    }

    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static int2 operator +(int2 a, int2 b) => new(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new(a.x - b.x, a.y - b.y);
        /// <summary>
        /// One bool here; Unity.Mathematics gives a bool2.
        /// </summary>
        public static bool operator ==(int2 a, int2 b) => a.Equals(b);
        public static bool operator !=(int2 a, int2 b) => !a.Equals(b);
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 i && Equals(i);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) => value = new float4(x, y, z, w);
        public static readonly quaternion identity = new(0, 0, 0, 1);
        public static quaternion RotateY(float angle) => new(0, MathF.Sin(angle / 2), 0, MathF.Cos(angle / 2));
        public override string ToString() => $"quaternion({value.x}, {value.y}, {value.z}, {value.w})";
    }

    public static class math
    {
        public const float PI = MathF.PI;
        public static float radians(float degrees) => degrees * PI / 180f;
        public static float abs(float v) => MathF.Abs(v);
        public static float ceil(float v) => MathF.Ceiling(v);
        public static float floor(float v) => MathF.Floor(v);
        public static float sin(float v) => MathF.Sin(v);
        public static float saturate(float v) => Math.Clamp(v, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static float lengthsq(float2 v) => v.x * v.x + v.y * v.y;
        public static float lengthsq(float3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static float distance(float2 a, float2 b) => MathF.Sqrt(lengthsq(a - b));
        public static float distance(float3 a, float3 b) => MathF.Sqrt(lengthsq(a - b));
        public static float2 normalize(float2 v) => v / MathF.Sqrt(lengthsq(v));
        public static float3 normalize(float3 v) => v / MathF.Sqrt(lengthsq(v));
    }
}
