namespace SelvaVia.Shared.Inference.Catalog;

public enum KvCachePrecision
{
    F16,
    Q8_0
}

/// <summary>The llama.cpp server build, by the CUDA major version it is linked against.</summary>
public enum LlamaRuntimeVariant
{
    Cuda12,
    Cuda13
}

public enum ArtifactRole
{
    ModelWeights
}

public enum SpeculativeDecodingMode
{
    None
}

internal enum LocalInferenceEligibilityFailureCode
{
    None,
    HardwareFactsIncomplete,
    InsufficientDiskSpace,
    InsufficientSystemMemory
}

/// <summary>A context size with the cache precisions of the main and the draft model.</summary>
public sealed record LocalInferenceRunProfile(
    string Id,
    int ContextTokens,
    KvCachePrecision KeyCachePrecision,
    KvCachePrecision ValueCachePrecision,
    KvCachePrecision DraftKeyCachePrecision,
    KvCachePrecision DraftValueCachePrecision,
    long WorkspaceBytes);

/// <summary>How llama.cpp runs a model, with the attention layout its cache size follows from.</summary>
public sealed record LocalModelRunRecipe(
    int BatchSize,
    int MicroBatchSize,
    int ParallelSlots,
    int BlockCount,
    int KeyValueHeadCount,
    int KeyValueHeadDimension,
    bool FlashAttention,
    bool UseJinjaTemplate,
    SpeculativeDecodingMode SpeculativeDecoding,
    int DraftTokens,
    ModelSamplingPreset Sampling,
    string? ReasoningFormat,
    int GpuCount,
    PinnedArtifact? DraftArtifact,
    int? DraftBlockCount,
    int? DraftKeyValueHeadCount,
    int? DraftKeyValueHeadDimension);

/// <summary>One model the Local AI setup can install and run.</summary>
public sealed record LocalModelInfo(
    string Id,
    string DisplayName,
    string Architecture,
    string Quantization,
    PinnedArtifact Artifact,
    LocalModelRunRecipe RunRecipe,
    bool IsDefault,
    bool IsRecommended,
    bool IsNemotronBolt,
    long MinimumSystemMemoryBytes,
    string Runtime,
    long MinimumFreeDiskBytes,
    long DownloadBytes,
    LocalCustomModelRecipe? CustomRecipe);
