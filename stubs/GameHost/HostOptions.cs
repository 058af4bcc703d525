/*
 * GameHost's own options, read from the same command line the game sees; anything else is left
 * for the plugin and the preloader.
 */
namespace GameHost;

public sealed class HostOptions
{
    public string GameDirectory { get; private set; } = Path.Combine(Environment.CurrentDirectory, "game");

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for(var index = 0; index < args.Length; index++)
        {
            var value = index + 1 < args.Length ? args[index + 1] : null;
            switch(args[index])
            {
                case "--game-dir" when value != null: options.GameDirectory = Path.GetFullPath(value); index++; break;
            }
        }
        return options;
    }
}
