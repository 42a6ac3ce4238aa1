/*
 * Checks whether a set of granted scope strings covers a requested scope, matching ordinally so
 * case must agree exactly.
 */
namespace SelvaVia.Shared;

/// <summary>
/// Operator scope checks: admin grants every scope and write implies read.
/// </summary>
internal static class OperatorScopeHelper
{
    public const string AdminScope = "operator.admin";
    public const string WriteScope = "operator.write";
    public const string ReadScope = "operator.read";

    public static bool HasAdminScope(IEnumerable<string> granted) =>
        granted.Contains(AdminScope, StringComparer.Ordinal);

    /// <summary>
    /// Write lends only read: {"operator.write"} satisfies "operator.read" but not
    /// "operator.admin".
    /// </summary>
    public static bool Satisfies(IEnumerable<string> granted, string scope) =>
        granted.Contains(scope, StringComparer.Ordinal)
        || HasAdminScope(granted)
        || (scope == ReadScope && granted.Contains(WriteScope, StringComparer.Ordinal));
}
