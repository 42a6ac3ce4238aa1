/*
 * Records describe a confirmation prompt: its text, its label/value facts, and a bool completion
 * source that settles the request.
 */
using System.Runtime.InteropServices;
using EvdeVio.FunctionalUI.Controls;

namespace EvdeVio.Automations;

internal sealed record ConfirmationFact(string Label, string Value);

internal sealed record ConfirmRequest(string Title, string Body, string Primary)
{
    public string Glyph { get; init; } = "\uE7BA";
    public bool Destructive { get; init; }
    public IReadOnlyList<ConfirmationFact> Facts { get; init; } = Array.Empty<ConfirmationFact>();
    /// <summary>
    /// Each request gets a fresh 32-hex-digit id, with no hyphens.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Continuations run asynchronously, so the code that sets the result never runs the awaiting
    /// code inline.
    /// </summary>
    public TaskCompletionSource<bool> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
