using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// Decides whether the standalone app's doubled update signal should be
/// suppressed because the gateway already offers an ordinary extended-stable
/// update. Direction is strict: the gateway channel must stay
/// <c>extended-stable</c> and the app's own selected release must classify as
/// ordinary — so a rollback or prerelease always outranks the suppression.
/// </summary>
internal static class CompanionUpdateSuppressionPolicy
{
    public static bool ShouldSuppress(GatewayUpdateStatus? gatewayStatus, UpdateCheckOutcome update)
    {
        // A null gateway status, no found update, or any non-ordinary release classification keeps
        // the app's notice visible; the channel match ignores case.
        return update.UpdateFound
            && UpdateReleasePolicy.Classify(update.SelectedRelease) == ReleaseSecurityClassification.Ordinary
            && string.Equals(gatewayStatus?.EffectiveChannel, "extended-stable", StringComparison.OrdinalIgnoreCase);
    }
}
