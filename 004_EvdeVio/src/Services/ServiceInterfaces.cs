using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using NAudio.Wave;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Telemetry;

namespace EvdeVio.Services;

internal interface IActivationPlanSink
{
    Task DispatchAsync(ActivationRoute route, CancellationToken cancellationToken);
    Task<bool> ConfirmAsync(ActivationConfirmation confirmation, CancellationToken cancellationToken);
}

internal interface IAudioCapture : IDisposable
{
    WaveFormat WaveFormat { get; }
    event EventHandler<WaveInEventArgs> DataAvailable;
    event EventHandler<StoppedEventArgs> RecordingStopped;
    void StartRecording();
    void StopRecording();
}

public interface IGatewayOperatorConnector
{
    /// <summary>
    /// tokenIsBootstrapToken defaults to false, so a caller passing a bootstrap token must set it.
    /// </summary>
    Task<GatewayOperatorConnectionResult> ConnectAsync(string gatewayUrl, string token, bool tokenIsBootstrapToken = false, CancellationToken cancellationToken = default);
    Task<GatewayOperatorConnectionResult> ConnectWithStoredDeviceTokenAsync(string gatewayUrl, CancellationToken cancellationToken = default);
}

internal interface ILocalAiGatewayAtomicConfigurationTransport
{
    Task<LocalAiGatewayConfigurationSnapshot> CaptureAsync(CancellationToken ct);
    /// <summary>
    /// expected has the type CaptureAsync returns: capture first, then apply the patch against that
    /// snapshot. replacePaths may be null.
    /// </summary>
    Task ApplyAsync(LocalAiGatewayConfigurationSnapshot expected, JsonElement patch, CancellationToken ct, IReadOnlyList<string>? replacePaths = null);
}

internal interface ILocalAiGatewayConfigurationTransport
{
    Task<LocalAiGatewayCommandOutcome> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken);
    Task<LocalAiGatewayCommandOutcome> ApplyBatchAsync(string batch, CancellationToken cancellationToken);
}

internal interface ILocalAiGatewayDistroResolver
{
    LocalAiGatewayDistroResolution Resolve();
}

public interface IManagedLocalGatewayRestarter
{
    /// <summary>
    /// canContinue is optional and may be null.
    /// </summary>
    Task<ManagedLocalGatewayRestartResult> RestartAsync(string distroName, CancellationToken cancellationToken, Func<bool>? canContinue = null);
}

internal interface IOpenTelemetryProbeSink : IDisposable
{
    void SendProbe(OpenTelemetryEndpointOptions options);
    void SendConnectionState(OpenTelemetryConnectionState state);
    void SendNodeToolCompletion(NodeToolTelemetryCompletion completion);
    /// <summary>
    /// The timeout is in milliseconds, and the result is returned as a bool.
    /// </summary>
    bool ForceFlush(int timeoutMilliseconds);
}

internal interface IToastNotificationPublisher
{
    /// <summary>
    /// toastTag and deviceId are optional and default to null.
    /// </summary>
    void ShowToast(ToastContentBuilder builder, string? toastTag = null, string? deviceId = null);
}

internal interface ITrayController : IDisposable
{
    void Initialize();
    void BeginShutdown();
    void ShowMenu();
    void RefreshIcon();
    void ApplyConnectionState(ConnectionStatus status, OverallConnectionState? overallState);
    void HideMenu();
    void ApplyTheme();
    void CloseMenuForShutdown();
}

public interface IWindowsNodeConnector
{
    /// <summary>
    /// Unlike IGatewayOperatorConnector, this takes the regular token and the bootstrap token as
    /// separate arguments.
    /// </summary>
    Task ConnectAsync(string gatewayUrl, string token, string bootstrapToken, CancellationToken cancellationToken = default);
}
