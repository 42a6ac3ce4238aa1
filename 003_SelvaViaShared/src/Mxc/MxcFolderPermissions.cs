/*
 * Builds edited copies of sandbox folder settings and works out the access a folder row shows.
 * Edit writes the row's access into each matching known-folder field of the snapshot. It then
 * replaces any custom grant stored under the same path. Path matching goes through NormalizePath,
 * which accepts only fully qualified paths; SamePath falls back to a raw case-insensitive
 * comparison when normalization throws. FolderPermission merges one path's entries by highest
 * priority and reports Windows and system directories as read-only unless they are denied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelvaVia.Shared.Mxc;

public static class MxcFolderPermissions
{
    public static SettingsData Edit(SettingsData settings, MxcFolderPermission row, SandboxFolderAccess? access)
    {
        // A null access means clear the grant; any other value outside the three listed, such as
        // Blocked, is rejected.
        if (access is not null and not (SandboxFolderAccess.ReadOnly or SandboxFolderAccess.ReadWrite or SandboxFolderAccess.NoAccess))
            throw new ArgumentOutOfRangeException(nameof(access));
        // Runtime rows accept only null, so stored grants can be removed but never set.
        if (row.IsRuntime && access is not null)
            throw new InvalidOperationException("Windows runtime access is read-only.");

        // Every change below goes to the object returned here, which is what Edit returns.
        var copy = MxcRequestBuilder.Snapshot(settings);
        var knownFolder = false;
        foreach (var folder in row.KnownFolders)
        {
            switch (folder)
            {
                case "Documents": copy.SandboxDocumentsAccess = access; knownFolder = true; break;
                case "Desktop": copy.SandboxDesktopAccess = access; knownFolder = true; break;
                case "Downloads": copy.SandboxDownloadsAccess = access; knownFolder = true; break;
            }
        }

        // A null list counts as empty. Dropping the row's path first leaves at most one custom
        // entry for that path after this edit; with a null access the row ends fully revoked.
        var custom = (copy.SandboxCustomFolders ?? new List<SandboxCustomFolder>()).Where(f => !SamePath(f.Path, row.Path)).ToList();
        // A row that matched no known folder is stored as a custom grant; a known folder gets one
        // only when the row already carried a custom grant.
        if (access is { } requested && (row.HasCustomGrant || !knownFolder))
            custom.Add(new SandboxCustomFolder { Path = NormalizePath(row.Path), Access = requested });
        copy.SandboxCustomFolders = custom;
        return copy;
    }

    public static SandboxFolderAccess? EffectiveAccess(string path,
        IEnumerable<string> readOnly, IEnumerable<string> readWrite, IEnumerable<string> userDenied)
    {
        // Entries are listed read-write first, then read-only, then denied, before
        // SandboxPathRules decides the result.
        var entries = readWrite.Select(p => (p, SandboxFolderAccess.ReadWrite))
            .Concat(readOnly.Select(p => (p, SandboxFolderAccess.ReadOnly)))
            .Concat(userDenied.Select(p => (p, SandboxFolderAccess.NoAccess)));
        return SandboxPathRules.Effective(path, entries);
    }

    public static bool SamePath(string left, string right)
    {
        try { return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    public static string NormalizePath(string path)
    {
        // The NotSupportedException thrown for a relative path is what makes SamePath fall back to
        // the raw comparison.
        if (!Path.IsPathFullyQualified(path)) throw new NotSupportedException("Folder grants must be fully qualified.");
        return MxcFolderAdmission.NormalizeIdentity(path);
    }

    private static MxcFolderPermission FolderPermission(
        List<(string Path, string? Source, SandboxFolderAccess? Access, int Priority, string? Error)> group,
        MxcRequestContext? context)
    {
        // A row is runtime when its path matches the Windows or system directory of the context;
        // with no context it never is.
        var runtime = context is not null && new[] { context.WindowsDirectory, context.SystemDirectory }.Any(path => SamePath(path, group[0].Path));
        // Null and Blocked entries never decide access. Only the highest-priority entries count,
        // and among them NoAccess beats ReadOnly, which beats the first entry. For example,
        // priority 1 ReadWrite and priority 2 ReadOnly give ReadOnly.
        var entries = group.Where(e => e.Access is not null and not SandboxFolderAccess.Blocked).ToArray();
        var priority = entries.Length == 0 ? -1 : entries.Max(e => e.Priority);
        var current = entries.Where(e => e.Priority == priority).ToArray();
        SandboxFolderAccess? access = current.Length == 0 ? null :
            current.Any(e => e.Access == SandboxFolderAccess.NoAccess) ? SandboxFolderAccess.NoAccess :
            current.Any(e => e.Access == SandboxFolderAccess.ReadOnly) ? SandboxFolderAccess.ReadOnly : current[0].Access;
        // The error comes from deciding entries when any exist; otherwise it comes from the whole
        // group, except for runtime rows.
        var error = entries.Length != 0 ? entries.Select(e => e.Error).FirstOrDefault(e => e is not null) : (runtime ? null : group.Select(e => e.Error).FirstOrDefault(e => e is not null));
        if (runtime && access == SandboxFolderAccess.NoAccess) error = "Windows runtime access cannot be denied. Review Node Sandbox settings.";
        // A runtime folder shows ReadOnly whatever was granted, unless denied. The flags record
        // whether any entry had priority 0, above 0, or exactly 2, and whether any was Blocked.
        return new MxcFolderPermission(group[0].Path, runtime && access != SandboxFolderAccess.NoAccess ? SandboxFolderAccess.ReadOnly : access,
            group.Where(e => e.Source is not null).Select(e => e.Source!).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            group.Any(e => e.Priority == 0), group.Any(e => e.Priority > 0), group.Any(e => e.Priority == 2),
            group.Any(e => e.Access == SandboxFolderAccess.Blocked), runtime, error);
    }

    private static void AddFolder(List<(string Path, string? Source, SandboxFolderAccess? Access, int Priority, string? Error)> entries,
        MxcRequestContext? context, string name, SandboxFolderAccess? access)
    {
        if (access is null) return;
        var folder = context?.UserFolders.FirstOrDefault(f => f.Name == name);
        // Known folders enter at priority 1, with an empty path when the context has no folder of
        // that name.
        entries.Add((folder?.Path ?? "", name, access, 1, folder?.Error));
    }
}
