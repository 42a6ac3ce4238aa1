/*
 * Wraps an Updatum manager for the app's release repository and compares releases against this
 * assembly's version, turning each Updatum release into an UpdateReleaseCandidate of tag and body.
 */
using Updatum;

namespace EvdeVio.Services;

/// <summary>The app's releases (UpdateBackendLoader.ReleasesUrl) through Updatum, against the running app's version.</summary>
internal sealed class UpdatumUpdateBackend : IUpdateBackend
{
    private readonly UpdatumManager _manager = new("selvavia", "selvavia-windows-node", typeof(UpdatumUpdateBackend).Assembly.GetName().Version);

    public Task<bool> CheckForUpdatesAsync() => _manager.CheckForUpdatesAsync();

    /// <summary>The newest release ahead; throws when the last check found none.</summary>
    public UpdateReleaseCandidate GetSelectedRelease()
        => Candidate(_manager.LatestRelease ?? throw new InvalidOperationException("No update was found."));

    public IEnumerable<UpdateReleaseCandidate> GetReleaseCandidates() => _manager.ReleasesAhead.Select(Candidate);

    public string GetChangelog() => _manager.GetChangelog();

    public async Task<bool> DownloadAndInstallAsync(Action downloadCompleted)
    {
        // Nothing is installed when no asset downloads; downloadCompleted runs only between a
        // finished download and the install, whose result is returned.
        if (await _manager.DownloadUpdateAsync() is not { } asset) return false;
        downloadCompleted();
        return await _manager.InstallUpdateAsync(asset);
    }

    /// <summary>
    /// The body becomes the notes that UpdateReleasePolicy searches for "security".
    /// </summary>
    private static UpdateReleaseCandidate Candidate(UpdatumRelease release) => new(release.TagName, release.Body);
}
