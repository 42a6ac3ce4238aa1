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
}

public enum SessionFastMode
{
    Auto,
    On,
    Off
}
