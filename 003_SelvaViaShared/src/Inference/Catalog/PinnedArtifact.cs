using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Inference.Catalog;

/// <summary>One file of an exact Hugging Face revision, with its size and digest.</summary>
public sealed record PinnedArtifact(
    string Id,
    ArtifactRole Role,
    HuggingFaceRevisionSource Source,
    string FilePath,
    long SizeBytes,
    Sha256Digest Sha256,
    string? Description);

/// <summary>A repository at a full 40-character commit; the constructor rejects anything else.</summary>
public sealed record HuggingFaceRevisionSource
{
    public HuggingFaceRevisionSource(string RepositoryId, string RevisionSha)
    {
        this.RepositoryId = PinnedArtifactValidation.RequireRepositoryId(RepositoryId, nameof(RepositoryId));
        this.RevisionSha = PinnedArtifactValidation.IsLowerHex(RevisionSha, 40)
            ? RevisionSha
            : throw new ArgumentException("The revision must be a lowercase 40-character commit hash.", nameof(RevisionSha));
    }

    public string RepositoryId { get; }
    public string RevisionSha { get; }
}

/// <summary>A lowercase hexadecimal SHA-256; the constructor rejects anything else.</summary>
public sealed record Sha256Digest
{
    public Sha256Digest(string Value)
    {
        this.Value = PinnedArtifactValidation.IsLowerHex(Value, 64)
            ? Value
            : throw new ArgumentException("The digest must be a lowercase 64-character SHA-256.", nameof(Value));
    }

    public string Value { get; }
}

internal static partial class PinnedArtifactValidation
{
    /// <summary>
    /// <c>owner/name</c>: two segments of letters, digits, '.', '_' and '-', each starting and
    /// ending with a letter or digit, at most 96 characters, with no "--" or "..".
    /// </summary>
    public static string RequireRepositoryId(string? value, string parameterName)
    {
        if (value is null
            || value.Split('/') is not [var owner, var name]
            || !RepositorySegment().IsMatch(owner) || !RepositorySegment().IsMatch(name)
            || value.Contains("--", StringComparison.Ordinal) || value.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException("The repository id must have the form owner/name.", parameterName);
        }
        return value;
    }

    /// <summary>
    /// Checks a repository-relative file path and escapes each segment for a URL: no leading
    /// slash, backslash, empty, "." or ".." segment, or control character.
    /// </summary>
    public static string EscapeRelativePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 1_024 || path.Contains('\\') || path.Any(char.IsControl))
        {
            throw new ArgumentException("The file path is not a relative repository path.", nameof(path));
        }
        string[] segments = path.Split('/');
        if (segments.Any(static segment => segment is "" or "." or ".."))
        {
            throw new ArgumentException("The file path is not a relative repository path.", nameof(path));
        }
        return string.Join('/', segments.Select(Uri.EscapeDataString));
    }

    public static bool IsLowerHex(string? value, int length)
        => value is not null && value.Length == length && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9._-]{0,94}[A-Za-z0-9])?$")]
    private static partial Regex RepositorySegment();
}
