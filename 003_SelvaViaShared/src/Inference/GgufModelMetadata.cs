namespace SelvaVia.Shared.Inference;

/// <summary>
/// The subset of model facts needed to estimate attention-cache memory.
/// </summary>
/// <param name="Architecture">Value of <c>general.architecture</c>, such as <c>llama</c> or <c>qwen2</c>.</param>
/// <param name="Name">Value of <c>general.name</c>, when the file provides one.</param>
/// <param name="BlockCount">Number of repeated transformer layers (<c>[architecture.block_count]</c>).</param>
/// <param name="ContextLength">Compiled maximum context (<c>[architecture.context_length]</c>); <see langword="null"/> if absent.</param>
/// <param name="KeyValueHeadCount">KV head count, falling back to attention head count when GQA is not declared.</param>
/// <param name="KeyValueHeadDimension">Larger of the per-head key and value dimensions.</param>
internal sealed record GgufModelMetadata(
    string Architecture,
    string? Name,
    long BlockCount,
    long? ContextLength,
    long KeyValueHeadCount,
    long KeyValueHeadDimension);
