/*
 * Lays out a chat conversation beside a tabbed side panel in a three-column grid (conversation,
 * divider, panel). It picks a Hidden, Split, Expanded or Narrow mode from the measured width and
 * the shared ChatConversationPanelState, and animates the panel column between modes. Render
 * derives the mode and plans a PanelWidthMotion, which the root grid's Set callback starts once
 * the grid exists. PanelInteraction is created on mount and moves keyboard focus on open, close,
 * Escape and F6. PanelResize turns drags and arrow keys on the resize handle into state.Resize
 * calls, and every state Changed event forces a re-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NativeInput = Microsoft.UI.Xaml.Input;
using ReactorElements = Microsoft.UI.Reactor.Elements;
using EvdeVio.Dashboards;
using EvdeVio.Helpers;
using EvdeVio.Windows;
using VirtualKey = global::Windows.System.VirtualKey;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace EvdeVio.Chat;

/// <summary>
/// Reactor component whose hook values (UseState, UseRef, UseEffect) persist across Render calls
/// for one mounted instance; all layout comes from Props.State plus the measured width.
/// </summary>
internal sealed class ReactorConversationPanelHost : Component<ReactorConversationPanelHostProps>
{
    /// <summary>
    /// Durations are in milliseconds and offsets in pixels; the offsets become the Y component of
    /// the Vector3 given to ChatMotion.EnterWhenShown.
    /// </summary>
    private const int PanelEnterMilliseconds = 200;
    private const float PanelEnterOffset = 24f;
    private const double TabMaximumWidth = 200;
    private const int TabBodyRevealMilliseconds = 150;
    private const float TabBodyRise = 4f;
    private const int ConversationRevealMilliseconds = 150;

    /// <summary>
    /// Narrow is chosen whenever the width is below the narrow threshold, whether or not the panel
    /// is shown; Hidden only applies to wide layouts with no presented panel.
    /// </summary>
    private enum PanelMode
    {
        Hidden,
        Split,
        Expanded,
        Narrow
    }

    /// <summary>
    /// Holds at most one planned or running animation of the panel column width. Render fills
    /// Start, Target, From, To and Width and sets Pending; the root grid's Set callback then calls
    /// Run. Generation is bumped on completion so the component re-renders with animating false.
    /// </summary>
    private sealed class PanelWidthMotion
    {
        /// <summary>
        /// Created lazily on the first Run and reused for later motions, with Apply as its
        /// per-frame callback.
        /// </summary>
        private WorkspacePaneAnimator _animator;

        /// <summary>
        /// The outer three-column grid, reassigned on every render by its Set callback and cleared
        /// on unmount; Apply does nothing while it is null.
        /// </summary>
        internal Grid Root { get; set; }
        /// <summary>
        /// Null until the first render, so the first render never animates, because planning
        /// requires a known previous mode.
        /// </summary>
        internal PanelMode? Mode { get; set; }
        internal PanelMode From { get; set; }
        internal PanelMode To { get; set; }
        internal double Start { get; set; }
        internal double Target { get; set; }
        /// <summary>
        /// Viewport width at which the motion was planned; Render cancels an active motion when the
        /// width differs from it.
        /// </summary>
        internal double Width { get; set; }
        internal bool Pending { get; set; }
        internal long Generation { get; set; }
        /// <summary>
        /// Optional per-frame hook, set by Render only when an Expanded transition also needs the
        /// tab strip's start reserve to track the moving edge.
        /// </summary>
        internal Action<double> Frame { get; set; }

        private bool Running => _animator?.IsRunning == true;
        internal bool Active => Pending || Running;
        /// <summary>
        /// While pending or idle this reports Start, not Target; callers only rely on it for layout
        /// while Active is true.
        /// </summary>
        internal double Current => Pending || !Running ? Start : _animator.Current;

        /// <summary>
        /// Stops the animator and drops any pending start; Start and Target keep their values but
        /// are ignored once Active is false.
        /// </summary>
        internal void Cancel()
        {
            _animator?.Cancel();
            Pending = false;
        }

        internal void Run(Action completed)
        {
            // Pending is cleared first so Active from then on reflects only whether the animator
            // is running.
            Pending = false;
            (_animator ??= new WorkspacePaneAnimator(Apply)).Run(Start, Target, completed);
        }

        private void Apply(double extent)
        {
            // Frames are skipped unless the root grid exists and has exactly the three expected
            // columns.
            if (Root is not { ColumnDefinitions.Count: 3 } root)
            {
                return;
            }

            // The divider narrows as the panel approaches zero or full width, so the conversation
            // and panel columns can reach their end sizes.
            root.ColumnDefinitions[1].Width = new GridLength(DividerAt(extent, Width));
            root.ColumnDefinitions[2].Width = new GridLength(extent);
            Frame?.Invoke(extent);
        }

        /// <summary>
        /// Clamps min(extent, width − extent) into [0, DividerWidth]. With width 1000, an extent of
        /// 0 or 1000 gives 0 and an extent of 400 gives min(400, 600) capped at DividerWidth. The
        /// divider therefore disappears at both ends of a Hidden or Expanded transition.
        /// </summary>
        internal static double DividerAt(double extent, double width)
            => Math.Clamp(Math.Min(extent, width - extent), 0, ChatConversationPanelState.DividerWidth);
    }

    /// <summary>
    /// Owns keyboard focus for the root grid. It records the control focused when the panel opens
    /// and moves focus to the selected tab when the panel is presented. While a tab closes, it
    /// redirects focus away from the conversation, and it handles Escape and F6. Created on mount
    /// and disposed on unmount.
    /// </summary>
    private sealed class PanelInteraction : IDisposable
    {
        /// <summary>
        /// Number of dispatcher passes QueueFocus spends trying its target before waiting for
        /// layout or falling back.
        /// </summary>
        private const int FocusAttempts = 4;
        private readonly Grid _root;
        private readonly ChatConversationPanelState _state;
        private readonly Func<int, Control> _tabAt;
        /// <summary>
        /// Kept in a field so that Dispose removes the same delegate instance that was added.
        /// </summary>
        private readonly TypedEventHandler<UIElement, GettingFocusEventArgs> _redirectClosingFocus;
        private FrameworkElement _panel;
        private FrameworkElement _conversation;
        private Control _opener;
        private string _openerId;
        private string _selected;
        private bool _presented;
        private bool _narrow;
        private bool _expanded;
        private Action _toggle;
        /// <summary>
        /// Counter bumped by each QueueFocus and by Dispose; queued attempts carrying an older
        /// value do nothing.
        /// </summary>
        private long _focusRevision;
        /// <summary>
        /// The OpenVersion seen at the last Update; a state OpenVersion different from it marks a
        /// fresh open for CaptureOpener and Update.
        /// </summary>
        private long _openVersion;
        /// <summary>
        /// Lets only the most recent BeforeClose clear _closing, so an earlier close's delayed
        /// reset cannot end a later close window early.
        /// </summary>
        private long _closeRevision;
        private bool _closing;
        /// <summary>
        /// The single LayoutUpdated handler FocusWhenUsable may have attached, remembered so it can
        /// be removed.
        /// </summary>
        private EventHandler<object> _pendingLayout;

        internal PanelInteraction(Grid root, ChatConversationPanelState state, Func<int, Control> tabAt)
        {
            _root = root;
            _state = state;
            _tabAt = tabAt;
            _redirectClosingFocus = RedirectClosingFocus;
            // handledEventsToo is true so the redirect runs even when an inner element has already
            // marked GettingFocus handled.
            root.AddHandler(UIElement.GettingFocusEvent, _redirectClosingFocus, true);
            root.KeyDown += KeyDown;
            state.Changed += CaptureOpener;
        }

        /// <summary>
        /// Runs on every state change but acts only while open and before Update has seen the new
        /// OpenVersion. It records the focused control if that control is outside the panel, along
        /// with its automation id, which OpenerTarget later compares.
        /// </summary>
        private void CaptureOpener()
        {
            if (!_state.IsOpen || _state.OpenVersion == _openVersion)
            {
                return;
            }

            if (_root.XamlRoot is { } xamlRoot &&
                FocusManager.GetFocusedElement(xamlRoot) is Control focused &&
                (_panel is null || !IsWithin(focused, _panel)))
            {
                _opener = focused;
                _openerId = AutomationProperties.GetAutomationId(focused);
            }
        }

        internal void SetConversation(FrameworkElement conversation)
            => _conversation = conversation;

        /// <summary>
        /// Called from the panel grid's Set callback on every render. It queues focus to the
        /// selected tab when the panel has just been presented, the selection changed, or a new
        /// open happened, unless the state is passive. Only after that does it store the new values
        /// used for the next comparison.
        /// </summary>
        internal void Update(FrameworkElement panel, bool narrow, bool expanded, bool presented, Action toggle)
        {
            _panel = panel;
            _narrow = narrow;
            _expanded = expanded;
            _toggle = toggle;
            if (presented && !_state.Passive &&
                (!_presented || _selected != _state.Selected || _openVersion != _state.OpenVersion))
            {
                QueueSelectedTabFocus(panel);
            }

            _presented = presented;
            _selected = _state.Selected;
            _openVersion = _state.OpenVersion;
            panel.TabFocusNavigation = KeyboardNavigationMode.Local;
            // In narrow mode with the panel presented, Tab navigation cycles inside the root
            // instead of leaving it; otherwise Tab moves out normally.
            _root.TabFocusNavigation = narrow && presented
                ? KeyboardNavigationMode.Cycle : KeyboardNavigationMode.Local;
        }

        /// <summary>
        /// Bumping _focusRevision and capturing state.Revision makes earlier queued attempts and
        /// attempts made before a state change stale. Each attempt is a Low-priority dispatcher
        /// item, so focus is tried after pending layout work. With FocusAttempts at 4, remaining
        /// runs 4, 3, 2, 1. After the last failure it either waits for layout (awaitTarget with a
        /// non-null target) or tries the fallback.
        /// </summary>
        private void QueueFocus(
            Func<Control> target,
            Func<Control> fallback = null,
            bool awaitTarget = false)
        {
            var revision = ++_focusRevision;
            var generation = _state.Revision;
            // An attempt still applies only if no newer QueueFocus ran, the state revision is
            // unchanged, and the root is still loaded.
            bool Current() => revision == _focusRevision &&
                generation == _state.Revision && _root.IsLoaded;
            // Any earlier layout wait is dropped, because this request supersedes it.
            DetachPendingLayout();

            void TryAt(int remaining) => _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (!Current()) return;
                var focus = target();
                if (TryFocus(focus)) return;
                if (remaining > 1) TryAt(remaining - 1);
                else if (awaitTarget && focus != null)
                    FocusWhenUsable(target, Current);
                else TryFocus(fallback?.Invoke());
            });
            TryAt(FocusAttempts);
        }

        /// <summary>
        /// Aims at the selected tab and, if it never becomes usable, at the panel's first focusable
        /// element; awaitTarget keeps waiting when the tab exists but is not yet usable.
        /// </summary>
        private void QueueSelectedTabFocus(FrameworkElement panel)
            => QueueFocus(SelectedTab, () => FocusManager.FindFirstFocusableElement(panel) as Control, true);

        /// <summary>
        /// Waits on LayoutUpdated until the target passes IsUsable, then posts one Low-priority
        /// focus attempt. It gives up when the request stops applying: a stale queue, the panel no
        /// longer presented, the state passive, or the selection changed. The final attempt is
        /// skipped if focus moved to another element after the wait began.
        /// </summary>
        private void FocusWhenUsable(Func<Control> target, Func<bool> current)
        {
            // Snapshot of the focused element at wait start; Later compares against it before
            // focusing.
            var focusedBefore = _root.XamlRoot == null
                ? null : FocusManager.GetFocusedElement(_root.XamlRoot);
            var requested = _state.Selected;
            bool Usable() => current() && _presented && !_state.Passive && _state.Selected == requested;
            void Later() => _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (Usable() && _root.XamlRoot is { } root &&
                    FocusManager.GetFocusedElement(root) == focusedBefore)
                    TryFocus(target());
            });
            EventHandler<object> wait = (_, _) =>
            {
                if (!Usable())
                {
                    DetachPendingLayout();
                    return;
                }
                // The target is re-evaluated on each layout pass, because the tab control may be
                // created or shown only after some passes.
                if (!IsUsable(target()))
                    return;
                DetachPendingLayout();
                Later();
            };
            _root.LayoutUpdated += wait;
            // Recorded so DetachPendingLayout, a new QueueFocus or Dispose can remove it.
            _pendingLayout = wait;
        }

        private void DetachPendingLayout()
        {
            if (_pendingLayout is { } wait)
                _root.LayoutUpdated -= wait;
            _pendingLayout = null;
        }

        /// <summary>
        /// Returns false for null or unusable controls without calling Focus; otherwise returns
        /// whether Focus reports success.
        /// </summary>
        private bool TryFocus(Control control)
            => IsUsable(control) && control.Focus(FocusState.Programmatic);

        /// <summary>
        /// A control counts as focusable here only if it is loaded, enabled and in the root's
        /// XamlRoot. No ancestor up the visual tree may be Collapsed, and it may not sit inside a
        /// collapsed Expander's content.
        /// </summary>
        private bool IsUsable(Control control)
        {
            if (control is not { IsLoaded: true, IsEnabled: true } ||
                control.XamlRoot != _root.XamlRoot)
                return false;
            for (DependencyObject element = control; element != null;
                 element = VisualTreeHelper.GetParent(element))
            {
                if (element is UIElement visual && visual.Visibility == Visibility.Collapsed)
                    return false;
                if (element is Expander { IsExpanded: false, Content: DependencyObject content } &&
                    IsWithin(control, content))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns focus outside the panel: first the recorded opener, else the conversation's
        /// first focusable element, with no layout wait.
        /// </summary>
        internal void Restore()
            => QueueFocus(OpenerTarget, ConversationTarget);

        /// <summary>
        /// Yields the opener only while its automation id still equals the one recorded at capture;
        /// otherwise null, so Restore uses its fallback.
        /// </summary>
        private Control OpenerTarget()
            => _opener is { } opener && AutomationProperties.GetAutomationId(opener) == _openerId
                ? opener : null;

        /// <summary>
        /// Uses the selected slot's position in state.Tabs as the TabView item index, so it relies
        /// on both orders matching; returns null when nothing is selected or the slot is absent.
        /// </summary>
        private Control SelectedTab()
        {
            var selected = _state.Selected;
            var index = selected == null ? -1 : _state.Tabs.ToList().IndexOf(selected);
            return index < 0 ? null : _tabAt(index);
        }

        private Control ConversationTarget()
            => _conversation is { } conversation
                ? FocusManager.FindFirstFocusableElement(conversation) as Control : null;

        /// <summary>
        /// Must run before state.Close, because it finds the slot in the still-unchanged tab list.
        /// It acts only when focus is nowhere, is on the closing tab, or is anywhere in the panel
        /// while the selected tab closes.
        /// </summary>
        internal void BeforeClose(string slot)
        {
            var index = _state.Tabs.ToList().IndexOf(slot);
            if (index < 0 || _panel is not { } panel || _root.XamlRoot is not { } root)
                return;
            var focused = FocusManager.GetFocusedElement(root) as DependencyObject;
            var ownsFocus = focused == null ||
                _tabAt(index) is { } target && IsWithin(focused, target) ||
                slot == _state.Selected && IsWithin(focused, panel);
            if (!ownsFocus)
                return;

            // Closing the only tab sends focus to the opener; other cases pick a neighbouring tab.
            if (_state.Tabs.Count == 1)
                TryFocus(OpenerTarget());
            else
            {
                // Closing the selected tab moves focus to the tab on its right, or to the left
                // when it is last. With tabs [a, b, c], closing b focuses c and closing c focuses
                // b. Closing an unselected tab keeps focus on the selected one.
                var next = slot == _state.Selected
                    ? _state.Tabs[index + 1 < _state.Tabs.Count ? index + 1 : index - 1]
                    : _state.Selected;
                if (next != null)
                    TryFocus(_tabAt(_state.Tabs.ToList().IndexOf(next)));
            }

            // Opens a closing window that lasts two Low-priority dispatcher passes, long enough
            // for the removal to settle, during which RedirectClosingFocus intercepts focus.
            var closing = ++_closeRevision;
            _closing = true;
            _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                _root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (closing == _closeRevision) _closing = false;
                }));
        }

        /// <summary>
        /// While a close is settling, focus heading anywhere into the conversation is diverted to
        /// the selected tab, or to the opener when nothing is selected. If the target is unusable
        /// or the redirect is refused, the focus change is cancelled.
        /// </summary>
        private void RedirectClosingFocus(UIElement sender, GettingFocusEventArgs args)
        {
            if (!_closing || _conversation is not { } conversation ||
                args.NewFocusedElement is not DependencyObject candidate ||
                !IsWithin(candidate, conversation))
                return;
            var target = _state.Selected == null ? OpenerTarget() : SelectedTab();
            if (target == candidate)
                return;
            if (!IsUsable(target) || !args.TrySetNewFocusedElement(target))
                args.TryCancel();
        }

        /// <summary>
        /// After a close that left no selection, focus is queued back to the opener or the
        /// conversation.
        /// </summary>
        internal void AfterClose()
        {
            if (_state.Selected == null)
                Restore();
        }

        /// <summary>
        /// Escape closes the selected tab, or hides the panel if none is selected. It acts when
        /// focus is inside the panel, or in narrow mode while the panel covers the conversation. F6
        /// moves between panel and conversation: in narrow mode it runs the toggle, and from inside
        /// an expanded panel it calls ToggleExpanded first.
        /// </summary>
        private void KeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (!_state.IsOpen || _root.XamlRoot is not { } root)
                return;
            var focused = _panel != null &&
                FocusManager.GetFocusedElement(root) is DependencyObject element &&
                IsWithin(element, _panel);
            if (args.Key == VirtualKey.Escape && (focused || _narrow && _presented))
            {
                var selected = _state.Selected;
                if (selected != null)
                {
                    BeforeClose(selected);
                    _state.Close(selected);
                }
                else
                    _state.Hide();
                AfterClose();
                args.Handled = true;
                return;
            }

            if (args.Key == VirtualKey.F6)
            {
                if (_narrow) _toggle?.Invoke();
                else if (_expanded && focused) _state.ToggleExpanded();
                // Focus inside the panel goes back to the opener or conversation; focus elsewhere
                // is queued to the selected tab.
                if (focused) Restore();
                else
                {
                    if (_panel is { } panel) QueueSelectedTabFocus(panel);
                }
                args.Handled = true;
            }
        }

        /// <summary>
        /// Walks up visual parents starting with the element itself, so an element counts as within
        /// itself.
        /// </summary>
        private static bool IsWithin(DependencyObject element, DependencyObject parent)
        {
            for (; element != null; element = VisualTreeHelper.GetParent(element))
                if (element == parent) return true;
            return false;
        }

        /// <summary>
        /// Bumping _focusRevision makes queued dispatcher attempts return early. Handlers and
        /// references are then released so the root and state no longer call into this instance.
        /// </summary>
        public void Dispose()
        {
            _focusRevision++;
            DetachPendingLayout();
            _closing = false;
            _root.RemoveHandler(UIElement.GettingFocusEvent, _redirectClosingFocus);
            _root.KeyDown -= KeyDown;
            _state.Changed -= CaptureOpener;
            _opener = null;
            _conversation = null;
        }
    }

    /// <summary>
    /// Connects the resize button's pointer drags and arrow, Home and End keys to state.Resize.
    /// Instances live in a weak table keyed by the button, so Detach can find the exact delegates
    /// that Attach added.
    /// </summary>
    private sealed class PanelResize
    {
        /// <summary>
        /// ConditionalWeakTable entries do not keep the button alive; Add throws if the button
        /// already has a binding, so Attach relies on Detach having run first.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, PanelResize> Bindings = new();
        private readonly Button _button;
        private readonly ChatConversationPanelState _state;
        private readonly Func<double> _viewportWidth;
        private readonly PointerEventHandler _pressed;
        private readonly PointerEventHandler _moved;
        private readonly PointerEventHandler _released;
        private double? _origin;
        private double _width;

        private PanelResize(Button button, ChatConversationPanelState state, Func<double> viewportWidth)
        {
            _button = button;
            _state = state;
            _viewportWidth = viewportWidth;
            _pressed = Pressed;
            _moved = Moved;
            _released = Released;
            // handledEventsToo is true so the drag handlers still run when the Button's own
            // pointer handling marks the events handled.
            button.AddHandler(UIElement.PointerPressedEvent, _pressed, true);
            button.AddHandler(UIElement.PointerMovedEvent, _moved, true);
            button.AddHandler(UIElement.PointerReleasedEvent, _released, true);
            // Losing capture or cancelling the pointer ends a drag just like a release.
            button.AddHandler(UIElement.PointerCaptureLostEvent, _released, true);
            button.AddHandler(UIElement.PointerCanceledEvent, _released, true);
            button.KeyDown += KeyDown;
        }

        internal static void Attach(Button button, ChatConversationPanelState state, Func<double> viewportWidth)
            => Bindings.Add(button, new(button, state, viewportWidth));

        internal static void Detach(Button button)
        {
            if (!Bindings.TryGetValue(button, out var binding))
                return;
            button.RemoveHandler(UIElement.PointerPressedEvent, binding._pressed);
            button.RemoveHandler(UIElement.PointerMovedEvent, binding._moved);
            button.RemoveHandler(UIElement.PointerReleasedEvent, binding._released);
            button.RemoveHandler(UIElement.PointerCaptureLostEvent, binding._released);
            button.RemoveHandler(UIElement.PointerCanceledEvent, binding._released);
            button.KeyDown -= binding.KeyDown;
            button.ReleasePointerCaptures();
            Bindings.Remove(button);
        }

        /// <summary>
        /// In right-to-left layouts the panel sits on the opposite side, so drags and arrow keys
        /// are mirrored.
        /// </summary>
        private int Direction => _button.FlowDirection == FlowDirection.RightToLeft ? -1 : 1;

        /// <summary>
        /// Only a left-button press starts a drag. It records the pointer's X relative to the
        /// window (null target) and the panel's current effective width as the drag baseline.
        /// </summary>
        private void Pressed(object sender, PointerRoutedEventArgs args)
        {
            var point = args.GetCurrentPoint(_button);
            if (!point.Properties.IsLeftButtonPressed)
                return;
            _origin = args.GetCurrentPoint(null).Position.X;
            _width = _state.EffectiveWidth(_viewportWidth());
            _button.CapturePointer(args.Pointer);
            args.Handled = true;
        }

        /// <summary>
        /// Pointer movement toward the start side widens the panel. With an origin X of 500, a
        /// start width of 360 and the pointer at 460 in left-to-right layout, the request is 360 +
        /// 1 × (500 − 460) = 400.
        /// </summary>
        private void Moved(object sender, PointerRoutedEventArgs args)
        {
            if (_origin is { } origin)
                Resize(_width + Direction * (origin - args.GetCurrentPoint(null).Position.X));
        }

        /// <summary>
        /// Clearing the origin stops Moved from resizing until the next left press.
        /// </summary>
        private void Released(object sender, PointerRoutedEventArgs args)
        {
            _origin = null;
            _button.ReleasePointerCapture(args.Pointer);
        }

        /// <summary>
        /// Left adds ResizeStep and Right subtracts it in left-to-right layouts, reversed in
        /// right-to-left. Home jumps to MinimumPanelWidth and End to the viewport's maximum. Other
        /// keys stay unhandled.
        /// </summary>
        private void KeyDown(object sender, KeyRoutedEventArgs args)
        {
            var width = _state.EffectiveWidth(_viewportWidth());
            double? next = args.Key switch
            {
                VirtualKey.Left => width + Direction * ChatConversationPanelState.ResizeStep,
                VirtualKey.Right => width - Direction * ChatConversationPanelState.ResizeStep,
                VirtualKey.Home => ChatConversationPanelState.MinimumPanelWidth,
                VirtualKey.End => ChatConversationPanelState.MaximumWidthForViewport(_viewportWidth()),
                _ => null
            };
            if (next is not { } value)
                return;
            Resize(value);
            args.Handled = true;
        }

        /// <summary>
        /// Always passes the current viewport's maximum alongside the requested width.
        /// </summary>
        private void Resize(double width)
            => _state.Resize(width, ChatConversationPanelState.MaximumWidthForViewport(_viewportWidth()));
    }

    /// <summary>
    /// Looks up localized text under the key "Chat_Panel_" followed by the given name.
    /// </summary>
    private static string Text(string name) => LocalizationHelper.GetString($"Chat_Panel_{name}");

    /// <summary>
    /// Render pins the conversation and panel hosts to fixed left-aligned widths while their column
    /// animates, so the column clips or reveals them instead of reflowing them. Null removes both
    /// local values, restoring the defaults. Negative widths become 0.
    /// </summary>
    private static void Pin(FrameworkElement control, double? width)
    {
        if (width is { } value)
        {
            control.Width = Math.Max(0, value);
            control.HorizontalAlignment = HorizontalAlignment.Left;
        }
        else
        {
            control.ClearValue(FrameworkElement.WidthProperty);
            control.ClearValue(FrameworkElement.HorizontalAlignmentProperty);
        }
    }

    /// <summary>
    /// Keeps the tab strip's start and end clear by placing a non-hit-testable Border of the given
    /// width in the strip header or footer. An existing Border is resized rather than replaced, and
    /// a zero or negative width removes it.
    /// </summary>
    private static void ReserveTabStripEdges(TabView view, double start, double end)
    {
        void Reserve(DependencyProperty slot, double width)
        {
            if (width <= 0)
            {
                view.ClearValue(slot);
                return;
            }
            if (view.GetValue(slot) is not Border reserve)
                view.SetValue(slot, reserve = new() { IsHitTestVisible = false });
            reserve.Width = width;
        }
        Reserve(TabView.TabStripHeaderProperty, start);
        Reserve(TabView.TabStripFooterProperty, end);
    }

    /// <summary>
    /// Each tab's content is a hidden Border tagged with its slot string by Render; any other item
    /// yields null.
    /// </summary>
    private static string SlotOf(object item) =>
        item is TabViewItem { Content: FrameworkElement { Tag: string } marker } ? (string)marker.Tag : null;

    /// <summary>
    /// Reapplied on mount, on every render and on each collection change, since native items can
    /// appear without the style. The icon is replaced only when its glyph differs, so repeated
    /// calls leave existing icons alone.
    /// </summary>
    private static void ApplyTabAppearance(TabView view)
    {
        var style = (Style)Application.Current.Resources["ChatPanelTabStyle"];
        foreach (var tab in view.TabItems.OfType<TabViewItem>())
        {
            tab.Style = style;
            tab.MaxWidth = TabMaximumWidth;
            // Slots other than the four named ones, including details, share the final glyph.
            var icon = SlotOf(tab) is "subagents" ? "\uE99A" : SlotOf(tab) is "dashboard" ? "\uF246" :
                SlotOf(tab) == "files" ? "\uE8DA" : SlotOf(tab) is "file" ? "\uE8A5" : "\uE756";
            if (tab.IconSource is not FontIconSource { Glyph: var existing } || existing != icon)
                tab.IconSource = new FontIconSource
                {
                    Glyph = icon,
                    FontFamily = FluentIconCatalog.SymbolThemeFontFamily,
                    FontSize = 16
                };
        }
    }

    /// <summary>
    /// The file tab shows the sanitized file name when it is non-empty, else localized "File";
    /// every unnamed slot is titled "Details".
    /// </summary>
    private static string TabTitle(string slot, ChatConversationPanelState state)
        => slot switch
        {
            "subagents" => LocalizationHelper.GetString("Chat_Subagents_Title"),
            "dashboard" => Text("Dashboard"),
            "files" => LocalizationHelper.GetString("Chat_Files_Title"),
            "file" => state.File is { } file
                && NativeToolProjector.SanitizeToolDisplayValue(file.Name) is { Length: > 0 } value ? value : Text("File"),
            _ => Text("Details")
        };

    /// <summary>
    /// Empty when there is no target or dashboards state, a disconnected view when no client
    /// exists, and otherwise the board view. Its props include ConnectionRevision, so a new
    /// connection revision yields new props.
    /// </summary>
    private static Element DashboardBody(
        SelvaVia.Shared.Dashboards.BoardSessionTarget target,
        DashboardsPageState dashboards)
    {
        if (target == null || dashboards == null)
            return Factories.Empty();
        if (dashboards.Client is not { } client)
            return DashboardsStates.Disconnected(dashboards);
        return Factories.Component<ReactorBoardView, BoardViewProps>(
            new(dashboards, client, target, dashboards.ConnectionRevision));
    }

    public override Element Render()
    {
        var state = Props.State;
        // The value is discarded; incrementing it on each state Changed event only forces a
        // re-render.
        var (_, setRevision) = UseState(0L, true);
        // Width starts at 800 until ChatVisuals.Observe reports the measured root width through
        // setWidth.
        var (width, setWidth) = UseState(800d);
        // Mirrors the latest width for PanelResize, which is attached once on mount and would
        // otherwise keep reading a stale width.
        var viewportWidth = UseRef(width);
        viewportWidth.Current = width;
        // In narrow mode the panel is presented only while this is true; MinimizeOrRestore flips
        // it, and each new OpenVersion resets it to true.
        var (showCompact, setShowCompact) = UseState(true);
        // The root's Y position in the window, used to pull the divider and panel up into the
        // title row when the tab strip joins it.
        var (topOffset, setTopOffset) = UseState(0d);
        var topOffsetRef = UseRef(0d);
        var layoutWatch = UseRef<TypedEventHandler<FrameworkElement, EffectiveViewportChangedEventArgs>>(null);
        var focus = UseRef<PanelInteraction>(null);
        var tabView = UseRef<TabView>(null);
        var motion = UseRef<PanelWidthMotion>(null);
        motion.Current ??= new PanelWidthMotion();
        // The value is unused; setSettled with the motion's new Generation re-renders once an
        // animation finishes.
        var (settled, setSettled) = UseState(0L);
        // The tab-order handler is created once, so it reads the current state through this ref
        // rather than a captured value.
        var latestState = UseRef(state);
        latestState.Current = state;
        // True between the TabView removing an item on its own and the matching insert being
        // adopted; selection changes are ignored meanwhile.
        var movePending = UseRef(false);
        // Updated each render so that reconciliation removals, which happen after the count drops,
        // never match count − 1. Only a removal the TabView makes by itself leaves exactly one
        // fewer native item than rendered, and that is taken as the start of a reorder.
        var renderedTabCount = UseRef(state.Tabs.Count);
        renderedTabCount.Current = state.Tabs.Count;
        // Created once so OnUnmount removes the same delegate OnMount added.
        var adoptNativeOrder = UseRef<TypedEventHandler<TabView, IVectorChangedEventArgs>>(null);
        adoptNativeOrder.Current ??= (view, args) =>
        {
            ApplyTabAppearance(view);
            if (args.CollectionChange == CollectionChange.ItemRemoved &&
                view.TabItems.Count == renderedTabCount.Current - 1)
            {
                movePending.Current = true;
                return;
            }
            if (args.CollectionChange != CollectionChange.ItemInserted)
                return;
            // Reads the slot order the user produced by dragging; if any native item lacks a slot
            // marker, the order is not adopted.
            var order = view.TabItems.Select(SlotOf).ToArray();
            if (order.Any(slot => slot == null))
                return;
            var target = latestState.Current;
            var revision = target.Revision;
            // Reorder is deferred to the dispatcher and applied only if the same TabView and state
            // object are current and the state revision is unchanged, so any intervening state
            // change wins. movePending is cleared either way.
            view.DispatcherQueue.TryEnqueue(() =>
            {
                movePending.Current = false;
                if (tabView.Current == view && latestState.Current == target && target.Revision == revision)
                    target.Reorder(order);
            });
        };

        // Resubscribes whenever the state object changes; the local counter gives setRevision a
        // new value on every Changed event.
        UseEffect<ChatConversationPanelState>(() =>
        {
            long revision = 0;
            void Update() => setRevision(++revision);
            state.Changed += Update;
            return () => state.Changed -= Update;
        }, state);

        var tabs = state.Tabs.ToArray();
        var selected = state.Selected;
        var isOpen = state.IsOpen;
        var compact = isOpen && tabs.Length == 0;
        // Example: at width 1000, open, not expanded and not passive, the panel is presented,
        // split and beside a visible conversation. At width 600 with showCompact false it is
        // Narrow, not presented, and the conversation stays visible.
        var narrow = width < 652;
        var presented = isOpen && (!narrow || (showCompact && !state.Passive));
        var expanded = presented && !narrow && state.Expanded;
        // Split requires only an open, wide, non-expanded panel; in wide layouts presented equals
        // isOpen, so this matches the presented split case.
        var split = isOpen && !narrow && !expanded;
        var conversationVisible = !presented || (!narrow && !expanded);
        // Expanded panels test the join against the full width; split panels test it against their
        // effective width.
        var joinsTitleRow = presented && !narrow &&
            state.CanJoinTitleRow(expanded ? width : state.EffectiveWidth(width), expanded);
        var mode = narrow ? PanelMode.Narrow
            : !presented ? PanelMode.Hidden : expanded ? PanelMode.Expanded : PanelMode.Split;
        // A viewport width change mid-motion cancels it, so the columns snap to the widths derived
        // for the new width.
        if (motion.Current.Active && width != motion.Current.Width)
            motion.Current.Cancel();
        // A mode change animates only when the previous mode is known, neither end is Narrow, the
        // width is positive, the root grid is loaded and animations are enabled. Otherwise any
        // motion is cancelled and columns jump.
        if (mode != motion.Current.Mode)
        {
            if (motion.Current.Mode is { } previousMode && previousMode != PanelMode.Narrow &&
                mode != PanelMode.Narrow && width > 0 &&
                motion.Current.Root is { } panelRoot && panelRoot.IsLoaded &&
                ChatMotion.AnimationsEnabled)
            {
                // A reversal mid-motion starts from the current animated extent. Example: Split to
                // Expanded at width 1000 with an effective width of 360 runs from 360 to 1000.
                motion.Current.Start = motion.Current.Active
                    ? motion.Current.Current : PanelExtent(previousMode);
                motion.Current.Target = PanelExtent(mode);
                motion.Current.From = previousMode;
                motion.Current.To = mode;
                motion.Current.Width = width;
                motion.Current.Pending = true;
            }
            else
                motion.Current.Cancel();
            // Recorded even when no motion was planned, so the next change compares against this
            // mode.
            motion.Current.Mode = mode;
        }

        var animating = motion.Current.Active;
        // Symmetric test: true for a motion in either direction between the two modes.
        bool PanelAnimates(PanelMode a, PanelMode b) =>
            animating && ((motion.Current.From == a && motion.Current.To == b) ||
                (motion.Current.From == b && motion.Current.To == a));
        var involvesExpanded = animating &&
            (motion.Current.From == PanelMode.Expanded || motion.Current.To == PanelMode.Expanded);
        // Whether the tab strip would join the title row in a given mode; Hidden and Narrow never
        // join.
        var StripJoins = (PanelMode value) => value switch
        {
            PanelMode.Split => state.CanJoinTitleRow(state.EffectiveWidth(width), false),
            PanelMode.Expanded => state.CanJoinTitleRow(width, true),
            _ => false
        };
        // While animating, the strip keeps the joined layout if either end joins, so the header
        // does not switch layout mid-motion.
        var visualJoins = animating
            ? StripJoins(motion.Current.From) || StripJoins(motion.Current.To)
            : joinsTitleRow;
        var tabOffset = visualJoins ? topOffset : 0d;
        var startInset = joinsTitleRow && expanded ? state.TitleRowStartInset : 0d;
        var endInset = visualJoins ? state.TitleRowEndInset : 0d;
        var tabSpacer = visualJoins ? state.TitleRowHeight - state.TitleRowCaptionHeight : 0d;
        // Outside Expanded transitions the reserve is fixed. During them it shrinks as the panel's
        // start edge moves away from the window start: TitleRowStartInset − (width − extent),
        // floored at 0. With an inset of 80 and width 1000, extent 960 gives 40 and extent 900
        // gives 0.
        double StartReserve(double extent) => visualJoins
            ? (involvesExpanded ? Math.Max(0, state.TitleRowStartInset - (width - extent)) : startInset)
            : 0;
        void ApplyTabStripReserve(double extent)
        {
            if (tabView.Current is { } control)
                ReserveTabStripEdges(control, StartReserve(extent), endInset);
        }
        // Per-frame reserve updates are needed only when the reserve depends on the animated
        // extent.
        motion.Current.Frame = involvesExpanded && visualJoins ? ApplyTabStripReserve : null;

        // Pushes the derived presentation into the shared state after each render where any of
        // these inputs changed.
        UseEffect(() =>
        {
            state.SetPresentation(presented, narrow, joinsTitleRow);
            return () => {};
        }, presented, narrow, joinsTitleRow, state);

        var updateVisibility = Props.ConversationVisibilityChanged;
        // Reports conversation visibility to the parent; the cleanup reports true before each
        // change and on unmount.
        UseEffect(() =>
        {
            updateVisibility?.Invoke(conversationVisible);
            return () => updateVisibility?.Invoke(true);
        }, conversationVisible, updateVisibility);

        // Every new open shows the panel again, even if it was minimized in narrow mode.
        UseEffect(() =>
        {
            setShowCompact(true);
            return () => {};
        }, state.OpenVersion);

        // Tab headers carry only an invisible Border whose Tag is the slot; the real bodies are
        // rendered separately below.
        var tabNodes = tabs.Select(tab =>
            Factories.Tab(TabTitle(tab, state),
                Factories.Border((Element)null).IsVisible(false).Set((Border marker) => marker.Tag = tab)) with
            {
                IsClosable = true
            }).ToArray();

        // Array.IndexOf yields −1 when the selection is not among the tabs.
        var tabStrip = Factories.TabView(
                Array.IndexOf(tabs, selected),
                index =>
                {
                    // Selection events are ignored while a drag reorder is pending or the native
                    // strip has fewer items than rendered.
                    if (movePending.Current ||
                        (tabView.Current is { } current && current.TabItems.Count < tabs.Length))
                        return;
                    // SlotAt prefers the native item order, so an index reported by the TabView
                    // maps to the right slot after a native reorder.
                    var slot = SlotAt(index);
                    if (slot != null)
                        state.Select(slot);
                },
                tabNodes)
            .IsAddTabButtonVisible(false)
            .CanDragTabs(false)
            .CanReorderTabs(true)
            .TabWidthMode(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.Equal)
            .Padding(0)
            .Background(Theme.Ref("ChatCanvasBrush"))
            .Resources((ReactorElements.ResourceBuilder resources) => resources
                .Set("TabViewItemMaxWidth", TabMaximumWidth)
                .Set("TabViewBorderBrush", Theme.Ref("SubtleFillColorTransparentBrush")))
            .CloseButtonOverlayMode(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.OnPointerOver)
            .TabCloseRequested(index =>
            {
                var slot = SlotAt(index);
                if (slot != null)
                {
                    focus.Current?.BeforeClose(slot);
                    state.Close(slot);
                    focus.Current?.AfterClose();
                }
            })
            .AutomationName(Text("Tabs"))
            .AutomationId("ConversationPanelTabs")
            .OnMount(control =>
            {
                // Registers the native TabView with the state and starts adopting native reorders.
                var view = (TabView)control;
                tabView.Current = view;
                ApplyTabAppearance(view);
                view.TabItemsChanged += adoptNativeOrder.Current;
                state.SetTabStrip(view);
            })
            .OnUnmount(control =>
            {
                // Unhooks the reorder handler and strips appearance values from the items; the
                // state's tab strip is cleared only if it still points at this control.
                var view = (TabView)control;
                view.TabItemsChanged -= adoptNativeOrder.Current;
                foreach (var tab in view.TabItems.OfType<TabViewItem>())
                {
                    tab.ClearValue(FrameworkElement.StyleProperty);
                    tab.IconSource = null;
                }
                tabView.Current = null;
                if (state.TabStrip == control)
                    state.SetTabStrip(null);
            });

        // Every tab body stays mounted and only the selected one is visible. Keys tie details
        // bodies to the request, dashboard bodies to the session and file bodies to FileBodyKey,
        // so a new target builds a fresh body.
        var bodyNodes = tabs.Select(slot =>
        {
            Element body = slot switch
            {
                "subagents" => Props.Subagents ?? Factories.Empty(),
                "dashboard" => DashboardBody(state.Dashboard, Props.Dashboards),
                "files" => Props.Files ?? Factories.Empty(),
                "file" => state.File is { } file
                    ? Factories.Component<ReactorChatWorkspaceFile, ReactorChatWorkspaceFileProps>(
                        new(file, Props.LoadWorkspaceFile))
                    : Factories.TextBlock(Text("Unavailable")).TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap).Margin(16),
                _ when state.Details is { } request && state.Resolve(request) is { } item =>
                    ToolCallCardRenderer.BuildPanelDetails(
                        Props.Timeline ?? new ChatTimelinePresentationContext(
                            request.SessionKey,
                            Array.Empty<SelvaVia.Chat.ChatTimelineItem>(),
                            false),
                        item,
                        presented && slot == selected),
                _ => Factories.TextBlock(Text("Unavailable")).TextWrapping(global::Microsoft.UI.Xaml.TextWrapping.Wrap).Margin(16)
            };
            // The rise-in reveal plays when a tab's body becomes the selected one.
            return ChatMotion.EnterWhenShown(
                    ChatMotion.Host(Factories.Border(body).IsVisible(slot == selected)),
                    slot == selected,
                    new System.Numerics.Vector3(0, TabBodyRise, 0),
                    TabBodyRevealMilliseconds,
                    true,
                    true)
                .WithKey(slot switch
                {
                    "details" => state.Details?.ToString() ?? slot,
                    "dashboard" => $"dashboard:{state.Dashboard?.SessionKey}",
                    "file" => state.FileBodyKey ?? slot,
                    _ => slot
                });
        }).Cast<Element>().ToArray();

        // Compact (open with no tabs) shows a launcher heading in place of the strip. A joined
        // strip is centred above a bottom spacer, and its edge reserves are reapplied each render
        // from the motion's current extent.
        Element header = !compact
            ? (visualJoins
                    ? tabStrip.VAlign(VerticalAlignment.Center).Margin(0, 0, 0, tabSpacer)
                    : tabStrip.VAlign(VerticalAlignment.Top).Margin(0))
                .Set((TabView control) =>
                {
                    ReserveTabStripEdges(control, StartReserve(motion.Current.Current), endInset);
                    ApplyTabAppearance(control);
                })
                .Grid(0, 0, 1, 1)
            : Factories.TextBlock(Text("Launcher"))
                .FontSize(14)
                .FontWeight(Microsoft.UI.Text.FontWeights.SemiBold)
                .Foreground(Theme.Ref("ChatTextBrush"))
                .Margin(visualJoins
                    ? new Thickness(8 + StartReserve(motion.Current.Current), 0, endInset, tabSpacer)
                    : new Thickness(8, 8, 8, 0))
                .VAlign(visualJoins ? VerticalAlignment.Center : VerticalAlignment.Top)
                .HeadingLevel(AutomationHeadingLevel.Level2)
                .AutomationId("ConversationPanelLauncherTitle")
                .Grid(0, 0, 1, 1);

        // The body grid stacks every tab body in a single cell; compact mode shows the launcher
        // instead.
        Element content = !compact
            ? Factories.Grid([GridSize.Star(1)], [GridSize.Star(1)], bodyNodes).Grid(1, 0, 1, 1)
            : Factories.Border(Props.Launcher ?? Factories.Empty()).WithKey("panel-launcher").Grid(1, 0, 1, 1);

        // When joined, the first row matches the title-row height. The panel stays visible while
        // animating and is not hit-testable while animating toward Hidden, so input passes through
        // as it leaves.
        var panel = ChatMotion.EnterWhenShown(
            ChatMotion.Host(
                Factories.Grid(
                        [GridSize.Star(1)],
                        [visualJoins ? GridSize.Px(state.TitleRowHeight) : GridSize.Auto, GridSize.Star(1)],
                        [header, content])
                    .Background(Theme.Ref("ChatCanvasBrush"))
                    .AutomationId("ConversationPanel")
                    .IsVisible(presented || animating)
                    .IsHitTestVisible(!animating || motion.Current.To != PanelMode.Hidden)
                    .Set((Grid control) =>
                    {
                        // Clearing the local Background lets the value from ChatCanvasStyle apply.
                        control.Style = (Style)Application.Current.Resources["ChatCanvasStyle"];
                        control.ClearValue(Panel.BackgroundProperty);
                        // Keeps PanelInteraction in sync with this render's panel element and
                        // mode.
                        focus.Current?.Update(control, narrow, expanded, presented, MinimizeOrRestore);
                    })),
            presented,
            new System.Numerics.Vector3(0, PanelEnterOffset, 0),
            PanelEnterMilliseconds,
            false,
            narrow);

        // Hidden↔Split pins the panel at its effective width and Hidden↔Expanded at the full
        // width. Split↔Expanded pins the conversation at width − DividerWidth − panel width, e.g.
        // 1000 − DividerWidth − 360, and Hidden↔Expanded pins it at the full width.
        double? panelPin = PanelAnimates(PanelMode.Hidden, PanelMode.Split) ? state.EffectiveWidth(width)
            : PanelAnimates(PanelMode.Hidden, PanelMode.Expanded) ? width : null;
        double? conversationPin = PanelAnimates(PanelMode.Split, PanelMode.Expanded)
            ? width - ChatConversationPanelState.DividerWidth - state.EffectiveWidth(width)
            : PanelAnimates(PanelMode.Hidden, PanelMode.Expanded) ? width : null;
        // While animating, both columns follow the motion's current extent; at rest only Split
        // gives them width.
        var dividerColumn = animating
            ? PanelWidthMotion.DividerAt(motion.Current.Current, width) : split ? ChatConversationPanelState.DividerWidth : 0;
        var panelColumn = animating
            ? motion.Current.Current : split ? state.EffectiveWidth(width) : 0;
        // The conversation stays shown during any animation, so it can be revealed or covered as
        // the panel column moves.
        var conversationShown = conversationVisible || animating;

        // The click action is empty; all resizing comes from PanelResize, attached on mount. The
        // handle shows only in a settled split.
        var resizeHandle = Factories.Button(
                Factories.Border((Element)null)
                    .Background(Theme.Ref("ControlStrokeColorDefaultBrush"))
                    .Width(4)
                    .Height(40),
                () => { })
            .AutomationName(Text("Resize"))
            .HelpText(Text("ResizeHelp"))
            .AutomationId("ConversationPanelResize")
            .ToolTip(Text("Resize"))
            .Resources(ChatVisuals.ToolbarButtonResources)
            .Padding(0)
            .MinWidth(0)
            .Width(12)
            .IsVisible(split && !animating)
            .OnMount(control =>
                PanelResize.Attach((Button)control, state, () => viewportWidth.Current))
            .OnUnmount(control =>
                PanelResize.Detach((Button)control));

        var toggleText = presented ? "Back" : "Show";

        // Row 0 holds the narrow-mode toggle and row 1 the content. The panel sits in column 2
        // while split or animating, and otherwise in column 0 on top of the conversation. The
        // divider and panel are shifted up by tabOffset to reach the title row.
        return Factories.Grid(
                [GridSize.Star(1), GridSize.Px(dividerColumn), GridSize.Px(panelColumn)],
                [GridSize.Auto, GridSize.Star(1)],
                [
                    Factories.Button(Factories.TextBlock(Text(toggleText)), MinimizeOrRestore)
                        .AutomationId("ConversationPanelToggle")
                        .AutomationName(Text(toggleText))
                        .IsVisible(isOpen && narrow)
                        .HAlign(HorizontalAlignment.Left)
                        .Margin(8)
                        .Grid(0, 0, 1, 1),
                    ChatMotion.Host(
                            ChatMotion.EnterWhenShown(
                                ChatMotion.Host(
                                    Factories.Border(Props.Conversation)
                                        .AutomationId("ChatConversation")
                                        .IsVisible(conversationShown)
                                        .Set((Border control) => focus.Current?.SetConversation(control))),
                                conversationShown,
                                System.Numerics.Vector3.Zero,
                                ConversationRevealMilliseconds,
                                false,
                                narrow))
                        .Set((ChatMotionHost control) => Pin(control, conversationPin))
                        .WithKey("chat-conversation")
                        .Grid(1, 0, 1, 1),
                    Factories.Border(Factories.Empty())
                        .Width(1)
                        .Background(Theme.Ref("DividerStrokeColorDefaultBrush"))
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Stretch)
                        .Margin(0, -tabOffset, 0, 0)
                        .IsHitTestVisible(false)
                        .AccessibilityView(AccessibilityView.Raw)
                        .AutomationId("ConversationPanelDivider")
                        .IsVisible(split || animating)
                        .WithKey("conversation-panel-divider")
                        .Grid(1, 1, 1, 1),
                    resizeHandle.Grid(1, 1, 1, 1),
                    ChatMotion.Host(panel)
                        .Set((ChatMotionHost control) => Pin(control, panelPin))
                        .Margin(0, -tabOffset, 0, 0)
                        .WithKey("conversation-panel")
                        .Grid(1, split || animating ? 2 : 0, 1, 1)
                ])
            .Set((Grid control) =>
            {
                // Runs each render: records the root and rewrites the column widths derived for
                // this render over any widths the animator left. It then starts a pending motion,
                // whose completion bumps Generation to re-render.
                motion.Current.Root = control;
                if (control.ColumnDefinitions.Count == 3)
                {
                    control.ColumnDefinitions[1].Width = new GridLength(dividerColumn);
                    control.ColumnDefinitions[2].Width = new GridLength(panelColumn);
                }
                if (motion.Current.Pending)
                    motion.Current.Run(() => setSettled(++motion.Current.Generation));
            })
            .OnMount(control =>
            {
                // Watches the root's size into setWidth and creates the focus handler for this
                // root.
                ChatVisuals.Observe(control, setWidth, null);
                focus.Current = new PanelInteraction((Grid)control, state, TabAt);
                layoutWatch.Current = (view, _) =>
                {
                    if (!control.IsLoaded || control.XamlRoot == null)
                        return;
                    double top;
                    try
                    {
                        // TransformToVisual can throw ArgumentException, for example when the
                        // element is outside the visual tree; that pass is skipped.
                        top = control.TransformToVisual(null).TransformPoint(new()).Y;
                    }
                    catch (ArgumentException)
                    {
                        return;
                    }
                    // Moves under half a pixel are ignored to avoid re-rendering on tiny position
                    // changes.
                    if (Math.Abs(top - topOffsetRef.Current) < 0.5)
                        return;
                    topOffsetRef.Current = top;
                    setTopOffset(top);
                };
                control.EffectiveViewportChanged += layoutWatch.Current;
            })
            .OnUnmount(control =>
            {
                // Stops any motion and drops references to the grid, handlers and focus handler;
                // presentation is reset so the state no longer reports a shown panel.
                motion.Current.Cancel();
                motion.Current.Root = null;
                motion.Current.Frame = null;
                ChatVisuals.StopObserving(control);
                if (layoutWatch.Current is { } watch) control.EffectiveViewportChanged -= watch;
                layoutWatch.Current = null;
                focus.Current?.Dispose();
                focus.Current = null;
                state.SetPresentation(false, false, false);
            });

        // Local functions can be called above their declaration; this gives the panel extent per
        // mode, 0 for Hidden and Narrow.
        double PanelExtent(PanelMode value) => value switch
        {
            PanelMode.Split => state.EffectiveWidth(width),
            PanelMode.Expanded => width,
            _ => 0
        };

        // Prefers the native item at the index; when there is no TabView or the index is out of
        // range, it falls back to the rendered tabs array.
        string SlotAt(int index) =>
            tabView.Current is { } view && index >= 0 && index < view.TabItems.Count
                ? SlotOf(view.TabItems[index])
                : index >= 0 && index < tabs.Length ? tabs[index] : null;

        // Returns the native item as a Control, or null when there is no TabView or the index is
        // out of range.
        Control TabAt(int index)
        {
            var view = tabView.Current;
            return view is null || index < 0 || index >= view.TabItems.Count
                ? null : view.TabItems[index] as Control;
        }

        // Reached from the narrow-mode toggle button and from F6 in narrow mode. When presented it
        // hides the panel and returns focus outward; otherwise it calls Engage and shows the
        // panel.
        void MinimizeOrRestore()
        {
            if (presented)
            {
                setShowCompact(false);
                focus.Current?.Restore();
            }
            else
            {
                state.Engage();
                setShowCompact(true);
            }
        }
    }
}
