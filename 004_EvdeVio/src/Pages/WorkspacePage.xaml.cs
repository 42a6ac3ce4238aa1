/*
 * Lists an agent's workspace files. Initialize sets the title and starts a load for AgentId, which
 * calls agents.files.list and parses the payload through SessionFileList into a
 * WorkspaceFilesModel. It then adds one grid row per entry, with the relative path, the formatted
 * size and a button that copies the entry's path. Errors and the empty case appear in StatusText.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using EvdeVio.Helpers;

namespace EvdeVio.Pages;

/// <summary>The files of an agent's workspace (agents.files.list), each with its folder, size and a copy of its path.</summary>
public sealed partial class WorkspacePage : Page
{
    private const int TimeoutMs = 15_000;
    private static App CurrentApp => (App)Application.Current;

    public WorkspacePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The agent whose files Initialize loads, "main" unless set beforehand.
    /// </summary>
    internal string AgentId { get; set; } = "main";

    internal void Initialize()
    {
        TitleText.Text = LocalizationHelper.Format("WorkspacePage_Title", AgentId);
        _ = LoadAsync(AgentId);
    }

    private async Task LoadAsync(string agentId)
    {
        // The old rows are cleared before the connection check, so a disconnected page never keeps
        // another load's list.
        FilesList.Items.Clear();
        if (CurrentApp.GatewayClient is not { } client)
        {
            // Uses the same not-connected text as the configuration page.
            StatusText.Text = LocalizationHelper.GetString("Config_NotConnected");
            return;
        }
        try
        {
            var payload = await client.SendWizardRequestAsync("agents.files.list", new Dictionary<string, object?> { ["agentId"] = agentId }, TimeoutMs);
            // If AgentId changed while the request was pending, this response is dropped so that
            // it cannot overwrite the newer agent's list.
            if (agentId != AgentId) return;
            var files = WorkspaceFilesModel.FromSessionFileList(SessionFileList.Parse(payload));
            StatusText.Text = files.Entries.Count == 0 ? LocalizationHelper.GetString("WorkspacePage_Empty") : string.Empty;
            foreach (var entry in files.Entries)
                FilesList.Items.Add(Row(entry));
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Three columns: the path takes the remaining width, and the size and the copy button size to
    /// their content.
    /// </summary>
    private static Grid Row(WorkspaceFilesModel.WorkspaceFileEntry entry)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = entry.RelativePath, TextTrimming = TextTrimming.CharacterEllipsis });
        var size = new TextBlock { Text = WorkspaceFilesModel.FormatSize(entry.Size) };
        Grid.SetColumn(size, 1);
        row.Children.Add(size);
        var copy = new Button { Content = LocalizationHelper.GetString("WorkspacePage_CopyPath") };
        // Copies RequestPath, not the RelativePath shown in the row. A copy failure is only
        // logged.
        copy.Click += (_, _) => ClipboardHelper.TryCopyText(entry.RequestPath);
        Grid.SetColumn(copy, 2);
        row.Children.Add(copy);
        return row;
    }
}
