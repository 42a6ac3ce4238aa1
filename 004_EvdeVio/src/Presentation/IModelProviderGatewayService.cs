using System.Text.Json;
using SelvaVia.SetupEngine;

namespace EvdeVio.Presentation;

/// <summary>The gateway's model providers: their catalog, API keys, custom providers and sign-in.</summary>
internal interface IModelProviderGatewayService
{
    ModelProviderCapabilities Capabilities { get; }

    Task<IReadOnlyList<ModelProviderCatalogEntry>> LoadCatalogAsync();

    Task<string?> SetApiKeyAsync(string provider, string apiKey);

    Task AddCustomProviderAsync(CustomModelProviderDraft draft);

    IModelProviderLogin BeginLogin();
}

/// <summary>One sign-in wizard session on one gateway connection.</summary>
internal interface IModelProviderLogin
{
    bool IsCurrent { get; }

    Task<GatewayAiSetupWizardResult> StartAsync(string authChoice);

    Task<GatewayAiSetupWizardResult> NextAsync(string? stepId, JsonElement? value);

    Task<string?> CancelAsync();
}
