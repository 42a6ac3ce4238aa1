namespace SelvaVia.Shared.Sessions;

/// <summary>
/// Native controller result: messages, preserved metadata-only sessions,
/// indexing flag, and archived-exclusion count.
/// </summary>
public sealed class SessionSearchResult
{
    /// <summary>
    /// Collections default to empty so they can be enumerated without null checks. IsSupported
    /// stays true unless the builder clears it.
    /// </summary>
    public IReadOnlyList<SessionSearchHit> Hits { get; init; } = Array.Empty<SessionSearchHit>();

    public IReadOnlyList<SessionInfo> Sessions { get; init; } = Array.Empty<SessionInfo>();

    public bool Indexing { get; init; }

    public bool Truncated { get; init; }

    public int ArchivedTranscriptsExcluded { get; init; }

    public bool IsSupported { get; init; } = true;
}

/// <summary>One message hit from sessions.search; <see cref="Snippet"/> is server-sanitized metadata.</summary>
public sealed record SessionSearchHit(
    string SessionKey,
    string MessageId,
    string Role,
    long Timestamp,
    string Snippet);
