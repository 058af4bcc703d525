/*
 * GameHost's own options, read from the same command line the game sees; anything else is left
 * for the plugin and the preloader.
 */
namespace GameHost;

/// <summary>
/// Reads GameHost's flags from the command line over the property defaults. A flag that takes a
/// value applies only when another argument follows, and then consumes it. Unknown arguments and
/// the bare switches skip one argument.
/// </summary>
public sealed class HostOptions
{
    public string GameDirectory { get; private set; } = Path.Combine(Environment.CurrentDirectory, "game");
    public int Frames { get; private set; } = 120;
    public float FrameSeconds { get; private set; } = 1f / 90f;
    public int WorldFrame { get; private set; } = -1;
    public string? InputFile { get; private set; }
    public string? CallsFile { get; private set; }
    public int HostPort { get; private set; }
    public int JoinPort { get; private set; }
    public bool Vanilla { get; private set; }
    public bool Unload { get; private set; }
    public int LeaveFrame { get; private set; } = -1;
    public string? ItemOffsetsFile { get; private set; }
    public string? Password { get; private set; }

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for(var index = 0; index < args.Length; index++)
        {
            var value = index + 1 < args.Length ? args[index + 1] : null;
            var used = value != null;
            switch(args[index])
            {
                case "--game-dir" when used: options.GameDirectory = Path.GetFullPath(value!); break;
                case "--frames" when used: options.Frames = int.Parse(value!); break;
                case "--frame-seconds" when used: options.FrameSeconds = float.Parse(value!, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--world" when used: options.WorldFrame = int.Parse(value!); break;
                case "--input" when used: options.InputFile = Path.GetFullPath(value!); break;
                case "--calls" when used: options.CallsFile = Path.GetFullPath(value!); break;
                case "--host" when used: options.HostPort = int.Parse(value!); break;
                case "--join" when used: options.JoinPort = int.Parse(value!); break;
                case "--password" when used: options.Password = value; break;
                case "--vanilla": options.Vanilla = true; used = false; break;
                case "--unload": options.Unload = true; used = false; break;
                case "--leave" when used: options.LeaveFrame = int.Parse(value!); break;
                case "--item-offsets" when used: options.ItemOffsetsFile = Path.GetFullPath(value!); break;
                default: used = false; break;
            }
            if(used) index++;
        }
        return options;
    }
}
