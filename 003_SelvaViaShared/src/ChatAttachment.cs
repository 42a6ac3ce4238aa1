namespace SelvaVia.Shared;

public sealed record ChatAttachment(string MimeType, string Content);
