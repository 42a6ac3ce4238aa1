/*
 * Corner radius settings; Default is small 6, medium 10, scale 1.
 */
namespace SelvaVia.Shared.Themes;

public sealed record ThemeRadii(double Small, double Medium, double Scale)
{
    public static ThemeRadii Default { get; } = new(6, 10, 1);
}
