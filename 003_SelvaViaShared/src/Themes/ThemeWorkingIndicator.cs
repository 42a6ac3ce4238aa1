/*
 * The choices for the indicator shown while work is running.
 */
namespace SelvaVia.Shared.Themes;

public enum ThemeWorkingIndicator
{
    Claw,
    Dots,
    Brand,
    None,
}
