/*
 * Holds a single UISettings color-change subscription while any element is watched, and on each
 * change posts every watched element's refresh callback to that element's own dispatcher queue,
 * unsubscribing once Unwatch removes the last element.
 */
namespace EvdeVio.Chat;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using global::Windows.UI.ViewManagement;

/// <summary>
/// Observes only the theme properties consumed by chat adaptive surfaces,
/// refreshes selected elements on their own UI threads, and disposes its one
/// shared subscription with the last observer.
/// </summary>
internal static class ChatThemeChanges
{
    private static readonly object Gate = new();
    private static readonly Dictionary<FrameworkElement, Subscription> Targets = [];
    private static UISettings? _settings;
    internal static Func<bool> IsHighContrast { get; set; } =
        () => new AccessibilitySettings().HighContrast;

    internal static void Watch(FrameworkElement target, Action refresh)
    {
        lock (Gate)
        {
            if (_settings is null)
            {
                _settings = new UISettings();
                _settings.ColorValuesChanged += OnColorsChanged;
            }
            // Watching an element again replaces its Subscription instance, so refreshes already
            // queued for the old callback get skipped.
            Targets[target] = new Subscription(refresh);
        }
    }

    internal static void Unwatch(FrameworkElement target)
    {
        lock (Gate)
        {
            Targets.Remove(target);
            if (Targets.Count > 0 || _settings is null) return;
            _settings.ColorValuesChanged -= OnColorsChanged;
            _settings = null;
        }
    }

    private static void OnColorsChanged(UISettings sender, object args) => Refresh();

    internal static void Refresh()
    {
        KeyValuePair<FrameworkElement, Subscription>[] targets;
        // Snapshots under the lock so enqueueing happens without holding Gate.
        lock (Gate) targets = [.. Targets];
        foreach (var (target, subscription) in targets)
        {
            target.DispatcherQueue.TryEnqueue(() =>
            {
                // Rechecked on the UI thread by reference: an element unwatched or rewatched after
                // the snapshot is skipped.
                lock (Gate)
                    if (!Targets.TryGetValue(target, out var current) ||
                        !ReferenceEquals(current, subscription))
                        return;
                subscription.Refresh();
            });
        }
    }

    private sealed record Subscription(Action Refresh);
}
