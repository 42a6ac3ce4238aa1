using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using System;
using EvdeVio.Presentation;
using Windows.System;
using EvdeVio.Services;
using UiControl = Microsoft.UI.Xaml.Controls.Control;

namespace EvdeVio.Controls;

/// <summary>
/// Mutually exclusive placements for the shared pane footer.
/// Callers map their own mode model onto this explicit layout contract.
/// </summary>
internal enum WorkspacePaneFooterLayout
{
    /// <summary>
    /// Horizontal navigation beside a flexible owner control.
    /// </summary>
    Wide,

    /// <summary>
    /// Fixed-width icon stack used by rail and flyout surfaces.
    /// </summary>
    Rail,

    /// <summary>
    /// Compact icon-only controls embedded in a title bar.
    /// </summary>
    TitleBar
}

/// <summary>
/// Shared bottom navigation row for the Workspace surfaces.
/// </summary>
public sealed partial class WorkspacePaneFooter : Microsoft.UI.Xaml.Controls.UserControl
{
    private const double ButtonGap = 4;
    private const double TitleBarButtonHeight = 40;
    private readonly double _paneButtonHeight;
    private readonly FlyoutShowRequest _notificationsShow;
    private string _automationIdPrefix = "Workspace";
    private string _ownerName = "";
    private string _connectionLabel = "";
    private WorkspacePaneFooterLayout _layout;
    private InboxFeed _inbox;
    private InboxViewCommands _inboxCommands;
    public WorkspacePaneFooter()
    {
        InitializeComponent();
        // NotificationsFlyout is a named XAML element, so this must follow InitializeComponent.
        // ReopenNotifications is the callback for a deferred show.
        _notificationsShow = new FlyoutShowRequest(
            NotificationsFlyout,
            ReopenNotifications);
        // Read the XAML-declared height before ApplyLayout overwrites it. Leaving the title-bar
        // layout restores this value, so it must be captured first.
        _paneButtonHeight = DashboardButton.Height;
        ApplyAutomationIds();
        // _layout starts as Wide, the enum default, and the setter skips unchanged values. This
        // explicit call is the only thing that applies the initial Wide layout.
        ApplyLayout();
    }

    /// <summary>
    /// Prefix for automation IDs (UI tests). Each surface sets its own so the
    /// milestone testing pages can find the controls without colliding with the
    /// main pane footer.
    /// </summary>
    public string AutomationIdPrefix
    {
        get => _automationIdPrefix;
        set
        {
            _automationIdPrefix = value;
            ApplyAutomationIds();
        }
    }

    /// <summary>
    /// Arrangement of shared controls. Hosts choose a semantic mode and pass
    /// the matching layout; this keeps the exclusivity contract explicit.
    /// </summary>
    internal WorkspacePaneFooterLayout Layout
    {
        get => _layout;
        set
        {
            if (_layout == value) return;
            _layout = value;
            ApplyLayout();
        }
    }

    /// <summary>
    /// The control shell opens the owner menu; the menu itself and its contents
    /// remain owned by the host window.
    /// </summary>
    internal FrameworkElement OwnerAnchor => OwnerButton;

    internal void SetOwnerMenu(FlyoutBase menu)
    {
        OwnerButton.Flyout = menu;
        // A menu attached after a layout change still gets the placement for the current layout.
        // ApplyLayout repeats this on every later change.
        ApplyOwnerMenuPlacement();
    }

    internal void ApplyIdentity(string name, string pictureName)
    {
        _ownerName = name;
        OwnerName.Text = name;
        OwnerPicture.DisplayName = pictureName;
        // The accessible name carries only the owner name. Connection and update status go to help
        // text and the tooltip.
        AutomationProperties.SetName(OwnerButton, name);
        ApplyOwnerToolTip();
    }

    /// <param name="image">
    /// The owner's profile picture, or null to show initials. This and
    /// ApplyConnection/ApplyUpdateAvailable must be applied independently:
    /// a stalled avatar fetch never leaves the presence indicator behind.
    /// </param>
    internal void ApplyAvatar(ImageSource image) => OwnerPicture.ProfilePicture = image;

    /// <param name="label">
    /// Full status, e.g. "Connecting" or "Update failed". Always kept as
    /// accessible help text and shown in the owner tooltip below the name,
    /// while the dot carries the color.
    /// </param>
    internal void ApplyConnection(string label, ConnectionStatusAccent accent)
    {
        _connectionLabel = label;
        OwnerAvatarStatusDot.Style = BadgeStyle(accent);
        ApplyOwnerHelpText();
        ApplyOwnerToolTip();
    }

    internal void ApplyUpdateAvailable(string updateText)
    {
        _updateText = updateText;
        // A null or empty update text hides the dot and drops the update part from the status
        // text.
        OwnerUpdateDot.Visibility = string.IsNullOrEmpty(updateText)
            ? Visibility.Collapsed : Visibility.Visible;
        ApplyOwnerHelpText();
        ApplyOwnerToolTip();
    }

    private string _updateText;
    // Keep the accessible description on the owner button.
    private void ApplyOwnerHelpText()
    {
        AutomationProperties.SetHelpText(OwnerButton, OwnerStatusText);
    }

    private string OwnerStatusText
    {
        get
        {
            // With "Connecting" and "Update available" this yields "Connecting. Update available".
            // With no connection label it yields the update text alone. With no update it yields
            // the label, which may be empty.
            if (!string.IsNullOrEmpty(_updateText))
            {
                return string.IsNullOrEmpty(_connectionLabel)
                    ? _updateText
                    : _connectionLabel + ". " + _updateText;
            }
            return _connectionLabel;
        }
    }

    internal void ApplyInboxBadge(InboxBadge badge, string helpText)
    {
        bool attention = badge.Tone == InboxBadgeTone.Attention;
        // Both texts are always set, so a later change of tone shows the right count without
        // another update. At most one badge is visible, and neither is visible when the badge is
        // hidden.
        NotificationsBadgeText.Text = badge.Text;
        NotificationsAttentionBadgeText.Text = badge.Text;
        NotificationsBadge.Visibility = badge.IsVisible && !attention
            ? Visibility.Visible : Visibility.Collapsed;
        NotificationsAttentionBadge.Visibility = badge.IsVisible && attention
            ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetHelpText(NotificationsButton, helpText);
    }

    /// <summary>
    /// Publishes the wrapper-free notification model to the shared panel.
    /// Panel construction remains deferred until the flyout actually opens.
    /// </summary>
    internal void BindNotifications(InboxFeed inbox, InboxViewCommands commands)
    {
        _inbox = inbox;
        _inboxCommands = commands;
    }

    /// <summary>Dismiss every owned, detached flyout without deciding the host's navigation mode.</summary>
    internal void HideFlyouts()
    {
        // Cancel the pending show request before hiding, because its callback reopens this same
        // flyout.
        _notificationsShow.Cancel();
        NotificationsFlyout.Hide();
        OwnerButton.Flyout?.Hide();
    }

    internal void Close()
    {
        HideFlyouts();
        // With _inbox cleared, both ReopenNotifications and OnNotificationsOpening do nothing
        // until BindNotifications is called again.
        NotificationContent.Unbind();
        _inbox = null;
        _inboxCommands = null;
    }

    internal Style BadgeStyle(ConnectionStatusAccent accent)
    {
        // The key is built from the enum member name, so every ConnectionStatusAccent member needs
        // a matching "ConnectionBadge<member>" style in this control's Resources.
        return (Style)Resources[$"ConnectionBadge{accent}"];
    }

    private void OnDashboardClick(object sender, RoutedEventArgs e)
    {
        DashboardRequested?.Invoke(this, EventArgs.Empty);
    }

    internal event EventHandler DashboardRequested;

    private void OnNotificationsClick(object sender, RoutedEventArgs e)
    {
        // Keep the ordinary dismiss-and-show behavior when the flyout is
        // already open, but defer an open request that would be rejected.
        _notificationsShow.DeferUntilClosed();
    }

    private void ReopenNotifications()
    {
        // A deferred reopen happens only while a feed is bound and the button is loaded and
        // enabled.
        if (_inbox is not null
            && NotificationsButton.IsLoaded
            && NotificationsButton.IsEnabled)
        {
            _notificationsShow.ShowAt(NotificationsButton);
        }
    }

    private void OnNotificationsOpening(object sender, object e)
    {
        if (_inbox is null || _inboxCommands is not { } commands) return;

        // A fresh set of wrappers is built on every opening. Each one hides the flyout before
        // handing the action to the host.
        NotificationContent.Initialize(_inbox, new InboxViewCommands(
            route =>
            {
                NotificationsFlyout.Hide();
                commands.OpenGatewayRoute(route);
            },
            (route, sessionKey) =>
            {
                NotificationsFlyout.Hide();
                return commands.TryNavigateAsync(route, sessionKey);
            },
            () =>
            {
                NotificationsFlyout.Hide();
                commands.OpenSettings();
            },
            () =>
            {
                NotificationsFlyout.Hide();
                commands.OpenDashboard();
            },
            () =>
            {
                NotificationsFlyout.Hide();
                // A null OpenPage still closes the flyout.
                commands.OpenPage?.Invoke();
            },
            commands.AskSelvaVia is null ? null : (question) =>
            {
                NotificationsFlyout.Hide();
                commands.AskSelvaVia(question);
            }));
    }

    /// <summary>
    /// Release per-presentation inbox state. The feed and host-bound commands
    /// remain available for a quick reopen after dismissal.
    /// </summary>
    private void OnNotificationsClosed(object sender, object e)
    {
        // The content is initialized again in the next Opening handler.
        NotificationContent.Unbind();
    }

    private void ApplyAutomationIds()
    {
        AutomationProperties.SetAutomationId(OwnerButton, _automationIdPrefix + "Owner");
        AutomationProperties.SetAutomationId(DashboardButton, _automationIdPrefix + "Dashboard");
        AutomationProperties.SetAutomationId(NotificationsButton, _automationIdPrefix + "Notifications");
    }

    private void ApplyOwnerToolTip()
    {
        var status = OwnerStatusText;
        ToolTipService.SetToolTip(
            OwnerButton,
            string.IsNullOrEmpty(status) ? _ownerName : _ownerName + "\n" + status);
    }

    /// <summary>
    /// Applies one coordinated end-to-end layout. Rail and title-bar content stay
    /// compact; the wide variant keeps the historical flexible owner slot.
    /// </summary>
    private void ApplyLayout()
    {
        bool rail = _layout == WorkspacePaneFooterLayout.Rail;
        bool titleBar = _layout == WorkspacePaneFooterLayout.TitleBar;

        FooterGrid.Margin = titleBar
            ? new Thickness(0)
            : new Thickness(ButtonGap, 8, ButtonGap, 8);
        FooterGrid.HorizontalAlignment = (rail || titleBar) ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        // Only the wide layout gives the owner a star column so it fills the remaining width.
        OwnerColumn.Width = (rail || titleBar) ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        OwnerButton.Visibility = titleBar ? Visibility.Collapsed : Visibility.Visible;
        // In the rail the owner button is a 40-wide square. NaN restores automatic width.
        OwnerButton.Width = rail ? TitleBarButtonHeight : double.NaN;
        OwnerButton.Padding = rail ? new Thickness(4) : new Thickness(8, 4, 8, 4);
        OwnerButton.HorizontalContentAlignment = rail ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        OwnerText.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
        OwnerContent.ColumnSpacing = rail ? 0 : 12;

        // Wide: owner, dashboard and notifications in columns 0–2 of row 0. Rail: dashboard,
        // notifications and owner stacked in rows 0–2 of column 0. Title bar: the wide arrangement
        // with the owner collapsed.
        Place(DashboardButton, row: 0, column: rail ? 0 : 1);
        Place(NotificationsButton, row: rail ? 1 : 0, column: rail ? 0 : 2);
        Place(OwnerButton, row: rail ? 2 : 0, column: 0);

        // The gap sits before every button except the first one in its row or stack. It is a top
        // gap in the rail and a left gap otherwise.
        Thickness leadingGap = rail ? new Thickness(0, ButtonGap, 0, 0) : new Thickness(ButtonGap, 0, 0, 0);
        // The dashboard comes first in the rail and in the title bar, because the owner is
        // collapsed there.
        DashboardButton.Margin = titleBar || rail ? new Thickness(0) : leadingGap;
        NotificationsButton.Margin = leadingGap;
        OwnerButton.Margin = rail ? leadingGap : new Thickness(0);

        // Tab order follows the visual order of each layout.
        DashboardButton.TabIndex = rail ? 0 : 1;
        NotificationsButton.TabIndex = rail ? 1 : 2;
        OwnerButton.TabIndex = rail ? 2 : 0;

        DashboardButton.Height = titleBar ? TitleBarButtonHeight : _paneButtonHeight;
        NotificationsButton.Height = DashboardButton.Height;
        // The flyout opens away from the footer's edge: below a title bar, right of a rail, and
        // above a wide footer.
        NotificationsFlyout.Placement = titleBar ? FlyoutPlacementMode.BottomEdgeAlignedRight
            : rail ? FlyoutPlacementMode.RightEdgeAlignedBottom
            : FlyoutPlacementMode.TopEdgeAlignedLeft;
        ApplyOwnerMenuPlacement();
        ApplyOwnerToolTip();
    }

    private void ApplyOwnerMenuPlacement()
    {
        if (OwnerButton.Flyout is not { } menu) return;
        // In the title bar the owner button is collapsed, so the Top placement only matters for
        // the wide layout.
        menu.Placement = _layout == WorkspacePaneFooterLayout.Rail
            ? FlyoutPlacementMode.RightEdgeAlignedBottom
            : FlyoutPlacementMode.Top;
    }

    private static void Place(FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
    }
}
