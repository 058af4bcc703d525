/*
 * Reads GameHost's headset input file (--input) and, each frame, feeds the native headset
 * stand-in through its Host exports in libBigWalkVR.Native. A line is a frame or frame range
 * (first-last) followed by parts separated by '|'; a part names a device (head, left, right) and
 * may give a position "x y z" in metres with yaw/pitch/roll in degrees (Unity's tracking space:
 * x right, y up, z forward), the buttons grip, stickclick, jump, calibrate and menu, trigger or
 * trigger=V, stick=X,Y, and lost. Any number may be written "from..to" to move linearly across
 * the range. Poses stay where a line left them; buttons, trigger, stick and lost count only on
 * their line's frames. Where lines overlap, the later one wins. '#' starts a comment.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;

namespace GameHost;

internal sealed class HeadsetInput
{
    private static readonly string[] Devices = { "head", "left", "right" };
    private static readonly string[] Buttons = { "grip", "stickclick", "jump", "calibrate", "menu" };
    private readonly List<Part> parts = new();

    private sealed class Part
    {
        public int First, Last, Device, Buttons;
        public bool Lost;
        public Value[]? Position;
        public readonly Value[] Angles = new Value[3];
        public Value Trigger;
        public Value[]? Stick;
    }

    private struct Value
    {
        public float From, To;

        public float At(Part part, int frame) =>
            part.Last == part.First ? From : From + (To - From) * (frame - part.First) / (part.Last - part.First);
    }

    public static HeadsetInput Load(string path)
    {
        var input = new HeadsetInput();
        var lines = File.ReadAllLines(path);
        for(var index = 0; index < lines.Length; index++)
        {
            var text = lines[index].Split('#')[0].Trim();
            if(text.Length == 0) continue;
            try
            {
                input.ParseLine(text);
            }
            catch(Exception exception) when(exception is FormatException or IndexOutOfRangeException or OverflowException)
            {
                throw new FormatException($"{path}:{index + 1}: {exception.Message}", exception);
            }
        }
        Console.WriteLine($"[GameHost] headset input {path}: {input.parts.Count} parts");
        return input;
    }

    private void ParseLine(string text)
    {
        var split = text.IndexOfAny(new[] { ' ', '\t' });
        if(split < 0) throw new FormatException("a line needs a frame range and a device");
        var range = text[..split].Split('-');
        var first = int.Parse(range[0], CultureInfo.InvariantCulture);
        var last = range.Length > 1 ? int.Parse(range[1], CultureInfo.InvariantCulture) : first;
        foreach(var partText in text[split..].Split('|'))
        {
            var words = partText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var part = new Part { First = first, Last = last, Device = Array.IndexOf(Devices, words[0]) };
            if(part.Device < 0) throw new FormatException($"unknown device '{words[0]}'");
            var next = 1;
            if(words.Length >= 4 && char.IsAsciiLetter(words[1][0]) == false)
            {
                part.Position = new[] { ParseValue(words[1]), ParseValue(words[2]), ParseValue(words[3]) };
                next = 4;
            }
            for(; next < words.Length; next++)
            {
                var word = words[next];
                var angle = Array.IndexOf(new[] { "pitch", "yaw", "roll" }, word);
                if(angle >= 0 && part.Position != null) part.Angles[angle] = ParseValue(words[++next]);
                else if(word == "lost") part.Lost = true;
                else if(word == "trigger") part.Trigger = new Value { From = 1, To = 1 };
                else if(word.StartsWith("trigger=")) part.Trigger = ParseValue(word[8..]);
                else if(word.StartsWith("stick=") && word.Split(',').Length == 2) part.Stick = word[6..].Split(',').Select(ParseValue).ToArray();
                else if(Array.IndexOf(Buttons, word) is var button and >= 0) part.Buttons |= 1 << button;
                else throw new FormatException($"unknown word '{word}' (angles need a position before them)");
            }
            parts.Add(part);
        }
    }

    private static Value ParseValue(string text)
    {
        var ends = text.Split("..");
        var from = float.Parse(ends[0], CultureInfo.InvariantCulture);
        return new Value { From = from, To = ends.Length > 1 ? float.Parse(ends[1], CultureInfo.InvariantCulture) : from };
    }

    public void Apply(int frame)
    {
        var buttons = new int[3];
        var trigger = new float[3];
        var stick = new Vector2[3];
        var lost = new bool[3];
        foreach(var part in parts.Where(part => part.First <= frame && frame <= part.Last))
        {
            var device = part.Device;
            if(part.Position != null)
            {
                var rotation = Quaternion.Euler(part.Angles[0].At(part, frame), part.Angles[1].At(part, frame), part.Angles[2].At(part, frame));
                HostSetPose(device, part.Position[0].At(part, frame), part.Position[1].At(part, frame), part.Position[2].At(part, frame),
                    rotation.x, rotation.y, rotation.z, rotation.w);
            }
            buttons[device] |= part.Buttons;
            trigger[device] = Math.Max(trigger[device], part.Trigger.At(part, frame));
            if(part.Stick != null)
                stick[device] = new Vector2(part.Stick[0].At(part, frame), part.Stick[1].At(part, frame));
            lost[device] |= part.Lost;
        }
        for(var device = 0; device < 3; device++)
        {
            HostSetTracked(device, lost[device] ? 0 : 1);
            if(device > 0) HostSetController(device, trigger[device], stick[device].x, stick[device].y, buttons[device]);
        }
    }

    [DllImport("BigWalkVR.Native")]
    private static extern void HostSetPose(int device, float x, float y, float z, float qx, float qy, float qz, float qw);

    [DllImport("BigWalkVR.Native")]
    private static extern void HostSetTracked(int device, int tracked);

    [DllImport("BigWalkVR.Native")]
    private static extern void HostSetController(int role, float trigger, float stickX, float stickY, int buttons);
}
