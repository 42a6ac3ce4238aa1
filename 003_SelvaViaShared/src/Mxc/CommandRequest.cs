/*
 * Carries one command's argument vector and timeout into a run, and brings back its output
 * streams, exit code, timeout flag, execution mode and error category.
 */
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

internal sealed class CommandRequest
{
    public string[] Argv { get; init; } = [];
    public int TimeoutMs { get; init; }
}

internal sealed class CommandResult
{
    public string Stdout { get; init; } = "";
    public string Stderr { get; init; } = "";
    public int ExitCode { get; init; }
    public bool TimedOut { get; init; }
    public NodeToolExecutionMode ExecutionMode { get; init; }
    public NodeToolErrorCategory ErrorCategory { get; init; }
}
