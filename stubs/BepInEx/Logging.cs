// Stand-in for BepInEx.Logging: log sources writing "[Level  :Source] message" lines to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's LogLevel, this one has no None, Fatal, Debug or All, so the source has no
    /// LogFatal or LogDebug.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        // Stand-in: every line written, and whether the console is left out.
        public static event Action<string> Written;
        public static bool Quiet;
        static readonly object gate = new();

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(string line)
        {
            lock (gate)
            {
                if (!Quiet) Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            Written?.Invoke(line);
        }
    }
}
