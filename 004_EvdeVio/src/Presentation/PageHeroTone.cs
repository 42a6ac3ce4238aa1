namespace EvdeVio.Presentation;

public enum PageHeroTone
{
    Neutral,
    Accent,
    Success,
    Caution,
    Critical,
}
