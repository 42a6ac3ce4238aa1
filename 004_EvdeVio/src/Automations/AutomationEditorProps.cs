namespace EvdeVio.Automations;

/// <summary>
/// Props for the automation editor. It reads/writes the host's editor
/// session through <see cref="ReadSession"/> and <see cref="UpdateSession"/>;
/// <see cref="Narrow"/> selects the narrow window layout.
/// </summary>
internal sealed record AutomationEditorProps(
    AutomationsHost Host,
    EditorSession Session,
    string AgentId,
    bool CanManage,
    Func<EditorSession> ReadSession,
    Action<Func<EditorSession, EditorSession>> UpdateSession,
    Action<string> OnClose)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false, the non-narrow layout, unless set in an
    /// object initializer.
    /// </summary>
    public bool Narrow { get; init; }
}
