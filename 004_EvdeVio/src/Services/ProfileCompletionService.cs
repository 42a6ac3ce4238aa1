/*
 * Fills in the operator's own gateway profile, its display name and avatar, from the Windows
 * account identity. PrepareAsync reads users.self and checks that the profile is the owner
 * profile, that a write scope is granted and that a name or photo is missing. It then reads the
 * Windows account. AutoFillAsync passes the usable values to SaveAsync, which writes the name
 * first and then the photo. Every stage re-checks through IsSame that the same client object is
 * still connected to the same gateway, and it gives up when it is not. A small factory at the end
 * creates the release update backend.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>
/// A null Save means no write was attempted, either because no offer was made or because the
/// account gave nothing usable.
/// </summary>
internal sealed record ProfileAutoFillResult(ProfileOffer Offer, ProfileSaveResult? Save)
{
    /// <summary>The read timed out, or lost its context. A later transition deserves one retry.</summary>
    public bool RetryLater => Offer == ProfileOffer.Unavailable || Save?.Name is ProfileStep.NotYouIdentity or ProfileStep.ReconnectRequired || Save?.Photo is ProfileStep.NotYouIdentity or ProfileStep.ReconnectRequired;
    /// <summary>
    /// True when either field reports Saved or Uncertain, so the gateway profile may now differ
    /// from what was last read.
    /// </summary>
    public bool MayHaveChanged => Save?.Name is ProfileStep.Saved or ProfileStep.Uncertain || Save?.Photo is ProfileStep.Saved or ProfileStep.Uncertain;
}

/// <summary>
/// Client and GatewayId are captured here so SaveAsync can confirm the write goes to the same
/// connection the read came from; the idle result leaves both null.
/// </summary>
internal sealed record ProfilePreparation(ProfileOffer Offer, string? ProfileId, bool OfferName, bool OfferPhoto, AccountIdentityResult? Account, string? GatewayId = null, IOperatorGatewayClient? Client = null);

/// <summary>
/// Holds one outcome per field; a field that was never requested stays NotAttempted.
/// </summary>
internal sealed record ProfileSaveResult(ProfileStep Name, ProfileStep Photo)
{
    /// <summary>
    /// This depends on the ProfileStep ordering: both fields must have a value at or below
    /// AlreadySet to count as done.
    /// </summary>
    public bool IsComplete => Name <= ProfileStep.AlreadySet && Photo <= ProfileStep.AlreadySet;
}

/// <summary>
/// Completes the operator's own profile from the Windows account identity.
/// A different client or gatewayId at any stage means a different connection, and the step stops.
/// </summary>
internal sealed partial class ProfileCompletionService
{
    /// <summary>
    /// Offers are only made for the profile whose users.self id equals this value; any other id
    /// gives NotNeeded.
    /// </summary>
    internal const string OwnerProfileId = "gateway-owner";
    private const int ReadTimeoutMs = 12000;
    private const int WriteTimeoutMs = 20000;
    /// <summary>
    /// Rejects a second SaveAsync while one is still running, and is cleared in a finally block so
    /// a failed save does not block later ones.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Called again at every check rather than cached, because the active connection can change
    /// between awaits; it may return null.
    /// </summary>
    private Func<ProfileCompletionContext?> getContext;
    private IWindowsAccountIdentityProvider provider;

    public ProfileCompletionService(
        Func<ProfileCompletionContext?> getContext,
        IWindowsAccountIdentityProvider provider)
    {
        this.getContext = getContext;
        this.provider = provider;
    }

    internal readonly record struct SelfState(string Id, bool HasName, bool HasEmail, bool HasAvatar);

    /// <exception cref="JsonException">users.self did not return a real profile.</exception>
    internal static SelfState ReadSelf(JsonElement response)
    {
        // Any missing, non-object or blank piece of the profile id makes the whole response
        // invalid, and callers treat the JsonException as unavailable.
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("profile", out var profile) ||
            profile.ValueKind != JsonValueKind.Object ||
            !profile.TryGetProperty("id", out var id) ||
            id.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(id.GetString()))
        {
            throw new JsonException("users.self did not return a profile.");
        }

        // A whitespace-only display name counts as no name.
        var hasName = profile.TryGetProperty("displayName", out var displayName) &&
            displayName.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(displayName.GetString());
        // One non-blank string in the emails array is enough; for example ["", "a@b"] counts as
        // having an email.
        var hasEmail = profile.TryGetProperty("emails", out var emails) && emails.ValueKind == JsonValueKind.Array &&
            emails.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString()));
        // Only a JSON true counts; false, a missing property or the string "true" all give false.
        var hasAvatar = profile.TryGetProperty("hasAvatar", out var avatar) && avatar.ValueKind == JsonValueKind.True;
        return new SelfState(id.GetString()!, hasName, hasEmail, hasAvatar);
    }

    /// <summary>
    /// Writes need operator.write or operator.admin granted.
    /// </summary>
    internal static bool CanWrite(IOperatorGatewayClient client)
        => client.GrantedOperatorScopes.Any(scope => scope == "operator.write" || scope == "operator.admin");

    /// <summary>
    /// Matches the client by reference, so a reconnect that creates a new client object fails this
    /// check even with an identical gateway id.
    /// </summary>
    private bool IsSame(IOperatorGatewayClient client, string? gatewayId)
    {
        var context = getContext();
        return context is not null && ReferenceEquals(client, context.Client) &&
            client.IsConnectedToGateway && string.Equals(gatewayId, context.GatewayId, StringComparison.Ordinal);
    }

    public async Task<ProfileAutoFillResult> AutoFillAsync(CancellationToken cancellationToken, ProfileCompletionContext? expectedContext = null)
    {
        var preparation = await PrepareAsync(cancellationToken, expectedContext);
        // Any outcome other than Offer with an account read, such as Unavailable or NotNeeded,
        // returns without attempting a save.
        if (preparation is not { Offer: ProfileOffer.Offer, Account: { } account })
        {
            return new ProfileAutoFillResult(preparation.Offer, null);
        }

        // The name is used only if it was offered, the account reports it Available and it
        // normalizes; otherwise that field is skipped.
        var name = preparation.OfferName && account.NameStatus == AccountFieldStatus.Available &&
            ProfileNamePolicy.TryNormalize(account.DisplayName, out var normalized)
            ? normalized
            : null;
        var photo = preparation.OfferPhoto &&
            account.PhotoStatus == AccountFieldStatus.Available
            ? account.Photo
            : null;
        // With nothing usable the result is still Offer but has no save, so both RetryLater and
        // MayHaveChanged are false.
        if (name is null && photo is null)
        {
            return new ProfileAutoFillResult(ProfileOffer.Offer, null);
        }

        var save = await SaveAsync(preparation, name, photo, cancellationToken);
        return new ProfileAutoFillResult(ProfileOffer.Offer, save);
    }

    internal async Task<ProfilePreparation> PrepareAsync(CancellationToken cancellationToken, ProfileCompletionContext? expectedContext = null)
    {
        var idle = new ProfilePreparation(ProfileOffer.Unavailable, null, false, false, null);
        var contextOrNull = getContext();
        // A caller-supplied expected context that no longer matches the current one ends
        // preparation before any request is sent.
        if (contextOrNull is null || (expectedContext is not null && !expectedContext.Matches(contextOrNull))) return idle;
        var context = contextOrNull;
        var client = context.Client;
        var gatewayId = context.GatewayId;
        if (!client.IsConnectedToGateway)
        {
            return idle;
        }

        SelfState self;
        try
        {
            self = ReadSelf(await client.SendWizardRequestAsync(
                "users.self", new { }, ReadTimeoutMs));
        }
        catch (Exception ex) when (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A cancellation that the caller did not request, such as a dropped transport, counts
            // as Unavailable; cancellation by the caller's own token propagates.
            return idle;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or TimeoutException)
        {
            return idle;
        }
        // Caller cancellation that arrives after the read finished still stops the work here,
        // before the result is used.
        cancellationToken.ThrowIfCancellationRequested();
        // The connection may have changed while users.self was in flight, so the result is dropped
        // if it did.
        if (!IsSame(client, gatewayId)) return idle;

        // An existing email suppresses the name offer in the same way an existing display name
        // does.
        var offerName = !self.HasName && !self.HasEmail;
        var offerPhoto = !self.HasAvatar;
        var write = CanWrite(client);
        // NotNeeded still carries the client and gateway id, but Account stays null, so
        // AutoFillAsync stops at its first check.
        if (self.Id != OwnerProfileId || !write || (!offerName && !offerPhoto))
        {
            return new ProfilePreparation(ProfileOffer.NotNeeded, self.Id, false, false, null, gatewayId, client);
        }

        var account = await provider.ReadAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The account read is also an await, so the connection is checked again before the offer
        // is returned.
        if (!IsSame(client, gatewayId)) return idle;
        return new ProfilePreparation(ProfileOffer.Offer, self.Id, offerName, offerPhoto, account, gatewayId, client);
    }

    internal async Task<ProfileSaveResult> SaveAsync(ProfilePreparation preparation, string? confirmedName, AccountPhotoDraft? photo, CancellationToken cancellationToken)
    {
        if (_saving) throw new InvalidOperationException("A profile save is already in progress.");
        _saving = true;
        try
        {
            var client = preparation.Client;
            var gatewayId = preparation.GatewayId;
            // A preparation without a connection, such as the idle one, or a connection that has
            // since changed marks both fields ContextChanged without sending anything.
            if (client is null || gatewayId is null || preparation.ProfileId is null || !IsSame(client, gatewayId))
            {
                return new ProfileSaveResult(ProfileStep.ContextChanged, ProfileStep.ContextChanged);
            }

            // Scopes may have been lost after preparation; requested fields become Unavailable and
            // unrequested ones stay NotAttempted.
            if (!CanWrite(client))
            {
                return new ProfileSaveResult(confirmedName is null ? ProfileStep.NotAttempted : ProfileStep.Unavailable,
                    photo is null ? ProfileStep.NotAttempted : ProfileStep.Unavailable);
            }
            var nameStep = ProfileStep.NotAttempted;
            var photoStep = ProfileStep.NotAttempted;

            if (confirmedName is not null)
            {
                // The name is normalized again because the caller may pass a different confirmed
                // name than the one AutoFillAsync derived.
                if (!ProfileNamePolicy.TryNormalize(confirmedName, out var normalized))
                {
                    throw new ArgumentException("The display name is not valid.", nameof(confirmedName));
                }

                // The predicate counts a name or an email as a present name, the same rule
                // PrepareAsync used when deciding to offer.
                nameStep = await WriteFieldAsync(client, gatewayId, preparation.ProfileId,
                    state => state.HasName || state.HasEmail, "users.setDisplayName",
                    new { profileId = preparation.ProfileId, displayName = normalized }, cancellationToken);
            }

            if (photo is not null)
            {
                // An identity or reconnect problem on the name write is copied to the photo
                // without making a second call.
                if (nameStep is ProfileStep.NotYouIdentity or ProfileStep.ReconnectRequired)
                {
                    photoStep = nameStep;
                }
                else if (nameStep == ProfileStep.Uncertain)
                {
                    // When the name outcome is unknown, the photo is not sent.
                    photoStep = ProfileStep.NotAttempted;
                }
                else
                {
                    try
                    {
                        photoStep = await WriteFieldAsync(client, gatewayId, preparation.ProfileId,
                            state => state.HasAvatar, "users.setAvatar",
                            new { profileId = preparation.ProfileId, mime = photo.Mime, avatarBase64 = Convert.ToBase64String(photo.Bytes) }, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested && nameStep != ProfileStep.NotAttempted)
                    {
                        // Cancelling during the photo write after a name write was attempted gives
                        // Uncertain instead of an exception, so the name outcome is still
                        // returned; with no name write, the cancellation propagates.
                        photoStep = ProfileStep.Uncertain;
                    }
                }
            }

            return new ProfileSaveResult(nameStep, photoStep);
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Treats a cancellation as a lost connection only when the caller's own token was not
    /// cancelled, the same rule as the first catch in PrepareAsync.
    /// </summary>
    private static bool IsTransportLoss(Exception ex, CancellationToken callerToken)
        => ex is OperationCanceledException && !callerToken.IsCancellationRequested;
}

internal static class ReleaseUpdateBackendFactory
{
    /// <summary>
    /// NoInlining keeps Create a separate method, so UpdatumUpdateBackend is resolved only when
    /// Create itself is compiled, not when a method that calls it is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IUpdateBackend Create() => new UpdatumUpdateBackend();
}
