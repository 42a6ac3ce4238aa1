namespace EvdeVio.Chat;

/// <summary>
/// Anchor for data-preserving chat-history reflow. Captures the topmost
/// identifiable row before we rebuild children on a layout change (resize,
/// skin toggle) so we can scroll back to it after the render settles.
/// </summary>
/// <param name="RowIndex">Index in <c>_displayItems</c>.</param>
/// <param name="Key">Stable identifier — e.g. "u:3" or "t:gs:abc123".</param>
/// <param name="Sender">"user" / "assistant" / "tool" / etc.</param>
/// <param name="Preview">Up to ~80 chars of the row text — survives the
/// "tool preview vs tool result / dedup" reconciliation step in
/// AddMessage, which can convert a streaming-tools row into a persisted
/// user/assistant row with a different Key (raw preview vs sanitized
/// persisted text). We probe the new key set for the captured row's
/// content to recover the anchor.</param>
internal sealed record ChatHistoryAnchor(int RowIndex, string Key, string Sender, string Preview);
