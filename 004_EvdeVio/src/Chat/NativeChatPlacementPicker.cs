/*
 * A popup picker lets the user choose where a chat runs. In environment mode it lists devices. In
 * workspace mode it lists projects, and it can switch into a folder-browsing mode that shows one
 * gateway directory at a time. Update receives the controller's current state and compares it with
 * the previous one; when the catalog, directory or browsing flag changed, it rebuilds the rows
 * through Filter, otherwise it only refreshes selection and status. Clicks, Enter and the buttons
 * call back into the controller. Final choices also invoke the close delegate, while navigation
 * waits for the next Update. Handlers do nothing until Update has supplied props.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal sealed class NativeChatPlacementPicker : Control, IDisposable
{
    /// <summary>
    /// Filled once in the constructor and shown through the template's PickerRoot presenter, so the
    /// order children are added is the on-screen order.
    /// </summary>
    internal StackPanel Layout { get; } = new() { Spacing = 8 };
    private readonly TextBlock _heading = new();
    private readonly AutoSuggestBox _search = new()
    {
        QueryIcon = new SymbolIcon(Symbol.Find),
    };
    private readonly ListView _list = new()
    {
        SelectionMode = ListViewSelectionMode.Single,
        IsItemClickEnabled = true,
        MaxHeight = 280,
    };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly Button _retry = new();
    private readonly Button _browse = new();
    private readonly Button _up = new();
    private readonly Button _useFolder = new();
    private readonly Button _back = new();
    private readonly Button _repository = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// Holds the last values passed to Update; _state is kept so the next Update can tell what
    /// changed.
    /// </summary>
    private ChatPlacementPickerProps? _props;
    private ChatPlacementState? _state;
    /// <summary>
    /// The current filtered rows; it is also the list's ItemsSource, so selection and focus lookups
    /// search this array.
    /// </summary>
    private ChatPlacementPickerRow[] _rows = Array.Empty<ChatPlacementPickerRow>();
    private Action? _close;
    /// <summary>
    /// Set while code writes the search text, so the text callback does not run Filter a second
    /// time.
    /// </summary>
    private bool _updatingSearch;
    /// <summary>
    /// Token needed to remove the text-changed callback in Dispose.
    /// </summary>
    private readonly long _textToken;

    public NativeChatPlacementPicker()
    {
        var resources = Application.Current.Resources;
        Template = (ControlTemplate)resources["ChatModelPickerControlTemplate"];
        _list.ItemTemplate = (DataTemplate)resources["ChatPlacementItemTemplate"];
        _heading.Style = _status.Style = (Style)resources["CaptionTextBlockStyle"];
        AutomationProperties.SetHeadingLevel(_heading, AutomationHeadingLevel.Level2);
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        SetButton(_retry, "Chat_Placement_Retry", "Retry", "ChatPlacementRetry");
        SetButton(_browse, "Chat_Placement_Browse", "Browse folders", "ChatWorkspaceBrowse");
        SetButton(_up, "Chat_Placement_Up", "Up", "ChatWorkspaceUp");
        SetButton(_useFolder, "Chat_Placement_UseFolder", "Use this folder", "ChatWorkspaceUseFolder");
        SetButton(_back, "Chat_Placement_Back", "Back to projects", "ChatWorkspaceBack");
        SetButton(_repository, "Chat_Placement_Clone", "Clone repository on send", "ChatWorkspaceClone");

        // The callback fires for typing and for programmatic text changes alike, which is why the
        // flag is checked here.
        _textToken = _search.RegisterPropertyChangedCallback(AutoSuggestBox.TextProperty, (_, _) =>
        {
            if (!_updatingSearch)
                Filter();
        });
        _search.QuerySubmitted += OnQuerySubmitted;
        _search.PreviewKeyDown += OnSearchKeyDown;
        _list.ItemClick += OnItemClick;
        _list.ContainerContentChanging += OnContainerContentChanging;
        _retry.Click += OnRetry;
        _browse.Click += OnBrowse;
        _up.Click += OnUp;
        _useFolder.Click += OnUseFolder;
        _back.Click += OnBack;
        _repository.Click += OnRepository;

        // The visual order is heading, search, up, list, status, repository, browse, use-folder,
        // back, then retry.
        Layout.Children.Add(_heading);
        Layout.Children.Add(_search);
        Layout.Children.Add(_up);
        Layout.Children.Add(_list);
        Layout.Children.Add(_status);
        Layout.Children.Add(_repository);
        Layout.Children.Add(_browse);
        Layout.Children.Add(_useFolder);
        Layout.Children.Add(_back);
        Layout.Children.Add(_retry);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((ContentPresenter)GetTemplateChild("PickerRoot")).Content = Layout;
    }

    internal void Update(ChatPlacementPickerProps props, Action close)
    {
        var previous = _state;
        // The first call always rebuilds because _props is still null. Later calls rebuild only
        // when the catalog, directory or browsing flag compares unequal with !=.
        var rebuild = _props == null ||
            previous?.Catalog != props.Controller.State.Catalog ||
            previous?.Directory != props.Controller.State.Directory ||
            previous?.Browsing != props.Controller.State.Browsing;
        // On the first call previous is null, so any non-null selection counts as changed.
        var selectionChanged = previous?.Selection != props.Controller.State.Selection;
        var browsingChanged = previous?.Browsing != props.Controller.State.Browsing;
        _props = props;
        _close = close;
        _state = props.Controller.State;

        // Clamped to 200..360: an available width of 300 gives 244, 200 gives 144 raised to 200,
        // and 500 gives 444 capped at 360.
        Width = Math.Min(360, Math.Max(200, props.AvailableWidth - 56));
        // Folder browsing only applies to the workspace picker; an environment picker ignores the
        // Browsing flag for layout.
        var browsingFolder = !props.EnvironmentPicker && _state.Browsing;
        _heading.Text = props.EnvironmentPicker
            ? ChatMarkdownPresentation.Localized("Chat_Placement_Devices", "Your devices")
            : browsingFolder
                ? ChatMarkdownPresentation.Localized("Chat_Placement_Folders", "Gateway folders")
                : ChatMarkdownPresentation.Localized("Chat_Placement_Projects", "Projects");
        _search.PlaceholderText = props.EnvironmentPicker
            ? ChatMarkdownPresentation.Localized("Chat_Placement_SearchDevices", "Search environments")
            : browsingFolder
                ? ChatMarkdownPresentation.Localized("Chat_Placement_Path", "Enter a folder path")
                : ChatMarkdownPresentation.Localized("Chat_Placement_SearchProjects", "Search projects or paste a Git URL");
        AutomationProperties.SetAutomationId(_search, props.EnvironmentPicker ? "ChatEnvironmentSearch" : "ChatWorkspaceSearch");
        AutomationProperties.SetName(_search, _search.PlaceholderText);
        AutomationProperties.SetAutomationId(_list, props.EnvironmentPicker ? "ChatEnvironmentList" : "ChatWorkspaceList");
        AutomationProperties.SetName(_list, _heading.Text);
        // Typing and picking are blocked while either the catalog or a directory is loading, or
        // while the controller forbids edits.
        _list.IsEnabled = _search.IsEnabled = props.Controller.CanEdit && !_state.Loading && !_state.BrowsingLoading;

        // The search box doubles as the path field in browse mode. It is reset when the mode
        // flips, and it is set to the new path whenever a freshly loaded directory arrives.
        // Outside browse mode it is cleared. A mode flip also sets rebuild, so Filter still runs
        // once below.
        if (browsingChanged || (browsingFolder && rebuild && !_state.BrowsingLoading && _state.Directory != null))
        {
            // Suppresses the callback's Filter; the rebuild branch below filters once with the
            // final text.
            _updatingSearch = true;
            _search.Text = browsingFolder ? _state.Directory?.Path ?? "" : "";
            _updatingSearch = false;
        }

        _browse.Visibility = props.EnvironmentPicker || browsingFolder
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The up, use-folder and back buttons belong only to browse mode; browse-folders is their
        // counterpart outside it.
        _useFolder.Visibility = _back.Visibility = _up.Visibility = browsingFolder
            ? Visibility.Visible
            : Visibility.Collapsed;
        _up.IsEnabled = props.Controller.CanEdit && !_state.BrowsingLoading && _state.Directory?.Parent != null;
        _useFolder.IsEnabled = browsingFolder && props.Controller.CanEdit &&
            !_state.BrowsingLoading && _state.Directory != null;
        _browse.IsEnabled = props.Controller.CanEdit && _state.Catalog != null;
        _repository.IsEnabled = props.Controller.CanEdit && !_state.Loading;
        _back.IsEnabled = props.Controller.CanEdit;
        // Retry shows for any error, even when it is disabled during loading.
        _retry.Visibility = _state.Error.HasValue ? Visibility.Visible : Visibility.Collapsed;
        _retry.IsEnabled = props.Controller.CanEdit && !_state.Loading && !_state.BrowsingLoading;

        // A rebuild reruns Filter, which already restores selection and status. Otherwise only
        // those two are refreshed, and the selection only if it moved.
        if (rebuild)
            Filter();
        else
        {
            if (selectionChanged)
                RestoreSelection();
            UpdateStatus();
        }
    }

    private void Filter()
    {
        if (_props == null || _state == null)
            return;
        // An empty query matches every row, because Contains("") is true.
        var query = _search.Text.Trim();
        if (_props.EnvironmentPicker)
        {
            // Matches against "Label Id", so the query "laptop dev" matches a device labelled
            // "Laptop" with id "dev-1". Selectable devices sort first (false orders before true),
            // then by label in the current culture, then by id as an ordinal tie-break.
            _rows = (_state.Catalog?.Environments ?? Array.Empty<ChatEnvironment>())
                .Where(environment =>
                    (environment.Label + " " + environment.Id).Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(environment => !environment.IsSelectable)
                .ThenBy(environment => environment.Label, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(environment => environment.Id, StringComparer.Ordinal)
                .Select(environment => new ChatPlacementPickerRow(
                    environment.Id,
                    environment.Label,
                    DescribeEnvironment(environment),
                    environment.IsSelectable,
                    null,
                    "\uE839"))
                .ToArray();
        }
        else if (_state.Browsing)
        {
            // Folders are not filtered by the query, because in this mode the search text holds
            // the directory path. Every folder row is enabled.
            _rows = (_state.Directory?.Folders ?? Array.Empty<ChatWorkspace>())
                .Select(folder => new ChatPlacementPickerRow(
                    folder.Id,
                    folder.Label,
                    folder.Path ?? "",
                    true,
                    folder,
                    "\uE8DA"))
                .ToArray();
        }
        else
        {
            // The catalog's default workspace is always listed first, ahead of the other
            // workspaces; a null catalog yields no rows.
            var catalog = _state.Catalog;
            var workspaces = catalog is null
                ? Array.Empty<ChatWorkspace>()
                : new[] { catalog.DefaultWorkspace }.Concat(catalog.Workspaces);
            // Matches against the display label plus the path; a null path concatenates as empty.
            _rows = workspaces
                .Where(workspace =>
                    (WorkspaceLabel(workspace) + " " + workspace.Path).Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(workspace => new ChatPlacementPickerRow(
                    workspace.Id,
                    WorkspaceLabel(workspace),
                    workspace.Path ?? "",
                    true,
                    workspace,
                    "\uE8DA"))
                .ToArray();
        }
        // A new array replaces the items, so the previous selection is lost and restored below.
        _list.ItemsSource = _rows;

        // Offered only in project mode, when the trimmed query parses as a Git URL; the tooltip
        // shows the URL that would be cloned.
        _repository.Visibility = !_props.EnvironmentPicker && !_state.Browsing &&
            ChatPlacementController.IsGitUrl(query)
                ? Visibility.Visible
                : Visibility.Collapsed;
        _repository.IsEnabled = _props.Controller.CanEdit && !_state.Loading;
        ToolTipService.SetToolTip(_repository, query);

        RestoreSelection();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        if (_state == null)
            return;
        // Priority is error first, then loading, then an empty row list; with none of these the
        // text is empty.
        _status.Text = _state.Error is { } error
            ? ErrorText(error)
            : _state.Loading || _state.BrowsingLoading
                ? ChatMarkdownPresentation.Localized("Chat_Placement_Loading", "Loading locations...")
                : _rows.Length == 0
                    ? ChatMarkdownPresentation.Localized("Chat_Placement_NoMatches", "No matching locations")
                    : "";
        // Empty text collapses the line, so no blank gap remains under the list.
        _status.Visibility = _status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void RestoreSelection()
    {
        // When the selection is not known the id is null, and no row is selected.
        var id = _state?.SelectionIsKnown == true
            ? _props?.EnvironmentPicker == true
                ? _state.Selection?.Environment.Id
                : _state.Selection?.Workspace.Id
            : null;
        // When no row carries the id, SelectedItem becomes null, which clears the list's
        // highlight.
        _list.SelectedItem = _rows.FirstOrDefault(row => row.Id == id);
    }

    internal static string ErrorText(ChatPlacementError error)
    {
        // The key is built from the enum member's name, so each error value needs a matching
        // localized string.
        var key = $"Chat_Placement_Error_{error}";
        return EvdeVio.Helpers.LocalizationHelper.GetString(key);
    }

    private void OnContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // Containers are reused for other items, so ids, names and tooltips from the previous row
        // are removed here.
        if (args.InRecycleQueue)
        {
            args.ItemContainer.ClearValue(AutomationProperties.AutomationIdProperty);
            args.ItemContainer.ClearValue(AutomationProperties.NameProperty);
            ToolTipService.SetToolTip(args.ItemContainer, null);
            return;
        }
        if (args.Item is not ChatPlacementPickerRow row)
            return;
        // Unselectable environments get a disabled container, so they cannot be clicked or
        // focused.
        args.ItemContainer.IsEnabled = row.Enabled;
        AutomationProperties.SetAutomationId(
            args.ItemContainer,
            "ChatPlacementChoice_" + row.Id);
        AutomationProperties.SetName(args.ItemContainer, row.Title + ". " + row.Description);
        ToolTipService.SetToolTip(args.ItemContainer, row.Description);
    }

    private void OnItemClick(object sender, ItemClickEventArgs args)
    {
        if (args.ClickedItem is ChatPlacementPickerRow row)
            Commit(row);
    }

    private void Commit(ChatPlacementPickerRow row)
    {
        // Commit re-checks Enabled because it is reached from Enter as well as from clicks.
        if (_props?.Controller.CanEdit != true || !row.Enabled)
            return;
        if (_props.EnvironmentPicker)
            _props.Controller.SelectEnvironment(row.Id!);
        else if (_state?.Browsing == true && row.Workspace?.Path is { } path)
        {
            // Entering a folder keeps the picker open; the new directory arrives through a later
            // Update.
            _ = _props.Controller.BrowseAsync(path);
            return;
        }
        else if (row.Workspace is { } workspace)
            _props.Controller.SelectWorkspace(workspace);
        // Reached after picking an environment or a workspace, and also when a row in project mode
        // has no workspace.
        _close?.Invoke();
    }

    private void OnQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (_props?.Controller.CanEdit != true)
            return;
        // In browse mode, Enter navigates to whatever path was typed rather than to a row.
        if (!_props.EnvironmentPicker && _state?.Browsing == true)
        {
            _ = _props.Controller.BrowseAsync(_search.Text.Trim());
            return;
        }
        // Taking two rows is enough to tell exactly one enabled match from several. A single match
        // is committed; zero or several move focus into the list instead.
        var enabled = _rows.Where(row => row.Enabled).Take(2).ToArray();
        if (enabled.Length == 1)
            Commit(enabled[0]);
        else
            FocusResult();
    }

    private void OnSearchKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Handled is set only when focus really moved, so the box keeps its normal Down handling
        // otherwise.
        if (args.Key == global::Windows.System.VirtualKey.Down)
            args.Handled = FocusResult();
    }

    private bool FocusResult()
    {
        if (!_list.IsEnabled)
            return false;
        var selected = _list.SelectedItem as ChatPlacementPickerRow;
        // Prefers the current selection when it is enabled; otherwise the first enabled row is
        // used.
        var target = selected is not null && selected.Enabled
            ? selected
            : _rows.FirstOrDefault(item => item.Enabled);
        if (target is null)
            return false;
        // Scrolling and a layout pass realize the container first, because ContainerFromItem
        // returns null for items not yet realized.
        _list.ScrollIntoView(target);
        _list.UpdateLayout();
        return _list.ContainerFromItem(target) is ListViewItem container && container.Focus(FocusState.Keyboard);
    }

    private void OnRetry(object sender, RoutedEventArgs args)
    {
        if (_props == null)
            return;
        // Repeats the failed operation: reload the typed path in browse mode, or refresh the
        // catalog otherwise.
        if (_state?.Browsing == true)
            _ = _props.Controller.BrowseAsync(_search.Text.Trim());
        else
            _ = _props.Controller.RefreshAsync();
    }

    private void OnBrowse(object sender, RoutedEventArgs args)
    {
        if (_props != null)
            _ = _props.Controller.BrowseAsync(_state?.Selection?.Workspace.Path);
    }

    private void OnUp(object sender, RoutedEventArgs args)
    {
        if (_props != null && _state?.Directory?.Parent is { } parent)
            _ = _props.Controller.BrowseAsync(parent);
    }

    private void OnUseFolder(object sender, RoutedEventArgs args)
    {
        if (_props?.Controller.CanEdit != true)
            return;
        var state = _state;
        // Requires a loaded directory in browse mode; the button is only enabled in that state.
        if (state is not { Browsing: true, BrowsingLoading: false } ||
            state.Directory is not { } directory)
            return;
        // The id is "folder:" plus the path, so "/home/me/src" becomes "folder:/home/me/src".
        _props.Controller.SelectWorkspace(new ChatWorkspace(
            "folder:" + directory.Path,
            GatewayChatPlacementClient.FolderName(directory.Path),
            directory.Path));
        _close?.Invoke();
    }

    private void OnBack(object sender, RoutedEventArgs args)
        => _props?.Controller.CloseBrowser();

    private void OnRepository(object sender, RoutedEventArgs args)
    {
        var value = _search.Text.Trim();
        // The text is re-checked at click time, since the button reflects the query from the last
        // Filter.
        if (_props?.Controller.CanEdit != true || !ChatPlacementController.IsGitUrl(value))
            return;
        _props.Controller.SelectWorkspace(
            new ChatWorkspace("repository:" + value, value, null, null, value));
        _close?.Invoke();
    }

    internal static string WorkspaceLabel(ChatWorkspace workspace)
        => string.IsNullOrWhiteSpace(workspace.Label)
            ? ChatMarkdownPresentation.Localized("Chat_Placement_DefaultWorkspace", "Default workspace")
            : workspace.Label!;

    private static string DescribeEnvironment(ChatEnvironment environment)
        => environment.Detail ?? environment.Unavailable switch
        {
            ChatEnvironmentUnavailable.Stale => ChatMarkdownPresentation.Localized("Chat_Placement_Offline", "Offline"),
            ChatEnvironmentUnavailable.HostingDisabled => ChatMarkdownPresentation.Localized("Chat_Placement_HostingDisabled", "Session hosting is not enabled"),
            ChatEnvironmentUnavailable.CapacityUnknown => ChatMarkdownPresentation.Localized("Chat_Placement_CapacityUnknown", "Session capacity is not advertised"),
            ChatEnvironmentUnavailable.NoCapacity => ChatMarkdownPresentation.Localized("Chat_Placement_NoCapacity", "No available session slots"),
            ChatEnvironmentUnavailable.CommandUnavailable => ChatMarkdownPresentation.Localized("Chat_Placement_CommandUnavailable", "Required command is not approved"),
            ChatEnvironmentUnavailable.UpdateRequired => ChatMarkdownPresentation.Localized("Chat_Placement_UpdateRequired", "Host update required"),
            ChatEnvironmentUnavailable.RuntimeUnsupported => ChatMarkdownPresentation.Localized("Chat_Placement_RuntimeUnsupported", "This agent runtime does not support device sessions"),
            _ => environment.IsLocal
                ? ChatMarkdownPresentation.Localized("Chat_Placement_Gateway", "Gateway host")
                : ChatMarkdownPresentation.Localized("Chat_Placement_Remote", "Remote session host"),
        };

    private static void SetButton(Button button, string key, string fallback, string id)
    {
        button.Content = ChatMarkdownPresentation.Localized(key, fallback);
        AutomationProperties.SetAutomationId(button, id);
        // The accessible name is the same localized text shown on the button.
        AutomationProperties.SetName(button, (string)button.Content);
    }

    public void Dispose()
    {
        // Every subscription made in the constructor is undone here.
        _search.UnregisterPropertyChangedCallback(AutoSuggestBox.TextProperty, _textToken);
        _search.QuerySubmitted -= OnQuerySubmitted;
        _search.PreviewKeyDown -= OnSearchKeyDown;
        _list.ItemClick -= OnItemClick;
        _list.ContainerContentChanging -= OnContainerContentChanging;
        _retry.Click -= OnRetry;
        _browse.Click -= OnBrowse;
        _up.Click -= OnUp;
        _useFolder.Click -= OnUseFolder;
        _back.Click -= OnBack;
        _repository.Click -= OnRepository;
        // Clearing props makes the null-guarded handlers do nothing if an event still arrives.
        _list.ItemsSource = null;
        _props = null;
        _close = null;
    }
}
