/*
 * Builds InvalidOperationException instances tagged with a gateway error code and an optional
 * detail code stored in Exception.Data under fixed keys. TryGetCodes, Code and DetailCode read
 * those tags back. Both codes pass through allow-lists first, so readers see only known values or
 * "UNKNOWN".
 */
namespace SelvaVia.Shared;

public static class GatewayRequestErrors
{
    /// <summary>
    /// Codes outside this set, or null, are stored as "UNKNOWN", so Code never returns an arbitrary
    /// caller string for exceptions built by Create.
    /// </summary>
    private static readonly HashSet<string> AllowedCodes = new(StringComparer.Ordinal)
    {
        "INVALID_REQUEST", "METHOD_NOT_FOUND", "UNAVAILABLE", "FORBIDDEN", "UNAUTHORIZED", "NOT_LINKED",
        "NOT_PAIRED", "AGENT_TIMEOUT", "CRON_JOB_CHANGED", "CRON_JOB_NOT_FOUND"
    };
    /// <summary>
    /// Unlisted detail codes are dropped entirely rather than replaced. Matching is ordinal, so
    /// "missing_scope" would not match "MISSING_SCOPE".
    /// </summary>
    private static readonly HashSet<string> AllowedDetailCodes = new(StringComparer.Ordinal)
    {
        "AUTHENTICATED_PROFILE_UNAVAILABLE", "MISSING_SCOPE", "TASK_WORKTREE_SOURCE_REQUIRED",
        "CRON_JOB_CHANGED", "CRON_JOB_NOT_FOUND",
        "session_file_not_found", "artifact_file_expired", "session_file_too_large",
        "SESSION_PARTICIPATION_REQUIRED",
        "system_agent_inference_unavailable", "system_agent_session_invalidated"
    };
    public const string SystemAgentInferenceUnavailable = "system_agent_inference_unavailable";
    public const string SystemAgentSessionInvalidated = "system_agent_session_invalidated";
    public const string SessionParticipationRequired = "SESSION_PARTICIPATION_REQUIRED";
    public const string SessionFileNotFound = "session_file_not_found";
    public const string TaskWorktreeSourceRequired = "TASK_WORKTREE_SOURCE_REQUIRED";
    public const string SessionFileExpired = "artifact_file_expired";
    public const string SessionFileTooLarge = "session_file_too_large";

    private const string CodeKey = "selvavia.gateway.error.code";
    private const string DetailCodeKey = "selvavia.gateway.error.detailCode";

    public static InvalidOperationException Create(string message, string? code, string? detailCode)
    {
        var exception = new InvalidOperationException(message);
        // Create always sets the code key, which lets TryGetCodes succeed on every exception it
        // builds.
        exception.Data[CodeKey] = code is not null && AllowedCodes.Contains(code) ? code : "UNKNOWN";
        if (detailCode is not null && AllowedDetailCodes.Contains(detailCode))
            exception.Data[DetailCodeKey] = detailCode;
        return exception;
    }

    public static bool TryGetCodes(Exception exception, out string code, out string? detailCode)
    {
        // The result is true only when the code entry is a string. Exceptions not built by Create
        // return false with an empty code.
        if (exception.Data[CodeKey] is string value)
        {
            code = value;
            detailCode = exception.Data[DetailCodeKey] as string;
            return true;
        }
        code = string.Empty;
        detailCode = null;
        return false;
    }

    /// <summary>
    /// Both accessors return null when the key is absent or holds a non-string value.
    /// </summary>
    public static string? Code(Exception exception) => exception.Data[CodeKey] as string;
    public static string? DetailCode(Exception exception) => exception.Data[DetailCodeKey] as string;
}
