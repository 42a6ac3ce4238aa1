/*
 * Looks up cached preview image bytes for a chat attachment, either in the shared
 * ChatImagePreviewCache or in a dictionary the caller passes in.
 */
using System;
using System.Collections.Generic;

namespace EvdeVio.Chat;

internal static class ChatAttachmentPreviewResolver
{
    internal static bool TryGetBytes(
        ChatAttachmentPresentation attachment,
        out byte[] bytes)
    {
        // When CanAccessPreviewCache is false the lookup is short-circuited, so the caller gets
        // false with this empty array.
        bytes = Array.Empty<byte>();
        return attachment.CanAccessPreviewCache &&
               ChatImagePreviewCache.TryGet(attachment.PreviewCacheKey, out bytes);
    }

    internal static bool TryGetBytes(
        ChatAttachmentPresentation attachment,
        IReadOnlyDictionary<string, byte[]> previewCache,
        out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        return attachment.CanAccessPreviewCache &&
               previewCache.TryGetValue(attachment.PreviewCacheKey, out bytes);
    }
}
