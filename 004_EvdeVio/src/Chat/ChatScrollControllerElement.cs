using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Chat;

/// <summary>
/// Wraps the transcript's ItemsView so <see cref="ChatScrollControllerHandler"/> can position its
/// tail: the item to land on, the keys that say which request and which tail it is, the revisions
/// of content, sends and jumps, and the history bar's anchors.
/// </summary>
internal sealed record ChatScrollControllerElement(
    Element Child,
    int ItemCount,
    int InitialTailIndex,
    string? InitialTailRequestKey,
    string? DisplayedTailKey,
    IReadOnlyList<ChatHistoryAnchor> HistoryAnchors,
    object? ContentRevision = null,
    long SendRevision = 0,
    long JumpRevision = 0,
    Action<bool>? TailVisibilityChanged = null,
    AnnotatedScrollBar? ScrollBarRef = null) : Element
{
    static ChatScrollControllerElement()
    {
        ControlRegistry.Register<ChatScrollControllerElement>(static () => new ChatScrollControllerHandler());
    }

    public override IReadOnlyList<Element?> Children => [Child];

    public override Element WithChildren(IReadOnlyList<Element?> children) => this with { Child = children[0]! };
}
