/*
 * Holds a user's pending answer to one gateway question, made of chosen option values plus free
 * text, and turns it into the answer array. The static Validate checks a whole set of such arrays
 * against a request before they are used, throwing ArgumentException on the first failing
 * question.
 */
using SelvaVia.Shared;

namespace EvdeVio.Chat;

internal sealed class ChatQuestionDraft
{
    internal HashSet<string> Selected { get; } = new(StringComparer.Ordinal);
    internal string FreeText { get; set; } = "";

    internal string[] Answers(GatewayQuestion question)
    {
        // Result follows the question's option order, not selection order, and drops selected
        // values that match no option.
        var selected = question.Options.Where(option => Selected.Contains(option.Value)).Select(option => option.Value).Distinct(StringComparer.Ordinal);
        // Secret and form text keeps its exact whitespace, while other text is trimmed.
        var free = question.IsSecret || question.IsForm ? FreeText : FreeText.Trim();
        var freeLines = free.Length == 0
            ? Array.Empty<string>()
            : question.AnswerAsLines ? free.Split(["\r\n", "\r", "\n"], StringSplitOptions.None) : [free];
        return selected.Concat(freeLines).ToArray();
    }

    internal static void Validate(GatewayQuestionRequest request, IReadOnlyDictionary<string, string[]> answers)
    {
        if (answers.Count != request.Questions.Count) throw new ArgumentException("Answer every question.");
        foreach (var question in request.Questions)
        {
            // Such questions are rejected whatever answers were supplied.
            if (question.RequiresWebControl) throw new ArgumentException("This question requires the web chat's resource or secret-store controls.");
            // Each question allows at most 64 values of at most 4096 characters, and values are
            // matched to options only when other text is disallowed and options exist.
            if (!answers.TryGetValue(question.Id, out var values) || values is null || values.Length > 64 ||
                values.Any(value => value is null || value.Length > 4096) ||
                !question.AllowEmpty && values.Length == 0 ||
                values.Any(value => question.IsSecret || question.IsForm ? value.Length == 0 : string.IsNullOrWhiteSpace(value)) ||
                !question.MultiSelect && values.Length > 1 ||
                !question.AllowOther && question.Options.Count > 0 && values.Any(value => !question.Options.Any(option => option.Value == value)))
                throw new ArgumentException("Choose a valid answer for each question.");
        }
    }
}
