/*
 * Displays account details in a menu item by storing each value in a backing field and pushing it
 * into named template parts through Apply. Every setter calls Apply, and OnApplyTemplate looks up
 * the parts and then calls Apply again. That second call shows any values that were assigned
 * before the template existed. Parts that the template lacks stay null and are skipped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Controls;

/// <summary>
/// A MenuFlyoutItem for the account switcher: a person picture, an optional
/// badge, and stacked primary (description) and secondary (metadata) text.
/// The template parts are looked up in OnApplyTemplate and refreshed whenever
/// one of the values changes.
/// </summary>
internal sealed class AccountMenuItem : MenuFlyoutItem
{
    /// <summary>
    /// These stay null until OnApplyTemplate resolves them, and Apply checks each one before using
    /// it.
    /// </summary>
    private TextBlock? _description;
    private TextBlock? _metadata;
    private FrameworkElement? _badgeRoot;
    private TextBlock? _badgeText;
    private PersonPicture? _picture;

    /// <summary>
    /// The backing values are kept apart from the parts so that values set early are not lost
    /// before the template loads.
    /// </summary>
    private string? _descriptionValue;
    private string? _metadataValue;
    private string? _badgeValue;
    private ImageSource? _pictureValue;
    private string? _pictureName;

    /// <summary>
    /// The style is looked up by key on every access, and the cast requires that resource to be a
    /// Style.
    /// </summary>
    internal static Style ItemStyle =>
        (Style)Application.Current.Resources["AccountMenuItemStyle"];

    internal static Style ProfileStyle =>
        (Style)Application.Current.Resources["AccountMenuProfileItemStyle"];

    public string? Description
    {
        get => _descriptionValue;
        set
        {
            _descriptionValue = value;
            Apply();
        }
    }

    public string? Metadata
    {
        get => _metadataValue;
        set
        {
            _metadataValue = value;
            Apply();
        }
    }

    public string? Badge
    {
        get => _badgeValue;
        set
        {
            _badgeValue = value;
            Apply();
        }
    }

    public ImageSource? Picture
    {
        get => _pictureValue;
        set
        {
            _pictureValue = value;
            Apply();
        }
    }

    public string? PictureName
    {
        get => _pictureName;
        set
        {
            _pictureName = value;
            Apply();
        }
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _description = GetTemplateChild("DescriptionTextBlock") as TextBlock;
        _metadata = GetTemplateChild("MetadataTextBlock") as TextBlock;
        _badgeRoot = GetTemplateChild("BadgeRoot") as FrameworkElement;
        _badgeText = GetTemplateChild("BadgeTextBlock") as TextBlock;
        _picture = GetTemplateChild("PicturePart") as PersonPicture;

        // Without this call, values assigned before the template loaded would not appear until the
        // next setter ran.
        Apply();
    }

    private void Apply()
    {
        if (_description != null)
        {
            _description.Text = _descriptionValue ?? "";
            // Null and empty both collapse the line, so an item without a description shows only
            // its other text.
            _description.Visibility = string.IsNullOrEmpty(_descriptionValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_metadata != null)
        {
            _metadata.Text = _metadataValue ?? "";
            _metadata.Visibility = string.IsNullOrEmpty(_metadataValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_badgeRoot != null)
        {
            // The badge container is hidden when the badge text is null or empty, so Badge = ""
            // hides the whole badge.
            _badgeRoot.Visibility = string.IsNullOrEmpty(_badgeValue) ? Visibility.Collapsed : Visibility.Visible;
        }

        if (_badgeText != null)
        {
            _badgeText.Text = _badgeValue ?? "";
        }

        if (_picture != null)
        {
            _picture.ProfilePicture = _pictureValue;
            // If no name is set, the picture gets an empty display name instead of null.
            _picture.DisplayName = _pictureName ?? "";
        }
    }
}
