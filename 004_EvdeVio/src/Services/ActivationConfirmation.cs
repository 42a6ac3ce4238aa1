/*
 * Carries two strings: an action's display name and its redacted input.
 */
namespace EvdeVio.Services;

internal sealed record ActivationConfirmation(string ActionDisplayName, string RedactedInput);
