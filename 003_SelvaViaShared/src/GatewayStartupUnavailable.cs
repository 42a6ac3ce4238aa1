/*
 * Recognizes the Gateway's retryable "still starting sidecars" error and turns it into a bounded
 * retry delay. Parse returns null for any other response shape, and the exception carries the
 * parsed delay when a startup retry misses the connection deadline.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>The explicit Gateway shape for bounded sidecar startup warm-up.</summary>
public sealed record GatewayStartupUnavailable(int RetryAfterMs)
{
    private const int DefaultRetryAfterMs = 500;
    private const int MinimumRetryAfterMs = 100;
    private const int MaximumRetryAfterMs = 2000;

    internal static GatewayStartupUnavailable? Parse(JsonElement response)
    {
        // Every condition must hold: the code "UNAVAILABLE", retryable set to the JSON literal
        // true, and the details reason "startup-sidecars".
        if (!response.TryGetProperty("error", out var error)
            || error.ValueKind != JsonValueKind.Object
            || !error.TryGetProperty("code", out var codeValue)
            || codeValue.ValueKind != JsonValueKind.String
            || codeValue.GetString() != "UNAVAILABLE"
            || !error.TryGetProperty("retryable", out var retryable)
            || retryable.ValueKind != JsonValueKind.True
            || !error.TryGetProperty("details", out var details)
            || details.ValueKind != JsonValueKind.Object
            || !details.TryGetProperty("reason", out var reason)
            || reason.ValueKind != JsonValueKind.String
            || reason.GetString() != "startup-sidecars")
        {
            return null;
        }

        // The advertised delay is floored and then clamped: 1234.7 gives 1234, 50 gives 100 and
        // 9000 gives 2000. A missing, non-numeric or non-finite value gives 500.
        var delay = (double)DefaultRetryAfterMs;
        if (error.TryGetProperty("retryAfterMs", out var advertised)
            && advertised.ValueKind == JsonValueKind.Number
            && advertised.TryGetDouble(out var value)
            && double.IsFinite(value))
        {
            delay = Math.Floor(value);
        }
        return new(
            (int)Math.Clamp(
                delay,
                MinimumRetryAfterMs,
                MaximumRetryAfterMs));
    }
}

/// <summary>
/// Deriving from TimeoutException lets existing timeout handlers catch this, while Startup keeps
/// the parsed retry delay.
/// </summary>
public sealed class GatewayStartupUnavailableException(GatewayStartupUnavailable startup)
    : TimeoutException("The Gateway is still starting. Its startup retry did not complete before the connection deadline.")
{
    public GatewayStartupUnavailable Startup { get; } = startup;
}
