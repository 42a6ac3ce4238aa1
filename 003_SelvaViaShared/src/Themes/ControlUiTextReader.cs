/*
 * Reads text at a path with a content type, bounded by maxBytes; it may yield null.
 */
namespace SelvaVia.Shared.Themes;

public delegate Task<string?> ControlUiTextReader(
    string path, string contentType, int maxBytes, CancellationToken cancellationToken);
