namespace EvdeVio.Dashboards;

using SelvaVia.Shared.Dashboards;

/// <summary>
/// Minimal projection of hue/source metadata onto dashboard brush resource keys.
/// </summary>
internal static class DashboardHues
{
    public const int Count = 6;
    public const int Blue = 0;
    public const int Teal = 1;
    public const int Purple = 2;
    public const int Pumpkin = 3;
    /// <summary>
    /// Index 4 has no named constant but For can return it. Green is also ForKind's fallback.
    /// </summary>
    public const int Green = 5;
    public const string OnHue = "DashboardOnHueBrush";
    public static string Strong(int hue) => $"DashboardHue{Normalize(hue)}Brush";
    public static string Subtle(int hue) => $"DashboardHue{Normalize(hue)}SubtleBrush";
    public static string Wash(int hue) => $"DashboardHue{Normalize(hue)}WashBrush";

    /// <summary>
    /// Derives a stable member of the dashboard palette from a row, local key,
    /// or widget ID. The key is only a hash input.
    /// </summary>
    public static int For(string? key)
    {
        if (string.IsNullOrEmpty(key)) return Blue;
        unchecked
        {
            // FNV-1a 32-bit. Unchecked lets the multiply wrap. Null or empty keys skip hashing and
            // give Blue.
            uint hash = 2166136261;
            foreach (char character in key)
            {
                hash ^= character;
                hash *= 16777619;
            }
            return (int)(hash % Count);
        }
    }

    /// <summary>ForKind maps each content kind to a palette member.</summary>
    public static int ForKind(BoardWidget widget) => widget.ContentKind switch
    {
        BoardWidgetContentKind.LocalDocument => Blue,
        BoardWidgetContentKind.Remote => Pumpkin,
        _ when widget.PluginKind == "session:report" => Purple,
        _ when widget.PluginKind == "session:website" => Teal,
        _ => Green,
    };

    /// <summary>
    /// Folds negatives and overflow into range, e.g. -1 gives 5 and 7 gives 1.
    /// </summary>
    private static int Normalize(int hue) => ((hue % Count) + Count) % Count;
}
