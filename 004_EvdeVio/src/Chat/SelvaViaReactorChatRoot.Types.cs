/*
 * Defines the immutable input record for the Reactor chat root. Positional parameters carry the
 * data provider and composer session, plus optional callbacks, thread selection and user details
 * that fall back to null, empty or flag defaults. Internal init-only properties add dashboard,
 * panel, helper and coordinator inputs, which code in this assembly sets with an object
 * initializer or a with expression.
 */
using System;
using Windows.Storage.Pickers;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Imaging;
using MsText = Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Hooks;
using AlignmentX = Microsoft.UI.Xaml.HorizontalAlignment;
using AlignmentY = Microsoft.UI.Xaml.VerticalAlignment;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using GridLength = Microsoft.UI.Xaml.GridLength;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using UXTextAlignment = Microsoft.UI.Xaml.TextAlignment;
using UXTextWrapping = Microsoft.UI.Xaml.TextWrapping;
using Thickness = Microsoft.UI.Xaml.Thickness;
using Panel = Microsoft.UI.Reactor.Panel;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Reactor.Wrappers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using SelvaVia.Chat;
using SelvaVia.Connection;
using SelvaVia.Shared;
using WinRT.Interop;
using Windows.UI;
using Updatum;

namespace EvdeVio.Chat;

/// <summary>
/// Inert data inputs for the Reactor chat root.
/// </summary>
public sealed record SelvaViaReactorChatRootProps(
    IChatDataProvider Provider,
    ChatComposerSession ComposerSession,
    string InitialThreadId = null,
    Func<string, Task> OnReadAloud = null,
    Action OnStopSpeaking = null,
    Func<string, bool> TryCopyText = null,
    bool InitialThreadIsExplicitSelection = true,
    IChatAgentRosterSource AgentRosterSource = null,
    string UserDisplayName = "",
    ImageSource UserProfilePicture = null,
    bool Compact = false)
{
    internal ChatDashboardBinding Dashboards { get; init; }

    /// <summary>
    /// Unlike its siblings, this property has an initializer, so each newly built props instance
    /// gets its own ChatConversationPanelState rather than null. A with expression copies the
    /// existing reference instead.
    /// </summary>
    internal ChatConversationPanelState Panels { get; init; } = new ChatConversationPanelState();

    internal bool AskSelvaViaAvailable { get; init; }

    /// <summary>
    /// Takes two double values and returns a Reactor element; it stays null when not assigned.
    /// </summary>
    internal Func<double, double, Microsoft.UI.Reactor.Core.Element> HelperAccessory { get; init; }

    /// <summary>
    /// A factory rather than a stored value, so a fresh composer state is obtained each time it is
    /// invoked.
    /// </summary>
    internal Func<ChatHelperComposerState> HelperComposer { get; init; }

    internal ChatAgentIdentity AssistantIdentityOverride { get; init; }

    internal bool MinimalComposer { get; init; }

    /// <summary>
    /// Nullable annotation makes an absent coordinator explicit; it is null unless assigned.
    /// </summary>
    internal ChatQuestionCoordinator? Questions { get; init; }

    internal ChatTaskSuggestionCoordinator? TaskSuggestions { get; init; }
}
