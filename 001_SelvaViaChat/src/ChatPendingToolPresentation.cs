/*
 * Describes a pending tool call by name, identity strength, JSON arguments and a set of
 * correlation ids, plus an optional sequence and details.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SelvaVia.Shared;

namespace SelvaVia.Chat;

public record ChatPendingToolPresentation(
    string ToolName,
    ChatToolIdentityStrength IdentityStrength,
    JsonObject ToolArgs,
    ImmutableHashSet<string> CorrelationIds,
    long Sequence = 0,
    ChatToolInputDetails? InputDetails = null,
    ChatToolActivityFacts? ActivityFacts = null);
