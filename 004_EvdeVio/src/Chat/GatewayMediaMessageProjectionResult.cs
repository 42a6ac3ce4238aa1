namespace EvdeVio.Chat;

/// <summary>Gateway media echoed back as a chat message: its text to reconcile and its attachments' signature.</summary>
internal sealed record GatewayMediaMessageProjectionResult(string ReconciliationText, string AttachmentCorrelationSignature, bool HasMediaEnvelope);
