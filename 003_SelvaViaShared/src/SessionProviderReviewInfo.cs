/*
 * Carries one provider review: its id, an optional explanation, and whether and how to continue.
 */
namespace SelvaVia.Shared;

public sealed class SessionProviderReviewInfo
{
    public string Id { get; set; } = "";
    public string? Explanation { get; set; }
    public bool CanContinue { get; set; }
    public string? ContinuationMessage { get; set; }
}
