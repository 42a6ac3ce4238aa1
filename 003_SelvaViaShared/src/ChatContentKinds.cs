namespace SelvaVia.Shared;

public enum ChatSkillChangeAction
{
    Create,
    Update,
    Archive
}

public enum ChatMessageContentPartKind
{
    Text,
    Tool,
    Media
}

public enum ChatToolContentKind
{
    ToolCall,
    ToolResult
}

public enum ChatMediaContentKind
{
    Image,
    Audio,
    Video,
    File
}

public enum ChatMediaContentSource
{
    Url,
    Artifact,
    Inline
}

public enum ChatMediaPlaybackMode
{
    Inline,
    External
}

public enum ChatMessageReadStatus
{
    Found,
    NotFound,
    Unavailable
}

public enum ChatSkillUndoOutcome
{
    Updated,
    Conflict
}
