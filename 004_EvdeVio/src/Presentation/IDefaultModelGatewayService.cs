namespace EvdeVio.Presentation;

/// <summary>
/// The connected gateway's default model and model roster. Changed fires after each refresh.
/// </summary>
internal interface IDefaultModelGatewayService
{
    DefaultModelGatewayState Current { get; }

    event EventHandler? Changed;

    Task RefreshAsync();

    /// <summary>A write bound to the connection the roster was read from.</summary>
    IDefaultModelGatewayWrite BeginWrite();
}

internal interface IDefaultModelGatewayWrite
{
    Task SetPrimaryModelAsync(string modelRef);

    Task ClearDefaultAgentModelAsync();
}
