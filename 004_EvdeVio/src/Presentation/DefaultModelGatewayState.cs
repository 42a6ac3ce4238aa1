using System;
using System.Collections.Generic;
using SelvaVia.Chat;

namespace EvdeVio.Presentation;

/// <summary>
/// Snapshot of the Gateway's configured default model and model roster.
/// All shell/config access goes through the connected Gateway boundary.
/// </summary>
internal sealed record DefaultModelGatewayState(
    bool IsConnected,
    bool CanWriteConfig,
    IReadOnlyList<ChatModelChoice> Models,
    string? PrimaryModel,
    bool LocalAiRouteAvailable,
    string? DefaultAgentModel = null,
    string? GatewayId = null,
    // True only when this exact Gateway reports an invoked local-inference
    // route. Default availability deliberately leaves it false.
    bool LocalAiReceiptOwnsGateway = false)
{
    /// <summary>
    /// Shared instance for the no-connection case: empty roster, no primary, and the optional
    /// members at their defaults, so EffectiveModel is null.
    /// </summary>
    public static DefaultModelGatewayState Disconnected { get; } = new(
        IsConnected: false,
        CanWriteConfig: false,
        Models: Array.Empty<ChatModelChoice>(),
        PrimaryModel: null,
        LocalAiRouteAvailable: false);

    /// <summary>
    /// The model the connected Gateway's default agent will actually run:
    /// the default agent's explicit model override when it has one, else
    /// its configured primary. This is the "before" of a model change —
    /// <see cref="PrimaryModel"/> alone goes stale for any agent that pins
    /// its own model, so treating it as the effective default would send a
    /// delta that changes nothing for such agents.
    /// </summary>
    public string? EffectiveModel => DefaultAgentModel ?? PrimaryModel;
}

/// <summary>
/// Thrown when the model-change boundary observes that the Gateway connection the
/// model list was captured for is no longer the current one. The requested change
/// must not be sent; the caller reports that the default model needs review.
/// </summary>
internal sealed class DefaultModelGatewayChangedException : InvalidOperationException
{
    /// <summary>
    /// Fixed message, because the caller reports a review prompt rather than a specific failure.
    /// </summary>
    public DefaultModelGatewayChangedException()
        : base("The Gateway connection changed before the model change was sent. Review the default model and try again.")
    {
    }
}
