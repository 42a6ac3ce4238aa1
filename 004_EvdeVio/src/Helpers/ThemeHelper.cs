using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Helpers;

internal static class ThemeHelper
{
    /// <summary>
    /// Applies the window theme preference ("Light", "Dark", anything else follows the system) to the
    /// window's root and gives it the app font. A resource refresh flips the theme once so theme
    /// resources are looked up again.
    /// </summary>
    public static void ApplyTheme(Window window, string theme, bool refreshResources)
    {
        if (window.Content is not FrameworkElement root)
        {
            return;
        }

        var requested = Enum.TryParse<ElementTheme>(theme, ignoreCase: true, out var parsed) ? parsed : ElementTheme.Default;
        if (refreshResources)
        {
            root.RequestedTheme = root.ActualTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
        }

        root.RequestedTheme = requested;
        ApplyWindowFont(root);
    }

    /// <summary>Gives a window root the app's body font (ContentControlThemeFontFamily).</summary>
    public static void ApplyWindowFont(FrameworkElement root)
    {
        if (root is Control control
            && Application.Current?.Resources.TryGetValue("ContentControlThemeFontFamily", out var value) == true
            && value is FontFamily family)
        {
            control.FontFamily = family;
        }
    }
}
