// Stand-in for BepInEx 5's logging: ManualLogSource writes BepInEx-style lines ("[Info   :Source] text") to the
// console and to BepInEx/LogOutput.log in the game's folder. Unity's own Debug log is routed here too.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object gate = new object();
        private static string logPath;
        /// <summary>Every line written, for whoever hosts the game (the tests read it).</summary>
        public static event Action<string> LineWritten;

        static ManualLogSource()
        {
            UnityEngine.Debug.Sink = (type, message) =>
                Write(type == UnityEngine.LogType.Log ? LogLevel.Info
                    : type == UnityEngine.LogType.Warning ? LogLevel.Warning : LogLevel.Error, "Unity Log", message);
        }

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Write(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        /// <summary>
        /// Every level, Debug included, goes to both the console and the file in this stub, while
        /// BepInEx's default log settings leave Debug out of both.
        /// </summary>
        private static void Write(LogLevel level, string source, string text)
        {
            string line = $"[{level,-7}:{source,10}] {text}";
            lock (gate)
            {
                Console.WriteLine(line);
                try
                {
                    if (logPath == null)
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                        File.WriteAllText(logPath, "");
                    }
                    File.AppendAllText(logPath, line + Environment.NewLine);
                }
                catch (IOException) { }
            }
            LineWritten?.Invoke(line);
        }
    }
}
