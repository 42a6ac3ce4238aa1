using System.Collections.Generic;
using System.Linq;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// Normalises submissions and keeps attachments added while a request is in
/// flight from being cleared by stale completion callbacks.
/// </summary>
internal static class ChatComposerSubmissionPolicy
{
    /// <summary>
    /// Trim, then turn CRLF into LF before lone CR, so "a\r\nb" becomes "a\nb", not two breaks.
    /// </summary>
    public static string NormalizeMessage(string draft)
        => draft.Trim().Replace("\r\n", "\n").Replace('\r', '\n');

    public static IReadOnlyList<ChatAttachment> RemoveSubmittedAttachments(
        IReadOnlyList<ChatAttachment> currentAttachments,
        IReadOnlyList<ChatAttachment> submittedAttachments)
    {
        if (currentAttachments.Count == 0 || submittedAttachments.Count == 0)
        {
            return currentAttachments;
        }

        // Matched by reference, so attachments added mid-send survive even if equal to a submitted
        // one.
        var remaining = currentAttachments
            .Where(current => !submittedAttachments.Any(submitted => ReferenceEquals(current, submitted)))
            .ToArray();

        return remaining.Length == currentAttachments.Count
            ? currentAttachments
            : remaining;
    }
}
