// Stand-in for UnityEngine's Debug, Application and LogType: log lines go to standard error as `[Level:Unity] text`
// and to Application.logMessageReceived (exceptions in lifecycle calls and coroutines arrive here too).
using System;

namespace UnityEngine;

public enum LogType { Error, Assert, Warning, Log, Exception }

public static class Debug
{
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
    public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

    private static void Write(LogType type, string text, string stackTrace)
    {
        Console.Error.WriteLine("[" + type + ":Unity] " + text + (stackTrace.Length > 0 ? Environment.NewLine + stackTrace : ""));
        Application.Raise(text, stackTrace, type);
    }
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;

    internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    internal static void ResetStatics() => logMessageReceived = null;
}
