using System.Text.Json;
using SelvaVia.Shared;
using EvdeVio.Helpers;

namespace EvdeVio.Presentation;

/// <summary>
/// Session mutations bound to the connection epoch the client had when this was created. A relogin,
/// reconnect or client swap makes <see cref="IsCurrent"/> false, and a patch then throws
/// <see cref="WorkspaceSessionConnectionChangedException"/> instead of reaching another connection.
/// </summary>
internal sealed class WorkspaceSessionOperation(IOperatorGatewayClient client, Func<IOperatorGatewayClient?> currentClient)
{
    private const int TimeoutMs = 15_000;
    private readonly long? _epoch = client.SessionMutationConnectionEpoch;

    public IOperatorGatewayClient Client { get; } = client;

    public bool IsCurrent => _epoch is not null
        && ReferenceEquals(currentClient(), Client)
        && Client.SessionMutationConnectionEpoch == _epoch;

    public async Task PatchAsync(string key, SessionPatch patch)
    {
        if (!IsCurrent || _epoch is not { } epoch) throw new WorkspaceSessionConnectionChangedException();
        var parameters = new Dictionary<string, object?> { ["key"] = key };
        Put(parameters, "label", patch.Label);
        Put(parameters, "pinned", patch.Pinned);
        Put(parameters, "unread", patch.Unread);
        Put(parameters, "archived", patch.Archived);
        Put(parameters, "category", patch.Category);
        Put(parameters, "model", patch.Model);
        Put(parameters, "thinkingLevel", patch.ThinkingLevel);
        Put(parameters, "reasoningLevel", patch.ReasoningLevel);
        Put(parameters, "verboseLevel", patch.VerboseLevel);
        if (patch.FastMode.IsSpecified)
            parameters["fastMode"] = patch.FastMode.IsClear ? null : patch.FastMode.Value.ToString().ToLowerInvariant();
        if (patch.ExpectedSessionId is { Length: > 0 } sessionId) parameters["expectedSessionId"] = sessionId;
        try
        {
            await Client.SendWizardRequestOnConnectionAsync("sessions.patch", parameters, epoch, TimeoutMs);
        }
        catch (InvalidOperationException ex) when (SelvaViaGatewayClient.IsUnknownMethodError(ex.Message))
        {
            throw new NotSupportedException(ex.Message, ex);
        }
        catch (GatewayRequestNotSentException) when (!IsCurrent)
        {
            throw new WorkspaceSessionConnectionChangedException();
        }
    }

    public async Task<SessionCompactResult> CompactAsync(string key)
    {
        if (!IsCurrent || _epoch is not { } epoch) throw new WorkspaceSessionConnectionChangedException();
        var payload = await Client.SendWizardRequestOnConnectionAsync("sessions.compact",
            new Dictionary<string, object?> { ["key"] = key }, epoch, TimeoutMs);
        return new SessionCompactResult
        {
            Ok = true,
            Key = key,
            Compacted = payload.TryGetProperty("compacted", out var compacted) && compacted.ValueKind == JsonValueKind.True,
            Reason = payload.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null,
        };
    }

    private static void Put<T>(Dictionary<string, object?> parameters, string name, PatchField<T> field)
    {
        if (field.IsSpecified) parameters[name] = field.IsClear ? null : field.Value;
    }
}

/// <summary>The connection a session operation was bound to is no longer the current one.</summary>
internal sealed class WorkspaceSessionConnectionChangedException()
    : InvalidOperationException(LocalizationHelper.GetString("SessionConnectionChanged"));
