/*
 * Asks the connected gateway for a session's checkpoints, shows them in a modal list, and sends a
 * restore request for the entry the user confirms. The gateway client is read once at the start
 * and reused for both requests. Failures of the types InvalidOperationException and
 * TimeoutException are reported through the caller's notify callback rather than thrown. isAlive
 * is checked after each await that comes before UI work, so a caller that has gone away gets
 * neither the dialog nor the restore.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;

namespace EvdeVio.Dialogs;

/// <summary>
/// Lists a session's compaction checkpoints (sessions.checkpoints.list) in a dialog and restores the
/// chosen one (sessions.checkpoints.restore) on the App's current client.
/// </summary>
internal static class SessionCheckpointDialogCoordinator
{
    /// <summary>
    /// Used for both the list and the restore request.
    /// </summary>
    private const int TimeoutMs = 15_000;

    private static string T(string key) => LocalizationHelper.GetString("SessionsHub_" + key);

    public static async Task ShowAsync(XamlRoot? root, string sessionKey, Func<bool> isAlive,
        Func<string, string, InfoBarSeverity, Task> notify, string title, bool isMain)
    {
        // Returns without notifying when there is no XamlRoot or no connected client, so the
        // caller sees no message at all in that case.
        if (root is null || ((App)Application.Current).GatewayClient is not { IsConnectedToGateway: true } client) return;
        IReadOnlyList<SessionCompactionCheckpoint> checkpoints;
        try
        {
            var payload = await client.SendWizardRequestAsync("sessions.checkpoints.list",
                new Dictionary<string, object?> { ["key"] = sessionKey }, TimeoutMs);
            // A missing or non-array "checkpoints" gives an empty list, which takes the
            // CheckpointsEmpty path below. An item without "id" gets "", and one whose createdAt
            // is not an integer gets a null CreatedAt.
            checkpoints = payload.TryGetProperty("checkpoints", out var items) && items.ValueKind == JsonValueKind.Array
                ? items.EnumerateArray().Select(item => new SessionCompactionCheckpoint
                {
                    Id = item.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    CreatedAt = item.TryGetProperty("createdAt", out var at) && at.TryGetInt64(out var ms)
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
                }).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            await notify(T("ActionFailed"), ex.Message, InfoBarSeverity.Error);
            return;
        }
        if (!isAlive()) return;
        if (checkpoints.Count == 0)
        {
            await notify(string.Empty, T("CheckpointsEmpty"), InfoBarSeverity.Informational);
            return;
        }
        // A null result leaves SelectedIndex at -1, so nothing is preselected and the user must
        // pick an entry.
        var latest = SessionCheckpointSelection.ResolveUnambiguousLatest(checkpoints);
        var list = new ListView
        {
            ItemsSource = checkpoints.Select(checkpoint => checkpoint.CreatedAt?.ToLocalTime().ToString("g") ?? checkpoint.Id).ToList(),
            SelectedIndex = latest is null ? -1 : checkpoints.ToList().IndexOf(latest),
            SelectionMode = ListViewSelectionMode.Single,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = $"{T("Checkpoints")} · {title}",
            Content = list,
            PrimaryButtonText = T("CheckpointRestore"),
            CloseButtonText = LocalizationHelper.GetString("SessionActionPrompt_CancelLabel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // DefaultButton is Close, so pressing Enter cancels. Restore with nothing selected also
        // does nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedIndex < 0 || !isAlive()) return;
        var chosen = checkpoints[list.SelectedIndex];
        try
        {
            await client.SendWizardRequestAsync("sessions.checkpoints.restore",
                new Dictionary<string, object?> { ["key"] = sessionKey, ["checkpointId"] = chosen.Id }, TimeoutMs);
            // The success message is sent only when the restore request returns without throwing.
            await notify(string.Empty, T("CheckpointRestored"), InfoBarSeverity.Success);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            await notify(T("ActionFailed"), ex.Message, InfoBarSeverity.Error);
        }
    }
}
