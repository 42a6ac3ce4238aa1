using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Presentation;

namespace EvdeVio.Chat;

/// <summary>
/// An agent's round badge: its avatar image when one loads, else its emoji, else its initials.
/// The main agent's badge carries the accent ring.
/// </summary>
internal sealed class AgentIdentityBadge : Grid
{
    private readonly PersonPicture _picture = new() { IsTabStop = false };
    private readonly TextBlock _emoji = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
    private int _load;

    public AgentIdentityBadge()
    {
        Children.Add(_picture);
        Children.Add(_emoji);
    }

    internal async void Initialize(WorkspaceAgent? agent, bool isMain, double size, IChatAgentAvatarImageSource? imageSource)
    {
        var load = ++_load;
        Width = Height = _picture.Width = _picture.Height = size;
        _picture.DisplayName = agent?.Name ?? string.Empty;
        _picture.ProfilePicture = null;
        _picture.BorderThickness = new Thickness(isMain ? 2 : 0);
        if (isMain && Application.Current.Resources.TryGetValue("AccentFillColorDefaultBrush", out var accent))
            _picture.BorderBrush = accent as Microsoft.UI.Xaml.Media.Brush;
        var emoji = agent?.Emoji;
        _emoji.Text = emoji ?? string.Empty;
        _emoji.FontSize = size * 0.5;
        _picture.Opacity = string.IsNullOrEmpty(emoji) ? 1 : 0;
        if (imageSource is null || string.IsNullOrWhiteSpace(agent?.AvatarUrl)) return;
        try
        {
            var image = await imageSource.LoadImageAsync(agent.AvatarUrl, CancellationToken.None);
            // A later Initialize wins over a load still in flight.
            if (load != _load) return;
            _picture.ProfilePicture = image;
            _picture.Opacity = 1;
            _emoji.Text = string.Empty;
        }
        catch (Exception)
        {
            // Without the image the emoji or initials stay.
        }
    }
}
