/*
 * Turns settings, a command and computed sandbox resources into an MXC container request. Snapshot
 * copies the sandbox settings and ValidateExecutable checks an executable path. Build joins the
 * argument vector into one command line and maps the resource lists onto the filesystem policy,
 * with UI disabled.
 */
using Microsoft.Mxc.Sdk.V1;

namespace SelvaVia.Shared.Mxc;

public static class MxcRequestBuilder
{
    /// <summary>
    /// Custom folders are copied into new objects, so later edits to the source list do not reach
    /// the snapshot; a null list stays null.
    /// </summary>
    public static SettingsData Snapshot(SettingsData settings) => new()
    {
        SandboxDocumentsAccess = settings.SandboxDocumentsAccess,
        SandboxDesktopAccess = settings.SandboxDesktopAccess,
        SandboxDownloadsAccess = settings.SandboxDownloadsAccess,
        SandboxCustomFolders = settings.SandboxCustomFolders?
            .Select(folder => new SandboxCustomFolder { Path = folder.Path, Access = folder.Access }).ToList(),
        SandboxTimeoutMs = settings.SandboxTimeoutMs,
        SandboxMaxTransferBytes = settings.SandboxMaxTransferBytes,
    };

    public static string ValidateExecutable(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || path.Any(c => c == '"' || char.IsControl(c)))
            throw new NotSupportedException("The executable must use a plain absolute path.");
        return MxcFolderAdmission.NormalizeIdentity(path);
    }

    internal static ContainerRequest Build(CommandRequest command, NodeSandboxResources resources, string workingDirectory)
    {
        var data = resources.DataAccess;
        return new ContainerRequest(string.Join(' ', command.Argv.Select(Quote)))
        {
            WorkingDirectory = workingDirectory,
            TimeoutMs = command.TimeoutMs > 0 ? (uint)command.TimeoutMs : null,
            Filesystem = new FilesystemPolicy
            {
                ReadonlyPaths = [.. data.ReadonlyPaths],
                ReadwritePaths = [.. data.ReadwritePaths],
                DeniedPaths = [.. data.DeniedPaths, .. data.ProtectedPaths],
            },
            Ui = new UiPolicy { Disable = true },
            Containment = new Containment.ProcessContainer(),
        };
    }

    /// <summary>
    /// Empty arguments and those containing whitespace or a quote are wrapped in quotes: abc stays
    /// abc, a b becomes "a b", and an empty argument becomes "".
    /// </summary>
    private static string Quote(string argument)
        => argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? argument : $"\"{argument}\"";
}
