namespace SelvaVia.Shared;

/// <summary>
/// Result of a device auth token clear operation.
/// Distinguishes actual removal, no-op, and failure cases.
/// </summary>
/// <param name="Success">True if the operation completed without error.</param>
/// <param name="TokensCleared">True if tokens were actually removed.</param>
/// <param name="Transaction">The clear transaction, if any.</param>
/// <param name="Error">Human-readable error, or null on success/no-op.</param>
public sealed record DeviceTokenClearResult(
    bool Success,
    bool TokensCleared,
    DeviceTokenClearTransaction? Transaction = null,
    string? Error = null
);
