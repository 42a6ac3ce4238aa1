/*
 * Runs profile auto-fill at most once per gateway id for the current connection context, and
 * reports each result. A call made while a run is in progress is parked as the single pending
 * context. When the run ends, the pending context is started only if it differs from the one just
 * handled and is still current. A result marked RetryLater clears the gateway id so a later
 * observation can try again.
 */
using SelvaVia.Connection;

namespace EvdeVio.Services;

internal sealed class ProfileAutoFillCoordinator(
    Func<ProfileCompletionContext?> getContext,
    IWindowsAccountIdentityProvider provider,
    Action<ProfileAutoFillResult> reportOutcome,
    SelvaVia.Shared.ISelvaViaLogger logger)
{
    private readonly ProfileCompletionService _service = new(getContext, provider);
    private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);
    private ProfileCompletionContext? _running;
    private ProfileCompletionContext? _pending;

    public event EventHandler? ProfileChanged;

    public Task ObserveAsync() => ObserveAsync(getContext());

    private async Task ObserveAsync(ProfileCompletionContext? context)
    {
        if (_running is { } running)
        {
            // A newer call replaces any earlier pending context; one equal to the running context
            // clears it, since that work is already under way.
            _pending = running.Matches(context) ? null : context;
            return;
        }

        // Skips stale contexts and gateway ids already attempted; because the key is the id alone,
        // a new client for the same gateway is not retried.
        if (context is null || !context.Matches(getContext()) || !_attempted.Add(context.GatewayId))
        {
            return;
        }

        _running = context;
        try
        {
            var result = await _service.AutoFillAsync(CancellationToken.None, context);
            reportOutcome(result);
            if (result.MayHaveChanged &&
                string.Equals(context.GatewayId, getContext()?.GatewayId, StringComparison.Ordinal))
            {
                ProfileChanged?.Invoke(this, EventArgs.Empty);
            }
            if (result.RetryLater)
            {
                _attempted.Remove(context.GatewayId);
            }
        }
        finally
        {
            var pending = _pending;
            _pending = null;
            _running = null;
            if (pending is not null && !context.Matches(pending) && pending.Matches(getContext()))
            {
                SelvaVia.Shared.AsyncEventHandlerGuard.Run(
                    () => ObserveAsync(pending),
                    logger,
                    nameof(ProfileAutoFillCoordinator));
            }
        }
    }
}
