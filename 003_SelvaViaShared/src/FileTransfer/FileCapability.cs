/*
 * Runs file commands as a node capability. FileCommandParser parses the request, and Create and
 * binary requests are checked for a file channel. FileOperations then does the work, and Shape
 * builds the NodeInvokeResponse. Parse errors and sandbox failures are caught and returned as
 * failed responses instead of being thrown.
 */
using System.Text.Json;

namespace SelvaVia.Shared.FileTransfer;

public sealed class FileCapability : NodeCapabilityBase
{
    private readonly FileOperations _operations;

    public FileCapability(ISelvaViaLogger logger, FileOperations operations) : base(logger) => _operations = operations;

    public override string Category => "file";
    public override IReadOnlyList<string> Commands => FileCommandParser.Commands;

    /// <summary>
    /// Uses CancellationToken.None, so this overload cannot be cancelled.
    /// </summary>
    public override Task<NodeInvokeResponse> ExecuteAsync(NodeInvokeRequest request) => ExecuteAsync(request, CancellationToken.None);

    public override async Task<NodeInvokeResponse> ExecuteAsync(NodeInvokeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var command = FileCommandParser.Parse(request.Command, request.Args);
            // Without request.FileChannel, non-preflight Create and binary Fetch requests fail
            // with DUPLEX_REQUIRED before FileOperations runs.
            if (!command.PreflightOnly &&
                (command.Operation == FileOperation.Create || command.Binary) &&
                request.FileChannel is null)
            {
                return Shape(request, new FileOperationResult(
                    FileJson.Element(new { ok = false, code = "DUPLEX_REQUIRED", message = "This operation requires an authenticated file channel." }),
                    new FileSemanticOutcome(false, "DUPLEX_REQUIRED", "This operation requires an authenticated file channel."),
                    null,
                    null));
            }
            var result = await _operations.ExecuteAsync(command, request.FileChannel, cancellationToken).ConfigureAwait(false);
            return Shape(request, result);
        }
        catch (FileCommandException exception)
        {
            return Shape(request, new FileOperationResult(
                FileJson.Element(new { ok = false, code = exception.Code, message = exception.Message }),
                new FileSemanticOutcome(false, exception.Code, exception.Message),
                null,
                null));
        }
        catch (global::SelvaVia.Shared.Mxc.NodeSandboxExecutionException exception)
        {
            // Sandbox failures skip Shape and always give Ok = false, with the exception category
            // as both ErrorCode and outcome code.
            return new NodeInvokeResponse
            {
                Id = request.Id,
                Ok = false,
                Error = exception.Message,
                ErrorCode = exception.Category.ToString(),
                Diagnostic = new SelvaVia.Shared.Telemetry.NodeToolDiagnostic(exception.Category, exception.ExecutionMode),
                FileOutcome = new FileSemanticOutcome(false, exception.Category.ToString(), exception.Message)
            };
        }
    }

    internal static NodeInvokeResponse Shape(NodeInvokeRequest request, FileOperationResult result)
    {
        // Only fs.listDir, terminal.upload and InvalidRequest results fail at response level. A
        // failing file.stat still gets Ok = true with the failure in FileOutcome. A failing
        // fs.listDir gets Ok = false, no payload, the outcome message as Error, and ErrorCode
        // INVALID_REQUEST whatever the outcome code was.
        var body = request.Command is "fs.listDir" or "terminal.upload" || result.InvalidRequest;
        return new NodeInvokeResponse
        {
            Id = request.Id,
            Ok = !body || result.Outcome.Ok,
            Payload = body && !result.Outcome.Ok ? null : result.Payload,
            Error = body && !result.Outcome.Ok ? result.Outcome.Message : null,
            ErrorCode = body && !result.Outcome.Ok ? "INVALID_REQUEST" : null,
            FileOutcome = result.Outcome,
            FileExecution = result.Execution
        };
    }
}
