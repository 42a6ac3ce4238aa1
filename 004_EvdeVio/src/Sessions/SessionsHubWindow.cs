/*
 * Defines what the sessions hub needs from its host: UI root, window handle, gateway client,
 * tracked sessions and agents list. Also declares the hub's dialog kinds, load states and tabs.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.UI.Xaml;
using SelvaVia.Shared;

namespace EvdeVio.Sessions;

internal interface ISessionsHubHost
{
    XamlRoot XamlRoot { get; }
    nint WindowHandle { get; }
    IOperatorGatewayClient Client { get; }
    IReadOnlyList<SessionInfo> TrackedSessions { get; }
    string GatewayName { get; }
    JsonElement? AgentsList { get; }
    ElementTheme ActualTheme { get; }
    /// <summary>
    /// This is the only writable member, so the hub can change this host setting as well as read
    /// it.
    /// </summary>
    bool ShowCompletedSessions { get; set; }
    void SessionDeleted(string sessionKey);
    void OpenChat(string sessionKey);
    void OpenSessionDashboard(string sessionKey);
    void OpenConnection();
    void OpenDashboard();
}

internal enum SessionsHubDialogKind
{
    Confirm = 0,
    Prompt = 1,
    NewWorktree = 2,
}

internal enum SessionsHubLoad
{
    Idle = 0,
    Loading = 1,
    Loaded = 2,
    Failed = 3,
    Unsupported = 4,
}

internal enum SessionsHubTab
{
    Sessions = 0,
    Worktrees = 1,
}
