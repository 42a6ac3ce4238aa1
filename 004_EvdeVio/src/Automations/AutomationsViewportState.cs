/*
 * Holds the viewport's top inset and raises Changed only when a valid new value arrives.
 */
namespace EvdeVio.Automations;

internal sealed class AutomationsViewportState
{
    public double TopInset { get; private set; }
    public event EventHandler<double>? Changed;

    public void ApplyTopInset(double topInset)
    {
        if (!double.IsFinite(topInset) || topInset < 0)
            throw new ArgumentOutOfRangeException(nameof(topInset));

        // Skipping equal values keeps repeated layout passes from re-raising Changed.
        if (TopInset == topInset)
            return;

        TopInset = topInset;
        Changed?.Invoke(this, topInset);
    }
}
