namespace SelvaVia.Shared.Systems;

/// <summary>
/// Unified relation record: a relation kind together with the related session.
/// </summary>
public sealed record SessionRelation(SessionRelationKind Kind, SystemsSessionRef Session);
