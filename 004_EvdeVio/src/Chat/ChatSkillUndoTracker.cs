using System.Threading;
using SelvaVia.Shared;
#if WINDOWS_ONLY
namespace EvdeVio.Chat;
#else
namespace SelvaVia.Connection;
#endif

/// <summary>
/// Keeps Chat's per-message skill undo state outside the virtualized WinUI item
/// views. More than one visible row may share a runId, such as a restored
/// transcript after a tray restart, so identity is the server run plus agent.
/// </summary>
public sealed class ChatSkillUndoTracker
{
    private readonly Func<bool> _canUndo;
    private readonly Func<ChatSkillChangeNotice, CancellationToken, Task<ChatSkillUndoOutcome>> _undo;
    private readonly object _gate = new();
    private readonly Dictionary<(string Agent, string Run), Entry> _entries = new();

    public ChatSkillUndoTracker(
        Func<bool> canUndo,
        Func<ChatSkillChangeNotice, CancellationToken, Task<ChatSkillUndoOutcome>> undo)
    {
        _canUndo = canUndo ?? throw new ArgumentNullException(nameof(canUndo));
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
    }

    public bool CanUndo => _canUndo();

    public ChatSkillUndoStatus StatusOf(ChatSkillChangeNotice notice)
    {
        lock (_gate) return _entries.TryGetValue(Key(notice), out var entry) ? entry.Status : ChatSkillUndoStatus.Offered;
    }

    public Task<ChatSkillUndoStatus>? PendingTask(ChatSkillChangeNotice notice)
    {
        lock (_gate) return _entries.TryGetValue(Key(notice), out var e) && e.Status == ChatSkillUndoStatus.Pending ? e.Task : null;
    }

    public Task<ChatSkillUndoStatus> UndoAsync(ChatSkillChangeNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        var key = Key(notice);
        TaskCompletionSource<ChatSkillUndoStatus> completion;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing) &&
                existing.Status is ChatSkillUndoStatus.Pending or ChatSkillUndoStatus.Updated)
                return existing.Task;
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _entries[key] = new(ChatSkillUndoStatus.Pending, completion.Task);
        }
        _ = RunAsync(notice, key, completion);
        return completion.Task;
    }

    private async Task RunAsync(ChatSkillChangeNotice notice, (string Agent, string Run) key, TaskCompletionSource<ChatSkillUndoStatus> completion)
    {
        ChatSkillUndoStatus status;
        try
        {
            status = await _undo(notice, CancellationToken.None).ConfigureAwait(false) == ChatSkillUndoOutcome.Updated
                ? ChatSkillUndoStatus.Updated
                : ChatSkillUndoStatus.Conflict;
        }
        catch (Exception) { status = ChatSkillUndoStatus.Failed; }
        lock (_gate) _entries[key] = new(status, completion.Task);
        completion.TrySetResult(status);
    }

    private static (string Agent, string Run) Key(ChatSkillChangeNotice notice) =>
        (notice.AgentId, notice.RunId);

    private sealed record Entry(ChatSkillUndoStatus Status, Task<ChatSkillUndoStatus> Task);
}

public enum ChatSkillUndoStatus { Offered, Pending, Updated, Conflict, Failed, Idle = Offered, Undone = Updated }
