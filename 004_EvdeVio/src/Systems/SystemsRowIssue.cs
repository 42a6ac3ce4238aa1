using SelvaVia.Shared.Systems;

namespace EvdeVio.Systems;

/// <summary>
/// An actionable problem on a host system — the short message the row's detail line
/// shows plus the button and action that resolve it.
/// </summary>
/// <param name="Label">The button text.</param>
/// <param name="Invoke">Resolves the problem.</param>
internal sealed record SystemsRowIssue(string Key, string Label, string Message, string Action, System.Action Invoke, SystemsHue Hue);

/// <summary>
/// Which colors a Systems element should take: a brush resource key and a tint brush
/// resource key.
/// </summary>
internal readonly record struct SystemsHue(string Brush, string Tint)
{
    /// <summary>
    /// Names give the colour, keys give the system kind.
    /// </summary>
    public static readonly SystemsHue Accent = new("SystemsLoadBrush", "SystemsLoadTintBrush");
    public static readonly SystemsHue Violet = new("SystemsMemoryBrush", "SystemsMemoryTintBrush");
    public static readonly SystemsHue Teal = new("SystemsDiskBrush", "SystemsDiskTintBrush");
    public static readonly SystemsHue Neutral = new("SystemsNeutralBrush", "SystemsNeutralTintBrush");
    /// <summary>
    /// The main brush here is a WinUI theme brush, but the tint key is the app's own, so both
    /// resource dictionaries must supply their keys.
    /// </summary>
    public static readonly SystemsHue Success = new("SystemFillColorSuccessBrush", "SystemsSuccessTintBrush");
    public static readonly SystemsHue Caution = new("SystemFillColorCautionBrush", "SystemsCautionTintBrush");
    public static readonly SystemsHue Critical = new("SystemFillColorCriticalBrush", "SystemsCriticalTintBrush");

    /// <summary>
    /// Any kind other than Cpu, Memory or Storage, including undefined enum values, falls back to
    /// Neutral instead of throwing.
    /// </summary>
    public static SystemsHue ForKind(SystemKind kind)
    {
        return kind switch
        {
            SystemKind.Cpu => Accent,
            SystemKind.Memory => Violet,
            SystemKind.Storage => Teal,
            _ => Neutral,
        };
    }
}
