/*
 * Defines init-only data carriers for a session creation request and for the results of create,
 * reset and compact; they hold no logic.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

public sealed class SessionCreateRequest
{
    public required string Key { get; init; }
    public string? AgentId { get; init; }
    public string? ParentSessionKey { get; init; }
    public bool? SucceedsParent { get; init; }
    public bool Fork { get; init; }
    public string? ForkFrom { get; init; }
    /// <summary>
    /// Defaults to true when the initializer leaves it out.
    /// </summary>
    public bool EmitCommandHooks { get; init; } = true;
}

public sealed class SessionCreateResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// Defaults to true when the initializer leaves it out.
    /// </summary>
    public bool IsSupported { get; init; } = true;
    public string? Key { get; init; }
    public string? SessionId { get; init; }
    public string? Error { get; init; }
    public bool OutcomeUncertain { get; init; }
}

public sealed class SessionResetResult
{
    public bool Ok { get; init; }
    public string? Key { get; init; }
    public string? Reason { get; init; }
    public string? Error { get; init; }
}

public sealed class SessionCompactResult
{
    public bool Ok { get; init; }
    public string? Key { get; init; }
    public bool Compacted { get; init; }
    public string? Reason { get; init; }
    public long? TokensBefore { get; init; }
    public long? TokensAfter { get; init; }
    public string? Error { get; init; }
}
