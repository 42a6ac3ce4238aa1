/*
 * Declares the props record for the cards view: the conversation, the OnSetUpAi and
 * OnOpenControlUi callbacks, and the viewport width and height.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using EvdeVio.FunctionalUI;
using Reactor = Microsoft.UI.Reactor;
using WinUIOrientation = Microsoft.UI.Xaml.Controls.Orientation;
using WinUITextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace EvdeVio.Chat;

internal sealed record ReactorAskSelvaViaCardsProps(
    AskSelvaViaConversation Conversation,
    Action OnSetUpAi,
    Action OnOpenControlUi,
    double ViewportWidth,
    double ViewportHeight);
