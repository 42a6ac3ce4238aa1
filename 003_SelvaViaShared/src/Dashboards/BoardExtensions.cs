/*
 * Immutable records describing what board widgets declare, board tabs and progress cards, plus a
 * shared empty declaration.
 */
using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>Network origins and tools declared by a board widget.</summary>
public sealed record BoardWidgetDeclared(
    ImmutableArray<string> NetOrigins,
    ImmutableArray<string> Tools)
{
    public static BoardWidgetDeclared Empty { get; } = new(
        ImmutableArray<string>.Empty,
        ImmutableArray<string>.Empty);

    /// <summary>
    /// IsDefaultOrEmpty counts an uninitialized default array as empty, so a record built with
    /// default arrays reports empty instead of throwing.
    /// </summary>
    public bool IsEmpty => NetOrigins.IsDefaultOrEmpty && Tools.IsDefaultOrEmpty;
}

public sealed record BoardTab(
    string TabId,
    string Title,
    int Position,
    string? ChatDock);

public sealed record BoardProgressStep(
    string Step,
    BoardProgressStepStatus Status);

public sealed record BoardProgressCard(
    string SessionKey,
    int Revision,
    long UpdatedAt,
    string Markdown,
    ImmutableArray<BoardProgressStep> Steps);

public sealed record BoardProgressChangedEvent(
    string SessionKey,
    int? Revision);
