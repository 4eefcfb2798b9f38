// Stand-in for the BepInEx mod loader: a log source, printing to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogDebug(object data) => Log("Debug", data);

        void Log(string level, object data) =>
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
