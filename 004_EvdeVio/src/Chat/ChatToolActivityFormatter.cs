/*
 * Builds one display line from a tool-activity summary. Format turns each per-category count into
 * text through FormatCount, then appends the failed, blocked, skipped and unknown totals that are
 * above zero, and joins everything with " · ". FormatCount picks a singular or plural template
 * from the category and whether the count is exactly 1. All templates come from the caller and are
 * filled in with the current culture.
 */
using System.Globalization;

namespace EvdeVio.Chat;

public sealed record ChatToolActivityFormatTemplates(
    string CommandOne,
    string CommandMany,
    string ReadOne,
    string ReadMany,
    string EditOne,
    string EditMany,
    string WriteOne,
    string WriteMany,
    string SearchOne,
    string SearchMany,
    string FetchOne,
    string FetchMany,
    string GenericOne,
    string GenericMany,
    string Running,
    string ToolFallback,
    string SubagentOne = "{0} subagent",
    string SubagentMany = "{0} subagents",
    string FailedCount = "{0} failed",
    string RawDetails = "Raw details",
    string BlockedCount = "{0} blocked",
    string SkippedCount = "{0} skipped",
    string UnknownCount = "{0} unknown");

public static class ChatToolActivityFormatter
{
    public static string Format(ChatToolActivitySummary summary, ChatToolActivityFormatTemplates templates)
    {
        // Category parts keep the order of summary.Counts and always come before the outcome
        // totals. For example, Read 2, Command 1 and FailedCount 1 give ReadMany(2) ·
        // CommandOne(1) · "1 failed" with the default FailedCount template.
        var parts = summary.Counts.Select(count => FormatCount(count, templates)).ToList();
        if (summary.FailedCount > 0)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, templates.FailedCount, summary.FailedCount));
        }
        if (summary.BlockedCount > 0)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, templates.BlockedCount, summary.BlockedCount));
        }
        if (summary.SkippedCount > 0)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, templates.SkippedCount, summary.SkippedCount));
        }
        if (summary.UnknownCount > 0)
        {
            parts.Add(string.Format(CultureInfo.CurrentCulture, templates.UnknownCount, summary.UnknownCount));
        }
        // When there are no category counts and all four totals are zero, the RawDetails label is
        // shown instead of an empty string.
        return parts.Count == 0 ? templates.RawDetails : string.Join(" · ", parts);
    }
    private static string FormatCount(ChatToolActivityCount count, ChatToolActivityFormatTemplates templates)
    {
        // Only a count of exactly 1 selects the One template, so 0 also uses Many. Any category
        // not listed here falls through to the Generic pair.
        var template = (count.Category, count.Count == 1) switch
        {
            (ChatToolActivityCategory.Command, true) => templates.CommandOne,
            (ChatToolActivityCategory.Command, false) => templates.CommandMany,
            (ChatToolActivityCategory.Read, true) => templates.ReadOne,
            (ChatToolActivityCategory.Read, false) => templates.ReadMany,
            (ChatToolActivityCategory.Edit, true) => templates.EditOne,
            (ChatToolActivityCategory.Edit, false) => templates.EditMany,
            (ChatToolActivityCategory.Write, true) => templates.WriteOne,
            (ChatToolActivityCategory.Write, false) => templates.WriteMany,
            (ChatToolActivityCategory.Search, true) => templates.SearchOne,
            (ChatToolActivityCategory.Search, false) => templates.SearchMany,
            (ChatToolActivityCategory.Fetch, true) => templates.FetchOne,
            (ChatToolActivityCategory.Fetch, false) => templates.FetchMany,
            (ChatToolActivityCategory.Subagent, true) => templates.SubagentOne,
            (ChatToolActivityCategory.Subagent, false) => templates.SubagentMany,
            (_, true) => templates.GenericOne,
            (_, false) => templates.GenericMany,
        };
        // The count is passed as argument {0}. A template that refers to a higher index makes
        // string.Format throw a FormatException.
        return string.Format(CultureInfo.CurrentCulture, template, count.Count);
    }
}
