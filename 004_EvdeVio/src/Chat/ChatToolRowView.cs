using System;
using System.Diagnostics.CodeAnalysis;

namespace EvdeVio.Chat;

// Every field is optional so the factory omits, never defaults: an absent
// Verb means omitted.
internal sealed record ChatToolRowView(
    string? Title = null,
    string? Command = null,
    ChatToolRowVerb? Verb = null,
    string? Target = null,
    string? TargetDetail = null,
    int FileCount = 0,
    ChatSpawnedSubagent? Subagent = null)
{
    // Subagent-only rows are non-empty.
    public bool IsEmpty => Title is null && Command is null && Verb is null && Subagent is null;
}

// Launch details of a spawned subagent shown on its row.
internal sealed record ChatSpawnedSubagent(
    string Label,
    ChatSubagentStatus? Status = null,
    TimeSpan? Elapsed = null,
    string? ChildSessionKey = null);
