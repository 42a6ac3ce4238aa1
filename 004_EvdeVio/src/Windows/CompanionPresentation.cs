/*
 * Holds the desktop companion's display state: notification, chat visibility, mascot size, bubble
 * surface, an optional input prompt and a modal nesting count. Every effective change goes through
 * a method that raises Changed afterwards, and most of these methods also bump Revision. IsModal
 * stays true while a prompt is set or any BeginModal scope is still undisposed.
 */
using EvdeVio.Services;
using EvdeVio.Theming;

namespace EvdeVio.Windows;

internal sealed record DesktopCompanionInputPrompt(
    string Title,
    string Message,
    string ActionLabel,
    Action<bool> Complete);

internal sealed class DesktopCompanionPresentation
{
    internal const double DefaultMascotSize = 180;
    internal const double BubbleOverlap = 6;

    public event EventHandler? Changed;

    public AppNotification? Notification { get; private set; }

    public bool IsChatOpen { get; private set; }

    public double MascotSize { get; private set; } = DefaultMascotSize;

    public PopoverSurface BubbleSurface { get; private set; } = new(
        true,
        null,
        "LayerOnAcrylicFillColorDefaultBrush",
        null,
        null);

    /// <summary>
    /// Present, ShowChat, ShowInputPrompt and entering or leaving a modal scope increase it;
    /// SetMascotSize and SetBubbleSurface raise Changed without touching it.
    /// </summary>
    public long Revision { get; private set; }

    public DesktopCompanionInputPrompt? InputPrompt { get; private set; }

    /// <summary>
    /// Counts BeginModal scopes not yet disposed, so two nested BeginModal calls need two disposals
    /// before IsModal can turn false, absent a prompt.
    /// </summary>
    private int _modalDepth;

    public bool IsModal => InputPrompt is not null || _modalDepth > 0;

    public IDisposable BeginModal()
    {
        _modalDepth++;
        Revision++;
        Changed?.Invoke(this, EventArgs.Empty);
        return new ModalScope(this);
    }

    public void SetMascotSize(double size)
    {
        if (MascotSize == size)
        {
            return;
        }

        MascotSize = size;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetBubbleSurface(PopoverSurface surface)
    {
        if (BubbleSurface == surface)
        {
            return;
        }

        BubbleSurface = surface;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ShowInputPrompt(DesktopCompanionInputPrompt prompt)
    {
        // Compared by reference rather than record equality, so a new prompt with identical values
        // still replaces the old one and bumps Revision.
        if (ReferenceEquals(InputPrompt, prompt))
        {
            return;
        }

        InputPrompt = prompt;
        Revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Present(AppNotification? notification)
    {
        if (notification is not null)
        {
            // A non-null notification closes the chat, while passing null only clears the
            // notification and leaves the chat as it was.
            IsChatOpen = false;
        }

        Notification = notification;
        Revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ShowChat(bool open)
    {
        IsChatOpen = open;
        // Closing the chat also drops any notification, but opening it leaves the current
        // notification in place.
        if (!open)
        {
            Notification = null;
        }

        Revision++;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class ModalScope(DesktopCompanionPresentation owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // Repeat Dispose calls stop here, so one scope can lower the depth only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            owner._modalDepth--;
            owner.Revision++;
            owner.Changed?.Invoke(owner, EventArgs.Empty);
        }
    }
}
