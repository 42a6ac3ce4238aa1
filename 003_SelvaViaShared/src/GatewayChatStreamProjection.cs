/*
 * Turns incremental chat delta frames into frames that carry the whole message so far, keeping one
 * baseline per session, agent and run. Each frame passes through Project with its socket
 * generation: a newer generation clears every baseline, and an older one is dropped. Terminal
 * states discard the key's baseline. A delta either adopts its supplied message as the new
 * baseline or applies deltaText to the stored one, by appending or by replacing. Baselines are
 * capped at 16 keys, with the least recently used evicted, and at 2,097,152 characters per
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared;

/// <summary>
/// Reconstructs cumulative chat.message blocks for one websocket endpoint.
/// Only a cold generation baseline, not idle time, establishes continuity,
/// so a stale delta cannot attach to a new executing run.
/// </summary>
internal sealed class GatewayChatStreamProjection
{
    /// <summary>
    /// A missing agentId maps to "", so it shares a key with an empty agentId.
    /// </summary>
    private readonly Dictionary<(string, string, string), Baseline> _messages = new();
    /// <summary>
    /// Starts at -1 so the first frame with any generation of zero or more clears the empty map and
    /// adopts that generation.
    /// </summary>
    private long _generation = -1;
    /// <summary>
    /// Strictly increasing stamp used as LastUsed for eviction.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// Returns null when the frame must be dropped. missingBaseline is true only when a delta
    /// cannot be rebuilt: an append with no baseline, or an oversize message.
    /// </summary>
    internal JsonElement? Project(JsonElement root, long generation, out bool missingBaseline)
    {
        missingBaseline = false;
        if (generation < _generation) return null; // a late disposed socket is not stream truth
        if (generation != _generation) {
            _generation = generation;
            _messages.Clear();
        }

        // Frames without a payload, sessionKey or runId pass through unchanged.
        if (!root.TryGetProperty("payload", out var payload) ||
            ReadString(payload, "sessionKey") is not { } sessionKey ||
            ReadString(payload, "runId") is not { } runId)
        {
            return root;
        }

        var key = (sessionKey, ReadString(payload, "agentId") ?? "", runId);
        var state = ReadString(payload, "state");
        if (state is "final" or "error" or "aborted") {
            _messages.Remove(key);
            return root;
        }
        // Other states pass through untouched and keep the baseline.
        if (state != "delta") return root;

        JsonObject? message;
        long size;
        if (payload.TryGetProperty("message", out var messageValue)) {
            if (messageValue.ValueKind != JsonValueKind.Object) return root;
            // The baseline is parsed from raw text, so later in-place edits never touch the input
            // element. Size here is the raw JSON length, not the text length.
            message = JsonNode.Parse(messageValue.GetRawText())!.AsObject();
            size = messageValue.GetRawText().Length;
        } else {
            // Absent message/deltaText/replace remains a cumulative no-op: exactly
            // the pre-projector control delta. Unknown provider fields pass through.
            if (!payload.TryGetProperty("deltaText", out _) &&
                ReadString(payload, "text") is not null)
            {
                // A delta that has plain text but no deltaText passes through unprojected.
                return root;
            }
            var replace = payload.TryGetProperty("replace", out var replaceValue) &&
                replaceValue.ValueKind == JsonValueKind.True;
            _messages.TryGetValue(key, out var baseline);
            message = baseline?.Message;
            size = baseline?.Size ?? 0;
            var deltaText = ReadString(payload, "deltaText");

            // An append cannot be applied without a baseline, but a replace can start one.
            if (message is null && !replace) {
                missingBaseline = true;
                return null;
            }
            // New-run replacement without a local row starts authoritative
            // materialization instead of accepting provider-side truncation.
            message ??= new JsonObject { ["role"] = "assistant" };
            if (deltaText is { } && (deltaText.Length > 0 || replace)) {
                // Size tracks text growth. For example, baseline size 100 with content "hello",
                // then replace with "hi", gives 100 + 2 - 5 = 97.
                size += deltaText.Length - (replace ? TextLength(message["content"]) : 0);
                if (message["content"] is JsonValue { } content && content.TryGetValue<string>(out var text)) {
                    message["content"] = replace ? deltaText : text + deltaText;
                } else {
                    var contentBlocks = message["content"] as JsonArray ?? new JsonArray();
                    if (replace) {
                        // Replace puts the new text block first and keeps clones of the non-text
                        // blocks after it.
                        var preserved = contentBlocks.Where(block => !IsText(block)).Select(block => block?.DeepClone()).ToArray();
                        contentBlocks = [new JsonObject { ["type"] = "text", ["text"] = deltaText }];
                        foreach (var block in preserved) contentBlocks.Add(block);
                        message["content"] = contentBlocks;
                    } else {
                        // Appends to the last text block, or adds one if there is none.
                        var textBlock = contentBlocks.OfType<JsonObject>().LastOrDefault(IsText);
                        if (textBlock is null) contentBlocks.Add(new JsonObject { ["type"] = "text", ["text"] = deltaText });
                        else textBlock["text"] = (((textBlock["text"] as JsonValue)?.TryGetValue<string>(out var existing) == true) ? existing : "") + deltaText;
                        // Attaches the new array when the content was absent or of another shape.
                        if (message["content"] is not JsonArray) message["content"] = contentBlocks;
                    }
                }
            }
        }
        if (size > 2_097_152) {
            _messages.Remove(key);
            missingBaseline = true;
            return null;
        }
        // Eviction happens only when adding a seventeenth distinct key.
        if (_messages.Count >= 16 && !_messages.ContainsKey(key)) _messages.Remove(_messages.MinBy(pair => pair.Value.LastUsed).Key);
        _messages[key] = new Baseline(message, size, ++_sequence);

        // Leave replayable cumulative authority. Replace is meaningful only
        // relative to authority the worker supplies, not to client memory.
        var projected = JsonNode.Parse(root.GetRawText())!.AsObject();
        // Cloned, so the outgoing frame does not share nodes with the stored baseline.
        projected["payload"]!["message"] = message.DeepClone();
        // Replace with an empty deltaText keeps its flag in the output.
        var emptyReplace = payload.TryGetProperty("replace", out var r) && r.ValueKind == JsonValueKind.True &&
            ReadString(payload, "deltaText") is { Length: 0 };
        // A rich cumulative message is canonical; do not ship a node-shaped
        // replacement flag for every ordinary message.
        if (payload.TryGetProperty("message", out _) && !emptyReplace) projected["payload"]!.AsObject().Remove("replace");
        return JsonSerializer.SerializeToElement(projected);
    }

    /// <summary>
    /// Counts either string content or the summed text of text blocks, and counts 0 for anything
    /// else.
    /// </summary>
    private static long TextLength(JsonNode? content) =>
        content is JsonValue value && value.TryGetValue<string>(out var text) ? text.Length :
        content is JsonArray blocks ? blocks.OfType<JsonObject>().Where(IsText)
            .Sum(block => (block["text"] as JsonValue)?.TryGetValue<string>(out var text) == true ? (long)text.Length : 0L) : 0;

    private static string? ReadString(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() : null;

    private static bool IsText(JsonNode? block) =>
        block is JsonObject obj && obj["type"] is JsonValue v && v.TryGetValue<string>(out var type)
        && type is "text" or "input_text" or "output_text";

    private sealed record Baseline(JsonObject Message, long Size, long LastUsed);
}
