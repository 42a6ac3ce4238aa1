/*
 * Describes one file command as an immutable record: the operation and path, plus optional guards,
 * limits and payload fields.
 */
using System.Collections.Immutable;

namespace SelvaVia.Shared.FileTransfer
{
    /// <summary>
    /// Every member after Path has a default, with the byte and entry limits taken from FileLimits
    /// constants, so callers set only what they need.
    /// </summary>
    public sealed record FileCommandRequest(
        FileOperation Operation,
        string Path,
        bool PreflightOnly = false,
        bool FollowSymlinks = false,
        string? ExpectedCanonicalPath = null,
        FileBinding? ExpectedBinding = null,
        string? RootPath = null,
        long MaxBytes = FileLimits.DefaultUnaryBytes,
        bool Binary = false,
        int MaxEntries = FileLimits.DefaultPageEntries,
        long Offset = 0,
        string? ContentBase64 = null,
        bool Overwrite = false,
        bool CreateParents = false,
        bool RejectHardlinks = false,
        string? ExpectedSha256 = null,
        long SizeBytes = 0,
        string? Name = null);
}
