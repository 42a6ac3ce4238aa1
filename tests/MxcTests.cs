/*
 * These tests check the sandbox path rules, folder permissions, folder admission and settings
 * edits using absolute paths built under one fixed temp root. They also check how a file operation
 * fails when the sandbox reports it cannot run. The pure-logic tests fake file-system metadata
 * with a local function. One test creates a real symbolic link in a throwaway directory. The
 * executor test passes in a resolver stub that records whether a worker lease was requested and
 * always returns none.
 */
using SelvaVia.Shared;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;
using SelvaVia.Shared.Telemetry;
using Xunit;

namespace SelvaVia.Tests;

public sealed class MxcTests
{
    /// <summary>
    /// The full temp path has its trailing separator trimmed before "hc-mxc" is appended, so every
    /// P result is absolute and has no trailing separator. Nothing is ever created at this
    /// location.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())), "hc-mxc");

    /// <summary>
    /// Forward-slash test paths map onto Root with the platform separator, so P("a/b") becomes
    /// Root, a, b joined. An empty string returns Root itself, which is how the "" root case below
    /// covers the whole tree.
    /// </summary>
    private static string P(string relative) => relative.Length == 0 ? Root : Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Within matches whole segments only: "ab" is not inside "a" despite the shared prefix, a path
    /// counts as inside itself, and a parent is not inside its child.
    /// </summary>
    [Theory]
    [InlineData("a/b", "a", true)]
    [InlineData("a", "a", true)]
    [InlineData("ab", "a", false)]
    [InlineData("a", "a/b", false)]
    [InlineData("a/b/c", "", true)]
    public void WithinMatchesWholePathSegmentsOnly(string path, string root, bool expected)
        => Assert.Equal(expected, SandboxPathRules.Within(P(path), P(root)));

    [Fact]
    public void NormalizeResolvesDotsTrimsSeparatorsAndRejectsRelativePaths()
    {
        // "." is dropped, "b/.." cancels out and the trailing separator is trimmed, so
        // "a/./b/../c/" becomes P("a/c").
        Assert.Equal(P("a/c"), SandboxPathRules.Normalize(P("a/./b/../c") + Path.DirectorySeparatorChar));
        var volume = Path.GetPathRoot(Root)!;
        // A volume root such as the one returned by GetPathRoot keeps its separator after
        // normalizing, and the next line shows Within still treats everything below it as inside.
        Assert.Equal(volume, SandboxPathRules.Normalize(volume));
        Assert.True(SandboxPathRules.Within(P("x"), SandboxPathRules.Normalize(volume)));
        // Relative and empty inputs are rejected with NotSupportedException instead of being
        // resolved.
        Assert.Throws<NotSupportedException>(() => SandboxPathRules.Normalize("a/b"));
        Assert.Throws<NotSupportedException>(() => SandboxPathRules.Normalize(""));
    }

    /// <summary>
    /// In "shared/x", "shared" is listed as both read-only and read-write (the latter with a
    /// trailing separator). The two are equally specific, so the narrower ReadOnly wins, and the
    /// separator does not make them distinct folders.
    /// </summary>
    [Theory]
    [InlineData("data/x", SandboxFolderAccess.ReadWrite)]
    [InlineData("data/docs/x", SandboxFolderAccess.ReadOnly)]
    [InlineData("data/docs/private/x", SandboxFolderAccess.NoAccess)]
    [InlineData("shared/x", SandboxFolderAccess.ReadOnly)]
    [InlineData("elsewhere", null)]
    public void TheMostSpecificFolderDecidesAndTiesFavourTheNarrowerRight(string path, SandboxFolderAccess? expected)
    {
        // "data/docs/x" is read-only even though "data" is read-write, because the deeper folder
        // decides. The user denial on "data/docs/private" overrides both. The relative entry is
        // skipped without throwing, and a path under no listed folder yields null.
        var access = MxcFolderPermissions.EffectiveAccess(P(path),
            readOnly: [P("data/docs"), P("shared"), "relative/ignored"],
            readWrite: [P("data"), P("shared") + Path.DirectorySeparatorChar],
            userDenied: [P("data/docs/private")]);
        Assert.Equal(expected, access);
    }

    [Fact]
    public void FolderAdmissionRejectsLinksOnThePathAndNonLocalPaths()
    {
        var link = P("link");
        // Only the exact "link" path reports a reparse point. Validate refuses it whether it is
        // the target itself or any ancestor of the target. Relative and UNC paths are refused
        // regardless of metadata.
        MxcFolderAdmission.Metadata? Read(string path) => path == link
            ? new MxcFolderAdmission.Metadata(FileAttributes.Directory | FileAttributes.ReparsePoint)
            : new MxcFolderAdmission.Metadata(FileAttributes.Directory);
        MxcFolderAdmission.Validate(P("plain/worker"), Read);
        Assert.Throws<NotSupportedException>(() => MxcFolderAdmission.Validate(P("link/worker"), Read));
        Assert.Throws<NotSupportedException>(() => MxcFolderAdmission.Validate(link, Read));
        Assert.Throws<NotSupportedException>(() => MxcFolderAdmission.Validate("relative/worker", Read));
        Assert.Throws<NotSupportedException>(() => MxcFolderAdmission.Validate(@"\\server\share\worker", Read));
    }

    [Fact]
    public void ReadMetadataReportsSymbolicLinksAndMissingEntries()
    {
        // A real directory is needed because ReadMetadata inspects the disk. The finally block
        // removes the directory, including the link, recursively.
        var directory = Directory.CreateTempSubdirectory("hc-mxc-").FullName;
        try
        {
            var target = Directory.CreateDirectory(Path.Combine(directory, "target")).FullName;
            var link = Path.Combine(directory, "link");
            Directory.CreateSymbolicLink(link, target);
            // The same folder is refused when reached through the link but accepted through its
            // real path, so the check looks at the path walked, not at where it ends.
            Assert.Throws<NotSupportedException>(() => MxcFolderAdmission.Validate(Path.Combine(link, "worker"), MxcFolderAdmission.ReadMetadata));
            MxcFolderAdmission.Validate(Path.Combine(target, "worker"), MxcFolderAdmission.ReadMetadata);
            // A missing entry yields null metadata rather than an exception.
            Assert.Null(MxcFolderAdmission.ReadMetadata(Path.Combine(directory, "missing")));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void EditSetsKnownFoldersThroughTheirFieldAndKeepsOneCustomGrantPerPath()
    {
        // The starting settings hold one custom read-only grant, for Projects.
        var settings = new SettingsData
        {
            SandboxCustomFolders = [new SandboxCustomFolder { Path = P("Projects"), Access = SandboxFolderAccess.ReadOnly }],
        };
        var documents = Row(P("Documents"), ["Documents"], hasCustomGrant: false);
        // A row naming a known folder and having no custom grant is written through
        // SandboxDocumentsAccess, and the custom list is left as it was.
        var edited = MxcFolderPermissions.Edit(settings, documents, SandboxFolderAccess.ReadWrite);
        Assert.Equal(SandboxFolderAccess.ReadWrite, edited.SandboxDocumentsAccess);
        Assert.Equal([P("Projects")], edited.SandboxCustomFolders!.Select(f => f.Path));
        // Edit returns a new SettingsData, and the original keeps its null field.
        Assert.Null(settings.SandboxDocumentsAccess);

        // The trailing separator still matches the existing Projects grant, so its access is
        // replaced and no second entry is added.
        var granted = MxcFolderPermissions.Edit(settings, Row(P("Projects") + Path.DirectorySeparatorChar, [], true), SandboxFolderAccess.NoAccess);
        var single = Assert.Single(granted.SandboxCustomFolders!);
        Assert.Equal((P("Projects"), SandboxFolderAccess.NoAccess), (single.Path, single.Access));
        // The original grant object still says ReadOnly, so Edit does not change the entries of
        // the settings passed in.
        Assert.Equal(SandboxFolderAccess.ReadOnly, settings.SandboxCustomFolders[0].Access);

        // When a known folder also has a custom grant, the field is set and the result lists a
        // custom entry for that path too.
        var withCustom = MxcFolderPermissions.Edit(settings, Row(P("Documents"), ["Documents"], true), SandboxFolderAccess.ReadOnly);
        Assert.Equal(SandboxFolderAccess.ReadOnly, withCustom.SandboxDocumentsAccess);
        Assert.Contains(withCustom.SandboxCustomFolders!, c => c.Path == P("Documents"));

        // A null access removes the custom grant, leaving an empty list.
        Assert.Empty(MxcFolderPermissions.Edit(settings, Row(P("Projects"), [], true), null).SandboxCustomFolders!);
    }

    [Fact]
    public void EditRefusesRuntimeGrantsAndUnknownAccessLevels()
    {
        // A runtime row refuses any access level but accepts null. Blocked is out of range for
        // Edit, and a relative row path is rejected.
        var runtime = Row(P("Windows"), [], false) with { IsRuntime = true };
        Assert.Throws<InvalidOperationException>(() => MxcFolderPermissions.Edit(new SettingsData(), runtime, SandboxFolderAccess.ReadOnly));
        MxcFolderPermissions.Edit(new SettingsData(), runtime, null);
        Assert.Throws<ArgumentOutOfRangeException>(() => MxcFolderPermissions.Edit(new SettingsData(), Row(P("x"), [], false), SandboxFolderAccess.Blocked));
        Assert.Throws<NotSupportedException>(() => MxcFolderPermissions.Edit(new SettingsData(), Row("relative", [], false), SandboxFolderAccess.ReadOnly));
        // SamePath compares case-insensitively, even for relative paths.
        Assert.True(MxcFolderPermissions.SamePath("relative", "RELATIVE"));
    }

    /// <summary>
    /// When the probe fails, the error stays in Sandbox mode and no worker is resolved. When only
    /// Windows support is missing, the executor switches to Host mode and asks the resolver. The
    /// resolver returns null, so the call still fails with SandboxDenied.
    /// </summary>
    [Theory]
    [InlineData(false, NodeToolExecutionMode.Sandbox, false)]
    [InlineData(true, NodeToolExecutionMode.Host, true)]
    public async Task OnlyAnUnsupportedWindowsFallsBackToHostMode(bool unsupported, NodeToolExecutionMode mode, bool resolved)
    {
        var resolver = new MissingWorker();
        var local = Directory.CreateTempSubdirectory("hc-mxc-").FullName;
        using var executor = new NodeSandboxExecutor(new NodeSandboxPolicyStore(() => new SettingsData()), () => Root,
            () => new MxcAvailability(false, unsupported, unsupported ? "windows_unsupported" : "probe_failed"),
            scratchRoot: Path.Combine(local, "SelvaViaMxc", "Runs"), fileWorker: resolver);
        var error = await Assert.ThrowsAsync<NodeSandboxExecutionException>(() =>
            new FileOperations(executor).ExecuteAsync(new FileCommandRequest(FileOperation.Stat, Root)));
        Assert.Equal((NodeToolErrorCategory.SandboxDenied, mode, resolved), (error.Category, error.ExecutionMode, resolver.Called));
        // The ten-second bound makes a hung background operation fail the test instead of stalling
        // it.
        await executor.WaitForOwnedOperationsAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var runs = Path.Combine(local, "SelvaViaMxc", "Runs");
        // The scratch Runs folder is either absent or empty afterwards, so a failed run leaves
        // nothing behind.
        Assert.False(Directory.Exists(runs) && Directory.EnumerateFileSystemEntries(runs).Any());
        Directory.Delete(local, true);
    }

    [Fact]
    public void ProbeReportsWindowsUnsupportedOffWindows()
    {
        // On Windows this test returns early and passes without checking anything.
        if (OperatingSystem.IsWindows()) return;
        Assert.Equal(new MxcAvailability(false, true, "windows_unsupported"), MxcAvailability.Probe(null));
    }

    /// <summary>
    /// Only the path, the known-folder names and the custom-grant flag vary. The remaining
    /// positional values are fixed for every row.
    /// </summary>
    private static MxcFolderPermission Row(string path, string[] known, bool hasCustomGrant)
        => new(path, null, known, false, true, hasCustomGrant, false, false, null);

    /// <summary>
    /// Resolve always returns no lease and records that it was called, so a test can tell whether
    /// the executor got as far as fetching a worker.
    /// </summary>
    private sealed class MissingWorker : IFixedFileWorkerResolver
    {
        public bool Called { get; private set; }

        public FixedFileWorkerLease? Resolve(string payloadCacheRoot, CancellationToken cancellationToken)
        {
            Called = true;
            return null;
        }
    }
}
