/*
 * An exception carrying a user-facing message, an error category and, when known, the execution
 * mode that failed.
 */
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

public sealed class NodeSandboxExecutionException(string message, NodeToolErrorCategory category, NodeToolExecutionMode? executionMode)
    : Exception(message)
{
    public NodeToolErrorCategory Category { get; } = category;
    public NodeToolExecutionMode? ExecutionMode { get; } = executionMode;
}
