// Stand-in for BepInEx's logging (BepInEx.Logging): writes "[Level  :Source] text" lines to the console
// and keeps them in Lines, so a test can read what was logged.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }
}
