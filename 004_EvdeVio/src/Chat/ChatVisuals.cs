/*
 * Holds process-wide visual state (a corner scale, chat and code font names, inline code colours)
 * and derives sizes, radii and control styles from it. The setters change static fields, and the
 * getters and Style methods read those fields on each call, so only values computed afterwards see
 * a change. Mounted code text is the exception: SetThemeFonts updates it through a weak table of
 * registered controls. Brushes are looked up by key in the application resources. Size observers
 * sit in a second weak table, which keeps at most one per control.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Elements;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace EvdeVio.Chat;

/// <summary>
/// The chat's shared look: sizes that follow the viewport, corners that follow the theme's corner
/// scale, the theme's chat and code fonts, and the styles the chat's native controls take.
/// </summary>
internal static class ChatVisuals
{
    /// <summary>
    /// Width cap of the prose column; Gutter and ProseWidth split any extra viewport width evenly
    /// between both sides.
    /// </summary>
    private const double MaxProseWidth = 760;
    private const double MinGutter = 16;
    private const string DefaultCodeFont = "Cascadia Mono, Consolas";

    /// <summary>
    /// Keys are held weakly, so registration does not keep a control alive. The stored value is
    /// never read.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> s_codeFontFollowers = new();
    /// <summary>
    /// Keeps each control's handler so StopObserving can detach the exact delegate that was
    /// attached.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, SizeChangedEventHandler> s_observers = new();
    /// <summary>
    /// Multiplies every radius that goes through Corner: 1.0 leaves radii unchanged, and 0.5 turns
    /// 8 into 4.
    /// </summary>
    private static double s_cornerScale = 1.0;
    private static string? s_chatFont;
    private static string? s_monoFont;
    /// <summary>
    /// Built lazily from s_monoFont and reset to null whenever the mono font changes.
    /// </summary>
    private static FontFamily? s_codeFontFamily;
    private static (Color Dark, Color Light)? s_inlineCode;

    /// <summary>The theme's code font, else Cascadia Mono with Consolas behind it.</summary>
    internal static FontFamily CodeFontFamily => s_codeFontFamily ??= new FontFamily(s_monoFont ?? DefaultCodeFont);

    /// <summary>
    /// Null when the theme gives no inline code colours.
    /// </summary>
    internal static (Color Dark, Color Light)? InlineCodeColors => s_inlineCode;

    /// <summary>
    /// Base radii of 8, 12 and 16 pass through Corner, and each read builds a fresh value from the
    /// current scale.
    /// </summary>
    internal static double SurfaceRadius => Corner(8);
    internal static CornerRadius ReviewRadius => new(Corner(12));
    internal static CornerRadius ComposerRadius => new(Corner(16));

    /// <summary>A radius scaled by the theme's corner scale; 1.0 leaves it as given.</summary>
    internal static double Corner(double radius) => radius * s_cornerScale;

    /// <summary>
    /// Radii already assigned by the Style methods keep the scale they were built with.
    /// </summary>
    internal static void SetCornerScale(double scale) => s_cornerScale = scale;

    /// <summary>Null fonts put back the Windows defaults. Mounted code text follows the change.</summary>
    internal static void SetThemeFonts(string? chat, string? mono)
    {
        // Stored even when the code font is unchanged; StyleText applies it only to text styled
        // after this call.
        s_chatFont = chat;
        // The code font is unchanged, so this skips rebuilding the family and touching every
        // registered control.
        if (s_monoFont == mono) return;
        s_monoFont = mono;
        // Clearing the cache makes the first ApplyCodeFont below build the family from the new
        // name.
        s_codeFontFamily = null;
        // Enumerating the weak table yields only the registered controls that are still alive.
        foreach (var (element, _) in s_codeFontFollowers)
            ApplyCodeFont(element);
    }

    internal static void SetThemeInlineCode((Color Dark, Color Light)? colors) => s_inlineCode = colors;

    /// <summary>Side margin of the timeline: at least 16, wider when the prose column is capped and centred.</summary>
    internal static double Gutter(double viewportWidth) => Math.Max(MinGutter, (viewportWidth - MaxProseWidth) / 2);

    /// <summary>
    /// Example: width 1000 gives a gutter of max(16, 120) = 120 and a prose width of 760. Width 600
    /// gives a gutter of 16 and a prose width of 568. Width 20 gives 20 − 32, clamped to 0.
    /// </summary>
    internal static double ProseWidth(double viewportWidth) => Math.Max(0, viewportWidth - 2 * Gutter(viewportWidth));

    /// <summary>
    /// Below a width of 480 the welcome avatar shrinks from 72 to 56.
    /// </summary>
    internal static double WelcomeAvatarSize(double viewportWidth) => viewportWidth < 480 ? 56 : 72;

    /// <summary>
    /// The radius is wrapped in a delegate, so the corner scale is read when the radius is
    /// evaluated, not when this method is called.
    /// </summary>
    internal static T ThemedCorner<T>(T element, double radius) where T : Element =>
        element.ThemedCorner(() => new CornerRadius(Corner(radius)));

    /// <summary>
    /// Both the base radius and the corner scale are read each time the delegate is evaluated.
    /// </summary>
    internal static T ThemedCorner<T>(T element, Func<double> radius) where T : Element =>
        element.ThemedCorner(() => new CornerRadius(Corner(radius())));

    internal static T ThemedCorner<T>(T element, Func<CornerRadius> radius) where T : Element => element.ThemedCorner(radius);

    /// <summary>Keeps the mounted control on the theme's code font when the theme changes.</summary>
    internal static T FollowCodeFont<T>(this T element) where T : Element =>
        element.OnMountAdd(control => s_codeFontFollowers.AddOrUpdate(control, control))
            .OnUnmountAdd(control => s_codeFontFollowers.Remove(control));

    /// <summary>
    /// TextBlock is not a Control, so each needs its own case; other element types are left alone.
    /// FollowCodeFont only registers controls and never calls this method.
    /// </summary>
    internal static void ApplyCodeFont(FrameworkElement element)
    {
        switch (element)
        {
            case TextBlock text: text.FontFamily = CodeFontFamily; break;
            case Control control: control.FontFamily = CodeFontFamily; break;
        }
    }

    /// <summary>Status text of a running activity; while active it pulses.</summary>
    internal static TextBlockElement ActivityText(string text, bool active)
    {
        var element = Factories.TextBlock(text).FontSize(13).TextWrapping(TextWrapping.NoWrap)
            .TextTrimming(TextTrimming.CharacterEllipsis).VAlign(VerticalAlignment.Center)
            .Foreground(Theme.SecondaryText);
        // Opacity runs 0.55, 1, 0.55 over 1600 ms; inactive text gets no animation at all.
        return active
            ? element.Keyframes("shimmer", true, frames => frames.Duration(1600).At(0, 0.55f).At(0.5f, 1f).At(1, 0.55f))
            : element;
    }

    /// <summary>Stops the pulse of every activity text under a tool row that leaves the tree.</summary>
    internal static void StopToolRowShimmers(FrameworkElement root)
    {
        // Stops the opacity animation on this element's composition visual, then recurses
        // depth-first through every descendant, so nested activity texts stop too.
        ElementCompositionPreview.GetElementVisual(root).StopAnimation("Opacity");
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (VisualTreeHelper.GetChild(root, i) is FrameworkElement child)
                StopToolRowShimmers(child);
    }

    /// <summary>
    /// The minimums are zeroed so that a size below the ring's default minimum is honoured.
    /// </summary>
    internal static ProgressRingElement SubagentSpinner(double size) =>
        Factories.ProgressRing().IsActive(true).Size(size, size).Set(ring => { ring.MinWidth = 0; ring.MinHeight = 0; });

    /// <summary>Reports the control's width (and height when asked) each time its size changes.</summary>
    internal static void Observe(FrameworkElement control, Action<double> width, Action<double>? height)
    {
        // Detaching first makes a second Observe replace the callbacks instead of stacking another
        // handler.
        StopObserving(control);
        SizeChangedEventHandler handler = (_, args) =>
        {
            width(args.NewSize.Width);
            // Height is reported only when a height callback was given.
            height?.Invoke(args.NewSize.Height);
        };
        control.SizeChanged += handler;
        s_observers.AddOrUpdate(control, handler);
    }

    internal static void StopObserving(FrameworkElement control)
    {
        // A control that was never observed is ignored.
        if (s_observers.TryGetValue(control, out var handler))
        {
            control.SizeChanged -= handler;
            s_observers.Remove(control);
        }
    }

    /// <summary>Borderless toolbar buttons: transparent at rest, the subtle fills on hover and press.</summary>
    internal static void ToolbarButtonResources(ResourceBuilder resources) => resources
        .Set("ButtonBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ButtonBackgroundPointerOver", Theme.Ref("SubtleFillColorSecondaryBrush"))
        .Set("ButtonBackgroundPressed", Theme.Ref("SubtleFillColorTertiaryBrush"))
        .Set("ButtonBackgroundDisabled", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ButtonBorderBrush", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ButtonBorderBrushPointerOver", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ButtonBorderBrushPressed", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ButtonBorderBrushDisabled", Theme.Ref("SubtleFillColorTransparentBrush"));

    /// <summary>Tool rows are expanders without a card: no fills, strokes or header padding.</summary>
    internal static void ToolRowExpanderResources(ResourceBuilder resources) => resources
        .Set("ExpanderHeaderBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderHeaderBackgroundPointerOver", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderHeaderBackgroundPressed", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderHeaderBorderBrush", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderContentBackground", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderContentBorderBrush", Theme.Ref("SubtleFillColorTransparentBrush"))
        .Set("ExpanderContentPadding", new Thickness(0))
        .Set("ExpanderHeaderPadding", new Thickness(0));

    /// <summary>
    /// Complements ToolRowExpanderResources, which sets only brushes and header and content
    /// padding, by clearing the expander's own padding, border and minimum height.
    /// </summary>
    internal static void FlushToolRowExpander(Expander expander)
    {
        expander.Padding = new Thickness(0);
        expander.BorderThickness = new Thickness(0);
        expander.MinHeight = 0;
    }

    internal static void StylePrimaryText(TextBlock text) => StyleText(text, "TextFillColorPrimaryBrush");

    internal static void StyleSecondaryText(TextBlock text) => StyleText(text, "TextFillColorSecondaryBrush");

    /// <summary>
    /// Secondary styling runs first, so the size and alignment set after it win.
    /// </summary>
    internal static void StylePickerValue(TextBlock text)
    {
        StyleSecondaryText(text);
        text.FontSize = 12;
        text.VerticalAlignment = VerticalAlignment.Center;
    }

    internal static void StyleFlyoutBody(TextBlock text)
    {
        StylePrimaryText(text);
        text.FontSize = 13;
        text.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// The heading wraps; the other text styles here leave wrapping as it is.
    /// </summary>
    internal static void StyleFlyoutHeading(TextBlock text)
    {
        StylePrimaryText(text);
        text.FontSize = 14;
        text.FontWeight = FontWeights.SemiBold;
        text.TextWrapping = TextWrapping.Wrap;
    }

    /// <summary>Pickers and popovers: a themed corner and the chat card fill.</summary>
    internal static void StylePicker(FlyoutBase flyout)
    {
        // A presenter style must target the presenter type the flyout uses: MenuFlyoutPresenter
        // for menus, FlyoutPresenter otherwise.
        var presenter = flyout is MenuFlyout ? typeof(MenuFlyoutPresenter) : typeof(FlyoutPresenter);
        var style = new Style(presenter);
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(Corner(8))));
        // Without a ChatCardBrush resource, the presenter keeps its default background.
        if (Brush("ChatCardBrush") is { } card)
            style.Setters.Add(new Setter(Control.BackgroundProperty, card));
        // Flyout types other than these two get no style.
        if (flyout is MenuFlyout menu) menu.MenuFlyoutPresenterStyle = style;
        else if (flyout is Flyout plain) plain.FlyoutPresenterStyle = style;
    }

    internal static void StyleQuestionCard(Border border)
    {
        // Each brush is set only when its resource key exists.
        SetBrush(border, Border.BackgroundProperty, "ChatCardBrush");
        SetBrush(border, Border.BorderBrushProperty, "ChatQuestionCardStrokeBrush");
    }

    internal static void StyleQuestionOption(Border border)
    {
        SetBrush(border, Border.BorderBrushProperty, "ChatStrokeBrush");
        SetBrush(border, Border.BackgroundProperty, "SubtleFillColorTransparentBrush");
    }

    internal static void StyleQuestionInput(TextBox box, bool framed)
    {
        // Inside an option frame the frame draws the border, so the box itself has none.
        box.BorderThickness = new Thickness(framed ? 0 : 1);
        // Framed boxes get a tighter corner, 4 against 8, and both are scaled by the theme.
        box.CornerRadius = new CornerRadius(Corner(framed ? 4 : 8));
        box.MinHeight = 0;
        // Inside a frame the box background is transparent, so whatever is behind it shows
        // through.
        if (framed) SetBrush(box, Control.BackgroundProperty, "SubtleFillColorTransparentBrush");
    }

    internal static void StyleQuestionChoice(Button button)
    {
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(12, 8, 12, 8);
        // The corner is 10 before scaling; the card fill and stroke apply only when their brushes
        // exist.
        button.CornerRadius = new CornerRadius(Corner(10));
        SetBrush(button, Control.BackgroundProperty, "ChatCardBrush");
        SetBrush(button, Control.BorderBrushProperty, "ChatStrokeBrush");
    }

    internal static void StyleQuestionSubmit(Button button)
    {
        // The accent style is taken only when the resource exists and is a Style. The corner is
        // set afterwards, so it overrides any radius the style sets.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var style) && style is Style accent)
            button.Style = accent;
        button.CornerRadius = new CornerRadius(Corner(8));
    }

    internal static void StyleQuestionQuietButton(Button button)
    {
        button.CornerRadius = new CornerRadius(Corner(8));
        button.BorderThickness = new Thickness(0);
        SetBrush(button, Control.BackgroundProperty, "SubtleFillColorTransparentBrush");
        SetBrush(button, Control.ForegroundProperty, "TextFillColorSecondaryBrush");
    }

    private static void StyleText(TextBlock text, string brush)
    {
        SetBrush(text, TextBlock.ForegroundProperty, brush);
        // A null chat font leaves the TextBlock's font as it is.
        if (s_chatFont != null) text.FontFamily = new FontFamily(s_chatFont);
    }

    private static void SetBrush(DependencyObject target, DependencyProperty property, string key)
    {
        // A missing key, or a resource that is not a Brush, leaves the property unchanged.
        if (Brush(key) is { } brush) target.SetValue(property, brush);
    }

    /// <summary>
    /// Returns null when there is no current Application, no such key, or a value that is not a
    /// Brush.
    /// </summary>
    private static Brush? Brush(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Brush : null;
}
