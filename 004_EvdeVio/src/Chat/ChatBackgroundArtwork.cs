/*
 * Draws optional theme artwork behind chat surfaces as a non-interactive Border whose child is an
 * image layer, with a gradient fade on top where the preference asks for it. Set stores the theme
 * and preference, bumps a revision counter and raises Changed. Render reads that state to build
 * the element, and Paint rebuilds the border's child. A weak table remembers what each live border
 * last painted, so repeated renders and light or dark switches only rebuild when something
 * differs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Shared.Themes;
using Microsoft.UI.Reactor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace EvdeVio.Chat;

internal static class ChatBackgroundArtwork
{
    private const double FadeEnd = 0.55;
    /// <summary>
    /// Opacity ramps along the gradient, with offsets scaled by FadeEnd. The stop (0.5, 0.5) lands
    /// at 0.275 of the height with alpha Math.Round(127.5) = 128.
    /// </summary>
    private static readonly (double Offset, double Opacity)[] s_fadeStops =
    [
        (0, 0),
        (0.125, 0.04),
        (0.25, 0.16),
        (0.375, 0.32),
        (0.5, 0.5),
        (0.625, 0.68),
        (0.75, 0.84),
        (0.875, 0.96),
        (1, 1),
    ];
    /// <summary>
    /// Weak keys let a border that is never unmounted still be collected along with its artwork
    /// entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, Artwork> s_artwork = [];
    private static ResolvedTheme s_theme;
    private static BackgroundPreference s_preference;
    private static UISettings s_uiSettings;
    private static long s_revision;

    internal static event Action Changed;
    /// <summary>
    /// Callers can compare revisions to detect any Set or transparency change since they last
    /// rendered.
    /// </summary>
    internal static long Revision => Interlocked.Read(ref s_revision);
    /// <summary>
    /// Defaults to the system advanced-effects setting and can be replaced, for example with a
    /// fixed delegate.
    /// </summary>
    internal static Func<bool> TransparencyEffectsEnabled { get; set; } = ReadTransparencyEffects;

    internal static void Set(ResolvedTheme theme, BackgroundPreference preference)
    {
        s_theme = theme;
        s_preference = preference;
        Interlocked.Increment(ref s_revision);
        Changed?.Invoke();
    }

    internal static void OnTransparencyEffectsChanged()
    {
        // With no artwork family the surface already renders nothing, so listeners are not woken.
        if (ThemeBackgrounds.ArtworkFamily(s_theme) is null)
        {
            return;
        }

        Interlocked.Increment(ref s_revision);
        Changed?.Invoke();
    }

    internal static double OpacityFor(ThemeBackgroundSurface surface)
    {
        // Artwork is hidden in high contrast, when transparency effects are off, or when the theme
        // has no artwork family.
        if (ThemeBackgrounds.ArtworkFamily(s_theme) is null ||
            ChatThemeChanges.IsHighContrast() ||
            !TransparencyEffectsEnabled())
        {
            return 0;
        }

        return ThemeBackgrounds.Opacity(s_preference, surface);
    }

    internal static Element Render(ThemeBackgroundSurface surface)
    {
        var opacity = OpacityFor(surface);
        if (opacity <= 0)
        {
            return Factories.Empty();
        }

        // Family and theme are copied now, so the Set callback paints what this render saw even if
        // Set runs again before it executes.
        var family = ThemeBackgrounds.ArtworkFamily(s_theme);
        var theme = s_theme;
        var fades = ThemeBackgrounds.Fades(s_preference, surface);
        return Factories.Border()
            .IsHitTestVisible(false)
            .AccessibilityView(AccessibilityView.Raw)
            .Set(border => Paint(
                border,
                new Artwork(family, theme, opacity, fades, ModeFor(border))))
            .OnMount(control =>
            {
                if (control is not Border border)
                {
                    return;
                }

                // Handlers recompute the light or dark mode after load and on theme changes, which
                // the render pass itself does not observe.
                border.Loaded += OnLoaded;
                border.ActualThemeChanged += OnActualThemeChanged;
            })
            .OnUnmount(control =>
            {
                if (control is not Border border)
                {
                    return;
                }

                border.Loaded -= OnLoaded;
                border.ActualThemeChanged -= OnActualThemeChanged;
                // Clearing both the entry and the child forces a full repaint if the same border
                // is mounted again.
                s_artwork.Remove(border);
                border.Child = null;
            })
            .AutomationId(nameof(ChatBackgroundArtwork));
    }

    private static void OnLoaded(object sender, RoutedEventArgs args) =>
        RefreshMode((Border)sender);

    private static void OnActualThemeChanged(FrameworkElement sender, object args) =>
        RefreshMode((Border)sender);

    private static void RefreshMode(Border border)
    {
        if (s_artwork.TryGetValue(border, out var artwork))
        {
            Paint(border, artwork with { Mode = ModeFor(border) });
        }
    }

    /// <summary>
    /// An element on the Default theme inherits the application's requested theme.
    /// </summary>
    private static ThemeColorMode ModeFor(Border border) =>
        (border.ActualTheme == ElementTheme.Dark ||
            (border.ActualTheme == ElementTheme.Default &&
             Application.Current.RequestedTheme == ApplicationTheme.Dark))
            ? ThemeColorMode.Dark
            : ThemeColorMode.Light;

    private static void Paint(Border border, Artwork artwork)
    {
        // Record equality compares all five fields, so identical renders keep the existing image
        // instead of reloading it.
        if (border.Child is not null &&
            s_artwork.TryGetValue(border, out var previous) &&
            previous == artwork)
        {
            return;
        }

        s_artwork.AddOrUpdate(border, artwork);
        // The asset name combines family and mode, giving "<family>-dark.png" or
        // "<family>-light.png".
        var uri = new Uri(
            $"ms-appx:///Assets/ThemeBackgrounds/{artwork.Family}-" +
            $"{(artwork.Mode == ThemeColorMode.Dark ? "dark" : "light")}.png");
        var image = new Border
        {
            Background = new ImageBrush
            {
                ImageSource = new BitmapImage(uri),
                Stretch = Stretch.UniformToFill,
                AlignmentY = AlignmentY.Top,
                Opacity = artwork.Opacity,
            },
        };
        if (!artwork.Fades)
        {
            border.Child = image;
            return;
        }

        var palette = artwork.Theme.PaletteFor(artwork.Mode);
        // The fade colour is the shell colour composited over the window canvas, so the fade
        // blends into the surrounding chrome.
        var fadeColor = palette.Shell.Over(palette.WindowCanvas);
        var fade = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        // The last stop sits at 0.55, so the lower 45% of the surface is covered by the fully
        // opaque fade colour.
        foreach (var stop in s_fadeStops)
        {
            fade.GradientStops.Add(new GradientStop
            {
                Offset = stop.Offset * FadeEnd,
                Color = Color.FromArgb(
                    (byte)Math.Round(stop.Opacity * 255),
                    fadeColor.R,
                    fadeColor.G,
                    fadeColor.B),
            });
        }
        border.Child = new Grid
        {
            Children =
            {
                image,
                new Border { Background = fade },
            },
        };
    }

    /// <summary>
    /// The UISettings instance is created once and subscribed once, so later setting changes arrive
    /// through OnTransparencyEffectsChanged.
    /// </summary>
    private static bool ReadTransparencyEffects()
    {
        try
        {
            if (s_uiSettings is null)
            {
                s_uiSettings = new UISettings();
                s_uiSettings.AdvancedEffectsEnabledChanged += (_, _) => OnTransparencyEffectsChanged();
            }
            return s_uiSettings.AdvancedEffectsEnabled;
        }
        catch (Exception)
        {
            // If the setting cannot be read, effects count as enabled and the artwork stays
            // visible.
            return true;
        }
    }

    private sealed record Artwork(
        string Family,
        ResolvedTheme Theme,
        double Opacity,
        bool Fades,
        ThemeColorMode Mode);
}
