namespace SelvaVia.Connection.LocalAi;

internal enum LocalAiRuntimeState
{
    NotInstalled,
    Installed,
    Owned,
}

internal enum LocalAiOwnership
{
    None,
    CompatibleInstalled,
    OwnedByThisApp,
}

internal enum LocalAiModelAvailabilityState
{
    Unavailable,
    AvailableSelected,
    AvailableUnselected,
}

/// <summary>One GGUF model file in the models folder, with what its header says.</summary>
internal sealed record LocalAiModelFile(string Id, string Path, long SizeBytes, string? Name, long? ContextLength);

/// <summary>The readable GGUF files on disk and whether the selected one is among them.</summary>
internal sealed record LocalAiModelEvidence(LocalAiModelAvailabilityState State, IReadOnlyList<LocalAiModelFile> Models)
{
    public static LocalAiModelEvidence None { get; } = new(LocalAiModelAvailabilityState.Unavailable, []);
}

/// <summary>
/// One moment of the local runtime. ModelId is the selected model's id; Detail says why the last
/// start, stop or gateway change did not finish; GatewayRouteRequiresResolution is true when the
/// gateway's model route does not follow the runtime.
/// </summary>
internal sealed record LocalAiRuntimeSnapshot(
    LocalAiRuntimeState State,
    LocalAiOwnership Ownership,
    LocalAiModelEvidence ModelEvidence,
    string? ModelId = null,
    string? Detail = null,
    bool GatewayRouteRequiresResolution = false,
    string? Endpoint = null);

internal sealed class LocalAiRuntimeSnapshotChangedEventArgs(LocalAiRuntimeSnapshot snapshot) : EventArgs
{
    public LocalAiRuntimeSnapshot Snapshot { get; } = snapshot;
}

internal enum LocalAiModelSwitchPhase
{
    Stopping,
    Starting,
    RoutingGateway,
    Completed,
    Failed,
}

internal sealed record LocalAiModelSwitchProgress(LocalAiModelSwitchPhase Phase, string ModelId, string? Detail = null);
