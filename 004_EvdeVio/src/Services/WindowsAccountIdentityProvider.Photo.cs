/*
 * Reads the Windows user's account picture at 208x208 and turns it into a photo draft through
 * AccountPhotoPolicy. It reports a field status rather than throwing when access is denied or a
 * COM or invalid-operation error occurs, mapped by MapFailure.
 */
using System.Runtime.InteropServices;
using Windows.Storage.Streams;
using Windows.System;

namespace EvdeVio.Services;

internal sealed partial class WindowsAccountIdentityProvider
{
    private static async Task<(AccountFieldStatus Status, AccountPhotoDraft? Photo)> ReadPhotoAsync(User user, CancellationToken cancellationToken)
    {
        try
        {
            var reference = await user.GetPictureAsync(UserPictureSize.Size208x208).AsTask(cancellationToken);
            // A user without a picture counts as an empty field, not a failure.
            if (reference is null) return (AccountFieldStatus.Empty, null);
            using var stream = await reference.OpenReadAsync().AsTask(cancellationToken);
            // The size is checked before anything is read, the header before anything is decoded.
            if (stream.Size > AccountPhotoPolicy.MaxSourceBytes) return (AccountFieldStatus.TooLarge, null);
            var source = new byte[(int)stream.Size];
            using (var reader = new DataReader(stream))
            {
                await reader.LoadAsync((uint)source.Length).AsTask(cancellationToken);
                reader.ReadBytes(source);
                // Detaching stops the reader's disposal from closing the stream, which the
                // enclosing using already owns.
                reader.DetachStream();
            }
            var status = AccountPhotoPolicy.CheckSource(source.Length, source);
            if (status != AccountFieldStatus.Available) return (status, null);
            // Only a source that passed the size and header checks is re-encoded; a re-encoded
            // image the policy rejects becomes Failed.
            return AccountPhotoPolicy.TryCreateDraft(await ReencodeAsync(source, cancellationToken), out var draft)
                ? (AccountFieldStatus.Available, draft)
                : (AccountFieldStatus.Failed, null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException or InvalidOperationException) { return (MapFailure(ex), null); }
    }
}
