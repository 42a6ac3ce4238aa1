namespace SelvaVia.Connection.LocalAi;

/// <summary>
/// Where the local inference server is: the server executable (llama.cpp's llama-server), the
/// folder of GGUF model files, the selected model's id (its file name without ".gguf") and the
/// loopback port the server listens on.
/// </summary>
internal sealed record LocalAiRuntimeSettings(
    string? ServerPath = null,
    string? ModelsDirectory = null,
    string? ModelId = null,
    int Port = 8080);
