/*
 * Reports a usage read as status, value and error; the factories set a value only for Ok and an
 * error only for Forbidden or Failed.
 */
namespace SelvaVia.Shared.Usage;

/// <summary>Typed outcome of a narrow, read-only bridge usage request.</summary>
public sealed record UsageReadResult<T>(
    UsageReadStatus Status,
    T? Value,
    string? Error = null) where T : class
{
    /// <summary>
    /// A constructor-built Ok with a null Value still reads as not ok.
    /// </summary>
    public bool IsOk => Status == UsageReadStatus.Ok && Value is not null;

    public static UsageReadResult<T> Ok(T value) => new(UsageReadStatus.Ok, value);
    public static UsageReadResult<T> Unsupported() => new(UsageReadStatus.Unsupported, null);
    public static UsageReadResult<T> Forbidden(string error) => new(UsageReadStatus.Forbidden, null, error);
    public static UsageReadResult<T> Disconnected() => new(UsageReadStatus.Disconnected, null);
    public static UsageReadResult<T> Failed(string error) => new(UsageReadStatus.Failed, null, error);
}
