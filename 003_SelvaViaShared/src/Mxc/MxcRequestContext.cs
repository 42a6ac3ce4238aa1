/*
 * Captures the machine folders a sandbox request depends on: the Windows and system directories,
 * the Documents, Desktop and Downloads folders, and the settings directory as the only protected
 * path. A folder that Windows does not report is kept with an empty path and an error message
 * instead of failing the capture.
 */
namespace SelvaVia.Shared.Mxc;

public sealed record MxcUserFolder(string Name, string Path, string? Error);

public sealed record MxcRequestContext(
    string WindowsDirectory,
    string SystemDirectory,
    IReadOnlyList<MxcUserFolder> UserFolders,
    IReadOnlyList<string> ProtectedPaths)
{
    public static MxcRequestContext Capture(string settingsDirectory)
    {
        // Downloads is built as the profile folder plus Downloads; an empty profile yields an
        // empty path, which Folder records as an error.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            Folder("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            Folder("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            Folder("Downloads", string.IsNullOrEmpty(profile) ? "" : System.IO.Path.Combine(profile, "Downloads")),
        };
        // Unlike the user folders, a blank or relative settings directory aborts the capture.
        if (string.IsNullOrWhiteSpace(settingsDirectory) || !System.IO.Path.IsPathFullyQualified(settingsDirectory))
            throw new NotSupportedException("The settings directory must use an absolute path.");
        return new MxcRequestContext(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.SystemDirectory,
            Array.AsReadOnly(folders),
            new List<string> { MxcFolderAdmission.NormalizeIdentity(settingsDirectory) }.AsReadOnly());
    }

    private static MxcUserFolder Folder(string name, string path)
        => string.IsNullOrEmpty(path) || !System.IO.Path.IsPathFullyQualified(path)
            ? new MxcUserFolder(name, "", $"Windows did not report the {name} folder.")
            : new MxcUserFolder(name, MxcFolderAdmission.NormalizeIdentity(path), null);
}
