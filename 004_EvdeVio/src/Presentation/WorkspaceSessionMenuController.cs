using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using EvdeVio.Helpers;

namespace EvdeVio.Presentation;

/// <summary>
/// Runs the shared session menu's actions against the current client. Every mutation is bound to
/// the connection it started on; the owner supplies the rows, the fork flow and the notices.
/// </summary>
internal sealed class WorkspaceSessionMenuController(
    Func<IOperatorGatewayClient?> client,
    Func<string, SessionInfo?> findRow,
    Func<IReadOnlyList<SessionInfo>> trackedSessions,
    Func<XamlRoot?> xamlRoot,
    Func<nint> windowHandle,
    Func<SessionCreateRequest, Task> fork,
    Action<string> closeDetails,
    Action<string, InfoBarSeverity> notify,
    Action<string, Exception> fail,
    Func<bool> canMutateRows,
    Action notifyRowsUnavailable)
{
    private static string Text(string key) => LocalizationHelper.GetString(key);

    public async Task ExecuteAsync(WorkspaceSessionMenuAction action, WorkspaceSession session, SessionInfo? row = null)
    {
        row ??= findRow(session.Key);
        switch (action)
        {
            case WorkspaceSessionMenuAction.CopyKey:
                Copy(session.Key);
                return;
            case WorkspaceSessionMenuAction.CopySessionId:
                if (row?.SessionId is { Length: > 0 } sessionId) Copy(sessionId);
                return;
            case WorkspaceSessionMenuAction.CopyMarkdown:
                Copy($"**{session.Title}** `{session.Key}`");
                return;
            case WorkspaceSessionMenuAction.Fork:
                await fork(new SessionCreateRequest
                {
                    Key = $"agent:{session.AgentId}:fork-{Guid.NewGuid().ToString("N")[..8]}",
                    AgentId = session.AgentId,
                    ParentSessionKey = session.Key,
                    Fork = true,
                    ForkFrom = row?.SessionId,
                });
                return;
        }
        if (!canMutateRows())
        {
            notifyRowsUnavailable();
            return;
        }
        if (client() is not { IsConnectedToGateway: true } current)
        {
            notify(Text("ConnectionRequired"), InfoBarSeverity.Error);
            return;
        }
        var operation = new WorkspaceSessionOperation(current, client);
        try
        {
            switch (action)
            {
                case WorkspaceSessionMenuAction.TogglePin:
                    await operation.PatchAsync(session.Key, new SessionPatch { Pinned = !session.IsPinned });
                    break;
                case WorkspaceSessionMenuAction.ToggleUnread:
                    await operation.PatchAsync(session.Key, new SessionPatch { Unread = !session.IsUnread });
                    break;
                case WorkspaceSessionMenuAction.Rename:
                    if (await PromptNameAsync(row?.Label ?? session.Title) is { } name)
                        await operation.PatchAsync(session.Key, WorkspaceSessionMenu.RenamePatch(name));
                    break;
                case WorkspaceSessionMenuAction.Compact:
                    var result = await operation.CompactAsync(session.Key);
                    notify(result.Compacted ? Text("SessionMenu_Compacted") : result.Reason ?? Text("SessionMenu_CompactSkipped"),
                        result.Compacted ? InfoBarSeverity.Success : InfoBarSeverity.Informational);
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or NotSupportedException)
        {
            fail(Text("SessionsHub_ActionFailed"), ex);
        }
    }

    private void Copy(string text)
    {
        if (ClipboardHelper.TryCopyText(text)) notify(Text("SessionMenu_Copied"), InfoBarSeverity.Success);
    }

    private async Task<string?> PromptNameAsync(string current)
    {
        if (xamlRoot() is not { } root) return null;
        var box = new TextBox { Text = current, Header = Text("SessionsHub_Label") };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = Text("SessionMenu_Rename"),
            Content = box,
            PrimaryButtonText = Text("SessionMenu_Rename"),
            CloseButtonText = Text("SessionActionPrompt_CancelLabel"),
            DefaultButton = ContentDialogButton.Primary,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }
}
