namespace SelvaVia.Shared;

/// <summary>
/// Captures what a caller needs to replace a pairing identity on disk: the
/// path of the identity file, its original JSON content, and the content hash
/// of the replacement identity after it was applied.
/// </summary>
public sealed record DeviceIdentityReplacementTransaction(
    string IdentityPath,
    string OriginalJson,
    string AppliedContentHash
);
