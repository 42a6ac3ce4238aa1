using System.Collections.Generic;
using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// Immutable, self-contained snapshot of all chat data that a UI window
/// needs to render.
/// </summary>
public record ChatDataSnapshot(
    ChatThread[] Threads,
    IReadOnlyDictionary<string, ChatTimelineState> Timelines,
    string DefaultThreadId,
    string ConnectionStatus,
    string[] AvailableModels,
    ChatComposeTarget ComposeTarget,
    IReadOnlyList<ChatModelChoice>? ModelChoices = null,
    IReadOnlyList<GatewayCommand>? AvailableCommands = null,
    bool CommandsSupported = true,
    IReadOnlyDictionary<string, long>? TimelineGenerations = null,
    IReadOnlyDictionary<string, long>? HistoryRevisions = null,
    IReadOnlyDictionary<string, IReadOnlyList<ChatQueuedMessage>>? QueuedMessagesByThread = null,
    IReadOnlySet<string>? CurrentHistoryThreads = null,
    IReadOnlySet<string>? FailedHistoryThreads = null,
    IReadOnlySet<string>? OlderHistoryThreads = null,
    IReadOnlyList<ThinkingLevelOption>? ThinkingLevels = null,
    bool ThinkingLevelFree = false,
    IReadOnlyDictionary<string, int>? UnreadCounts = null,
    IReadOnlyDictionary<string, long>? CounterWriteIds = null,
    IReadOnlySet<string>? HistoryLoaded = null
);
