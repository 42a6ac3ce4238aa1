using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using EvdeVio.Presentation;

namespace EvdeVio.Controls;

/// <summary>
/// The indicator a Workspace session shows in the conversation list: its
/// artwork (awaiting an answer, a run error or the session's glyph), a ring
/// while the session is working, or an unread dot once it has finished.
/// </summary>
public sealed partial class WorkspaceSessionIndicator : Microsoft.UI.Xaml.Controls.UserControl
{
    internal WorkspaceSessionIndicator(WorkspaceSession session)
    {
        InitializeComponent();
        // Priority: awaiting an answer, then a run error, then the session glyph if its kind is
        // not None, otherwise no artwork.
        var art = !session.IsAwaitingAnswer
            ? session.HasRunError
                ? RunError
                : SessionStrokeIcon.ForSessionIcon(session.Icon)
                    is var kind && kind != SessionStrokeIconKind.None
                        ? WithKind(Glyph, kind)
                        : null
            : WaitingHand;
        if (art is not null) art.Visibility = Visibility.Visible;
        // A working session that awaits an answer shows the waiting hand without a ring.
        if (session.IsWorking && !session.IsAwaitingAnswer)
        {
            ShowRun(art is not null);
        }
        else if (!session.IsWorking && session.IsUnread)
        {
            (art is null ? Unread : UnreadBadge).Visibility = Visibility.Visible;
        }
    }

    private static SessionStrokeIcon WithKind(
        SessionStrokeIcon icon, SessionStrokeIconKind kind)
    {
        icon.Kind = kind;
        return icon;
    }

    private void ShowRun(bool aroundArtwork)
    {
        // The 24 ring with a -2 margin wraps the 20-wide artwork, since 20 + 2 × 2 = 24. Without
        // artwork a 14 ring stands alone.
        Ring.Width = Ring.Height = aroundArtwork ? 24 : 14;
        Ring.Margin = new Thickness(aroundArtwork ? -2 : 0);
        Ring.Visibility = Visibility.Visible;
    }
}
