/*
 * Wraps an ItemsView child with a ChatTailPositioner that follows the chat tail and drives history
 * navigation. The positioner is stored on the ItemsView through an attached property, so it stays
 * with the control rather than with the handler. Mount builds the child and binds a fresh
 * positioner. Update reconciles the child, disposes a positioner that no longer sits on the
 * resulting control, and then either binds a new one or pushes the changed element values into the
 * existing one. Unmount clears the property and disposes the positioner.
 */
using ReactorCore = Microsoft.UI.Reactor.Core.V1Protocol;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvdeVio.Chat;

internal sealed class ChatScrollControllerHandler
    : ReactorCore.IDecoratorElementHandler<ChatScrollControllerElement>
{
    /// <summary>
    /// Typed as object, so every read casts with "as" and yields null when no positioner is
    /// attached.
    /// </summary>
    private static readonly DependencyProperty PositionerProperty =
        DependencyProperty.RegisterAttached(
            "ChatTailPositioner",
            typeof(object),
            typeof(ChatScrollControllerHandler),
            new PropertyMetadata(null));

    public UIElement Mount(
        ReactorCore.MountContext context,
        ChatScrollControllerElement element)
    {
        var mounted = context.MountChild(element.Child);
        // The positioner needs an ItemsView, so any other child type fails the mount.
        if (mounted is not ItemsView itemsView)
            throw new InvalidOperationException(
                "ItemsView scroll controller binding requires an ItemsView child.");

        BindPositioner(itemsView, element,
            context.BindFor<ChatScrollControllerElement>(itemsView, element));
        return itemsView;
    }

    private static ChatTailPositioner BindPositioner(
        ItemsView itemsView,
        ChatScrollControllerElement element,
        ReactorCore.ReactorBinding<ChatScrollControllerElement> binding)
    {
        (itemsView.GetValue(PositionerProperty) as ChatTailPositioner)?.Dispose();
        // The line above disposes any positioner already on the control, so rebinding never leaves
        // two live positioners on one ItemsView.
        var positioner = new ChatTailPositioner(itemsView);
        itemsView.SetValue(PositionerProperty, positioner);
        // The scroll bar callback looks up the property each time it runs, so it reaches whichever
        // positioner is attached then, or does nothing once the property is cleared.
        binding.Reference(
            value => value.ScrollBarRef,
            (target, scrollBar) => (target.GetValue(PositionerProperty) as ChatTailPositioner)
                ?.HistoryNavigation.SetScrollBar(scrollBar));
        positioner.TailVisibilityChanged = element.TailVisibilityChanged;
        positioner.HistoryNavigation.Update(element.HistoryAnchors);
        positioner.UpdateContentRevision(element.ContentRevision);
        // The first request never reveals the latest item; only a changed JumpRevision in Update
        // passes true.
        positioner.Request(
            element.InitialTailIndex,
            element.ItemCount,
            element.InitialTailRequestKey,
            element.DisplayedTailKey,
            revealLatest: false);
        return positioner;
    }

    public UIElement Update(
        ReactorCore.UpdateContext context,
        ChatScrollControllerElement oldElement,
        ChatScrollControllerElement newElement,
        UIElement control)
    {
        var oldPositioner = control.GetValue(PositionerProperty) as ChatTailPositioner;
        var oldChild = oldElement.Child;
        var newChild = newElement.Child;
        var child = context.ReconcileChild(oldChild, newChild, control);
        if (child is not ItemsView itemsView)
            throw new InvalidOperationException(
                "ItemsView scroll controller binding requires an ItemsView child.");

        var positioner = itemsView.GetValue(PositionerProperty) as ChatTailPositioner;
        // Reconciliation may return a different control. The old positioner is disposed only if it
        // is not the one on the result, and it is cleared from the old control only if it is still
        // stored there.
        if (oldPositioner is not null &&
            !ReferenceEquals(oldPositioner, positioner))
        {
            if (ReferenceEquals(control.GetValue(PositionerProperty), oldPositioner))
                control.ClearValue(PositionerProperty);
            oldPositioner.Dispose();
        }

        // A null positioner means the reconciled child carries none yet, so a full bind runs.
        if (positioner is null)
        {
            BindPositioner(itemsView, newElement,
                context.BindFor<ChatScrollControllerElement>(itemsView, newElement));
        }
        else
        {
            positioner.TailVisibilityChanged = newElement.TailVisibilityChanged;
            // Anchors are reapplied only when the two sequences differ element by element.
            if (!oldElement.HistoryAnchors.SequenceEqual(newElement.HistoryAnchors))
                positioner.HistoryNavigation.Update(newElement.HistoryAnchors);
            positioner.UpdateContentRevision(newElement.ContentRevision);
            // A new request key takes precedence, then a send, then a plain tail update. For
            // example, with the same key and SendRevision going from 3 to 4, FollowSend receives
            // "key|send:4".
            if (!string.Equals(
                    oldElement.InitialTailRequestKey,
                    newElement.InitialTailRequestKey,
                    StringComparison.Ordinal))
            {
                positioner.Request(
                    newElement.InitialTailIndex,
                    newElement.ItemCount,
                    newElement.InitialTailRequestKey,
                    newElement.DisplayedTailKey,
                    oldElement.JumpRevision != newElement.JumpRevision);
            }
            else if (oldElement.SendRevision != newElement.SendRevision)
            {
                positioner.FollowSend(
                    newElement.InitialTailIndex,
                    newElement.ItemCount,
                    $"{newElement.InitialTailRequestKey}|send:{newElement.SendRevision}",
                    newElement.DisplayedTailKey);
            }
            else
            {
                positioner.UpdateTail(
                    newElement.InitialTailIndex,
                    newElement.ItemCount,
                    newElement.DisplayedTailKey);
            }
        }

        return child;
    }

    public ReactorCore.V1UnmountDisposition Unmount(
        ReactorCore.UnmountContext context,
        ChatScrollControllerElement element,
        UIElement control)
    {
        // Clearing before disposing stops the scroll bar callback from reaching the disposed
        // instance.
        if (control.GetValue(PositionerProperty) is ChatTailPositioner positioner)
        {
            control.ClearValue(PositionerProperty);
            positioner.Dispose();
        }

        return ReactorCore.V1UnmountDisposition.StructuralDispose;
    }
}
