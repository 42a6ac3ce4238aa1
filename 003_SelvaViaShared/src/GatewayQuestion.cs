namespace SelvaVia.Shared;

public sealed record GatewayQuestionOption(string Label, string Value, string? Description = null);

/// <summary>
/// One question of a gateway question request. RequiresWebControl marks a question that needs the
/// web chat's secret-store or resource controls; HasUnavailableLink marks a link that was dropped.
/// </summary>
public sealed record GatewayQuestion(
    string Id,
    string Header,
    string Text,
    IReadOnlyList<GatewayQuestionOption> Options,
    bool MultiSelect,
    bool AllowOther,
    bool AllowEmpty,
    bool AnswerAsLines,
    bool IsSecret,
    IReadOnlyList<string> DefaultAnswers,
    string? Url,
    bool RequiresWebControl,
    bool HasUnavailableLink,
    bool IsForm);
