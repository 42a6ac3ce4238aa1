// Stand-in for Updatum (updates from GitHub releases): never reaches the network, so it always reports no update.
using System.Reflection;

namespace Updatum;

public sealed record UpdatumRelease(string TagName, string Name, string Body, DateTimeOffset? PublishedAt);

public sealed record UpdatumDownloadedAsset(UpdatumRelease Release, string FilePath);

public sealed class UpdatumManager(string owner, string repository, Version? currentVersion = null)
{
    public string Owner { get; } = owner;
    public string Repository { get; } = repository;
    public Version CurrentVersion { get; } = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
    public string? AssetRegexPattern { get; set; }
    public IReadOnlyList<UpdatumRelease> Releases { get; private set; } = [];
    public IReadOnlyList<UpdatumRelease> ReleasesAhead => [.. Releases.Where(release => Parse(release.TagName) > CurrentVersion)];
    public UpdatumRelease? LatestRelease => ReleasesAhead.FirstOrDefault();
    public bool IsUpdateAvailable => LatestRelease is not null;

    /// <summary>Asks for the releases; this stand-in has none to fetch, so it finds no update.</summary>
    public Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        Releases = [];
        return Task.FromResult(IsUpdateAvailable);
    }

    public string GetChangelog(bool onlyReleasesAhead = true) =>
        string.Join("\n\n", (onlyReleasesAhead ? ReleasesAhead : Releases).Select(release => $"## {release.Name}\n{release.Body}"));

    /// <summary>Nothing is ever downloaded: with no release ahead there is no asset.</summary>
    public Task<UpdatumDownloadedAsset?> DownloadUpdateAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<UpdatumDownloadedAsset?>(null);

    public Task<bool> InstallUpdateAsync(UpdatumDownloadedAsset asset, CancellationToken cancellationToken = default) => Task.FromResult(false);

    private static Version Parse(string tag) => Version.TryParse(tag.TrimStart('v', 'V'), out var version) ? version : new Version(0, 0);
}
