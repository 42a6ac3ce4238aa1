/*
 * Reads system inventory from the Gateway through an injected request delegate, giving every call
 * the same 15-second timeout and honoring a cancellation token. Methods the Gateway reports as
 * unknown become null or empty results. Malformed payloads throw InvalidOperationException.
 * LoadInventoryAsync starts the environment, node and system-info reads concurrently and keeps
 * whatever succeeded. Node and system-info failures are turned into error text. The clock only
 * stamps when system info was sampled.
 */
using System.Text.Json;

namespace SelvaVia.Shared.Systems;

/// <summary>Typed adapter over the Gateway's read-only systems RPCs.</summary>
public sealed class SystemsGatewayClient : ISystemsGateway
{
    public const int RequestTimeoutMs = 15_000;

    private readonly Func<string, object, int, Task<JsonElement>> _request;
    private readonly Func<DateTimeOffset> _clock;

    public SystemsGatewayClient(
        Func<string, object, int, Task<JsonElement>> request,
        Func<DateTimeOffset>? clock = null)
    {
        _request = request ?? throw new ArgumentNullException(nameof(request));
        // Defaults to the current UTC time when no clock is supplied.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    public static SystemsGatewayClient For(IOperatorGatewayClient client) => new(
        (method, parameters, timeoutMs) => client.SendWizardRequestAsync(method, parameters, timeoutMs));

    public async Task<SystemsInventorySnapshot> LoadInventoryAsync(CancellationToken cancellationToken)
    {
        var environmentsTask = RequestOptionalAsync("environments.list", new { }, cancellationToken);
        var nodesTask = ReadNodesAsync(cancellationToken);
        var systemInfoTask = ReadSystemInfoAsync(cancellationToken);
        try
        {
            // WhenAll rethrows only one failure, so it is swallowed here and each task's outcome
            // is inspected on its own below.
            await Task.WhenAll(environmentsTask, nodesTask, systemInfoTask).ConfigureAwait(false);
        }
        catch
        {
        }

        // Awaiting again rethrows an environments failure, so unlike nodes and system info it
        // escapes LoadInventoryAsync instead of becoming error text.
        var environments = (await environmentsTask.ConfigureAwait(false)) is { } environmentsPayload
            ? SystemsParser.ParseEnvironments(environmentsPayload) : null;
        // Makes cancellation surface as an exception rather than as an error string in the
        // snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        var systemSample = systemInfoTask.IsCompletedSuccessfully ? systemInfoTask.Result : null;
        return new SystemsInventorySnapshot
        {
            Environments = environments,
            Nodes = nodesTask.IsCompletedSuccessfully ? nodesTask.Result : Array.Empty<GatewayNodeInfo>(),
            SystemInfo = systemSample?.Info,
            SystemInfoSampledAt = systemSample?.SampledAt,
            Errors = new(ErrorText(nodesTask), ErrorText(systemInfoTask))
        };
    }

    public async Task<(GatewaySystemInfo Info, DateTimeOffset SampledAt)?> ReadSystemInfoAsync(CancellationToken cancellationToken)
    {
        var response = await RequestOptionalAsync("system.info", new { }, cancellationToken).ConfigureAwait(false);
        if (response is not { } payload)
        {
            return null;
        }

        var info = SystemsParser.ParseSystemInfo(payload)
                   ?? throw new InvalidOperationException("The Gateway returned invalid system information.");
        // The timestamp is taken after a successful parse, so it marks when the response was
        // handled.
        return (info, _clock());
    }

    public async Task<IReadOnlyList<GatewayNodeInfo>> ReadNodesAsync(CancellationToken cancellationToken)
    {
        var response = await RequestOptionalAsync("node.list", new { }, cancellationToken).ConfigureAwait(false);
        if (response is not { } payload)
        {
            return Array.Empty<GatewayNodeInfo>();
        }

        return SelvaViaGatewayClient.ParseNodeListPayload(payload)
               ?? throw new InvalidOperationException("The Gateway returned an invalid node list.");
    }

    /// <summary>Returns null when the Gateway does not implement the method.</summary>
    private async Task<JsonElement?> RequestOptionalAsync(string method, object parameters, CancellationToken cancellationToken)
    {
        try
        {
            return await RequestAsync(method, parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException error)
            when (SelvaViaGatewayClient.IsUnknownMethodError(error.Message))
        {
            // Only messages the shared client classifies as unknown-method errors become null;
            // every other InvalidOperationException propagates.
            return null;
        }
    }

    private async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // WaitAsync stops waiting on cancellation, but the delegate receives no token, so the
        // request itself may keep running until its own timeout.
        var response = await _request(method, parameters, RequestTimeoutMs).WaitAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return response;
    }

    private static string? ErrorText(Task task)
        => task.IsFaulted ? task.Exception?.InnerException?.Message ?? "Request failed." : null;
}
