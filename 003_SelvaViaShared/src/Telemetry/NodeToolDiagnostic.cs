/*
 * Value types for node-tool telemetry: an error category with an optional sandbox or host mode,
 * paired with the command when a run completes, plus a key and optional value tag.
 */
namespace SelvaVia.Shared.Telemetry;

public enum NodeToolErrorCategory
{
    None,
    SandboxDenied,
    ExecPolicyDenied,
    NodeBusy,
    Timeout,
    DeadlineExceeded,
    ExecutionFailed,
}

public enum NodeToolExecutionMode
{
    Sandbox,
    Host,
}

public sealed record NodeToolDiagnostic(NodeToolErrorCategory Category, NodeToolExecutionMode? ExecutionMode);

public sealed record NodeToolTelemetryCompletion(string Command, NodeToolDiagnostic Diagnostic);

public sealed record SelvaViaTelemetryTag(string Key, string? Value);
