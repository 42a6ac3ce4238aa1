using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Controls;
using EvdeVio.Helpers;
using EvdeVio.Services;
using SelvaVia.Shared;

namespace EvdeVio.Pages;

public sealed partial class NotificationsPage : Page
{
    /// <summary>
    /// The cast throws if Application.Current is not App.
    /// </summary>
    private static App CurrentApp => (App)Application.Current;

    public NotificationsPage()
    {
        InitializeComponent();

        // The page supplies the layout/header surface for the inbox.
        Inbox.UsePageLayout();

        // Keep the page landmark named too.
        AutomationProperties.SetName(this, LocalizationHelper.GetString("Inbox_Title.Text"));

        // Detach from the inbox when the page is unloaded.
        Unloaded += (_, _) => Inbox.Unbind();
    }

    /// <summary>
    /// Expose the page as a pane landmark so tests (and AT) can find this surface consistently.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new NotificationsPageAutomationPeer(this);

    private sealed class NotificationsPageAutomationPeer : FrameworkElementAutomationPeer
    {
        public NotificationsPageAutomationPeer(NotificationsPage owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;

        /// <summary>
        /// A fixed class name lets automation find the page.
        /// </summary>
        protected override string GetClassNameCore() => nameof(NotificationsPage);
    }

    /// <summary>
    /// Bind to the app-owned inbox. Calling with <c>null</c> unbinds the view and shows the
    /// empty/not-configured state.
    /// </summary>
    internal void Initialize(InboxFeed? inbox, InboxViewCommands? commands = null)
    {
        if (inbox == null)
        {
            Inbox.Unbind();
            return;
        }

        // Default commands are built only when the caller supplies none; openChat stays null.
        Inbox.Initialize(inbox, commands ?? new InboxViewCommands(
            OpenGatewayRoute: OpenGatewayRoute,
            TryNavigateAsync: ((IAppCommands)CurrentApp).TryNavigateAsync,
            OpenSettings: () => ((IAppCommands)CurrentApp).Navigate("notification-preferences"),
            OpenDashboard: () => ((IAppCommands)CurrentApp).OpenDashboard(null),
            OpenPage: null,
            AskSelvaVia: AskSelvaVia));
    }

    /// <summary>
    /// Send the operator's row question to SelvaVia and deep-link into that conversation.
    /// </summary>
    internal static void AskSelvaVia(string question)
    {
        // sessionKey is only read on success, hence the null-forgiving operator.
        if (InboxChatPrompt.TrySend(CurrentApp.ChatProvider, CurrentApp.GatewayClient, question, out var sessionKey))
            OpenGatewayRoute(AppNotificationActionRoutes.Chat(sessionKey!));
        else
            ((IAppCommands)CurrentApp).Navigate("connection"); // gateway unavailable: go set it up rather than fail silently
    }

    internal static void OpenGatewayRoute(string route)
    {
        // Chat routes collapse to the "chat" page plus the session key taken from the route; any
        // other route is passed through unchanged.
        var isChat = AppNotificationActionRoutes.TryGetChatSessionKey(route, out var sessionKey);
        // The callers are synchronous, so the navigation task is handed to the guard with a logger
        // and this method's name instead of being awaited.
        AsyncEventHandlerGuard.Run(() =>
        {
            return ((IAppCommands)CurrentApp).TryNavigateAsync(isChat ? "chat" : route, sessionKey);
        }, new AppLogger(), nameof(OpenGatewayRoute));
    }
}
