/*
 * Turns a decoded Hugging Face model receipt into catalog metadata for the local runtime. Validate
 * rejects a receipt with a bad revision identity, an unsafe or non-.gguf path, a malformed hash or
 * shape values out of range. ToModelInfo runs Validate first and then builds the catalog entry
 * from four things: a hashed ID, a quantization label read from the file name, a pinned weights
 * artifact and a fixed default run recipe. GetProfiles does not validate the receipt; it only
 * needs the trained context length to build the context and KV cache ladder.
 */
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Inference.Catalog;

/// <summary>A decoded but not yet fully validated Hugging Face model provenance receipt.</summary>
public sealed record LocalCustomModelRecipe(
    string RepositoryId,
    string RevisionSha,
    string FilePath,
    long SizeBytes,
    string Sha256,
    string DisplayName,
    string Architecture,
    int BlockCount,
    int KeyValueHeadCount,
    int KeyValueHeadDimension,
    int TrainedContextTokens);

/// <summary>Runtime metadata for one GGUF selected from an exact Hugging Face revision.</summary>
public static partial class LocalCustomModel
{
    public const string IdPrefix = "hf-";
    private const string InvalidReceipt = "The custom Local AI model receipt is invalid.";

    public static bool IsCustomId(string? id) => id?.StartsWith(IdPrefix, StringComparison.Ordinal) ?? false;

    /// <summary>Create a stable catalog ID from remote identity, not disk ownership.</summary>
    public static string CreateId(string repositoryId, string revisionSha, string filePath)
    {
        // The ID depends only on repository, revision and path, joined as "repo@revision/path", so
        // the same remote file always gets the same ID wherever it is stored.
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{repositoryId}@{revisionSha}/{filePath}"));
        // Keeps the first 16 lowercase hex characters, which is 8 bytes of the digest.
        return IdPrefix + Convert.ToHexStringLower(bytes)[..16];
    }

    public static string CreateId(LocalCustomModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        return CreateId(recipe.RepositoryId, recipe.RevisionSha, recipe.FilePath);
    }

    public static void Validate(LocalCustomModelRecipe? recipe)
    {
        if (recipe is null)
            throw new InvalidDataException(InvalidReceipt);
        try
        {
            // The source object is built only for its argument checks and then discarded. Any
            // ArgumentException from it or from the path check becomes the generic receipt error.
            _ = new HuggingFaceRevisionSource(recipe.RepositoryId, recipe.RevisionSha);
            PinnedArtifactValidation.EscapeRelativePath(recipe.FilePath);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(InvalidReceipt, ex);
        }
        // Each bound below ends in the same generic error, so the message never says which field
        // failed.
        if (!recipe.FilePath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
            || recipe.SizeBytes <= 0 || !PinnedArtifactValidation.IsLowerHex(recipe.Sha256, 64)
            || string.IsNullOrWhiteSpace(recipe.DisplayName) || recipe.DisplayName.Length > 200
            || recipe.DisplayName.Any(char.IsControl)
            || string.IsNullOrEmpty(recipe.Architecture) || recipe.Architecture.Length > 64
            || recipe.Architecture.Any(static c =>
                !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.'))
            || recipe.BlockCount is < 1 or > 1_024 || recipe.KeyValueHeadCount is < 1 or > 1_024
            || recipe.KeyValueHeadDimension is < 1 or > 4_096
            || recipe.TrainedContextTokens is < 1 or > 1_048_576)
            throw new InvalidDataException(InvalidReceipt);
    }

    public static LocalModelInfo ToModelInfo(LocalCustomModelRecipe recipe)
    {
        // Validation runs before the ID and artifact are built, so an invalid receipt throws here
        // rather than producing a partial entry.
        Validate(recipe);
        var id = CreateId(recipe);
        var quantization = QuantizationFromFileName(recipe.FilePath);
        var artifact = new PinnedArtifact(id, ArtifactRole.ModelWeights,
            new HuggingFaceRevisionSource(recipe.RepositoryId, recipe.RevisionSha), recipe.FilePath,
            recipe.SizeBytes, new Sha256Digest(recipe.Sha256), null);
        return new LocalModelInfo(id, recipe.DisplayName, recipe.Architecture, quantization, artifact,
            new LocalModelRunRecipe(2_048, 512, 1, recipe.BlockCount, recipe.KeyValueHeadCount,
                recipe.KeyValueHeadDimension, true, true, SpeculativeDecodingMode.None, 0,
                new ModelSamplingPreset(0.7, 20, 0.95, 0, 1, 0), null, 1, null, null, null, null),
            false, false, false, 0, "llama.cpp", 0,
            recipe.SizeBytes, recipe);
    }

    /// <summary>Conservative context/KV ladder bounded by the trained context length.</summary>
    public static IReadOnlyList<LocalInferenceRunProfile> GetProfiles(LocalCustomModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        (int Tokens, long Workspace)[] presets =
        [
            (262_144, 8L * 1024 * 1024 * 1024),
            (196_608, 7L * 1024 * 1024 * 1024),
            (131_072, 5L * 1024 * 1024 * 1024),
            (65_536, 4L * 1024 * 1024 * 1024),
        ];
        var profiles = new List<LocalInferenceRunProfile>(presets.Length * 2);
        // Presets run from largest to smallest context, and each size adds an F16 profile before
        // its Q8_0 one.
        foreach (var (tokens, workspace) in presets)
        {
            // Presets larger than the trained context are skipped. For example, a trained context
            // of 131072 keeps the 131072 and 65536 presets, which gives four profiles.
            if (tokens > recipe.TrainedContextTokens)
                continue;
            profiles.Add(Profile(tokens, KvCachePrecision.F16, workspace));
            profiles.Add(Profile(tokens, KvCachePrecision.Q8_0, workspace));
        }
        // This fallback runs only when the trained context is below 65536, the smallest preset.
        if (profiles.Count == 0)
        {
            // Rounds the trained context down to a multiple of 1024, with 1024 as the floor. A
            // trained context of 40000 gives 39 × 1024 = 39936. A trained context of 500 gives 0,
            // which the floor raises to 1024, above the trained length.
            var tokens = Math.Max(1_024, recipe.TrainedContextTokens / 1_024 * 1_024);
            profiles.Add(Profile(tokens, KvCachePrecision.F16, 4L * 1024 * 1024 * 1024));
            profiles.Add(Profile(tokens, KvCachePrecision.Q8_0, 4L * 1024 * 1024 * 1024));
        }
        return profiles.AsReadOnly();
    }

    internal static string QuantizationFromFileName(string path)
    {
        var baseName = Path.GetFileNameWithoutExtension(path);
        var matches = QuantizationPattern().Matches(baseName);
        // When several tokens match, the last one in the base name wins, uppercased. For example,
        // "model-q4_k_m.gguf" yields "Q4_K_M", and a name with no match yields "custom".
        return matches.Count == 0 ? "custom" : matches[^1].Value.ToUpperInvariant();
    }

    private static LocalInferenceRunProfile Profile(
        int tokens, KvCachePrecision precision, long workspace)
    {
        var cache = LocalModelCatalog.ToLlamaServerCacheType(precision);
        // The name joins the token count with the llama-server cache type string. The single
        // precision value fills all four precision slots.
        return new LocalInferenceRunProfile($"ctx-{tokens}-{cache}", tokens, precision, precision,
            precision, precision, workspace);
    }

    [GeneratedRegex(@"(?i)(UD-)?(IQ\d_[A-Z0-9_]+|Q\d(_[A-Z0-9]+)*|BF16|F16|F32)")]
    private static partial Regex QuantizationPattern();
}
