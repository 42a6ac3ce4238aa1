/*
 * Lists the sandbox's custom folders from the settings in an observable collection bound to
 * FolderList. Add and Remove each build a permission for one path and pass it to
 * MxcFolderPermissions.Edit, with an access level or with null. On success the settings are saved,
 * a policy sync is requested, and the list and status are reloaded from the settings.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Mxc;

namespace EvdeVio.Pages;

/// <summary>
/// The node sandbox: the folders the node's file commands may reach, added and removed through
/// MxcFolderPermissions.Edit and saved in the settings, after which the gateway's file-access
/// policy is synced again.
/// </summary>
public sealed partial class SandboxPage : Page
{
    private static App CurrentApp => (App)Application.Current;

    public SandboxPage()
    {
        this.InitializeComponent();
        FolderList.ItemsSource = CustomFolders;
    }

    public ObservableCollection<CustomFolderRow> CustomFolders { get; } = [];

    public void Initialize()
    {
        CustomFolders.Clear();
        // A null folder list shows as empty.
        foreach (var folder in CurrentApp.Settings.Sandbox.SandboxCustomFolders ?? [])
            CustomFolders.Add(new CustomFolderRow(folder.Path, folder.Access));
        StatusText.Text = $"Sandbox: {CurrentApp.NodeService?.State} · gateway file access: {CurrentApp.FileAccessPolicySync?.Status}";
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewFolderPath.Text)) return;
        // The path is trimmed. The access combo box items are strings that Enum.Parse expects to
        // name a SandboxFolderAccess member.
        Edit(NewFolderPath.Text.Trim(), Enum.Parse<SandboxFolderAccess>((string)NewFolderAccess.SelectedItem));
        NewFolderPath.Text = "";
    }

    /// <summary>
    /// The remove button carries its folder's path in Tag and passes no access level.
    /// </summary>
    private void OnRemoveClick(object sender, RoutedEventArgs e) => Edit((string)((Button)sender).Tag, null);

    private void Edit(string path, SandboxFolderAccess? access)
    {
        var settings = CurrentApp.Settings;
        try
        {
            // Only the path varies between calls. Every other field of the permission is the same
            // fixed set of values.
            settings.Sandbox = MxcFolderPermissions.Edit(settings.Sandbox,
                new MxcFolderPermission(path, null, [], false, true, true, false, false, null), access);
            settings.Save();
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // If Edit or Save fails with one of these two types, the message is shown and the sync
            // and reload are skipped.
            StatusText.Text = ex.Message;
            return;
        }
        // The sync is requested without being awaited.
        _ = CurrentApp.FileAccessPolicySync?.RequestSync();
        // Rebuilds the list from what the settings now hold rather than from the typed input.
        Initialize();
    }

    public sealed record CustomFolderRow(string Path, SandboxFolderAccess Access);
}
