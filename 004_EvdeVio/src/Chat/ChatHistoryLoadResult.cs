/*
 * Holds a required commit token and publish flag, plus optional notification, run, lease, session
 * and terminal-run details, each null when not supplied.
 */
using Reactor = Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Wrappers;
using Microsoft.Win32;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.Graphics;
using Windows.Storage.Pickers;
using EvdeVio.Helpers;
using EvdeVio.Services;
using WinRT.Interop;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Value equality covers all eight properties, and a null TerminalHistoryRevision stays distinct
/// from revision zero.
/// </summary>
internal sealed record ChatHistoryLoadResult(
    ChatHistoryCommitToken Token,
    bool PublishSnapshot,
    ChatProviderNotification Notification = null,
    SelvaVia.Shared.ChatInFlightRunInfo InFlightRun = null,
    ChatHistoryRunLease RunLease = null,
    string SessionId = null,
    SelvaVia.Shared.ChatHistoryTerminalRun TerminalRun = null,
    long? TerminalHistoryRevision = null);
