/*
 * Stand-in for BepInEx's logging: a ManualLogSource writes "[Info] text", "[Warning] text" or
 * "[Error] text" to standard output.
 */
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data)
        {
            lock(Console.Out) Console.Out.WriteLine($"[{level}] {data}");
        }
    }
}
