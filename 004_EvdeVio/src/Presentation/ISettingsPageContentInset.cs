namespace EvdeVio.Presentation;

/// <summary>A settings page whose content starts below the shell's overlaid header by the given inset.</summary>
internal interface ISettingsPageContentInset
{
    void ApplyTopInset(double topInset);
}
