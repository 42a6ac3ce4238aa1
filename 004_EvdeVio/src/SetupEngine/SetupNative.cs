// Stand-in for the records the setup engine (a separate program, not part of this code) reports when it prepares or
// finishes a native setup: the app reads only which agent it verified.
namespace SelvaVia.SetupEngine;

internal sealed record SetupNativeCompletion(SetupNativeVerification Verification);

internal sealed record SetupNativeVerification(string AgentId);

internal sealed record SetupNativePreparation;

internal sealed class SetupCompletedEventArgs(SetupNativeCompletion? completion) : EventArgs
{
    public SetupNativeCompletion? Completion { get; } = completion;
}
