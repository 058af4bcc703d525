/*
 * Float, vector and quaternion arithmetic written out component by component and built with object
 * initializers, including vector normalization, length clamping, quaternion rotation of a point
 * and quaternion composition.
 */
using System;
using UnityEngine;

namespace BigWalkVR;

internal static class VrMath
{
    /// <summary>
    /// The unit quaternion (0,0,0,1); fields left out of the initializer stay zero.
    /// </summary>
    internal static readonly Quaternion Identity = new() { w = 1f };
    internal static readonly Vector3 Up = new() { y = 1f };
    internal static readonly Vector3 Forward = new() { z = 1f };

    internal static float Sqrt(float value) => MathF.Sqrt(value);
    internal static float Abs(float value) => MathF.Abs(value);
    /// <summary>
    /// The result is b whenever the comparison is false, which is also the case when either
    /// argument is NaN.
    /// </summary>
    internal static float Min(float a, float b) => a < b ? a : b;
    internal static float Max(float a, float b) => a > b ? a : b;
    /// <summary>
    /// Zero counts as positive, so Sign(0) returns 1.
    /// </summary>
    internal static float Sign(float value) => value >= 0f ? 1f : -1f;

    internal static Vector3 Add(Vector3 a, Vector3 b) => new() { x = a.x + b.x, y = a.y + b.y, z = a.z + b.z };
    internal static Vector3 Subtract(Vector3 a, Vector3 b) => new() { x = a.x - b.x, y = a.y - b.y, z = a.z - b.z };
    internal static Vector3 Scale(Vector3 a, float d) => new() { x = a.x * d, y = a.y * d, z = a.z * d };
    internal static Vector3 Scale(Vector3 a, Vector3 b) => new() { x = a.x * b.x, y = a.y * b.y, z = a.z * b.z };
    internal static Vector3 Divide(Vector3 a, float d) => new() { x = a.x / d, y = a.y / d, z = a.z / d };
    internal static float SqrMagnitude(Vector3 value) => value.x * value.x + value.y * value.y + value.z * value.z;
    internal static float Magnitude(Vector3 value) => MathF.Sqrt(SqrMagnitude(value));

    internal static Vector3 Normalize(Vector3 value)
    {
        float length = Magnitude(value);
        // Lengths at or below 0.00001 return the zero vector instead of dividing by a near-zero
        // length.
        return length > 0.00001f ? Divide(value, length) : default;
    }

    internal static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
    {
        float sqrMagnitude = SqrMagnitude(vector);
        // Compares squared lengths, so no square root is taken when no clamping is needed.
        // Example: (3,4,0) with maxLength 2.5 gives 25 > 6.25, so the magnitude 5 is computed and
        // the result is (1.5,2,0).
        if (sqrMagnitude > maxLength * maxLength)
        {
            float magnitude = MathF.Sqrt(sqrMagnitude);
            return new Vector3 { x = vector.x / magnitude * maxLength, y = vector.y / magnitude * maxLength,
                z = vector.z / magnitude * maxLength };
        }
        return vector;
    }

    internal static Vector2 Add(Vector2 a, Vector2 b) => new() { x = a.x + b.x, y = a.y + b.y };
    internal static Vector2 Scale(Vector2 a, float d) => new() { x = a.x * d, y = a.y * d };
    internal static float SqrMagnitude(Vector2 value) => value.x * value.x + value.y * value.y;
    internal static float Magnitude(Vector2 value) => MathF.Sqrt(SqrMagnitude(value));
    internal static Vector2 Normalize(Vector2 value)
    {
        float length = Magnitude(value);
        // Written as !(length > …) so that a NaN length also returns the zero vector.
        if (!(length > 0.00001f)) return default;
        return new Vector2 { x = value.x / length, y = value.y / length };
    }

    /// <summary>
    /// Multiplies point by the rotation matrix built from the quaternion. It assumes a unit
    /// quaternion; otherwise the result is also scaled. Example: (0,0.7071,0,0.7071), a 90-degree
    /// turn about y, gives yy = wy = 1, so Forward (0,0,1) maps to (1,0,0).
    /// </summary>
    internal static Vector3 Rotate(Quaternion rotation, Vector3 point)
    {
        float x = rotation.x * 2f, y = rotation.y * 2f, z = rotation.z * 2f;
        float xx = rotation.x * x, yy = rotation.y * y, zz = rotation.z * z;
        float xy = rotation.x * y, xz = rotation.x * z, yz = rotation.y * z;
        float wx = rotation.w * x, wy = rotation.w * y, wz = rotation.w * z;
        return new Vector3
        {
            x = (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
            y = (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
            z = (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z,
        };
    }

    /// <summary>
    /// Computes the Hamilton product lhs × rhs, so rotating by the result applies rhs first and
    /// then lhs. Multiplying by Identity returns the other operand unchanged.
    /// </summary>
    internal static Quaternion Multiply(Quaternion lhs, Quaternion rhs) => new()
    {
        x = lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
        y = lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
        z = lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
        w = lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z,
    };
}
