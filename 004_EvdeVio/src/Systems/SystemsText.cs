using SelvaVia.Shared.Systems;
using EvdeVio.Helpers;

namespace EvdeVio.Systems;

/// <summary>The Systems page's strings (resource keys "Systems_" + key) and its value formatting.</summary>
internal static class SystemsText
{
    public static string S(string key) => LocalizationHelper.GetString("Systems_" + key);

    public static string F(string key, params object?[] args) => LocalizationHelper.Format("Systems_" + key, args);

    public static string DisplayName(SystemRow row) =>
        string.IsNullOrWhiteSpace(row.Name) ? SystemsProjection.ShortId(row.Id) : row.Name.Trim();

    public static SystemStatus EffectiveStatus(SystemRow row, bool gatewayConnected) =>
        SystemsProjection.EffectiveStatus(row, gatewayConnected);

    public static string Status(SystemStatus status) => S("Status_" + status);

    public static string Kind(SystemRow row) => S("Kind_" + row.Kind);

    public static string Presence(PresenceStatus status) => S("Presence_" + status);

    public static string Relation(SessionRelationKind kind) => S("Relation_" + kind);

    public static string PlatformName(string? platform) => PlatformLabels.Pretty(platform) ?? S("Status_Unknown");

    /// <summary>Null for no reason; "idle-timeout" reads "idle timeout".</summary>
    public static string? Reason(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? null : reason.Trim().Replace('-', ' ').Replace('_', ' ');

    public static string Ago(DateTimeOffset at, DateTimeOffset now) =>
        now - at < TimeSpan.FromMinutes(1) ? S("JustNow") : F("Ago", CompactAge(at, now));

    public static string AgoSeconds(int seconds) => Ago(DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddSeconds(seconds));

    /// <summary>The largest whole unit: 45 s, 5 min, 3 h, 2 d; a future time counts as 0 s.</summary>
    public static string CompactAge(DateTimeOffset at, DateTimeOffset now)
    {
        var elapsed = now > at ? now - at : TimeSpan.Zero;
        return elapsed.TotalMinutes < 1 ? F("Age_Seconds", (int)elapsed.TotalSeconds)
            : elapsed.TotalHours < 1 ? F("Age_Minutes", (int)elapsed.TotalMinutes)
            : elapsed.TotalDays < 1 ? F("Age_Hours", (int)elapsed.TotalHours)
            : F("Age_Days", (int)elapsed.TotalDays);
    }

    /// <summary>Days and hours, or hours and minutes, or minutes.</summary>
    public static string Duration(long milliseconds)
    {
        var span = TimeSpan.FromMilliseconds(milliseconds);
        return span.TotalDays >= 1 ? F("Duration_DaysHours", span.Days, span.Hours)
            : span.TotalHours >= 1 ? F("Duration_HoursMinutes", span.Hours, span.Minutes)
            : F("Age_Minutes", span.Minutes);
    }

    public static string FormatDateTime(DateTimeOffset at) => at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public static string Load(double load) => load.ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>Binary units: 1536 gives "1.5 KB".</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    public static string DebugSummary(SystemRow row) => string.Join(Environment.NewLine, new[]
    {
        $"id: {row.Id}",
        $"kind: {row.Kind}",
        $"status: {row.Status}",
        $"platform: {row.Platform}",
        row.Node is { } node ? $"node: {node.NodeId} {node.Version}".TrimEnd() : null,
        row.Environment?.Worker?.Error is { } error ? $"error: {error}" : null,
    }.OfType<string>());
}
