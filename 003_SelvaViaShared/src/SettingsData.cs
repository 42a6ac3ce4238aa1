/*
 * Holds the sandbox settings: access levels for three well-known folders, extra custom folders,
 * and time and transfer-size limits.
 */
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Mxc;

namespace SelvaVia.Shared;

public sealed class SettingsData
{
    public SandboxFolderAccess? SandboxDocumentsAccess { get; set; }
    public SandboxFolderAccess? SandboxDesktopAccess { get; set; }
    public SandboxFolderAccess? SandboxDownloadsAccess { get; set; }
    public List<SandboxCustomFolder>? SandboxCustomFolders { get; set; }
    /// <summary>
    /// 30_000 milliseconds is a 30-second default.
    /// </summary>
    public int SandboxTimeoutMs { get; set; } = 30_000;
    /// <summary>
    /// Defaults to the shared file-creation byte limit.
    /// </summary>
    public long SandboxMaxTransferBytes { get; set; } = FileLimits.DefaultCreateBytes;
}
