using SelvaVia.Shared;

namespace SelvaVia.Chat;

public sealed record ChatModelChoice(
    string Id,
    string DisplayName,
    string? Provider = null,
    int? ContextTokens = null,
    int? ContextWindow = null,
    bool HasConfiguredFlag = false,
    bool IsConfigured = true,
    bool RequiresAuth = false,
    bool IsAvailable = true,
    bool IsDefault = false,
    ThinkingContext? ThinkingContext = null)
{
    public string SelectionId => string.IsNullOrWhiteSpace(Provider) || Id.StartsWith(Provider + "/", StringComparison.Ordinal)
        ? Id
        : $"{Provider}/{Id}";

    public bool IsSelectable => IsAvailable && (!HasConfiguredFlag || IsConfigured || RequiresAuth);

    public static string? ResolveSelectionId(string modelId, string? provider, IReadOnlyList<ChatModelChoice> choices)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        return choices.FirstOrDefault(choice => string.Equals(choice.SelectionId, modelId, StringComparison.Ordinal))?.SelectionId
            ?? choices.FirstOrDefault(choice => string.Equals(choice.Id, modelId, StringComparison.Ordinal)
                && (provider is null || string.Equals(choice.Provider, provider, StringComparison.OrdinalIgnoreCase)))?.SelectionId;
    }
}
