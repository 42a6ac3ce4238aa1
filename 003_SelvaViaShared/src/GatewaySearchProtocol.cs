/*
 * Defines the contract for searching existing Gateway sessions, with timeouts that can be set from
 * the environment, a result record and an exception that keeps the Gateway error code.
 * ReadAutomationPagesAsync calls a caller-supplied request delegate page by page, adding an offset
 * and a page size to each call. It checks that each later page reports the same snapshot revision
 * and total as the first, and merges the jobs into one JSON object under a single shared deadline.
 * ParseTranscript checks a transcript search response strictly and turns it into a
 * GatewaySearchResult. GatewayServerMethodAdvertisement reads the method and capability lists from
 * a hello message and returns an empty list when a list is absent.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvaVia.Shared;

/// <summary>The result of a transcript search over existing Gateway sessions.</summary>
public sealed record GatewaySearchResult(
    IReadOnlyList<SessionInfo> Sessions,
    IReadOnlyList<GatewayTranscriptHit> Hits,
    bool Indexing = false,
    bool Truncated = false,
    int ArchivedExcluded = 0);

/// <summary>A request failure that preserves the Gateway error code for explicit UI states.</summary>
public sealed class GatewayRequestException(string message, string code) : InvalidOperationException(message)
{
    /// <summary>
    /// Holds the Gateway error code apart from the message, so callers can branch on it without
    /// parsing text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Defines the Gateway search request and parsing contract.</summary>
public static class GatewaySearchProtocol
{
    public const int MaximumQueryLength = 4096;
    public const int MessageLimit = 25;
    /// <summary>
    /// This is read from the environment on every access and is not cached, so a changed variable
    /// takes effect on the next search.
    /// </summary>
    public static int MessageTimeoutMilliseconds
        => Timing("SELVAVIA_SEARCH_MESSAGE_TIMEOUT_MS", 8000);
    public static int CatalogTimeoutMilliseconds
        => Timing("SELVAVIA_SEARCH_CATALOG_TIMEOUT_MS", 10000);
    internal const int CatalogPageSize = 200;
    internal const int CatalogEntryLimit = 5000;

    /// <summary>
    /// A value that parses is clamped to 1000–30000 ms, for example "50" becomes 1000 and "2500"
    /// stays 2500, while an unset or non-numeric value such as "abc" gives the fallback.
    /// </summary>
    private static int Timing(string name, int fallback)
        => int.TryParse(Environment.GetEnvironmentVariable(name), out var value)
            ? Math.Clamp(value, 1000, 30000)
            : fallback;

    internal static async Task<JsonElement> ReadAutomationPagesAsync(
        Func<object, CancellationToken, Task<JsonElement>> request,
        object parameters,
        CancellationToken ct)
    {
        // If the parameters do not serialize to a JSON object, an empty object is used; "limit" is
        // always overwritten with the page size.
        var serialized = JsonSerializer.SerializeToNode(parameters) as JsonObject ?? [];
        serialized["limit"] = CatalogPageSize;
        var jobs = new JsonArray();
        var offset = 0;
        string? revision = null;
        int? total = null; JsonObject? result = null;
        // One deadline covers all pages together, and the caller's token still cancels through the
        // linked source.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CatalogTimeoutMilliseconds);
        while (jobs.Count < CatalogEntryLimit)
        {
            serialized["offset"] = offset;
            JsonElement value;
            try { value = await request(serialized, budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && budget.IsCancellationRequested)
            {
                // Only the budget's own timeout lands here: a timeout on the first page throws,
                // while a timeout on a later page keeps the jobs gathered so far and marks the
                // result hasMore.
                if (result == null) throw new TimeoutException("Automation search timed out.");
                result["hasMore"] = true; break;
            }
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("jobs", out var page)
                || page.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid automation search page.");
            var observedRevision = value.TryGetProperty("snapshotRevision", out var snapshot)
                && snapshot.ValueKind == JsonValueKind.String ? snapshot.GetString() : null;
            var observedTotal = value.TryGetProperty("total", out var totalElement) && totalElement.TryGetInt32(out var observed) ? observed : (int?)null;
            // From the second page on, any change in revision or total, including one side being
            // missing, throws rather than mixing two snapshots.
            if (result is not null && (revision != observedRevision || total != observedTotal))
                throw new InvalidDataException("Automation inventory changed during search.");
            revision = observedRevision;
            total = observedTotal;
            // The result is replaced on every page, so its top-level fields come from the last
            // page read, while the jobs array is replaced at the end with the merged list.
            result = JsonNode.Parse(value.GetRawText())!.AsObject();
            foreach (var job in page.EnumerateArray())
            {
                // The entry cap can be reached partway through a page; the remaining jobs are
                // dropped and hasMore tells the caller the list is incomplete.
                if (jobs.Count >= CatalogEntryLimit)
                {
                    result["hasMore"] = true;
                    break;
                }
                jobs.Add(JsonNode.Parse(job.GetRawText()));
            }
            // Paging stops unless the page's hasMore is the JSON literal true.
            if (!value.TryGetProperty("hasMore", out var more) || more.ValueKind != JsonValueKind.True) break;
            if (string.IsNullOrEmpty(revision)) throw new InvalidDataException("Automation pagination requires a snapshot revision.");
            // The offset must move forward and the page must be non-empty, which prevents an
            // endless loop: offset 0 with nextOffset 200 goes on, but nextOffset 0 throws.
            if (!value.TryGetProperty("nextOffset", out var next) || !next.TryGetInt32(out var nextOffset) || nextOffset <= offset || page.GetArrayLength() == 0)
                throw new InvalidDataException("Automation search pagination did not advance.");
            offset = nextOffset;
        }
        ct.ThrowIfCancellationRequested();
        // The result is non-null here because the first pass through the loop either sets it or
        // throws.
        result!["jobs"] = jobs;
        return JsonSerializer.SerializeToElement(result);
    }

    /// <summary>Session filter sent with Gateway search requests.</summary>
    public static object Scope() => new
    {
        includeGlobal = false,
        includeUnknown = false,
        configuredAgentsOnly = true,
        excludeSubagents = true,
        excludeCron = true,
        excludeSystem = true,
        excludeDock = true,
    };

    /// <summary>
    /// One malformed hit rejects the whole response. The sessions are passed through as given, the
    /// flags are true only for a JSON true, and a negative archived count becomes 0.
    /// </summary>
    internal static GatewaySearchResult ParseTranscript(JsonElement payload, IReadOnlyList<SessionInfo> sessions)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("results", out var results)
            || results.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Invalid transcript search response.");
        }
        var hits = new List<GatewayTranscriptHit>();
        foreach (var value in results.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty("sessionKey", out var key) || key.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(key.GetString())
                || !value.TryGetProperty("snippet", out var snippet) || snippet.ValueKind != JsonValueKind.String
                || !value.TryGetProperty("score", out var scoreElement)
                || !scoreElement.TryGetDouble(out var score) || !double.IsFinite(score))
            {
                throw new InvalidDataException("Invalid transcript search hit.");
            }
            hits.Add(new(key.GetString()!, snippet.GetString()!, score));
        }
        return new(
            sessions,
            hits,
            payload.TryGetProperty("indexing", out var indexing) && indexing.ValueKind == JsonValueKind.True,
            payload.TryGetProperty("truncated", out var truncated) && truncated.ValueKind == JsonValueKind.True,
            payload.TryGetProperty("archivedTranscriptsExcluded", out var archived)
                && archived.TryGetInt32(out var archivedCount) ? Math.Max(0, archivedCount) : 0);
    }
}

/// <summary>Reads server-advertised methods and capabilities from a hello message.</summary>
public static class GatewayServerMethodAdvertisement
{
    /// <summary>Returns the server-advertised method list from hello features, tolerating absence.</summary>
    public static string[] Parse(JsonElement hello) => ParseFeatureStrings(hello, "methods");

    /// <summary>Returns the server-advertised capability list from hello features.</summary>
    public static string[] ParseCapabilities(JsonElement hello) => ParseFeatureStrings(hello, "capabilities");

    /// <summary>
    /// Non-string and blank entries are skipped, and duplicates are removed by exact case, keeping
    /// the first occurrence: ["a","A","a",1," "] gives ["a","A"].
    /// </summary>
    private static string[] ParseFeatureStrings(JsonElement hello, string property)
    {
        if (hello.ValueKind != JsonValueKind.Object
            || !hello.TryGetProperty("features", out var features)
            || features.ValueKind != JsonValueKind.Object
            || !features.TryGetProperty(property, out var values)
            || values.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return values.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            .Select(value => value.GetString()!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
