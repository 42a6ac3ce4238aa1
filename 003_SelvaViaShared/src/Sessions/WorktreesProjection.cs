using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvaVia.Shared.Sessions;

/// <summary>
/// Display projection for worktree lists: most recently active first,
/// then by name (ordinal) for deterministic ties.
/// </summary>
public static class WorktreesProjection
{
    /// <summary>
    /// The ordinal name tiebreaker keeps rows with equal LastActiveAt in the same order on every
    /// call.
    /// </summary>
    public static IReadOnlyList<WorktreeRecord> Sort(IEnumerable<WorktreeRecord> rows) =>
        rows.OrderByDescending(row => row.LastActiveAt)
            .ThenBy(row => row.Name, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Final path segment for the group header, tolerating a
    /// trailing slash and mixed separators.
    /// </summary>
    public static string RepoName(string repoRoot)
    {
        // Backslashes become '/' and empty segments are dropped, so "C:\src\app\" and "/src/app/"
        // both give "app".
        var segments = repoRoot.Replace('\\', '/').Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        // A root made only of separators, such as "/", has no segment and is returned unchanged.
        return segments.Length == 0 ? repoRoot : segments[^1];
    }

    /// <summary>
    /// Valid names are lowercase-only: at most 64 characters of lowercase
    /// ASCII letters, digits and '-', starting with a letter or digit
    /// (uppercase or other symbols are INVALID, not folded). An empty name
    /// is accepted.
    /// </summary>
    public static bool IsValidName(string name) =>
        string.IsNullOrEmpty(name)
            || (name.Length <= 64
                && (char.IsAsciiLetterLower(name[0]) || char.IsAsciiDigit(name[0]))
                && name.All(ch => char.IsAsciiLetterLower(ch)
                    || char.IsAsciiDigit(ch) || ch == '-'));
}
