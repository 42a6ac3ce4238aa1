namespace SelvaVia.Shared;

/// <summary>
/// A Gateway sessions.patch request. Each field is omitted unless set; assigning
/// <see cref="Clear"/> removes the session's override.
/// </summary>
public sealed class SessionPatch
{
    public static PatchFieldClear Clear => default;

    public PatchField<string> Model { get; set; }
    public PatchField<string> ThinkingLevel { get; set; }
    public PatchField<string> ReasoningLevel { get; set; }
    public PatchField<string> VerboseLevel { get; set; }
    public PatchField<SessionFastMode> FastMode { get; set; }
    public PatchField<string> Category { get; set; }
    public PatchField<bool> Pinned { get; set; }
    public PatchField<string> Label { get; set; }
    public PatchField<bool> Unread { get; set; }
    public PatchField<bool> Archived { get; set; }
    /// <summary>When set, the gateway applies the patch only while the key still names this session.</summary>
    public string? ExpectedSessionId { get; set; }
}

public enum SessionFastMode
{
    Auto,
    On,
    Off
}
