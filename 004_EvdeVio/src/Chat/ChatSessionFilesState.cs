/*
 * Holds the file list for the chat view's current session and fetches it through a caller-supplied
 * loader. Bind records the session identity; when any part of it changes, the state resets and a
 * fresh load starts, unless that same connection and loader already reported the listing as
 * unsupported. Only one load runs at a time, and requests that arrive meanwhile collapse into a
 * single follow-up load. Version increases on every visible change, and Changed fires for each
 * change except those made during Bind.
 */
using System.Linq;

namespace EvdeVio.Chat;

/// <summary>
/// Tray-local adapter for the existing workspace files presentation. It shares
/// the pure DTO/projection model, while its cache/request identity stays private
/// to one chat view.
/// </summary>
internal sealed class ChatSessionFilesState
{
    private static readonly EvdeVio.Pages.WorkspaceFilesModel.WorkspaceListState Empty = new();
    private static readonly EvdeVio.Pages.WorkspaceFilesModel.WorkspaceListState UnsupportedList = new() { Supported = false };
    private Func<string, Task<SelvaVia.Shared.SessionFileList>>? _load;
    private string? _session;
    private long _connectionGeneration;
    private long _timelineGeneration;
    private long _historyRevision;
    private bool _turnActive;
    private long _request;
    private bool _reloadAfterCurrent;
    private bool _refreshAfterCurrent;
    private bool _binding;
    /// <summary>
    /// Connection generation and loader that last reported the listing as unsupported, so binding
    /// the same pair again skips the request.
    /// </summary>
    private (long Connection, Func<string, Task<SelvaVia.Shared.SessionFileList>> Load)? _unsupported;

    internal event Action? Changed;

    internal ChatSessionFilesStatus Status { get; private set; } = ChatSessionFilesStatus.Idle;
    internal EvdeVio.Pages.WorkspaceFilesModel.WorkspaceListState Files { get; private set; } = Empty;
    internal long Version { get; private set; }
    internal IReadOnlyList<EvdeVio.Pages.WorkspaceFilesModel.WorkspaceFileEntry> Rows =>
        Files.Entries.Where(entry => entry.IsSessionFile && !entry.IsDirectory).ToArray();
    internal int FileCount => Files.Entries.Count(entry => entry.IsSessionFile && !entry.IsDirectory);

    internal void Bind(string? session, long connectionGeneration, long timelineGeneration,
        long historyRevision, bool turnActive, Func<string, Task<SelvaVia.Shared.SessionFileList>>? load)
    {
        // A change in any of these counts as a new session.
        var sessionChanged = _session != session
            || _connectionGeneration != connectionGeneration
            || _timelineGeneration != timelineGeneration
            || _historyRevision != historyRevision
            || !Equals(_load, load);
        // A turn going from active to inactive reloads the files even when the session is
        // unchanged.
        var completedActiveTurn = _turnActive && !turnActive;
        _session = session; _connectionGeneration = connectionGeneration; _timelineGeneration = timelineGeneration;
        _historyRevision = historyRevision; _turnActive = turnActive; _load = load;
        var unsupported = load is not null && _unsupported is { } cached
            && cached.Connection == connectionGeneration && Equals(cached.Load, load);
        if (sessionChanged)
        {
            // Incrementing _request makes any in-flight load discard its result at the request
            // checks below.
            _request++; _reloadAfterCurrent = false; _refreshAfterCurrent = false;
            Status = unsupported && session is not null ? ChatSessionFilesStatus.Unsupported : ChatSessionFilesStatus.Idle;
            Files = Status == ChatSessionFilesStatus.Unsupported ? UnsupportedList : Empty;
            Version++;
        }
        if ((sessionChanged || completedActiveTurn) && !unsupported)
        {
            // Suppresses Changed while Bind runs; this covers a loader that completes
            // synchronously, whose final Notify then only bumps Version.
            _binding = true;
            try { _ = LoadAsync(false); }
            finally { _binding = false; }
        }
    }

    internal void Refresh() => _ = LoadAsync(true);

    private void Notify()
    {
        Version++;
        if (!_binding) Changed?.Invoke();
    }

    private async Task LoadAsync(bool notify)
    {
        var session = _session;
        if (session is null || _load is not { } load) return;
        if (Status == ChatSessionFilesStatus.Loading)
        {
            // Records a single follow-up. OR-ing notify means a Refresh that arrives during a
            // Bind-started load upgrades the follow-up.
            _reloadAfterCurrent = true; _refreshAfterCurrent |= notify; return;
        }
        var request = ++_request; var connection = _connectionGeneration;
        Status = ChatSessionFilesStatus.Loading; if (notify) Notify(); else Version++;
        try
        {
            var list = await load(session);
            // A newer Bind or load has taken over, so this result is dropped without notifying.
            if (request != _request) return;
            Files = EvdeVio.Pages.WorkspaceFilesModel.FromSessionFileList(list);
            Status = Files.Supported ? ChatSessionFilesStatus.Loaded : ChatSessionFilesStatus.Unsupported;
            _unsupported = Files.Supported ? null : (connection, load);
        }
        catch (Exception ex)
        {
            if (request != _request) return;
            EvdeVio.Services.Logger.Warn($"[ChatFiles] sessions.files.list failed ({ex.GetType().Name}).");
            Status = ChatSessionFilesStatus.Failed;
        }
        Notify();
        // For example, a Bind that arrives while a load is running and whose load returns
        // unsupported gets no follow-up, but a pending Refresh still reloads.
        var reload = _reloadAfterCurrent && (_refreshAfterCurrent || Status != ChatSessionFilesStatus.Unsupported);
        _reloadAfterCurrent = false; _refreshAfterCurrent = false;
        if (reload)
        {
            await LoadAsync(true);
        }
    }
}
