namespace SelvaVia.Shared.Inference;

/// <summary>One model reported by the local runtime.</summary>
/// <param name="Name">Model identifier, e.g. qwen3:14b.</param>
/// <param name="Size">On-disk bytes, or null when unreported.</param>
/// <param name="ModifiedAt">Last-modified time, or null.</param>
/// <param name="Family">Model family (e.g. qwen3), or null.</param>
/// <param name="ParameterSize">Parameter count label (e.g. 14.8B), or null.</param>
/// <param name="Quantization">Quantization level (e.g. Q4_K_M), or null.</param>
/// <param name="ContextWindow">Context length in tokens when known, otherwise null.</param>
/// <param name="Capabilities">Capabilities such as completion/tools/vision.</param>
/// <param name="Loaded">True when the model is resident in memory.</param>
public sealed record LocalInferenceModel(
    string Name,
    long? Size,
    DateTimeOffset? ModifiedAt,
    string? Family,
    string? ParameterSize,
    string? Quantization,
    int? ContextWindow,
    IReadOnlyList<string> Capabilities,
    bool Loaded);

/// <summary>Request for a chat call against a local model.</summary>
/// <param name="Model">Model identifier to run.</param>
/// <param name="Prompt">User message text.</param>
/// <param name="System">Optional system message.</param>
/// <param name="Temperature">Optional sampling temperature.</param>
/// <param name="MaxTokens">Maximum tokens to generate.</param>
/// <param name="TimeoutMs">Whole-request deadline in milliseconds.</param>
public sealed record LocalInferenceChatRequest(
    string Model,
    string Prompt,
    string? System,
    double? Temperature,
    int MaxTokens,
    int TimeoutMs);

/// <summary>Token accounting for one request.</summary>
/// <param name="PromptTokens">Prompt token count, or null when unreported.</param>
/// <param name="CompletionTokens">Generated token count, or null when unreported.</param>
public sealed record LocalInferenceUsage(int? PromptTokens, int? CompletionTokens);

/// <summary>Timing fields the runtime reports in milliseconds.</summary>
/// <param name="LoadMs">Model load time, or null.</param>
/// <param name="TotalMs">Total request time, or null.</param>
public sealed record LocalInferenceTimings(double? LoadMs, double? TotalMs);
