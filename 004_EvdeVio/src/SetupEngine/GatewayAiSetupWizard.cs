using System.Text.Json;

namespace SelvaVia.SetupEngine;

/// <summary>
/// One reply of the gateway's sign-in wizard (models.authLogin, wizard.next): either the next step
/// or, when Done, the final Status ("done", "cancelled", "error") with its Error.
/// </summary>
internal sealed record GatewayAiSetupWizardResult(
    bool Done,
    string? Status = null,
    GatewayAiSetupWizardStep? Step = null,
    string? Error = null,
    GatewayAiModelActivation? ModelActivation = null);

/// <summary>
/// A wizard step. Type is note, text, select, multiselect, confirm, progress or action; Executor
/// "gateway" (or a progress step) means the gateway advances it, otherwise the user answers it.
/// </summary>
internal sealed record GatewayAiSetupWizardStep(
    string Id,
    string Type,
    string? Executor = null,
    string? Title = null,
    string? Message = null,
    IReadOnlyList<GatewayAiSetupWizardOption>? Options = null,
    JsonElement? InitialValue = null,
    string? Placeholder = null,
    bool Sensitive = false,
    string? Url = null);

internal sealed record GatewayAiSetupWizardOption(JsonElement Value, string Label, string? Hint = null);

internal sealed record GatewayAiModelActivation(bool GatewayRestartRequired);

internal static class GatewayAiSetupPresentation
{
    /// <summary>Only an absolute http or https address counts as a link the user may open.</summary>
    public static bool TryGetExternalUri(string? url, out Uri uri)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https")
        {
            uri = parsed;
            return true;
        }
        uri = null!;
        return false;
    }
}
