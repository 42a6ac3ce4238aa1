/*
 * Decides from a runtime snapshot whether the local AI runtime should be shown as an installed,
 * managed setup.
 */
using SelvaVia.Connection.LocalAi;

namespace EvdeVio.Presentation;

internal static class LocalAiRuntimePresentation
{
    public static bool HasManagedInstall(LocalAiRuntimeSnapshot snapshot)
    {
        var availability = snapshot.ModelEvidence.State;
        // True if the model evidence reports an available model, selected or not; otherwise it
        // requires compatible-installed ownership and any runtime state except NotInstalled.
        return availability is LocalAiModelAvailabilityState.AvailableSelected or
                   LocalAiModelAvailabilityState.AvailableUnselected
               || (snapshot.Ownership == LocalAiOwnership.CompatibleInstalled
                   && snapshot.State != LocalAiRuntimeState.NotInstalled);
    }
}
