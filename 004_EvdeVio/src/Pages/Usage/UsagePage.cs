/*
 * Holds the usage page's viewport state and the inputs the page is built from. UsageViewport keeps
 * a snapped width and a top inset, and raises Changed only when one of them actually changes.
 * UsagePageProps bundles the controller, that viewport, and the navigation and export callbacks.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using EvdeVio.FunctionalUI;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

// MARK: - Responsive Viewport

internal sealed class UsageViewport
{
    /// <summary>
    /// Starts at 1000 until the first Update supplies a real width.
    /// </summary>
    public double Width { get; private set; } = 1000;
    public double TopInset { get; private set; }
    public event Action? Changed;

    public void Update(double width)
    {
        var snapped = PageResponsiveLayout.Snap(width);
        // A non-positive or unchanged snapped width returns early, so Changed fires only when the
        // stored width really changes.
        if (snapped <= 0 || snapped == Width)
            return;

        Width = snapped;
        Changed?.Invoke();
    }

    public void UpdateTopInset(double topInset)
    {
        // The inset is compared raw, with no snapping, so any new value raises Changed.
        if (topInset == TopInset)
            return;

        TopInset = topInset;
        Changed?.Invoke();
    }
}

internal sealed record UsagePageProps(
    UsagePageController Controller,
    UsageViewport Viewport,
    Action OpenConnection,
    Action OpenWebUsage,
    Action<string> OpenConversation,
    Func<UsageExportFormat, Task> Export,
    Action OpenChat,
    Func<string, Task> OpenExportFolder)
{
    /// <summary>
    /// Each property is set from the positional parameter of the same name and is init-only, so a
    /// copy made with a with expression can replace a single callback.
    /// </summary>
    public UsagePageController Controller { get; init; } = Controller;
    public UsageViewport Viewport { get; init; } = Viewport;
    public Action OpenConnection { get; init; } = OpenConnection;
    public Action OpenWebUsage { get; init; } = OpenWebUsage;
    public Action<string> OpenConversation { get; init; } = OpenConversation;
    public Func<UsageExportFormat, Task> Export { get; init; } = Export;
    public Action OpenChat { get; init; } = OpenChat;
    public Func<string, Task> OpenExportFolder { get; init; } = OpenExportFolder;
}
