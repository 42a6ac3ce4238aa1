/*
 * Data types for presenting model providers: what the user may do with them, catalog entries with
 * their login options, a draft for a custom provider, and exceptions for validation errors or a
 * connection change during sign-in.
 */
using SelvaVia.Connection;

namespace EvdeVio.Presentation;

internal sealed record ModelProviderCapabilities(
    bool CanSetApiKey,
    bool CanSignIn,
    bool CanAddCustom)
{
    public static ModelProviderCapabilities None { get; } = new(false, false, false);

    public bool CanUseGatewayProviders => CanSetApiKey || CanSignIn;
    /// <summary>
    /// Example: capabilities (false, false, true) give CanUseGatewayProviders false but CanManage
    /// true.
    /// </summary>
    public bool CanManage => CanUseGatewayProviders || CanAddCustom;
}

internal sealed record ModelProviderCatalogEntry(
    string Provider,
    string DisplayName,
    bool ApiKeySupported,
    bool IsConfigured,
    IReadOnlyList<ModelProviderLoginOption> LoginOptions);

internal sealed record ModelProviderLoginOption(
    string Id,
    string Label,
    string Kind,
    string? Hint);

internal sealed record CustomModelProviderDraft(
    string ProviderId,
    string BaseUrl,
    string Api,
    string? ApiKey,
    IReadOnlyList<string>? ModelIds);

internal sealed class ModelProviderValidationException(
    CustomProviderValidationError error,
    string message) : InvalidOperationException(message)
{
    public CustomProviderValidationError Error { get; } = error;
}

/// <summary>
/// Takes no arguments and always uses this fixed message.
/// </summary>
internal sealed class ModelProviderConnectionChangedException()
    : InvalidOperationException(
        "The Gateway connection changed during sign-in. Start the sign-in again.");
