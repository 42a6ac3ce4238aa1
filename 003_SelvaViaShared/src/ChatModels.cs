using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SelvaVia.Contracts;

namespace SelvaVia.Shared;

// ═══════════════════════════════════════════════════════════════
// CHAT
// ═══════════════════════════════════════════════════════════════

/// <summary>Skill availability change reported during a chat run.</summary>
public sealed record ChatSkillChange(
    string Name,
    ChatSkillChangeAction Action,
    string? Summary = null);

/// <summary>Best-effort notification emitted before the final skill snapshot is known.</summary>
public sealed record ChatSkillChangeNotice(
    string AgentId,
    string RunId,
    IReadOnlyList<ChatSkillChange> Skills)
{
    /// <summary>
    /// Records compare list members by reference, so this override compares Skills element by
    /// element instead, in order. Two notices built from separate lists with the same
    /// ChatSkillChange values are equal; the same changes in another order are not.
    /// </summary>
    public bool Equals(ChatSkillChangeNotice? other)
        => other is not null &&
        AgentId == other.AgentId &&
        RunId == other.RunId &&
        Skills.SequenceEqual(other.Skills);

    /// <summary>
    /// Must agree with Equals: each skill is mixed in, in list order, so equal notices hash alike.
    /// An empty Skills list hashes only the two ids.
    /// </summary>
    public override int GetHashCode()
    {
        // HashCode is seeded per process, so this value must not be persisted or compared across
        // runs.
        var hash = new HashCode();
        hash.Add(AgentId);
        hash.Add(RunId);
        foreach (var skill in Skills)
        {
            hash.Add(skill);
        }
        return hash.ToHashCode();
    }
}

/// <summary>Provider-neutral model fallback status for a chat run.</summary>
public sealed record ChatModelFallbackNotice(
    string RunId,
    string FromModel,
    string ToModel,
    string? Reason = null,
    bool Restored = false);

/// <summary>Best-effort provider/model failure summary for run dashboard consumers.</summary>
public sealed record ChatRunFailureNotice(
    string RunId,
    string Summary,
    string? CauseProvider = null,
    string? FailoverReason = null);

/// <summary>
/// Actionable media attempt synthesized from an assistant message.
/// </summary>
public sealed class ChatMediaContentInfo
{
    public ChatMediaContentKind Kind { get; set; }
    public ChatMediaContentSource Source { get; set; }
    public string? Type { get; set; }
    public string? MimeType { get; set; }
    public string? FileName { get; set; }
    public string? ArtifactId { get; set; }
    public string? AgentId { get; set; }
    public string? Url { get; set; }
    public string? OpenUrl { get; set; }
    public string? Alt { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public long? SizeBytes { get; set; }
    public double? DurationSeconds { get; set; }
    public ChatMediaPlaybackMode? Playback { get; set; }
    /// <summary>Transient gateway envelope; never persisted. Used for known-media and image rehydration only.</summary>
    internal string? GatewaySource { get; set; }
    /// <summary>Retain bounded valid base64 already present in the envelope; never read bytes off the UI thread.</summary>
    internal string? InlineDataUrl { get; set; }

    /// <summary>Compares semantic media-cell inputs only.</summary>
    public bool HasSameContent(ChatMediaContentInfo other)
        => Kind == other.Kind &&
        Source == other.Source &&
        Type == other.Type &&
        MimeType == other.MimeType &&
        FileName == other.FileName &&
        ArtifactId == other.ArtifactId &&
        AgentId == other.AgentId &&
        Url == other.Url &&
        OpenUrl == other.OpenUrl &&
        Alt == other.Alt &&
        Width == other.Width &&
        Height == other.Height &&
        SizeBytes == other.SizeBytes &&
        DurationSeconds == other.DurationSeconds &&
        Playback == other.Playback &&
        GatewaySource == other.GatewaySource &&
        InlineDataUrl == other.InlineDataUrl;
}

/// <summary>
/// Defaults keep SessionKey and Messages non-null for a page built without them.
/// </summary>
public class ChatHistoryInfo
{
    public string SessionKey { get; set; } = "";
    /// <summary>
    /// An empty page is an empty array, not null.
    /// </summary>
    public IReadOnlyList<ChatMessageInfo> Messages { get; set; } = Array.Empty<ChatMessageInfo>();
    public string? OlderCursor { get; set; }
    public bool HasMore { get; set; }
    public bool WindowReset { get; set; }
    /// <summary>Server identity of this history window when available.</summary>
    public string? SessionId { get; set; }
    /// <summary>Replay-safe metadata for any in-flight run included as the newest window slice.</summary>
    public ChatInFlightRunInfo? InFlightRun { get; set; }

    /// <summary>
    /// Durable metadata for a terminal turn that won a race with history
    /// rendering. Consumers clear transient presentation state after using
    /// the cutoff; missing metadata preserves legacy behavior.
    /// </summary>
    public ChatHistoryTerminalRun? TerminalRun { get; set; }
}

/// <summary>
/// LegacyQueueAppearsEmpty sits outside the positional parameters but still takes part in record
/// equality and hashing. Set it with an object initializer.
/// </summary>
public sealed record ChatHistoryTerminalRun(
    string RunId,
    string State,
    string? ErrorMessage = null,
    bool HasNoQueuedInputs = false)
{
    /// <summary>HostRuntime could not prove emptiness and should release only when idle and clean.</summary>
    public bool LegacyQueueAppearsEmpty { get; init; }
}

/// <summary>
/// Cursor belongs to the requested window key. Message ID limits ui.get_loaded_block to the client's current request order.
/// </summary>
public sealed record ChatHistoryPageRequest(string Cursor, string SessionId, string? MessageId = null);

/// <summary>History-owned snapshot of an already-active run.</summary>
public sealed class ChatInFlightRunInfo
{
    /// <summary>
    /// Defaults give a run with no id, no text and no events rather than nulls. StartedAtMs stays
    /// null when no start time was given.
    /// </summary>
    public string RunId { get; init; } = "";
    public string Text { get; init; } = "";
    public long? StartedAtMs { get; init; }
    public IReadOnlyList<AgentEventInfo> Events { get; init; } = Array.Empty<AgentEventInfo>();
}
