// Stand-in for Unity.Mathematics: float2/float3, quaternion and math as the callers use them (written from the callers; not Unity's code).
using System;
using UnityEngine;
namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator float2(Vector2 v) => new(v.x, v.y);
        public static implicit operator Vector2(float2 v) => new(v.x, v.y);
        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float b) => new(a.x * b, a.y * b);
        public override string ToString() => $"float2({x}f, {y}f)";
    }
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }
        public static float3 zero => default;
        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
        public static implicit operator float3(float v) => new(v);
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new(a.x / b, a.y / b, a.z / b);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }
    public struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public static quaternion identity => new(0, 0, 0, 1);
        public static implicit operator quaternion(Quaternion q) => new(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new(q.value.x, q.value.y, q.value.z, q.value.w);
    }
    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator float4(Vector4 v) => new(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new(v.x, v.y, v.z, v.w);
    }
    public static class math
    {
        public const float PI = MathF.PI;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => Vector3.Cross(a, b);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float lengthsq(float3 v) => dot(v, v);
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float distancesq(float3 a, float3 b) => lengthsq(a - b);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 normalizesafe(float3 v) { float l = length(v); return l > 1e-8f ? v / l : default; }
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float clamp(float v, float a, float b) => MathF.Max(a, MathF.Min(b, v));
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static float abs(float a) => MathF.Abs(a);
        public static float sqrt(float a) => MathF.Sqrt(a);
        public static float3 mul(quaternion q, float3 v) => (Quaternion)q * (Vector3)v;
        public static float3 rotate(quaternion q, float3 v) => mul(q, v);
    }
}
