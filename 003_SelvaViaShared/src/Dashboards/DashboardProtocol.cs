/*
 * Builds the parameter dictionaries for the Gateway's dashboard session list, board snapshot and
 * progress card requests, and turns their JSON replies and push payloads into typed records. Reply
 * parsers throw InvalidOperationException when the overall shape is wrong, while push-event
 * parsers return null so a bad event can simply be dropped. Inside a board or session page, bad
 * tabs, widgets and rows are skipped, but a bad progress card step rejects the whole card. Every
 * field read goes through small helpers that treat a wrong JSON kind or a blank string as absent.
 * IBoardGatewayClient is the live connection these helpers serve, and BoardAccessPolicy uses its
 * granted scopes and advertised methods to decide whether the board and progress card calls may be
 * tried.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelvaVia.Shared.Dashboards;

/// <summary>Pure helpers for the board.* Gateway RPCs and push events.</summary>
public static partial class DashboardProtocol
{
    /// <summary>
    /// Default page limit for BuildSessionListParams.
    /// </summary>
    public const int GalleryPageSize = 200;
    public const int MaxGalleryPages = 25;
    /// <summary>
    /// Progress card limits enforced by ParseProgressCard; going over any of them rejects the whole
    /// card. Sizes are UTF-8 byte counts, not characters, so a 200-character label made of 3-byte
    /// characters (600 bytes) is over the 512-byte step limit.
    /// </summary>
    public const int MaxProgressMarkdownUtf8Bytes = 8 * 1024;
    public const int MaxProgressSteps = 50;
    public const int MaxProgressStepUtf8Bytes = 512;

    /// <summary>
    /// A widget name is 1 to 64 characters: a lowercase letter or digit first, then letters,
    /// digits, dots, underscores or hyphens. "chart-1" matches; "Chart" and "-x" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex WidgetNamePattern();
    /// <summary>
    /// A tab id is 1 to 40 lowercase letters, digits or hyphens; unlike widget names it may start
    /// with a hyphen.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-]{1,40}$", RegexOptions.CultureInvariant)]
    private static partial Regex TabIdPattern();
    /// <summary>
    /// Two widget-name-like parts joined by one colon, such as "charts:line.v2"; the first part
    /// allows no dots or underscores.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}:[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex PluginKindPattern();

    /// <summary>
    /// A null name is reported as invalid rather than throwing.
    /// </summary>
    public static bool IsValidWidgetName(string? name) => name is not null && WidgetNamePattern().IsMatch(name);
    public static bool IsValidTabId(string? tabId) => tabId is not null && TabIdPattern().IsMatch(tabId);

    /// <summary>
    /// Params for one dashboard gallery page. Sessions are restricted to
    /// configured agents and to sessions that have a board; archived board
    /// sessions are included.
    /// </summary>
    public static Dictionary<string, object?> BuildSessionListParams(string? agentId, int offset = 0, int limit = GalleryPageSize)
    {
        // These flags are sent on every gallery page. The limit is raised to at least 1, so a
        // limit of 0 or -5 is sent as 1.
        var filter = new Dictionary<string, object?>
        {
            ["rowMode"] = "compact",
            ["source"] = "dashboard",
            ["includeGlobal"] = true,
            ["includeUnknown"] = true,
            ["configuredAgentsOnly"] = true,
            ["excludeDock"] = true,
            ["hasBoard"] = true,
            ["archived"] = "all",
            ["limit"] = Math.Max(1, limit),
        };
        // A null or blank agent id leaves out the agentId key, so the Gateway gets no agent
        // filter; any other value is sent trimmed.
        var normalized = agentId?.Trim();
        if (!string.IsNullOrEmpty(normalized))
        {
            filter["agentId"] = normalized;
        }
        // An offset of 0 or less is left out, which requests the first page.
        if (offset > 0)
        {
            filter["offset"] = offset;
        }
        return filter;
    }

    /// <summary>Params for the full board snapshot request.</summary>
    public static Dictionary<string, object?> BuildBoardParams(BoardSessionTarget target)
    {
        // Throws for a null, empty or whitespace-only key; the check runs before the trim, and the
        // key is sent trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(target.SessionKey);
        var value = new Dictionary<string, object?> { ["sessionKey"] = target.SessionKey.Trim() };
        // The agent id is optional and handled the same way as in BuildSessionListParams.
        var normalized = target.AgentId?.Trim();
        if (!string.IsNullOrEmpty(normalized))
        {
            value["agentId"] = normalized;
        }
        return value;
    }

    /// <summary>
    /// Builds the same shape as BuildBoardParams, from the progress card target type.
    /// </summary>
    public static Dictionary<string, object?> BuildProgressCardParams(ProgressCardTarget target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target.SessionKey);
        var value = new Dictionary<string, object?> { ["sessionKey"] = target.SessionKey.Trim() };
        var normalized = target.AgentId?.Trim();
        if (!string.IsNullOrEmpty(normalized))
        {
            value["agentId"] = normalized;
        }
        return value;
    }

    /// <summary>
    /// Parses a <c>progressCard.get</c> response. The optional nullable card
    /// distinguishes a successful empty result from a malformed response.
    /// </summary>
    public static BoardProgressCard? ParseProgressCard(JsonElement payload, string expectedSessionKey)
    {
        // A reply that is not an object, or has no "card" property at all, is malformed; an
        // explicit "card": null is the valid "no card" result and returns null.
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("card", out var item))
        {
            throw new InvalidOperationException("The Gateway returned an invalid progress card response.");
        }
        switch (item.ValueKind)
        {
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.Object:
                // Every card must name a non-blank session key that
                // ProgressCardSessionIdentity.SameSession accepts against the expected key, a
                // revision that fits in Int32 and is at least 1, and an updatedAt in Int64 that is
                // positive and no later than DateTimeOffset.MaxValue in Unix milliseconds.
                var sessionKey = ReadString(item, "sessionKey");
                if (sessionKey is not { Length: > 0 } ||
                    !ProgressCardSessionIdentity.SameSession(sessionKey, expectedSessionKey) ||
                    !TryReadInt(item, "revision", out var revision) ||
                    revision < 1 ||
                    !TryReadLong(item, "updatedAt", out var updatedAt) ||
                    updatedAt <= 0 ||
                    updatedAt > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                {
                    throw new InvalidOperationException("The Gateway returned an invalid or mismatched progress card.");
                }
                string? markdown = null;
                // Markdown is optional, but if present it must be a JSON string. It is read
                // directly rather than through ReadString, so whitespace-only text is kept here
                // and only counted as empty by the check below.
                if (item.TryGetProperty("markdown", out var markdownValue))
                {
                    if (markdownValue.ValueKind != JsonValueKind.String)
                    {
                        throw new InvalidOperationException("The Gateway returned invalid progress card Markdown.");
                    }
                    markdown = markdownValue.GetString();
                    if (System.Text.Encoding.UTF8.GetByteCount(markdown!) > MaxProgressMarkdownUtf8Bytes)
                    {
                        throw new InvalidOperationException("The Gateway returned oversized progress card Markdown.");
                    }
                }
                var steps = ImmutableArray<BoardProgressStep>.Empty;
                if (item.TryGetProperty("steps", out var stepsValue))
                {
                    // The array length is checked before any element is parsed, so a 51-element
                    // array is rejected at once.
                    if (stepsValue.ValueKind != JsonValueKind.Array || stepsValue.GetArrayLength() > MaxProgressSteps)
                    {
                        throw new InvalidOperationException("The Gateway returned invalid progress card steps.");
                    }
                    // The builder is sized to the exact element count already checked above.
                    var parsedSteps = ImmutableArray.CreateBuilder<BoardProgressStep>(stepsValue.GetArrayLength());
                    var inProgressCount = 0;
                    foreach (var step in stepsValue.EnumerateArray())
                    {
                        // Each step must be an object with a non-blank "step" label of at most 512
                        // UTF-8 bytes.
                        if (step.ValueKind != JsonValueKind.Object ||
                            ReadString(step, "step") is not { Length: > 0 } label ||
                            System.Text.Encoding.UTF8.GetByteCount(label) > MaxProgressStepUtf8Bytes)
                        {
                            throw new InvalidOperationException("The Gateway returned an invalid progress card step.");
                        }
                        // Only these three exact lowercase strings are accepted; a missing or
                        // differently cased status throws.
                        var status = ReadString(step, "status") switch
                        {
                            "pending" => BoardProgressStepStatus.Pending,
                            "in_progress" => BoardProgressStepStatus.InProgress,
                            "completed" => BoardProgressStepStatus.Completed,
                            _ => throw new InvalidOperationException("The Gateway returned an invalid progress card step status."),
                        };
                        // The counter rises only for in-progress steps, so for statuses pending,
                        // in_progress, in_progress the third step throws.
                        if (status == BoardProgressStepStatus.InProgress && ++inProgressCount > 1)
                        {
                            throw new InvalidOperationException("The Gateway returned multiple in-progress steps.");
                        }
                        parsedSteps.Add(new BoardProgressStep(label, status));
                    }
                    steps = parsedSteps.ToImmutable();
                }
                // A card must carry some content: blank Markdown together with no steps is
                // rejected, while either one alone is enough.
                if (string.IsNullOrWhiteSpace(markdown) && steps.IsEmpty)
                {
                    throw new InvalidOperationException("The Gateway returned an empty progress card.");
                }
                return new BoardProgressCard(sessionKey, revision, updatedAt, markdown, steps);
            // A "card" value of any other JSON kind, such as a string, number or array, is treated
            // as malformed.
            default:
                throw new InvalidOperationException("The Gateway returned an invalid or mismatched progress card.");
        }
    }

    /// <summary>
    /// Push event parser: bad input returns null instead of throwing, so the caller can drop the
    /// event.
    /// </summary>
    public static BoardProgressChangedEvent? ParseProgressCardChanged(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            ReadString(payload, "sessionKey") is not { Length: > 0 } sessionKey)
        {
            return null;
        }
        // The revision is optional. Absent or JSON null gives a null revision, but a present value
        // that is not an Int32 of at least 1 drops the whole event; revision 0 returns null.
        int? revision = null;
        if (payload.TryGetProperty("revision", out var revisionValue) &&
            revisionValue.ValueKind != JsonValueKind.Null)
        {
            if (revisionValue.ValueKind != JsonValueKind.Number ||
                !revisionValue.TryGetInt32(out var parsedRevision) ||
                parsedRevision < 1)
            {
                return null;
            }
            revision = parsedRevision;
        }
        return new BoardProgressChangedEvent(sessionKey, revision);
    }

    /// <summary>Parses a dashboard session page response and skips malformed rows.</summary>
    public static DashboardSessionPage ParseSessionPage(JsonElement payload, Func<JsonElement, SessionInfo?> parseSession)
    {
        // parseSession is supplied by the caller and turns a raw row into a SessionInfo; a null
        // delegate throws ArgumentNullException.
        ArgumentNullException.ThrowIfNull(parseSession);
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("sessions", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The Gateway returned an invalid dashboard session page.");
        }
        var sessions = ImmutableArray.CreateBuilder<DashboardSessionRow>();
        foreach (var item in items.EnumerateArray())
        {
            // A row must have a non-blank "key" before parseSession is called, and the SessionInfo
            // it returns must also have a non-blank Key; either failure skips only that row.
            if (item.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(ReadString(item, "key")))
            {
                continue;
            }
            var session = parseSession(item);
            if (session is null || string.IsNullOrWhiteSpace(session.Key))
            {
                continue;
            }
            // Extra columns are read from the raw JSON row, not from the parsed SessionInfo. The
            // owner actor is nested under "owner.actor", and Archived is true only for a literal
            // JSON true.
            sessions.Add(new DashboardSessionRow
            {
                Session = session,
                Status = ReadString(item, "status"),
                UpdatedAtMs = ReadLong(item, "updatedAt"),
                LastMessagePreview = ReadString(item, "lastMessagePreview"),
                CreatedActor = ReadActor(item, "createdActor"),
                OwnerActor = item.TryGetProperty("owner", out var owner) && owner.ValueKind == JsonValueKind.Object ? ReadActor(owner, "actor") : null,
                Archived = item.TryGetProperty("archived", out var archived) && archived.ValueKind == JsonValueKind.True,
            });
        }
        // hasMore is true only for a literal JSON true; a missing value or any other value means
        // this is the last page.
        var hasMore = payload.TryGetProperty("hasMore", out var hasMoreValue) && hasMoreValue.ValueKind == JsonValueKind.True;
        // nextOffset is kept only when it lies in 0..int.MaxValue; otherwise it is null, and
        // NextPageOffset then computes offset plus count.
        var nextOffset = ReadLong(payload, "nextOffset") is >= 0 and <= int.MaxValue
            ? (int?)ReadLong(payload, "nextOffset")!.Value
            : null;
        // When the count is missing or out of range it falls back to the number of accepted rows,
        // which can be lower than the number the Gateway sent because bad rows were skipped.
        var count = ReadLong(payload, "count") is >= 0 and <= int.MaxValue
            ? (int)ReadLong(payload, "count")!.Value
            : sessions.Count;
        return new DashboardSessionPage(sessions.ToImmutable(), hasMore, nextOffset, count);
    }

    /// <summary>Pagination helper for callers requesting a fixed number of match pages.</summary>
    public static int? NextPageOffset(DashboardSessionPage page, int offset) =>
        !page.HasMore
            ? null
            : (page.NextOffset ?? offset + page.Count) is var calculatedNextOffset && calculatedNextOffset > offset
                ? calculatedNextOffset
                : null;

    /// <summary>
    /// A missing session key or a missing tabs or widgets array throws, while single bad tabs and
    /// widgets are skipped.
    /// </summary>
    public static BoardSnapshot ParseBoardSnapshot(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("The Gateway returned an invalid board snapshot.");
        }
        var sessionKey = ReadString(payload, "sessionKey");
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            throw new InvalidOperationException("The Gateway returned a board without a session key.");
        }
        // Both collections are required arrays; empty arrays are valid.
        if (!payload.TryGetProperty("tabs", out var tabsValue) ||
            tabsValue.ValueKind != JsonValueKind.Array ||
            !payload.TryGetProperty("widgets", out var widgetsValue) ||
            widgetsValue.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The Gateway returned a board without valid tab and widget collections.");
        }
        var tabs = ImmutableArray.CreateBuilder<BoardTab>();
        // Ordinal de-duplication: the first tab with a given id wins, and later duplicates or
        // invalid ids are skipped.
        var tabIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in tabsValue.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var tabId = ReadString(item, "tabId");
            if (!IsValidTabId(tabId) || !tabIds.Add(tabId!))
            {
                continue;
            }
            var title = ReadString(item, "title");
            // The title falls back to the tab id. A missing or negative position becomes 0, and
            // chatDock defaults to "right" when it is absent or blank.
            tabs.Add(new BoardTab(tabId!, string.IsNullOrWhiteSpace(title) ? tabId! : title!, (int)Math.Clamp(ReadLong(item, "position") ?? 0, 0, int.MaxValue), ReadString(item, "chatDock") ?? "right"));
        }
        var widgets = ImmutableArray.CreateBuilder<BoardWidget>();
        // As with tabs, the first widget with a name wins. Widgets are not checked against the
        // parsed tab ids.
        var widgetNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in widgetsValue.EnumerateArray())
        {
            var widget = TryParseWidget(item);
            if (widget is not null && widgetNames.Add(widget.Name))
            {
                widgets.Add(widget);
            }
        }
        // A missing revision becomes 0 and large values are clamped to int.MaxValue; the session
        // key is not trimmed.
        return new BoardSnapshot(sessionKey!, (int)Math.Clamp(ReadLong(payload, "revision") ?? 0, 0, int.MaxValue), tabs.ToImmutable(), widgets.ToImmutable());
    }

    /// <summary>
    /// Returns null to make ParseBoardSnapshot skip the entry.
    /// </summary>
    private static BoardWidget? TryParseWidget(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var name = ReadString(item, "name");
        var tabId = ReadString(item, "tabId");
        var contentKind = ReadString(item, "contentKind") switch
        {
            "html" => BoardWidgetContentKind.Html,
            "mcp-app" => BoardWidgetContentKind.McpApp,
            "plugin" => BoardWidgetContentKind.Plugin,
            _ => (BoardWidgetContentKind?)null,
        };
        // Required for a widget: a valid name, a valid tab id, a known content kind and a revision
        // from 1 to int.MaxValue. `not >= 1` also matches null, so a missing revision, 0 or
        // 3000000000 all reject the widget.
        var revision = ReadLong(item, "revision");
        if (!IsValidWidgetName(name) || !IsValidTabId(tabId) || contentKind is null || revision is not >= 1 or > int.MaxValue)
        {
            return null;
        }
        // An ill-formed plugin kind is cleared to null instead of rejecting the widget, so a
        // Plugin widget can end up with no plugin kind.
        var pluginKind = ReadString(item, "pluginKind");
        if (pluginKind is not null && !PluginKindPattern().IsMatch(pluginKind))
        {
            pluginKind = null;
        }
        // Both numbers are range-checked below: a view ticket TTL must be 1..int.MaxValue
        // milliseconds and a sandbox port 1..65535, the TCP port range; anything else becomes
        // null.
        var sandboxPort = ReadLong(item, "sandboxPort");
        var viewTicketTtlMs = ReadLong(item, "viewTicketTtlMs");
        // Props is cloned because a JsonElement from JsonElement.Clone outlives the document it
        // came from. Unknown presentation values fall back to Card, any heightMode other than
        // "fixed" means Auto, and unknown grant states mean None. Sizes are clamped to the grid
        // limits, so sizeW 0 or a missing value becomes 1. Declared falls back to
        // BoardWidgetDeclared.Empty when "declared" is not an object.
        return new BoardWidget
        {
            Name = name!,
            TabId = tabId!,
            Title = ReadString(item, "title"),
            ContentKind = contentKind.Value,
            PluginKind = pluginKind,
            Props = item.TryGetProperty("props", out var props) && props.ValueKind == JsonValueKind.Object ? props.Clone() : null,
            Presentation = ReadString(item, "presentation") switch
            {
                "full-bleed" => BoardWidgetPresentation.FullBleed,
                "frameless" => BoardWidgetPresentation.Frameless,
                _ => BoardWidgetPresentation.Card,
            },
            HeightMode = ReadString(item, "heightMode") == "fixed" ? BoardWidgetHeightMode.Fixed : BoardWidgetHeightMode.Auto,
            SizeW = (int)Math.Clamp(ReadLong(item, "sizeW") ?? 1, 1, BoardGridLayout.Columns),
            SizeH = (int)Math.Clamp(ReadLong(item, "sizeH") ?? 1, 1, BoardGridLayout.MaxItemRows),
            Position = (int)Math.Clamp(ReadLong(item, "position") ?? 0, 0, int.MaxValue),
            GrantState = ReadString(item, "grantState") switch
            {
                "pending" => BoardWidgetGrantState.Pending,
                "granted" => BoardWidgetGrantState.Granted,
                "rejected" => BoardWidgetGrantState.Rejected,
                _ => BoardWidgetGrantState.None,
            },
            Revision = (int)revision.Value,
            InstanceId = ReadString(item, "instanceId"),
            DeclaredSummary = ReadStringArray(item, "declaredSummary"),
            Declared = item.TryGetProperty("declared", out var declared) && declared.ValueKind == JsonValueKind.Object
                ? new BoardWidgetDeclared(ReadStringArray(declared, "netOrigins"), ReadStringArray(declared, "tools"))
                : BoardWidgetDeclared.Empty,
            FrameUrl = ReadString(item, "frameUrl"),
            ViewTicket = ReadString(item, "viewTicket"),
            ViewTicketTtlMs = viewTicketTtlMs is >= 1 and <= int.MaxValue ? (int?)viewTicketTtlMs.Value : null,
            ViewGeneration = ReadString(item, "viewGeneration"),
            SandboxUrl = ReadString(item, "sandboxUrl"),
            SandboxPort = sandboxPort is >= 1 and <= 65535 ? (int?)sandboxPort.Value : null,
            SandboxOrigin = ReadString(item, "sandboxOrigin"),
            KindLabel = ReadString(item, "kindLabel"),
        };
    }

    /// <summary>
    /// Push event parser: a non-object payload or a blank session key returns null.
    /// </summary>
    public static BoardChangedEvent? ParseBoardChanged(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var sessionKey = ReadString(payload, "sessionKey");
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return null;
        }
        // An invalid widget name is turned into null rather than dropping the event, so the event
        // still reports the board change without naming a widget; a missing revision becomes 0.
        var widget = ReadString(payload, "widget");
        return new BoardChangedEvent(sessionKey!, (int)Math.Clamp(ReadLong(payload, "revision") ?? 0, 0, int.MaxValue), IsValidWidgetName(widget) ? widget : null);
    }

    /// <summary>
    /// Only two command kinds are recognised. Anything else, or a command whose argument fails its
    /// check, returns null.
    /// </summary>
    public static BoardCommandEvent? ParseBoardCommand(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("command", out var command) ||
            command.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var sessionKey = ReadString(payload, "sessionKey");
        var kind = ReadString(command, "kind");
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return null;
        }
        // focus_tab needs a valid tab id, and set_chat_dock needs one of exactly four dock values;
        // each result carries only the argument for its own kind.
        return kind switch
        {
            "focus_tab" when IsValidTabId(ReadString(command, "tabId")) => new BoardCommandEvent(sessionKey!, kind!, ReadString(command, "tabId"), null),
            "set_chat_dock" when ReadString(command, "dock") is "left" or "right" or "bottom" or "hidden" => new BoardCommandEvent(sessionKey!, kind!, null, ReadString(command, "dock")),
            _ => null,
        };
    }

    /// <summary>
    /// Reads the widget kinds that plugins offer from the hello payload. A missing or non-array
    /// list gives an empty result rather than an error.
    /// </summary>
    public static ImmutableArray<PluginWidgetKind> ParsePluginWidgetKinds(JsonElement hello)
    {
        if (hello.ValueKind != JsonValueKind.Object ||
            !hello.TryGetProperty("controlUiWidgetKinds", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return ImmutableArray<PluginWidgetKind>.Empty;
        }
        var kinds = ImmutableArray.CreateBuilder<PluginWidgetKind>();
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var pluginId = ReadString(item, "pluginId");
            var kind = ReadString(item, "kind");
            var label = ReadString(item, "label");
            // Entries need a non-blank plugin id and kind; the label falls back to the kind.
            // Duplicates are not removed.
            if (!string.IsNullOrWhiteSpace(pluginId) && !string.IsNullOrWhiteSpace(kind))
            {
                kinds.Add(new PluginWidgetKind(pluginId!, kind!, string.IsNullOrWhiteSpace(label) ? kind! : label!));
            }
        }
        return kinds.ToImmutable();
    }

    /// <summary>
    /// Returns null only when both id and label are absent or blank; otherwise either one may be
    /// null.
    /// </summary>
    private static DashboardActor? ReadActor(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var actor) || actor.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var id = ReadString(actor, "id");
        var label = ReadString(actor, "label");
        return id is null && label is null ? null : new DashboardActor(id, label);
    }

    /// <summary>
    /// Checks the parent kind itself, so callers may pass any element. Whitespace-only text becomes
    /// null; other text is returned untrimmed, so " a " stays " a ".
    /// </summary>
    private static string? ReadString(JsonElement parent, string property)
    {
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Integers that fit in Int64 are returned exactly. Other finite numbers go through double, and
    /// the cast drops the fraction toward zero, so 2.9 gives 2 and -1.5 gives -1.
    /// </summary>
    private static long? ReadLong(JsonElement parent, string property)
    {
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        if (value.TryGetInt64(out var result))
        {
            return result;
        }
        return value.TryGetDouble(out var number) && double.IsFinite(number) ? (long)number : null;
    }

    /// <summary>
    /// Stricter than ReadLong: fractions and out-of-range values fail with no double fallback.
    /// There is no parent kind check, and JsonElement.TryGetProperty throws on a non-object, so the
    /// parent must already be known to be an object.
    /// </summary>
    private static bool TryReadInt(JsonElement parent, string property, out int result)
    {
        result = 0;
        return parent.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out result);
    }

    /// <summary>
    /// Same strict rules as TryReadInt, with the Int64 range.
    /// </summary>
    private static bool TryReadLong(JsonElement parent, string property, out long result)
    {
        result = 0;
        return parent.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out result);
    }

    /// <summary>
    /// Non-string and blank entries are dropped. AsImmutableArray wraps the newly built array
    /// without copying it.
    /// </summary>
    private static ImmutableArray<string> ReadStringArray(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            return ImmutableArray<string>.Empty;
        }
        return ImmutableCollectionsMarshal.AsImmutableArray(values.EnumerateArray()
            .Where(static value => value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            .Select(static value => value.GetString()!)
            .ToArray());
    }
}

/// <summary>
/// The live Gateway contract consumed by dashboard surfaces.
/// </summary>
public interface IBoardGatewayClient
{
    bool IsConnectedToGateway { get; }
    IReadOnlyList<string> GrantedOperatorScopes { get; }
    ImmutableArray<PluginWidgetKind> PluginWidgetKinds { get; }
    Uri? GatewayHttpOrigin { get; }
    IReadOnlyList<string> AdvertisedServerMethods { get; }
    /// <summary>
    /// Defaults to null for clients that have no session defaults.
    /// </summary>
    BoardSessionDefaults? SessionDefaults => null;

    event EventHandler<BoardChangedEvent>? BoardChanged;
    event EventHandler<BoardCommandEvent>? BoardCommandReceived;
    /// <summary>
    /// The default accessors discard handlers, so subscribers never hear from implementations that
    /// do not override this event.
    /// </summary>
    event EventHandler<BoardProgressChangedEvent>? ProgressCardChanged
    {
        add { }
        remove { }
    }
    event EventHandler<SessionInfo[]>? SessionsUpdated;
    /// <summary>
    /// Same discard-by-default accessors as ProgressCardChanged.
    /// </summary>
    event EventHandler<SessionListChange>? SessionListChanged
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Each call waits up to 15 seconds by default.
    /// </summary>
    Task<DashboardSessionPage> ListDashboardSessionsAsync(string? agentId, int offset = 0, int timeoutMs = 15_000);
    Task<BoardSnapshot> GetBoardAsync(BoardSessionTarget target, int timeoutMs = 15_000);
    /// <summary>
    /// By default this returns a faulted task instead of throwing synchronously, so the
    /// NotSupportedException appears when the task is awaited.
    /// </summary>
    Task<BoardProgressCard?> GetProgressCardAsync(ProgressCardTarget target, int timeoutMs = 15_000)
    {
        return Task.FromException<BoardProgressCard?>(new NotSupportedException("Progress cards are unavailable."));
    }
}

/// <summary>Scope checks for the board and progress card RPCs.</summary>
public static class BoardAccessPolicy
{
    public const string ReadScope = "operator.read";
    public const string WriteScope = "operator.write";
    public const string AdminScope = "operator.admin";

    /// <summary>
    /// Passes while scopes or advertised methods are still empty, because both helpers treat an
    /// empty list as permissive.
    /// </summary>
    public static bool CanRead(IBoardGatewayClient client) =>
        HasScope(client, ReadScope) && Advertised(client, "board.get");

    /// <summary>
    /// Stricter than CanRead: scopes must already be known and progressCard.get must be listed
    /// explicitly. With scopes ["operator.write"] and no advertised methods, CanRead is true and
    /// CanReadProgress is false.
    /// </summary>
    public static bool CanReadProgress(IBoardGatewayClient client) =>
        client.GrantedOperatorScopes.Count > 0 &&
        HasScope(client, ReadScope) &&
        client.AdvertisedServerMethods.Contains("progressCard.get", StringComparer.Ordinal);

    private static bool HasScope(IBoardGatewayClient client, string scope)
    {
        var granted = client.GrantedOperatorScopes;
        if (granted.Count == 0)
        {
            // Scopes unknown (not yet captured) — do not penalize early reads.
            return true;
        }
        // Admin satisfies every scope, and write also satisfies read.
        return granted.Contains(scope, StringComparer.Ordinal)
            || granted.Contains(AdminScope, StringComparer.Ordinal)
            || (scope == ReadScope && granted.Contains(WriteScope, StringComparer.Ordinal));
    }

    /// <summary>
    /// An empty method list counts as allowing the method.
    /// </summary>
    private static bool Advertised(IBoardGatewayClient client, string method) =>
        client.AdvertisedServerMethods.Count == 0 || client.AdvertisedServerMethods.Contains(method, StringComparer.Ordinal);
}
