namespace SelvaVia.Shared;

/// <summary>
/// Result of a device auth token restore operation.
/// </summary>
/// <param name="Outcome">The outcome of the restore attempt.</param>
/// <param name="Error">Human-readable error, or null on success.</param>
public sealed record DeviceTokenRestoreResult(
    DeviceTokenRestoreOutcome Outcome,
    string? Error = null
);
