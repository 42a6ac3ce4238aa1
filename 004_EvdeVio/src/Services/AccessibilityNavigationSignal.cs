namespace EvdeVio.Services;

/// <summary>
/// Tells accessibility test runs which hub page is ready: the page's name is written to the file
/// SELVAVIA_ACCESSIBILITY_READY_FILE names; with no such file there is no signal.
/// </summary>
internal static class AccessibilityNavigationSignal
{
    private static string? FilePath => Environment.GetEnvironmentVariable("SELVAVIA_ACCESSIBILITY_READY_FILE");

    public static bool IsEnabled => !string.IsNullOrWhiteSpace(FilePath);

    public static void WritePageReady(string? pageName)
    {
        if (FilePath is not { Length: > 0 } path) return;
        try { File.WriteAllText(path, pageName ?? string.Empty); }
        catch (IOException ex) { Logger.Warn($"[AccessibilityNavigationSignal] {ex.Message}"); }
    }
}
