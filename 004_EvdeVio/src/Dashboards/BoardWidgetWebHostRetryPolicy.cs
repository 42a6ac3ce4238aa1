namespace EvdeVio.Dashboards;

using SelvaVia.Shared.Dashboards;

/// <summary>Local Reactor projection for one WebHost state.</summary>
internal sealed record BoardWidgetWebHostState(
    BoardWidgetWebHostStatus Status, string? Detail = null);

/// <summary>
/// Pure recovery policy deciding when frame retries or crash restarts of a
/// widget WebView become terminal.
/// </summary>
internal static class BoardWidgetRetryPolicy
{
    public const int MaxFrameAttempts = 3;
    public const int MaxCrashRestarts = 3;

    public static BoardWidgetWebHostStatus? TerminalStatus(
        bool crashed, int frameAttempts, int crashRestarts)
    {
        if (!crashed)
        {
            // Inclusive limit: the third failed frame attempt is terminal.
            return frameAttempts >= MaxFrameAttempts
                ? BoardWidgetWebHostStatus.SandboxUnreachable
                : null;
        }
        // Exclusive limit: three crash restarts are allowed, and only the count after that fails.
        return crashRestarts > MaxCrashRestarts
            ? BoardWidgetWebHostStatus.Failed
            : null;
    }
}
