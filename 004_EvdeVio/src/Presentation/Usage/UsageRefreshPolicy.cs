/*
 * Sets the timing of automatic usage rechecks, which defaults to 5000 ms, with at most six
 * rechecks.
 */
namespace EvdeVio.Presentation.Usage;

internal static class UsageRefreshPolicy
{
    public const int DefaultRecheckIntervalMs = 5000;
    public const int MaxAutomaticRechecks = 6;

    /// <summary>
    /// The environment override is used only when it parses as an integer of at least 250 ms.
    /// </summary>
    public static TimeSpan RecheckInterval =>
        int.TryParse(Environment.GetEnvironmentVariable("SELVAVIA_USAGE_RECHECK_INTERVAL_MS"), out var overrideMs)
        && overrideMs >= 250
            ? TimeSpan.FromMilliseconds(overrideMs)
            : TimeSpan.FromMilliseconds(DefaultRecheckIntervalMs);
}
