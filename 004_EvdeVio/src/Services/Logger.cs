using System.Diagnostics;

namespace EvdeVio.Services;

/// <summary>The app's log: one line per entry with its level, to the trace listeners.</summary>
internal static class Logger
{
    public static void Debug(string message) => Write("DEBUG", message);

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message) =>
        Trace.WriteLine($"{DateTimeOffset.Now:O} [{level}] {message}");
}
