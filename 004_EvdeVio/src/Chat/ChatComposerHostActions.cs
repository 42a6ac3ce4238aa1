namespace EvdeVio.Chat;

/// <summary>What the window hosting a composer does for it.</summary>
internal sealed class ChatComposerHostActions
{
    /// <summary>Called with the thread whose replies are read aloud from now on.</summary>
    internal Action<string?>? SpeechTargetChanged { get; init; }
}
