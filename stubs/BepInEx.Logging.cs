// Stand-in for BepInEx's logging (BepInEx.Logging: LogLevel, ManualLogSource, Logger): every message is
// written as "[Level:Source] message" to standard output and appended to <root>/BepInEx/LogOutput.log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        private static readonly object _lock = new object();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        // One line per message; the log file is opened for each line and shared, so that
        // several processes on the same root can append to it.
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (_lock)
            {
                System.Console.Out.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (root == null) return;
                Directory.CreateDirectory(root);
                using (var stream = new FileStream(Path.Combine(root, "LogOutput.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    writer.WriteLine(line);
            }
        }
    }
}
