// Stand-in for UnityEngine.Debug: the log goes to stdout; Logged (stand-in only) lets tests watch it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        static readonly object gate = new object();

        // Stand-in only: every log line with its type, on the thread that logged it.
        public static event Action<LogType, string> Logged;

        public static void Log(object message) => Write(LogType.Log, "", Text(message));

        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", Text(message));

        public static void LogError(object message) => Write(LogType.Error, "Error: ", Text(message));

        public static void LogException(Exception exception) => LogException(exception, null);

        // Type, message and stack trace, without the frames of the stand-in's message dispatch.
        public static void LogException(Exception exception, Object context)
        {
            string[] lines = (exception?.ToString() ?? "Null").Split('\n');
            var kept = new List<string>();
            foreach (string line in lines)
            {
                string trimmed = line.TrimStart();
                if (trimmed.StartsWith("at System.Reflection.", StringComparison.Ordinal)
                    || trimmed.StartsWith("at UnityEngine.World.Send(", StringComparison.Ordinal)) continue;
                kept.Add(line);
            }
            Write(LogType.Exception, "", string.Join("\n", kept));
        }

        static string Text(object message) => message?.ToString() ?? "Null";

        static void Write(LogType type, string prefix, string text)
        {
            lock (gate) Console.Out.WriteLine(prefix + text);
            Logged?.Invoke(type, text);
        }
    }
}
