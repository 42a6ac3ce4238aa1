/*
 * Defines immutable records for one handshake observation and for a pending approval with its
 * optional scope, plus helpers for Unix-millisecond times. GatewayUnixTime clamps millisecond
 * values to the range a DateTimeOffset can represent before converting, so input outside that
 * range gives the nearest representable instant instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace SelvaVia.Shared;

/// <summary>
/// Immutable evidence for one transport generation's handshake, with
/// elapsed times in milliseconds.
/// </summary>
public sealed record GatewayHandshakeObservation(
    long TransportGeneration,
    GatewayHandshakePhase Phase,
    double ElapsedMs,
    double PhaseElapsedMs,
    GatewayErrorKind? FailureKind = null,
    int? RetryAfterMs = null);

public sealed record GatewayApprovalScope(GatewayApprovalScopeKind Kind)
{
    public string? Automation { get; init; }

    public int? ExpiresInDays { get; init; }

    public string? Target { get; init; }

    public int RecipientCount { get; init; }

    public string? Amount { get; init; }

    public string? Currency { get; init; }
}

public sealed record GatewayPendingApproval(
    string Id,
    GatewayApprovalKind Kind,
    string Command,
    long CreatedAtMs,
    long ExpiresAtMs)
{
    public string? Title { get; init; }

    public string? Description { get; init; }

    public string? WarningText { get; init; }

    public GatewayApprovalScope? Scope { get; init; }

    public string? Cwd { get; init; }

    public string? Host { get; init; }

    public string? SessionKey { get; init; }

    public string? AgentId { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an approval built without decisions reads as an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> AllowedDecisions { get; init; } = Array.Empty<string>();
}

public static class GatewayUnixTime
{
    public static readonly long MinMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();

    public static readonly long MaxMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    public static bool IsValid(long ms) => ms >= MinMs && ms <= MaxMs;

    /// <summary>
    /// The value is clamped first because FromUnixTimeMilliseconds throws outside the range;
    /// long.MaxValue becomes the instant at MaxMs.
    /// </summary>
    public static DateTimeOffset ToDateTimeOffset(long ms)
        => DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(ms, MinMs, MaxMs));

    /// <summary>
    /// Absolute instant plus a duration, clamped to the range a
    /// DateTimeOffset can represent, keeping the input's offset.
    /// </summary>
    public static DateTimeOffset Add(DateTimeOffset value, long ms)
    {
        // Decimal arithmetic keeps the sum from overflowing long before clamping: a value at MaxMs
        // plus 1000 clamps back to MaxMs.
        var result = (decimal)value.ToUnixTimeMilliseconds() + ms;
        return DateTimeOffset
            .FromUnixTimeMilliseconds((long)Math.Clamp(result, MinMs, MaxMs))
            .ToOffset(value.Offset);
    }
}
