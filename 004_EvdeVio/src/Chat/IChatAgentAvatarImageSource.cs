using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Chat;

/// <summary>Loads agent avatar images; Revision moves each time the loaded images are dropped.</summary>
public interface IChatAgentAvatarImageSource
{
    long Revision { get; }

    Task<ImageSource> LoadImageAsync(string source, CancellationToken cancellationToken);
}
