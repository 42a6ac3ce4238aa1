/*
 * Resolves a theme colour by searching the application's resource tree, first for a Color under
 * the key and then for a SolidColorBrush under key + "Brush". Find looks in a dictionary's theme
 * dictionary for "Dark" or "Light" first. It then recurses into the merged dictionaries in list
 * order, and finally checks the dictionary's own plain entries. At any level, a themed entry
 * therefore wins over an unthemed one.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace EvdeVio.FunctionalUI.Core;

internal static class Theme
{
    /// <summary>
    /// The colour of a theme resource for the given theme: a Color resource of that key, else the colour of
    /// its brush (key + "Brush"); transparent when neither is found.
    /// </summary>
    public static Color ResolveColor(string resourceKey, ElementTheme theme)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return Color.FromArgb(0, 0, 0, 0);
        }

        // Any theme other than Dark, including Default, searches the "Light" theme dictionaries.
        var themeKey = theme == ElementTheme.Dark ? "Dark" : "Light";
        foreach (var key in new[] { resourceKey, resourceKey + "Brush" })
        {
            if (Find(resources, themeKey, key) is { } value)
            {
                // A value of any other type, such as a gradient brush, is skipped and the next key
                // is tried.
                switch (value)
                {
                    case Color color:
                        return color;
                    case SolidColorBrush brush:
                        return brush.Color;
                }
            }
        }

        return Color.FromArgb(0, 0, 0, 0);
    }

    private static object? Find(ResourceDictionary dictionary, string themeKey, string key)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themed)
            && themed is ResourceDictionary themedDictionary
            && themedDictionary.TryGetValue(key, out var themedValue))
        {
            return themedValue;
        }

        // The first merged dictionary, in list order, that yields a value ends the search.
        foreach (var merged in dictionary.MergedDictionaries)
        {
            if (Find(merged, themeKey, key) is { } mergedValue)
            {
                return mergedValue;
            }
        }

        return dictionary.TryGetValue(key, out var value) ? value : null;
    }
}
