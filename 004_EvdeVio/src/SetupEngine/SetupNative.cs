namespace SelvaVia.SetupEngine;

/// <summary>
/// What the setup engine (a separate program, not part of this app) reports when it finishes or
/// prepares a native setup; the app only reads which agent it verified.
/// </summary>
internal sealed record SetupNativeCompletion(SetupNativeVerification Verification);

internal sealed record SetupNativeVerification(string AgentId);

internal sealed record SetupNativePreparation;

internal sealed class SetupCompletedEventArgs(SetupNativeCompletion? completion) : EventArgs
{
    public SetupNativeCompletion? Completion { get; } = completion;
}
