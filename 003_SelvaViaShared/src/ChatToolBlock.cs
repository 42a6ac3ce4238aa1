/*
 * Recognizes two handoff tools, sessions_yield and github_publish, and turns their results into
 * typed receipts that show a chat turn was yielded. ReadInput checks the call name and whether the
 * args ask to wait for a message. ReadReceipt prefers the structured details object and otherwise
 * parses JSON text pulled from the result by ExtractText. Both routes end in ReadFacts, which maps
 * status fields to a receipt, and an error result never produces one.
 */
using System;
using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>Explicit request to yield a chat turn until an observable change.</summary>
public sealed record ChatToolHandoffInput(
    string ToolName,
    bool WaitForMessage);

/// <summary>Typed, server-backed evidence that a handoff tool actually yielded the turn.</summary>
public sealed record ChatToolHandoffReceipt(
    string ToolName,
    string? Acknowledgment);

/// <summary>Shared typed handoff facts for both personal-assistant chat clients.</summary>
public static class ChatToolHandoff
{
    /// <summary>
    /// Caps receipt text: the raw string in ReadText and the joined text in ExtractText.
    /// </summary>
    private const int MaxReceiptChars = 65_536;
    private const int MaxAcknowledgmentChars = 4_000;

    public static ChatToolHandoffInput? ReadInput(string name, JsonElement? args)
    {
        // Any other tool name, or missing args, gives null. Args that exist but are not an object
        // still produce an input with WaitForMessage false.
        if ((name != "sessions_yield" && name != "github_publish") || args is null) return null;
        return new(name, args.Value.ValueKind == JsonValueKind.Object
            && args.Value.TryGetProperty("waitFor", out var waitFor)
            && waitFor.ValueKind == JsonValueKind.String
            && waitFor.GetString() == "message");
    }

    /// <summary>Accepts only structured Gateway details fields, never tool prose.</summary>
    public static ChatToolHandoffReceipt? ReadReceipt(JsonElement result, bool isError = false,
        string? text = null)
    {
        if (isError) return null;
        if (result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("details", out var details)
            && details.ValueKind == JsonValueKind.Object)
        {
            var structuredReceipt = ReadFacts(details);
            // A details object that has a status field decides the result even when ReadFacts
            // rejects it. Only details without status fall back to text, and then only a
            // sessions_yield receipt is accepted.
            if (structuredReceipt is not null || details.TryGetProperty("status", out _)) return structuredReceipt;
            var structuredText = ReadText(text ?? ExtractText(result));
            return structuredText?.ToolName == "sessions_yield" ? structuredText : null;
        }
        return ReadText(text ?? ExtractText(result));
    }

    private static ChatToolHandoffReceipt? ReadText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxReceiptChars) return null;
        var json = text.Trim();
        if (!json.StartsWith('{')) return null;
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 16 });
            // ParseValue reads a single JSON value and can leave trailing bytes unread, which the
            // next check relies on.
            using var doc = JsonDocument.ParseValue(ref reader);
            var receipt = ReadFacts(doc.RootElement);
            // A github_publish receipt must take up the whole text, so anything after the object
            // rejects it. A sessions_yield receipt is accepted even with trailing content.
            return receipt?.ToolName == "github_publish" && reader.BytesConsumed != bytes.Length
                ? null : receipt;
        }
        catch (JsonException)
        {
            // Malformed JSON, or nesting deeper than 16, yields null instead of an exception.
            return null;
        }
    }

    private static ChatToolHandoffReceipt? ReadFacts(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("status", out var status)
            || status.ValueKind != JsonValueKind.String) return null;
        if (status.GetString() == "yielded")
        {
            var acknowledgment = value.TryGetProperty("acknowledgment", out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()?.Trim()
                    : null;
            if (acknowledgment?.Length > MaxAcknowledgmentChars)
            {
                // Keeps the cut from splitting a surrogate pair: if the char at index 3999 is a
                // high surrogate, only 3999 chars are kept, so its low half is not left orphaned.
                var length = char.IsHighSurrogate(acknowledgment[MaxAcknowledgmentChars - 1])
                    ? MaxAcknowledgmentChars - 1
                    : MaxAcknowledgmentChars;
                acknowledgment = acknowledgment[..length];
            }
            return new("sessions_yield", acknowledgment);
        }
        // A started status counts as a handoff only when async and yielded are both JSON true, and
        // it carries no acknowledgment.
        return status.GetString() == "started"
            && value.TryGetProperty("async", out var async) && async.ValueKind == JsonValueKind.True
            && value.TryGetProperty("yielded", out var yielded)
            && yielded.ValueKind == JsonValueKind.True
            ? new ChatToolHandoffReceipt("github_publish", null)
            : null;
    }

    private static string? ExtractText(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String) return value.GetString();
        if (value.ValueKind == JsonValueKind.Object)
        {
            // A content property takes precedence over text, even when recursing into content
            // returns null.
            if (value.TryGetProperty("content", out var content)) return ExtractText(content);
            if (value.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                return text.GetString();
        }
        if (value.ValueKind != JsonValueKind.Array) return null;
        var buffer = new System.Text.StringBuilder();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
                || type.GetString() != "text"
                || !item.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String)
                continue;
            // Handoff receipts are small; stop instead of materializing an unbounded model result.
            if (buffer.Length > 0) buffer.Append('\n');
            buffer.Append(text.GetString());
            // Once the joined text passes the cap, the result is null rather than a truncated
            // prefix, so an oversized result can never be read as a receipt.
            if (buffer.Length > MaxReceiptChars) return null;
        }
        return buffer.ToString();
    }
}
