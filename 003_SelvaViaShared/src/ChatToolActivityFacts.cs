using System.Collections.Immutable;
using System.Text.Json;
using SelvaVia.Shared.ExecApprovals;

namespace SelvaVia.Shared;

/// <summary>
/// Stream-observed chat tool metadata. The nullable bool props carry three-valued
/// stream/JSON bits (`commandBearing`, `hideFromChannelProgress`,
/// `suppressChannelProgress`, `unpairedCall`): `null` is the absent state.
/// <c>AuthoritativeAbsence</c> marks a record that replaces everything merged before it.
/// </summary>
public sealed record ChatToolActivityFacts(
    bool? CommandBearing = null,
    bool? HideFromChannelProgress = null,
    bool? SuppressChannelProgress = null,
    string? Title = null,
    string? Meta = null,
    string? Summary = null,
    string? Status = null,
    string? ItemId = null,
    bool AuthoritativeAbsence = false,
    bool? UnpairedCall = null)
{
    /// <summary>
    /// A record is canonical only when it carries an <c>itemId</c> or an authoritative
    /// absence marker.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCanonical => ItemId != null || AuthoritativeAbsence;

    /// <summary>
    /// Which record renders the headline: with a pile, the latest record that is neither
    /// hidden nor suppressed (or none); without one, this record unless it is hidden or
    /// suppressed.
    /// </summary>
    public ChatToolActivityFacts? ForHeadline()
    {
        // A record with no pile, including one whose Records was never set, speaks for itself.
        if (!Records.IsDefaultOrEmpty)
        {
            // This gives null when every record in the pile is hidden or suppressed.
            return Records.LastOrDefault(item => item.HideFromChannelProgress != true && item.SuppressChannelProgress != true);
        }

        if (HideFromChannelProgress == true || SuppressChannelProgress == true)
        {
            return null;
        }

        return this;
    }

    /// <summary>
    /// The per-item pile of this turn's chronological progress records. Merging an itemId
    /// record appends it (a replay MOVES to the end, at most 128 are kept); an absence
    /// marker replaces the pile with the new record.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public ImmutableArray<ChatToolActivityFacts> Records { get; init; }

    public static ChatToolActivityFacts? Merge(ChatToolActivityFacts? prior, ChatToolActivityFacts? next)
    {
        if (next == null)
        {
            // A missing update leaves prior untouched.
            return prior;
        }

        if (prior == null || next.AuthoritativeAbsence)
        {
            // An absence marker drops the whole prior pile instead of appending to it.
            return next;
        }

        if (next.ItemId != null)
        {
            // A prior without a pile seeds it with itself only when it has an itemId;
            // non-canonical prior facts are dropped here.
            var records = prior.Records.IsDefault
                ? prior.ItemId != null
                    ? ImmutableArray.Create(prior with { Records = ImmutableArray<ChatToolActivityFacts>.Empty })
                    : ImmutableArray<ChatToolActivityFacts>.Empty
                : prior.Records;
            records = records.Where(item => item.ItemId != next.ItemId).ToImmutableArray();
            // A next with its own pile contributes each of its records in order; otherwise it
            // contributes itself.
            foreach (var item in next.Records.IsDefault ? ImmutableArray.Create(next) : next.Records)
            {
                // Removing the same itemId before adding is what moves a replay to the end instead
                // of duplicating it.
                records = records.Where(existing => existing.ItemId != item.ItemId).ToImmutableArray();
                // Dropping the oldest before the add keeps the pile at 128 records at most.
                if (records.Length >= 128)
                {
                    records = records.RemoveAt(0);
                }
                // Stored records get an empty pile so piles never nest.
                records = records.Add(item with { Records = ImmutableArray<ChatToolActivityFacts>.Empty });
            }

            // The head is the latest unsuppressed record, else the last one, and carries the whole
            // pile. Hidden records can still head it, since ForHeadline filters those. For the
            // pile [A, B suppressed] this returns A with Records [A, B].
            return records.LastOrDefault(item => item.SuppressChannelProgress != true) is not null
                ? records.LastOrDefault(item => item.SuppressChannelProgress != true) with { Records = records }
                : records[records.Length - 1] with { Records = records };
        }

        // Once prior is canonical, a non-canonical next is ignored.
        if (prior.ItemId != null || prior.AuthoritativeAbsence)
        {
            return prior;
        }

        // When both are non-canonical, each non-null field of next wins and a null falls back to
        // prior. The result stays non-canonical with no pile.
        return new ChatToolActivityFacts(
            next.CommandBearing ?? prior.CommandBearing,
            next.HideFromChannelProgress ?? prior.HideFromChannelProgress,
            next.SuppressChannelProgress ?? prior.SuppressChannelProgress,
            next.Title ?? prior.Title,
            next.Meta ?? prior.Meta,
            next.Summary ?? prior.Summary,
            next.Status ?? prior.Status,
            null,
            false,
            next.UnpairedCall ?? prior.UnpairedCall);
    }

    /// <summary>
    /// Parse an adapter/committed tool record. A record keeps its <c>itemId</c> only when it
    /// carries a `kind`, a canonical `phase` (`start`, `update`, `end`) and a title.
    /// `requireCanonical` additionally requires such lifecycle content, a non-empty
    /// `itemId`, correctly typed flag/text properties and a known `status`.
    /// Text values are sanitized, capped and have their whitespace collapsed.
    /// </summary>
    public static ChatToolActivityFacts? Read(JsonElement item, bool requireCanonical = false)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // In lenient reading a flag of the wrong JSON type counts as absent.
        bool? ReadBool(string name) =>
            item.TryGetProperty(name, out var property) &&
            property.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? property.GetBoolean()
                : null;

        // Split with a null separator splits on whitespace, so " a \n b " gives "a b".
        string? ReadString(string name) =>
            item.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String
                ? string.Join(' ', ExecApprovalCommandDisplaySanitizer.SanitizeDocumentText(property.GetString(), 240)
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                : null;

        var commandBearing = ReadBool("commandBearing");
        var hide = ReadBool("hideFromChannelProgress");
        var suppress = ReadBool("suppressChannelProgress");
        var unpaired = ReadBool("unpairedCall");

        var title = ReadString("title");
        var meta = ReadString("meta");
        var summary = ReadString("summary");
        string? itemId = null;
        // itemId is taken unsanitized and only as a string of 1 to 256 characters; an empty or
        // longer one becomes null.
        if (item.TryGetProperty("itemId", out var itemIdProperty))
        {
            itemId = itemIdProperty.ValueKind == JsonValueKind.String
                     && itemIdProperty.GetString() is { Length: > 0 and <= 256 } value
                ? value
                : null;
        }

        // kind need only be a string, and its value is not checked; without an itemId it is not
        // read.
        var kind = itemId != null && ReadString("kind") != null;
        string? phase = null;
        if (kind)
        {
            phase = ReadString("phase");
            // phase is matched case-sensitively after whitespace collapsing.
            kind = phase is "start" or "update" or "end";
        }

        // The itemId survives into the result only when this holds.
        var hasLifecycleContent = kind && title != null;
        if (requireCanonical)
        {
            // A lifecycle-bearing record whose phase is non-canonical (or whose
            // kind/title/itemId are absent) is rejected.
            if (!hasLifecycleContent || string.IsNullOrEmpty(itemId))
            {
                return null;
            }

            // Type-strict: a present flag must be a Boolean and a present text
            // property must be a string.
            foreach (var flag in new[] { "commandBearing", "hideFromChannelProgress", "suppressChannelProgress", "unpairedCall" })
            {
                if (item.TryGetProperty(flag, out var property) &&
                    property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return null;
                }
            }

            foreach (var text in new[] { "name", "meta", "summary", "status", "toolCallId" })
            {
                if (item.TryGetProperty(text, out var property) &&
                    property.ValueKind != JsonValueKind.String)
                {
                    return null;
                }
            }
        }

        var status = ReadString("status");
        // Lenient reading drops an unknown status but keeps the record; strict reading rejects the
        // whole record.
        if (status != null && status is not ("running" or "completed" or "failed" or "blocked" or "skipped"))
        {
            if (requireCanonical)
            {
                return null;
            }

            status = null;
        }

        // A record with no flag, text or status yields null, and Read never sets
        // AuthoritativeAbsence.
        return commandBearing == null && hide == null && suppress == null && unpaired == null && title == null && meta == null && summary == null
               && status == null
            ? null
            : new ChatToolActivityFacts(
                commandBearing,
                hide,
                suppress,
                title,
                meta,
                summary,
                status,
                hasLifecycleContent ? itemId : null,
                false,
                unpaired);
    }
}
