using System.Collections.Immutable;

namespace SelvaVia.Shared.FileTransfer
{
    /// <summary>
    /// Defaults cap reads at 8 MiB (8,388,608 bytes) and listings at 200 entries.
    /// </summary>
    public sealed record FileCommandRequest(
        FileOperation Operation,
        string Path,
        bool PreflightOnly = false,
        bool FollowSymlinks = false,
        string? ExpectedCanonicalPath = null,
        FileBinding? ExpectedBinding = null,
        string? RootPath = null,
        long MaxBytes = 8L * 1024L * 1024L,
        bool Binary = false,
        int MaxEntries = 200,
        long Offset = 0,
        string? ContentBase64 = null,
        bool Overwrite = false,
        bool CreateParents = false,
        bool RejectHardlinks = false,
        string? ExpectedSha256 = null,
        long SizeBytes = 0,
        string? Name = null);

    public sealed class FileCommandException : Exception
    {
        public FileCommandException(string code, string message, bool retryable = false)
            : this(new FileCommandError(code, message, retryable))
        {
        }

        /// <summary>
        /// The base message reads "CODE: message", while Error keeps the structured code and
        /// retryable flag for callers.
        /// </summary>
        public FileCommandException(FileCommandError error, Exception? inner = null)
            : base($"{error.Code}: {error.Message}", inner)
        {
            Error = error;
        }

        public FileCommandError Error { get; }
    }
}
