#pragma warning disable CA1508 // Dead-code heuristics are unsound for regex-backed validation after local mutation.

using System;
using System.Text.RegularExpressions;
using SelvaVia.Shared.Inference.Catalog;

namespace SelvaVia.Shared.Inference;

/// <summary>
/// A pasted Hugging Face reference: a repository, a revision, and optionally the GGUF
/// file the link pointed at by name or by quantization. Parsed once from the paste box so nothing
/// else has to understand URL shapes.
/// </summary>
internal sealed partial record HuggingFaceModelReference(
    string RepositoryId,
    string Revision,
    string? FilePath,
    string? Quantization)
{
    private const string Usage = "Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";

    /// <summary>Accepts <c>owner/repo</c>, <c>owner/repo:quant</c>, or a huggingface.co model URL.</summary>
    public static bool TryParse(string? input, out HuggingFaceModelReference? reference, out string error)
    {
        reference = null;
        error = string.Empty;
        var text = input?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            error = "Enter a Hugging Face model id.";
            return false;
        }

        // Without the scheme, "hf.co/owner/repo" would be read as an id, giving repository
        // "hf.co/owner" and path "repo", which then fails the GGUF check.
        if (text.StartsWith("hf.co/", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("huggingface.co/", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("www.huggingface.co/", StringComparison.OrdinalIgnoreCase))
        {
            text = "https://" + text;
        }

        return text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? TryParseLink(text, out reference, out error)
                : TryParseId(text, out reference, out error);
    }

    private static bool TryParseLink(string text, out HuggingFaceModelReference? reference, out string error)
    {
        reference = null;
        // The host is lowercased before the match, so "HuggingFace.co" is accepted; plain http
        // links pass as well.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Host.ToLowerInvariant() is not ("huggingface.co" or "www.huggingface.co" or "hf.co"))
        {
            error = "Only huggingface.co links are supported. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        // Percent-encoded characters are decoded before splitting, and RemoveEmptyEntries drops
        // the leading slash and any doubled slashes.
        var parts = Uri.UnescapeDataString(uri.AbsolutePath)
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            error = "The link does not name a model repository. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        var repository = parts[0] + "/" + parts[1];
        if (parts.Length == 2)
        {
            return TryCreate(repository, "main", null, null, out reference, out error);
        }

        var marker = parts[2];
        // A tree link must name exactly a revision; a tree link into a folder falls through to the
        // error below.
        if (marker == "tree" && parts.Length == 4)
        {
            return TryCreate(repository, parts[3], null, null, out reference, out error);
        }

        // For /owner/repo/blob/abc123/sub/m.gguf the revision is "abc123" and the path is
        // "sub/m.gguf". Links never yield a quantization.
        if ((marker == "blob" || marker == "resolve") && parts.Length >= 5)
        {
            return TryCreate(repository, parts[3], string.Join('/', parts[4..]), null, out reference, out error);
        }

        error = "The link must point to a model repository, a revision, or a GGUF file. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
        return false;
    }

    private static bool TryParseId(string text, out HuggingFaceModelReference? reference, out string error)
    {
        reference = null;
        string? quantization = null;
        // Only the first colon splits. An empty tag such as "owner/repo:" fails the pattern,
        // because it needs at least one character.
        var colon = text.IndexOf(':');
        if (colon >= 0)
        {
            quantization = text[(colon + 1)..];
            text = text[..colon];
            if (!QuantizationPattern().IsMatch(quantization))
            {
                error = "The quantization after ':' may contain only letters, digits, '.', '_' and '-'. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
                return false;
            }
        }

        // Unlike the link path, empty segments are kept here, so an input like "owner//repo"
        // reaches TryCreate with an empty repository part.
        var parts = text.Split('/', StringSplitOptions.None);
        if (parts.Length < 2)
        {
            error = "A Hugging Face model id has the form owner/repo. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        var repository = parts[0] + "/" + parts[1];
        // "owner/repo/dir/m.gguf" gives path "dir/m.gguf". Ids always resolve against revision
        // "main".
        var path = parts.Length > 2 ? string.Join('/', parts[2..]) : null;
        if (path is not null && quantization is not null)
        {
            error = "Choose either a file path or a quantization, not both. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        return TryCreate(repository, "main", path, quantization, out reference, out error);
    }

    private static bool TryCreate(string repository, string revision, string? path, string? quantization,
        out HuggingFaceModelReference? reference, out string error)
    {
        reference = null;
        try
        {
            // Only ArgumentException becomes a false result; any other exception from the
            // validator propagates to the caller.
            PinnedArtifactValidation.RequireRepositoryId(repository, "repository");
        }
        catch (ArgumentException)
        {
            error = "The repository name is not a valid Hugging Face owner/repo id. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        // A revision is 1 to 128 letters, digits, '.', '_' or '-', so a branch name containing '/'
        // is rejected.
        if (!RevisionPattern().IsMatch(revision))
        {
            error = "The revision in the link is not valid. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
            return false;
        }

        if (path is not null)
        {
            try
            {
                // The escaped result is discarded; the call serves only to throw on a path it
                // refuses.
                PinnedArtifactValidation.EscapeRelativePath(path);
            }
            catch (ArgumentException)
            {
                error = "The file path is not valid. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
                return false;
            }

            // The extension check is case-insensitive, so "MODEL.GGUF" passes.
            if (!path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            {
                error = "Only GGUF model files are supported. Use owner/repo, owner/repo:Q4_K_M, or a huggingface.co link.";
                return false;
            }
        }

        reference = new HuggingFaceModelReference(repository, revision, path, quantization);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Unlike the revision pattern, this one sets no length limit on the quantization tag.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_.-]+$")]
    private static partial Regex QuantizationPattern();

    [GeneratedRegex("^[A-Za-z0-9._-]{1,128}$")]
    private static partial Regex RevisionPattern();
}
