using Microsoft.UI.Xaml.Media;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// What the timeline's rows, cards and notices read about the conversation they show: its session
/// and generation, the shared tool-row expansion state, the live run, the queued messages and the
/// loader of full tool output.
/// </summary>
public sealed record ChatTimelinePresentationContext(
    string? SessionId,
    IReadOnlyList<ChatTimelineItem> Entries,
    bool ShowThinkingIndicator,
    long TimelineGeneration = 0,
    long HistoryRevision = 0,
    int ToolCallsCollapseVersion = 0,
    ChatToolActivityExpansionState? ToolExpansionState = null,
    string? ActiveToolActivityKey = null,
    ChatRunProgressPresentation? RunProgress = null,
    ChatThread? Session = null,
    IReadOnlyList<ChatThread>? ChildThreads = null,
    IReadOnlyDictionary<string, ChatEntryMetadata>? EntryMetadata = null,
    ChatSkillUndoTracker? SkillUndo = null,
    IReadOnlyList<ChatQueuedMessage>? QueuedMessages = null,
    Action<string>? OnCancelQueuedMessage = null,
    string UserDisplayName = "",
    ImageSource? UserProfilePicture = null,
    string UserSenderLabel = "",
    string AssistantSenderLabel = "",
    Func<ChatToolDetailsProfileState>? ReadToolDetailsProfileState = null,
    ChatToolDetailsProfileState ToolDetailsProfileState = default,
    long? ToolOutputConnectionEpoch = null,
    Func<ChatToolOutputRequest, CancellationToken, Task<ChatToolOutputResult>>? LoadToolOutputAsync = null);
