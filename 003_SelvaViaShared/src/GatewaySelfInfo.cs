using System.Text.Json;
using SelvaVia.Shared.Cron;

namespace SelvaVia.Shared;

/// <summary>The signed-in operator's own gateway profile, as users.self reports it.</summary>
public sealed record GatewaySelfInfo(string Id, string? DisplayName, string? Email)
{
    /// <summary>The profile of a users.self answer; null when it names none.</summary>
    public static GatewaySelfInfo? FromUsersSelf(JsonElement response) =>
        response.ValueKind == JsonValueKind.Object && response.TryGetProperty("profile", out var profile)
            && CronJsonReader.Str(profile, "id") is { Length: > 0 } id
            ? new GatewaySelfInfo(id, CronJsonReader.Str(profile, "displayName"), CronJsonReader.Str(profile, "email"))
            : null;
}
