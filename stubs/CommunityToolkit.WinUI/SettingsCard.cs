// Stand-in for CommunityToolkit.WinUI.Controls (Windows Community Toolkit): the SettingsCard the app's XAML uses.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CommunityToolkit.WinUI.Controls;

/// <summary>A clickable settings row: header and description on the left, its content (the action) on the right.</summary>
public sealed class SettingsCard : Button
{
    private readonly TextBlock _header = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Visibility = Visibility.Collapsed };
    private readonly ContentPresenter _action = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _layout = new() { ColumnSpacing = 16 };

    public SettingsCard()
    {
        // Borrows Button's default style, where the toolkit's SettingsCard uses a template of its
        // own.
        DefaultStyleKey = typeof(Button);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _header, _description } };
        Grid.SetColumn(_action, 1);
        _layout.Children.Add(text);
        _layout.Children.Add(_action);
        Content = _layout;
    }

    public object? Header
    {
        get => _header.Text;
        // Keeps only the header's string form, where the toolkit's SettingsCard presents Header as
        // any object.
        set => _header.Text = value?.ToString() ?? "";
    }

    public object? Description
    {
        get => _description.Text;
        set
        {
            _description.Text = value?.ToString() ?? "";
            _description.Visibility = string.IsNullOrEmpty(_description.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>The action content shown at the right end of the card.</summary>
    public object? ActionContent => _action.Content;

    public bool IsClickEnabled { get; set; }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (!ReferenceEquals(newContent, _layout))
        {
            _action.Content = newContent;
            Content = _layout;
        }
    }
}
