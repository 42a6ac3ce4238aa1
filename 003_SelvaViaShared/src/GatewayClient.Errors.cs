using System;

namespace SelvaVia.Shared;

/// <summary>
/// Safety metadata for a request that could not be confirmed as never having
/// become potentially executable. Callers may retry against a new control
/// client, but must continue to reserve the stable scoped request ID.
/// </summary>
public sealed class GatewayRequestOutcomeUnknownException(
    string method,
    GatewayRequestOutcomeUnknownReason reason,
    Exception? innerException = null) : Exception($"The outcome of {method} is unknown ({reason}).", innerException)
{
    /// <summary>
    /// Method and Reason also appear in Message, as "The outcome of {method} is unknown
    /// ({reason}).".
    /// </summary>
    public string Method { get; } = method;
    public GatewayRequestOutcomeUnknownReason Reason { get; } = reason;
}

/// <summary>A request was purely local, such as local frame validation.</summary>
public sealed class GatewayRequestNotSentException(string message) : InvalidOperationException(message);
