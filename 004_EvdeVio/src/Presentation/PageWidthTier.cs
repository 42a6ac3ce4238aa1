namespace EvdeVio.Presentation;

/// <summary>Width tiers of <see cref="PageResponsiveLayout"/>: below 720, 720-999, and 1000 or more.</summary>
public enum PageWidthTier
{
    Narrow,
    Medium,
    Wide,
}
