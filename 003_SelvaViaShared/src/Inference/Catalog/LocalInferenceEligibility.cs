namespace SelvaVia.Shared.Inference.Catalog;

internal static class LocalModelCatalog
{
    /// <summary>The <c>--cache-type-k</c> / <c>--cache-type-v</c> value llama-server expects.</summary>
    public static string ToLlamaServerCacheType(KvCachePrecision precision) => precision switch
    {
        KvCachePrecision.F16 => "f16",
        KvCachePrecision.Q8_0 => "q8_0",
        _ => throw new ArgumentOutOfRangeException(nameof(precision), precision, null),
    };
}

internal static class LocalInferenceEligibility
{
    /// <summary>
    /// GPU memory a run needs: the weights (and draft weights), the key and value caches of every
    /// layer for the whole context at their precisions, and the profile's workspace.
    /// </summary>
    public static long GetRequiredMemoryBytes(LocalModelInfo model, LocalInferenceRunProfile profile)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(profile);
        LocalModelRunRecipe recipe = model.RunRecipe;
        long total = checked(model.Artifact.SizeBytes
            + CacheBytes(recipe.BlockCount, recipe.KeyValueHeadCount, recipe.KeyValueHeadDimension, profile.ContextTokens, profile.KeyCachePrecision)
            + CacheBytes(recipe.BlockCount, recipe.KeyValueHeadCount, recipe.KeyValueHeadDimension, profile.ContextTokens, profile.ValueCachePrecision)
            + profile.WorkspaceBytes);
        if (recipe.DraftArtifact is { } draft
            && recipe.DraftBlockCount is { } draftBlocks
            && recipe.DraftKeyValueHeadCount is { } draftHeads
            && recipe.DraftKeyValueHeadDimension is { } draftDimension)
        {
            total = checked(total + draft.SizeBytes
                + CacheBytes(draftBlocks, draftHeads, draftDimension, profile.ContextTokens, profile.DraftKeyCachePrecision)
                + CacheBytes(draftBlocks, draftHeads, draftDimension, profile.ContextTokens, profile.DraftValueCachePrecision));
        }
        return total;
    }

    /// <summary>F16 stores two bytes per element; Q8_0 stores blocks of 32 elements in 34 bytes.</summary>
    private static long CacheBytes(long blocks, long heads, long dimension, long tokens, KvCachePrecision precision)
    {
        long elements = checked(blocks * heads * dimension * tokens);
        return precision switch
        {
            KvCachePrecision.F16 => checked(elements * 2),
            KvCachePrecision.Q8_0 => checked((elements + 31) / 32 * 34),
            _ => throw new ArgumentOutOfRangeException(nameof(precision), precision, null),
        };
    }
}

internal static class LocalInferenceQualificationPolicy
{
    /// <summary>An NVIDIA GPU whose driver supports at least the runtime's CUDA major version.</summary>
    public static bool HasRuntimePrerequisites(GpuInfo gpu, LlamaRuntimeVariant runtime)
        => gpu.Vendor == GpuVendor.Nvidia && gpu.CudaMajorVersion is { } major && major >= RequiredCudaMajorVersion(runtime);

    public static int RequiredCudaMajorVersion(LlamaRuntimeVariant runtime) => runtime switch
    {
        LlamaRuntimeVariant.Cuda12 => 12,
        LlamaRuntimeVariant.Cuda13 => 13,
        _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime, null),
    };

    /// <summary>
    /// Dedicated memory, except on an RTX Spark, whose unified memory is reported as shared:
    /// there the larger of the two counts.
    /// </summary>
    public static long GetEffectiveTotalMemoryBytes(GpuInfo gpu)
        => gpu.IsRtxSpark
            ? Math.Max(gpu.GpuVisibleMemoryBytes ?? 0, gpu.SharedGpuMemoryBytes ?? 0)
            : gpu.GpuVisibleMemoryBytes ?? 0;

    public static bool IsNemotronBolt(LocalModelInfo model) => model.IsNemotronBolt;

    public static bool IsQualifiedBoltGpu(GpuInfo gpu) => gpu.Vendor == GpuVendor.Nvidia && gpu.IsRtxSpark;

    /// <summary>Free memory now, read the same way as <see cref="GetEffectiveTotalMemoryBytes"/>.</summary>
    public static long GetCurrentFreeMemoryBytes(HostHardwareInfo hardware, GpuInfo gpu, LocalModelInfo model)
        => gpu.IsRtxSpark
            ? Math.Max(gpu.FreeGpuVisibleMemoryBytes ?? 0, gpu.FreeSharedGpuMemoryBytes ?? 0)
            : gpu.FreeGpuVisibleMemoryBytes ?? 0;
}
