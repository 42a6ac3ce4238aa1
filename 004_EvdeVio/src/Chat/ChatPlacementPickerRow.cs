using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>One row of the placement picker: an environment (no workspace) or a workspace folder.</summary>
internal sealed record ChatPlacementPickerRow(
    string? Id,
    string Title,
    string Description,
    bool Enabled,
    ChatWorkspace? Workspace,
    string Glyph);
