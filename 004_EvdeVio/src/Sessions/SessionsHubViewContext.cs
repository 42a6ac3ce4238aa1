/*
 * Bundles what the sessions hub view needs to render: controller, state, width, current UTC time
 * and collapsed groups. The layout tier and content width come from Width each time they are read.
 */
using Microsoft.UI.Xaml;
using EvdeVio.Presentation;
using Reactor = Microsoft.UI.Reactor;
using System.Collections.Immutable;

namespace EvdeVio.Sessions;

internal sealed record SessionsHubViewContext(
    SessionsHubController Controller,
    SessionsHubState State,
    double Width,
    DateTime NowUtc,
    IReadOnlySet<string> CollapsedGroups,
    Action<string, bool> SetGroupCollapsed,
    bool ReducedMotion = false)
{
    /// <summary>
    /// This is recomputed on every access, and the three Is checks below each call it again instead
    /// of caching the result.
    /// </summary>
    public PageWidthTier Tier => PageResponsiveLayout.TierFor(Width);
    public double ContentWidth => PageResponsiveLayout.ContentWidth(Width);
    public bool IsWide => Tier == PageWidthTier.Wide;
    public bool IsMedium => Tier == PageWidthTier.Medium;
    public bool IsNarrow => Tier == PageWidthTier.Narrow;
}
