namespace SelvaVia.Connection.LocalAi;

/// <summary>
/// The local inference server this app runs, and the gateway's primary / fallback model route to
/// it. StateChanged fires with each new snapshot, on the thread that changed it.
/// </summary>
internal interface ILocalAiRuntime
{
    LocalAiRuntimeSnapshot Snapshot { get; }

    event EventHandler<LocalAiRuntimeSnapshotChangedEventArgs>? StateChanged;

    /// <summary>Reads the model files on disk again and publishes what they give.</summary>
    Task<LocalAiRuntimeSnapshot> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts the server on the selected model and routes the gateway's primary model to it.</summary>
    Task<LocalAiRuntimeSnapshot> EnsureStartedAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops the server and hands the gateway's primary model back to the fallback.</summary>
    Task<LocalAiRuntimeSnapshot> StopAsync(CancellationToken cancellationToken);

    /// <summary>Stores the model local AI hands the gateway back to; null clears it.</summary>
    Task SetGatewayFallbackModelAsync(string? model, CancellationToken cancellationToken);

    /// <summary>Stores the fallback, then lets writePrimary set the gateway's primary model.</summary>
    Task SetGatewayPrimaryAndFallbackModelAsync(string model, Func<CancellationToken, Task> writePrimary, CancellationToken cancellationToken = default);
}

internal interface ILocalAiModelSwitcher
{
    /// <summary>Selects another model file of the models folder and, when the server runs, restarts it on that model.</summary>
    Task<LocalAiRuntimeSnapshot> SwitchModelAsync(string modelId, IProgress<LocalAiModelSwitchProgress> progress, CancellationToken cancellationToken);
}
