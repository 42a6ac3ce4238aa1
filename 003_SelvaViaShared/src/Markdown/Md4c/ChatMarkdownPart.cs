namespace SelvaVia.Shared.Markdown.Md4c;

/// <summary>A piece of a chat message split at its <c>&lt;details&gt;</c> disclosures.</summary>
internal abstract record ChatMarkdownPart;

internal sealed record ChatMarkdownText(string Text) : ChatMarkdownPart;

internal sealed record ChatMarkdownDisclosure(
    string Summary,
    bool Expanded,
    IReadOnlyList<ChatMarkdownPart> Parts) : ChatMarkdownPart;
