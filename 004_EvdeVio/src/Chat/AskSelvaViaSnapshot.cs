/*
 * Immutable record that bundles chat state into one value: entries, phase, notice, optional step
 * and question, input and retry flags, and draft text with a revision number.
 */
namespace EvdeVio.Chat;

public sealed record AskSelvaViaSnapshot(
    IReadOnlyList<AskSelvaViaEntry> Entries,
    AskSelvaViaPhase Phase,
    AskSelvaViaNotice Notice,
    SelvaVia.Shared.SystemAgentChatStep? Step,
    SelvaVia.Shared.SystemAgentChatQuestion? Question,
    bool InputEnabled,
    bool SensitiveInput,
    bool StepUnsupported,
    bool CanCancelStep,
    bool CanRetry,
    string Draft,
    int DraftRevision)
{
    /// <summary>
    /// Not a constructor parameter, so it is set only by an object initializer and keeps its enum
    /// default otherwise; a with expression copies it unless reassigned.
    /// </summary>
    public AskSelvaViaFailureOperation FailureOperation { get; init; }
}
