namespace EvdeVio.Services;

/// <summary>What the account menu and the pane footer show of the app's own update.</summary>
internal sealed record UpdateCommandCenterInfo(bool IsUpdateAvailable);

/// <summary>
/// Checks once for a newer release of the app; a backend that cannot load or fails to load a
/// dependency during the check leaves no update.
/// </summary>
internal sealed class UpdateChecker(UpdateBackendLoader loader)
{
    public UpdateCheckOutcome? Outcome { get; private set; }

    public UpdateCommandCenterInfo Info => new(Outcome?.UpdateFound == true);

    public event EventHandler? Changed;

    public async Task<UpdateCheckOutcome> CheckAsync()
    {
        var outcome = new UpdateCheckOutcome(false);
        if (loader.Load() is { } backend)
        {
            try
            {
                if (await backend.CheckForUpdatesAsync())
                    outcome = new UpdateCheckOutcome(true, backend.GetSelectedRelease());
            }
            catch (Exception ex) when (UpdateBackendLoader.IsDependencyFailure(ex))
            {
                loader.MarkUnavailable(ex);
            }
        }
        Outcome = outcome;
        Changed?.Invoke(this, EventArgs.Empty);
        return outcome;
    }
}
