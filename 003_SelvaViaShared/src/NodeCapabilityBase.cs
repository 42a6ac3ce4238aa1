/*
 * Defines the base for node capabilities, each naming a category and its commands and answering
 * invoke requests, along with the request and response shapes those calls exchange. A request
 * carries an id, a command name, JSON arguments and an optional file channel. A response echoes
 * the id and reports success, payload or error, with optional diagnostic and file outcome data.
 */
using System.Text.Json;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared;

public abstract class NodeCapabilityBase(ISelvaViaLogger logger)
{
    protected ISelvaViaLogger Logger { get; } = logger;
    public abstract string Category { get; }
    public abstract IReadOnlyList<string> Commands { get; }
    public abstract Task<NodeInvokeResponse> ExecuteAsync(NodeInvokeRequest request);
    public abstract Task<NodeInvokeResponse> ExecuteAsync(NodeInvokeRequest request, CancellationToken cancellationToken);
}

public class NodeCommandException(string message) : Exception(message);

public sealed class NodeInvokeRequest
{
    public string Id { get; init; } = "";
    public string Command { get; init; } = "";
    public JsonElement Args { get; init; }
    public IFileInvocationChannel? FileChannel { get; init; }
}

public sealed class NodeInvokeResponse
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public JsonElement? Payload { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public NodeToolDiagnostic? Diagnostic { get; set; }
    public FileSemanticOutcome? FileOutcome { get; set; }
    public FileExecutionInfo? FileExecution { get; set; }
}
