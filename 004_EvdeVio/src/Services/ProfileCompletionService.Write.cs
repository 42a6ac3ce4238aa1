/*
 * Writes one profile field after rereading users.self, and reports the outcome as a ProfileStep
 * instead of throwing for gateway failures. A read lost to the transport, timed out or never sent
 * asks for a reconnect; a write splits into ReconnectRequired when nothing was sent, Uncertain
 * when the reply was lost, and Denied for FORBIDDEN or UNAUTHORIZED.
 */
using System.Text.Json;
using SelvaVia.Shared;

namespace EvdeVio.Services;

internal sealed partial class ProfileCompletionService
{
    /// <summary>
    /// Reads the profile again right before writing one field: a value set meanwhile is kept, and a
    /// different profile or connection stops the write. A write whose reply is lost may have landed.
    /// </summary>
    private async Task<ProfileStep> WriteFieldAsync(IOperatorGatewayClient client, string gatewayId, string profileId,
        Func<SelfState, bool> alreadySet, string method, object parameters, CancellationToken cancellationToken)
    {
        SelfState self;
        try
        {
            self = ReadSelf(await client.SendWizardRequestAsync("users.self", new { }, ReadTimeoutMs));
        }
        catch (Exception ex) when (IsTransportLoss(ex, cancellationToken) || ex is TimeoutException or GatewayRequestOutcomeUnknownException or GatewayRequestNotSentException)
        {
            return ProfileStep.ReconnectRequired;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            return ProfileStep.Failed;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Checked after the read, so a change of client or gateway during the await ends the call
        // before anything is written.
        if (!IsSame(client, gatewayId)) return ProfileStep.ContextChanged;
        if (self.Id != profileId) return ProfileStep.NotYouIdentity;
        // A field already set, such as one set meanwhile, is not overwritten.
        if (alreadySet(self)) return ProfileStep.AlreadySet;

        try
        {
            await client.SendWizardRequestAsync(method, parameters, WriteTimeoutMs);
        }
        catch (GatewayRequestNotSentException)
        {
            return ProfileStep.ReconnectRequired;
        }
        catch (Exception ex) when (IsTransportLoss(ex, cancellationToken) || ex is TimeoutException or GatewayRequestOutcomeUnknownException)
        {
            return ProfileStep.Uncertain;
        }
        catch (InvalidOperationException ex)
        {
            return GatewayRequestErrors.Code(ex) is "FORBIDDEN" or "UNAUTHORIZED" ? ProfileStep.Denied : ProfileStep.Failed;
        }
        // Cancellation at this point throws even though the write may already have been applied.
        cancellationToken.ThrowIfCancellationRequested();
        return ProfileStep.Saved;
    }
}
