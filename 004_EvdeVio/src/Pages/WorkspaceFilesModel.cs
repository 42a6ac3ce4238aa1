/*
 * Turns a session's file list into sorted display entries, and formats paths and sizes for the
 * files pages. Paths are normalised to forward slashes with no leading slash. The name and
 * directory helpers both split on the last slash.
 */
using System.Globalization;
using SelvaVia.Shared;

namespace EvdeVio.Pages;

/// <summary>The files list of a workspace or session as the pages show it, and its text helpers.</summary>
internal static class WorkspaceFilesModel
{
    internal sealed record WorkspaceFileEntry(
        string Name,
        string RelativePath,
        string RequestPath,
        long? Size,
        bool Exists,
        bool Touched,
        bool Read,
        bool IsDirectory,
        bool CanPreview,
        bool IsSessionFile);

    internal sealed record WorkspaceListState
    {
        public bool Supported { get; init; } = true;
        public string WorkspacePath { get; init; } = string.Empty;
        public IReadOnlyList<WorkspaceFileEntry> Entries { get; init; } = [];
    }

    /// <summary>Every listed file is the session's own; they come sorted by path.</summary>
    internal static WorkspaceListState FromSessionFileList(SessionFileList list) => new()
    {
        Supported = list.Supported,
        Entries = list.Files
            .Select(file =>
            {
                // Without a relative path the full path is used, so "\\docs\\a.txt" becomes
                // "docs/a.txt". RequestPath keeps the unchanged file.Path.
                var relative = (file.RelativePath ?? file.Path).Replace('\\', '/').TrimStart('/');
                return new WorkspaceFileEntry(NameOf(relative), relative, file.Path, file.Size, file.Exists,
                    file.Touched, file.Read, file.IsDirectory, file.Previewable, true);
            })
            .OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray(),
    };

    /// <summary>"docs/a.txt" gives "docs"; a file at the root gives "".</summary>
    internal static string DirectoryOf(string relativePath)
    {
        var slash = relativePath.TrimEnd('/').LastIndexOf('/');
        // Because the test is slash > 0, "/a.txt" also counts as the root. The trailing slash is
        // trimmed only for the search, so "docs/sub/" gives "docs".
        return slash > 0 ? relativePath[..slash] : string.Empty;
    }

    /// <summary>1536 gives "1.5 KB"; an unknown size gives "".</summary>
    internal static string FormatSize(long? size)
    {
        if (size is not { } bytes || bytes < 0) return string.Empty;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides until the value is under 1024 or the unit is TB. For example, 1536 becomes 1.5
        // with unit 1, and anything past TB stays in TB.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Bytes print as the whole count. Larger units keep at most one decimal in the current
        // culture, so 1536 may read "1,5 KB".
        return unit == 0
            ? string.Format(CultureInfo.CurrentCulture, "{0} B", bytes)
            : string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", value, units[unit]);
    }

    private static string NameOf(string relativePath)
    {
        var trimmed = relativePath.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }
}
