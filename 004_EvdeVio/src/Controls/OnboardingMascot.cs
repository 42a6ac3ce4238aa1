// Stand-in for the setup engine's animated mascot, a part of the product that is missing: a plain
// control that shows a face for its mood.
using Microsoft.UI.Xaml.Controls;

namespace SelvaVia.SetupEngine.UI.Controls;

internal sealed class OnboardingMascot : UserControl
{
    private readonly TextBlock _face = new() { Text = Face(OnboardingMascotMood.Idle) };

    public OnboardingMascot() => Content = new Viewbox { Child = _face };

    public OnboardingMascotMood Mood
    {
        get;
        set
        {
            field = value;
            _face.Text = Face(value);
        }
    }

    /// <summary>The plain mascot does not animate; the flag is kept for the window that stops it.</summary>
    public bool IsAnimationEnabled { get; set; } = true;

    private static string Face(OnboardingMascotMood mood) => mood switch
    {
        OnboardingMascotMood.Welcoming => "\U0001F99E\u2728",
        OnboardingMascotMood.Curious => "\U0001F99E?",
        OnboardingMascotMood.Warning => "\U0001F99E!",
        _ => "\U0001F99E",
    };
}
