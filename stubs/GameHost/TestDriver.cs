/*
 * Makes the calls an outside test driver would make on the plugin's test API. A calls file holds
 * one call a line, "<frame> <Type>.<Method> [arguments...]", e.g. "200 VrRenderTestOverrides.BeginCapturePose MusicGarden";
 * "#" starts a comment. Arguments are converted to the method's parameter types; each result is
 * printed as "[GameHost] call <Type>.<Method> -> <json>", an exception as "... threw <type>: <message>".
 * "<frame> show <GameObject name>" prints where that object is in the world, in the form
 * "[GameHost] show <name> at (x, y, z) turned (pitch, yaw, roll) time <realtimeSinceStartup>".
 * The driver brings its shader bundle with the RenderDoc indirect-draw control's shader.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using UnityEngine;
using static GameHost.Printing;

namespace GameHost;

internal sealed class TestDriver
{
    private readonly List<(int Frame, string Type, string Method, string[] Arguments)> calls = new();
    private readonly Assembly plugin;

    private TestDriver(Assembly plugin) { this.plugin = plugin; }

    public static TestDriver Load(string path, Assembly? plugin)
    {
        var driver = new TestDriver(plugin ?? throw new InvalidOperationException("The test driver needs the plugin."));
        MenuScene.Bundle("bigwalkvr_driver_shaders").LoadAsset<Shader>("BigWalkVR/FlatUnlit");
        foreach(var raw in File.ReadAllLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if(line.Length == 0) continue;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if(parts[1] == "show")
            {
                driver.calls.Add((int.Parse(parts[0]), "show", string.Join(' ', parts[2..]), Array.Empty<string>()));
                continue;
            }
            var dot = parts[1].LastIndexOf('.');
            driver.calls.Add((int.Parse(parts[0]), parts[1][..dot], parts[1][(dot + 1)..], parts[2..]));
        }
        return driver;
    }

    public void Run(int frame)
    {
        foreach(var call in calls.Where(call => call.Frame == frame))
        {
            if(call.Type == "show")
            {
                Show(call.Method);
                continue;
            }
            var name = $"{call.Type}.{call.Method}";
            try
            {
                var type = plugin.GetType("BigWalkVR." + call.Type, true)!;
                var method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .First(method => method.Name == call.Method && method.GetParameters().Length == call.Arguments.Length);
                var arguments = method.GetParameters()
                    .Select((parameter, index) => Convert.ChangeType(call.Arguments[index], parameter.ParameterType, CultureInfo.InvariantCulture))
                    .ToArray();
                var result = method.Invoke(null, arguments);
                Console.WriteLine($"[GameHost] call {name} -> {JsonSerializer.Serialize(result, new JsonSerializerOptions { IncludeFields = true })}");
            }
            catch(Exception exception)
            {
                var inner = exception is TargetInvocationException { InnerException: { } cause } ? cause : exception;
                Console.WriteLine($"[GameHost] call {name} threw {inner.GetType().FullName}: {inner.Message}");
            }
        }
    }

    private static void Show(string name)
    {
        var target = GameObject.Find(name);
        if(target == null)
        {
            Console.WriteLine($"[GameHost] show {name}: not found");
            return;
        }
        Console.WriteLine($"[GameHost] show {name} at {Vector(target.transform.position, 3)} turned {Angles(target.transform.eulerAngles, 2)} " +
            FormattableString.Invariant($"time {Time.realtimeSinceStartup:F4}"));
    }
}
