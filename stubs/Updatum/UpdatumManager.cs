// Stand-in for Updatum (updates from GitHub releases): never reaches the network. It reads the release
// list (GitHub's shape: [{"tag_name","name","body","published_at"}]) from the local file or loopback URL its
// ReleaseListSource names (UPDATUM_RELEASE_LIST by default); with none named it has no releases, so no update.
using System.Reflection;
using System.Text.Json.Nodes;

namespace Updatum;

public sealed record UpdatumRelease(string TagName, string Name, string Body, DateTimeOffset? PublishedAt);

public sealed record UpdatumDownloadedAsset(UpdatumRelease Release, string FilePath);

public sealed class UpdatumManager(string owner, string repository, Version? currentVersion = null)
{
    public string Owner { get; } = owner;
    public string Repository { get; } = repository;
    public Version CurrentVersion { get; } = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
    public string? AssetRegexPattern { get; set; }
    public string? ReleaseListSource { get; set; } = Environment.GetEnvironmentVariable("UPDATUM_RELEASE_LIST");
    public IReadOnlyList<UpdatumRelease> Releases { get; private set; } = [];
    public IReadOnlyList<UpdatumRelease> ReleasesAhead => [.. Releases.Where(release => Parse(release.TagName) > CurrentVersion)];
    public UpdatumRelease? LatestRelease => ReleasesAhead.FirstOrDefault();
    public bool IsUpdateAvailable => LatestRelease is not null;

    /// <summary>Reads the release list, newest first; a source that is neither a file nor a loopback URL gives none.</summary>
    public async Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var source = ReleaseListSource;
        string? json = null;
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            if (uri.IsLoopback)
            {
                using var http = new HttpClient();
                json = await http.GetStringAsync(uri, cancellationToken);
            }
        }
        else if (File.Exists(source))
        {
            json = await File.ReadAllTextAsync(source, cancellationToken);
        }
        Releases = json is null ? [] : [.. (JsonNode.Parse(json) as JsonArray ?? []).OfType<JsonObject>()
            .Select(release => new UpdatumRelease((string?)release["tag_name"] ?? "", (string?)release["name"] ?? "", (string?)release["body"] ?? "",
                DateTimeOffset.TryParse((string?)release["published_at"], out var published) ? published : null))
            .OrderByDescending(release => Parse(release.TagName))];
        return IsUpdateAvailable;
    }

    public string GetChangelog(bool onlyReleasesAhead = true) =>
        string.Join("\n\n", (onlyReleasesAhead ? ReleasesAhead : Releases).Select(release => $"## {release.Name}\n{release.Body}"));

    /// <summary>Nothing is ever downloaded: with no release ahead there is no asset.</summary>
    public Task<UpdatumDownloadedAsset?> DownloadUpdateAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<UpdatumDownloadedAsset?>(null);

    public Task<bool> InstallUpdateAsync(UpdatumDownloadedAsset asset, CancellationToken cancellationToken = default) => Task.FromResult(false);

    private static Version Parse(string tag) => Version.TryParse(tag.TrimStart('v', 'V'), out var version) ? version : new Version(0, 0);
}
