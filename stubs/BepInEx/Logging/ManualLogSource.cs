// Stand-in for BepInEx's Logging.ManualLogSource (namespace BepInEx.Logging). Plain working replacement written from src/'s use; not BepInEx's code.
// Each line goes to the console as "[Level  :Source] message", as BepInEx's console shows it.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
