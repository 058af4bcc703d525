/*
 * GameHost's printing helpers, shared by its reports: a vector as "(x, y, z)", an angle from -180
 * to 180 degrees, Euler angles as "(pitch, yaw, roll)" in that range, and a line printed only when
 * it differs from the last one under its key.
 */
using System.Globalization;
using UnityEngine;

namespace GameHost;

internal static class Printing
{
    private static readonly Dictionary<string, string> shown = new();

    public static string Vector(Vector3 value, int digits = 2)
    {
        string Part(float part) => part.ToString("F" + digits, CultureInfo.InvariantCulture);
        return $"({Part(value.x)}, {Part(value.y)}, {Part(value.z)})";
    }

    // Rounded to the given digits, without a negative zero.
    public static float Signed(float angle, int digits = 0) => MathF.Round(angle > 180f ? angle - 360f : angle, digits) + 0f;

    public static string Angles(Vector3 euler, int digits = 0) =>
        Vector(new Vector3(Signed(euler.x, digits), Signed(euler.y, digits), Signed(euler.z, digits)), digits);

    public static void Changed(string key, string text)
    {
        if (shown.GetValueOrDefault(key) == text) return;
        shown[key] = text;
        Console.WriteLine("[GameHost] " + text);
    }
}
