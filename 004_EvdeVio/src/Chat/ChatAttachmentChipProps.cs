using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Chat;

/// <summary>Asks the chip to focus its remove button; each new Token asks once.</summary>
internal sealed record ChatAttachmentFocusRequest(long Token, FocusState State);

internal sealed record ChatAttachmentChipProps(
    string FileName,
    string RemoveLabel,
    double MaxWidth,
    Action<FocusState> OnRemove,
    ImageBrush? Thumbnail = null,
    ChatAttachmentFocusRequest? FocusRequest = null);
