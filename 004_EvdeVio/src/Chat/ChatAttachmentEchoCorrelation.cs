/*
 * Matches an incoming chat message against locally pending messages so the echo of a sent message
 * can be tied back to its local message id. A match needs identical text and, when the incoming
 * message carries a media envelope, an identical attachment signature too. Ambiguous or
 * attachment-mismatched results return null rather than a guess.
 */
using System.Linq;

namespace EvdeVio.Chat;

internal sealed record ChatPendingEchoCandidate(
    string MessageId,
    string Text,
    string AttachmentCorrelationSignature);

internal static class ChatAttachmentEchoCorrelation
{
    internal static string SelectMatchingMessageId(
        System.Collections.Generic.IReadOnlyList<ChatPendingEchoCandidate> candidates,
        GatewayMediaMessageProjectionResult incoming)
        => SelectMatchingMessageId(
            candidates,
            incoming.ReconciliationText,
            incoming.AttachmentCorrelationSignature,
            incoming.HasMediaEnvelope);

    internal static string SelectMatchingMessageId(
        System.Collections.Generic.IReadOnlyList<ChatPendingEchoCandidate> candidates,
        string text,
        string attachmentCorrelationSignature,
        bool hasMediaEnvelope)
    {
        // When hasMediaEnvelope is false the signature is ignored here and is checked for the
        // whole match set further down.
        var textMatches = candidates
            .Where(candidate =>
                string.Equals(candidate.Text, text, System.StringComparison.Ordinal) &&
                (!hasMediaEnvelope ||
                    string.Equals(
                        candidate.AttachmentCorrelationSignature,
                        attachmentCorrelationSignature,
                        System.StringComparison.Ordinal)))
            .ToArray();

        if (textMatches.Length == 0)
        {
            return null;
        }

        // Media echoes need exactly one match, so two pending sends with the same text and
        // signature resolve to nothing.
        if (hasMediaEnvelope && textMatches.Length != 1)
        {
            return null;
        }

        // A plain-text echo must not claim a pending message that had attachments: with candidates
        // "hi" with an attachment and "hi" without, this returns null.
        if (!hasMediaEnvelope &&
            textMatches.Any(candidate =>
                candidate.AttachmentCorrelationSignature.Length > 0))
        {
            return null;
        }

        // Without media, several attachment-free text matches are allowed and the earliest in list
        // order wins.
        return textMatches[0].MessageId;
    }
}
