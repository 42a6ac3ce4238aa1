namespace EvdeVio.Systems;

/// <summary>The host shell's inset above the page content, handed on to the mounted view.</summary>
internal sealed class SystemsViewport
{
    public double TopInset { get; private set; }

    public event Action<double>? TopInsetChanged;

    public void ApplyTopInset(double topInset)
    {
        if (TopInset == topInset) return;
        TopInset = topInset;
        TopInsetChanged?.Invoke(topInset);
    }
}
