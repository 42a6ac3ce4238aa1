/*
 * Bundles the hub controller with a shell-owned appearance state. ApplyTopInset rejects non-finite
 * or negative insets and raises Changed only when the inset value actually differs.
 */
namespace EvdeVio.Sessions;

internal sealed record SessionsHubRootProps(
    SessionsHubController Controller,
    SessionsHubPresentationState Presentation);

/// <summary>Holds shell-owned appearance values.</summary>
internal sealed class SessionsHubPresentationState
{
    public event Action? Changed;
    public double TopInset { get; private set; }

    public void ApplyTopInset(double topInset)
    {
        if (!double.IsFinite(topInset) || topInset < 0)
            throw new ArgumentOutOfRangeException(nameof(topInset));
        if (TopInset.Equals(topInset)) return;
        TopInset = topInset;
        Changed?.Invoke();
    }
}
