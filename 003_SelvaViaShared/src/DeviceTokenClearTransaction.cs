namespace SelvaVia.Shared;

/// <summary>
/// Captures the state needed to restore device auth tokens if the clear is later
/// rolled back.
/// </summary>
public sealed record DeviceTokenClearTransaction(
    string IdentityPath,
    string BackupJson,
    bool ClearedFileExisted,
    string ClearedContentHash
);
