/*
 * Defines folder access levels, a custom folder grant from settings, and a per-folder permission
 * record with its access, known-folder names, status flags and error.
 */
namespace SelvaVia.Shared.Mxc;

public enum SandboxFolderAccess
{
    ReadOnly,
    ReadWrite,
    NoAccess,
    Blocked,
}

public sealed class SandboxCustomFolder
{
    public string Path { get; set; } = "";
    public SandboxFolderAccess Access { get; set; }
}

public sealed record MxcFolderPermission(
    string Path,
    SandboxFolderAccess? Access,
    string[] KnownFolders,
    bool IsDefault,
    bool IsConfigured,
    bool HasCustomGrant,
    bool IsBlocked,
    bool IsRuntime,
    string? Error);
