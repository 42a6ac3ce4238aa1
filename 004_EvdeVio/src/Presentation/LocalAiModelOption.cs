using SelvaVia.Shared.Inference.Catalog;

namespace EvdeVio.Presentation;

/// <summary>One row for the local model picker.</summary>
internal sealed record LocalAiModelOption(
    string ModelId,
    string DisplayName,
    long DownloadBytes,
    int ContextTokens,
    KvCachePrecision KeyCachePrecision,
    bool IsRecommended,
    bool IsCurrent);
