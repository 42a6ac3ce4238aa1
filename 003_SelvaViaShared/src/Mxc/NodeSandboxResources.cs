/*
 * Computes the path lists that a sandboxed command may read, write or not reach. Create starts
 * from the runtime folders, worker payload, operation folder and upload root. It adds the user's
 * known-folder and custom-folder grants by access level, then drops empty entries and
 * case-insensitive duplicates from every list.
 */
namespace SelvaVia.Shared.Mxc;

public sealed record NodeSandboxDataAccess(
    IReadOnlyList<string> ReadonlyPaths,
    IReadOnlyList<string> ReadwritePaths,
    IReadOnlyList<string> DeniedPaths,
    IReadOnlyList<string> ProtectedPaths,
    IReadOnlyList<string> ExecutorPrivatePaths);

public sealed record NodeSandboxResources(NodeSandboxDataAccess DataAccess)
{
    /// <summary>
    /// Runtime folders and the worker payload are readable, the operation folder and the upload
    /// root are writable, and the user's folder grants are added by their access level.
    /// </summary>
    internal static NodeSandboxResources Create(SettingsData settings, MxcRequestContext context,
        string operationDirectory, string payloadDirectory, string? uploadRoot, IEnumerable<string> executorPrivatePaths)
    {
        var readOnly = new List<string> { context.WindowsDirectory, context.SystemDirectory, payloadDirectory };
        var readWrite = new List<string> { operationDirectory };
        // An empty upload root, as given for non-upload file operations, adds nothing.
        if (!string.IsNullOrEmpty(uploadRoot)) readWrite.Add(uploadRoot);
        var denied = new List<string>();
        // Empty or relative paths are ignored, and a null or Blocked access matches no list, so
        // such grants add no path.
        void Grant(string path, SandboxFolderAccess? access)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) return;
            (access switch
            {
                SandboxFolderAccess.ReadOnly => readOnly,
                SandboxFolderAccess.ReadWrite => readWrite,
                SandboxFolderAccess.NoAccess => denied,
                _ => null,
            })?.Add(MxcFolderAdmission.NormalizeIdentity(path));
        }
        // A folder missing from the context, or captured with an error, yields an empty path,
        // which Grant skips.
        string KnownFolder(string name) => context.UserFolders.FirstOrDefault(f => f.Name == name)?.Path ?? "";
        Grant(KnownFolder("Documents"), settings.SandboxDocumentsAccess);
        Grant(KnownFolder("Desktop"), settings.SandboxDesktopAccess);
        Grant(KnownFolder("Downloads"), settings.SandboxDownloadsAccess);
        foreach (var folder in settings.SandboxCustomFolders ?? [])
            Grant(folder.Path, folder.Access);
        // Keeps the first spelling among duplicates: C:\Data and c:\data collapse to C:\Data.
        static IReadOnlyList<string> Clean(IEnumerable<string> paths) => paths
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new NodeSandboxResources(new NodeSandboxDataAccess(
            Clean(readOnly), Clean(readWrite), Clean(denied), Clean(context.ProtectedPaths), Clean(executorPrivatePaths)));
    }
}
