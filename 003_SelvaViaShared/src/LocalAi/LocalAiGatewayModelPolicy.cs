namespace SelvaVia.Connection.LocalAi;

internal static class LocalAiGatewayModelPolicy
{
    public const string ProviderId = "llamacpp";

    /// <summary>The gateway's model reference of a local model: "llamacpp/&lt;id&gt;".</summary>
    public static string PrimaryModelFor(string modelId) => $"{ProviderId}/{modelId}";

    /// <summary>
    /// A fallback is a cloud model the gateway can run on its own: "provider/model" with exactly one
    /// slash, neither part blank, and not the local provider.
    /// </summary>
    public static void ValidateFallbackModel(string model)
    {
        var parts = model.Split('/');
        if (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace)
            || string.Equals(parts[0], ProviderId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{model}' is not a provider/model id local AI can hand the Gateway back to.");
    }
}
