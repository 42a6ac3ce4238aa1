namespace EvdeVio.Services;

/// <summary>
/// Code that only checks for updates can depend on IUpdateCheckBoundary without taking on download
/// and install.
/// </summary>
internal interface IUpdateBackend : IUpdateCheckBoundary
{
    string GetChangelog();
    /// <summary>
    /// downloadCompleted is a plain Action, so it receives no progress or result data.
    /// </summary>
    Task<bool> DownloadAndInstallAsync(Action downloadCompleted);
}

internal interface IUpdateCheckBoundary
{
    Task<bool> CheckForUpdatesAsync();
    UpdateReleaseCandidate GetSelectedRelease();
    IEnumerable<UpdateReleaseCandidate> GetReleaseCandidates();
}

internal interface IWindowsAccountIdentityProvider
{
    Task<AccountIdentityResult> ReadAsync(CancellationToken cancellationToken);
}
