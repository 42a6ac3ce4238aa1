using System;
using System.Threading;
using System.Threading.Tasks;
using EvdeVio.Presentation;

namespace EvdeVio.Systems;

/// <summary>
/// Width-band layout decision for the Systems page, derived from the host shell's
/// responsive tier via <see cref="PageResponsiveLayout"/>. Stat columns fit as many
/// readable tiles as the content width allows.
/// </summary>
internal readonly record struct SystemsLayout(bool Stacked, int StatColumns)
{
    public const double StatTileMinWidth = 160;
    public const double HeaderMetadataWidth = 180;
    public const double CapabilitiesWidth = 340;
    public const double DetailsColumnGap = 32;

    /// <summary>
    /// Inline details card chrome subtracted from the page content width before the
    /// stacked-vs-split decision.
    /// </summary>
    private const double InlineDetailsChrome = 34;

    // Printed order: Stacked, StatColumns, CompactHeader, Tier, PagePadding,
    // ContentWidth, HostWidth. Only Stacked and StatColumns are positional.
    public bool Stacked { get; init; } = Stacked;
    public int StatColumns { get; init; } = StatColumns;
    public bool CompactHeader { get; init; }
    public PageWidthTier Tier { get; init; }
    /// <summary>Outer page padding for this tier.</summary>
    public double PagePadding => PageResponsiveLayout.HorizontalPadding(Tier);
    /// <summary>Width actually available to cards after the tier's padding/chrome.</summary>
    public double ContentWidth { get; init; }
    public double HostWidth { get; init; }

    public static SystemsLayout For(double width, double height)
    {
        var tier = PageResponsiveLayout.TierFor(width);
        var content = PageResponsiveLayout.ContentWidth(width);
        // Clamped at zero so a host narrower than the card chrome never passes a negative width
        // on.
        var inline = Math.Max(0, content - InlineDetailsChrome);
        var stacked = !PageResponsiveLayout.UseTwoColumns(content);
        // In split mode the capabilities column and the gap come out of the tile area. For
        // example, content 900 gives inline 866 and details 866 - 340 - 32 = 494.
        var details = stacked ? inline : inline - CapabilitiesWidth - DetailsColumnGap;
        return new SystemsLayout(
            stacked,
            PageResponsiveLayout.TileColumns(details, StatTileMinWidth))
            {
                Tier = tier,
                // The long gateway host needs room on the right. It yields to the
                // compact header only at narrow band widths and is never gated by
                // window HEIGHT.
                CompactHeader = tier == PageWidthTier.Narrow,
                ContentWidth = content,
                HostWidth = width,
            };
    }

    // Defaults to the layout for an empty host (width 0).
    public static readonly SystemsLayout Default = For(width: 0, height: 0);
}

/// <summary>Page-level callbacks passed into SystemsPage.</summary>
internal sealed class SystemsPageActions
{
    public required Action<string> OpenSession { get; init; }
    public required Action<string> Navigate { get; init; }
    public required Action<string> CopyText { get; init; }
    public required Action<string> OpenWeb { get; init; }
    public required Action<Action> PostUi { get; init; }
    public required Func<SelvaVia.Shared.GatewayNodeInfo, string, Task<string>> RenameNode { get; init; }
    public required Func<SelvaVia.Shared.GatewayNodeInfo, Task<string>> ForgetNode { get; init; }
}

/// <summary>
/// Derived dialogs start with no error and not busy. Error and Busy change only through 'with'.
/// </summary>
internal abstract record SystemsDialog(string Error = null, bool Busy = false)
{
    /// <summary>
    /// One counter is shared by every dialog type, so show numbers never repeat across rename,
    /// forget and add.
    /// </summary>
    private static int s_shows;
    /// <summary>Show generation. Prevents unrelated dialog showings from inheriting each other's input.</summary>
    public int Show { get; init; }
    /// <summary>
    /// Rename text identity. Controller updates inside the mounted dialog are same-epoch and
    /// must not clear the buffer; closing and reopening the dialog creates a new epoch.
    /// </summary>
    public int Epoch { get; init; }

    /// <summary>
    /// The increment is atomic, so concurrent callers each get a distinct value. It wraps to
    /// negative after int.MaxValue.
    /// </summary>
    public static int NextShow() => Interlocked.Increment(ref s_shows);
}

/// <summary>
/// The text sits in a StrongBox so copies made with 'with' keep pointing at the same buffer, and
/// typed input survives record updates.
/// </summary>
internal sealed record RenameNodeDialog(
    SelvaVia.Shared.GatewayNodeInfo Node,
    System.Runtime.CompilerServices.StrongBox<string> Text) : SystemsDialog;

internal sealed record ForgetNodeDialog(
    SelvaVia.Shared.GatewayNodeInfo Node,
    string GatewayName) : SystemsDialog;

internal sealed record AddSystemDialog : SystemsDialog;

/// <summary>Props for <see cref="SystemsPage"/>.</summary>
internal sealed record SystemsPageProps(SystemsController Controller, SystemsPageActions Actions)
{
    public SystemsViewport Viewport { get; init; } = new();
}
