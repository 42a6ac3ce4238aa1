namespace SelvaVia.Shared;

/// <summary>
/// POSIX single-quote escaping for structured argv → <c>$SHELL -lc</c> command
/// strings. Converting structured WSL execution back into a shell string
/// must not let spaces, quotes, or metacharacters alter argument boundaries.
/// </summary>
internal static class WslShellQuoting
{
    private const string EscapedSingleQuote = "'\\''";

    /// <summary>
    /// Replaces each embedded <c>'</c> with <c>'\\''</c> for use between enclosing
    /// single quotes. Only safe as a portable building block for POSIX-shell
    /// <c>$SHELL -lc</c> commands.
    /// </summary>
    internal static string EscapePosixSingleQuoteInner(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Each quote closes the quoted run, adds an escaped quote and reopens the run, so it's
        // becomes it'\''s.
        return value.Replace("'", EscapedSingleQuote);
    }

    /// <summary>
    /// Wraps <paramref name="value"/> in POSIX single quotes with embedded <c>'</c>
    /// escaped as <c>'\\''</c>, so file paths or paste payloads cannot alter
    /// argument boundaries.
    /// </summary>
    internal static string QuotePosixSingleQuote(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Empty input becomes '', which the shell keeps as one empty argument.
        return "'" + EscapePosixSingleQuoteInner(value) + "'";
    }
}
