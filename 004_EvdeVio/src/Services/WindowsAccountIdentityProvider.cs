/*
 * Reads the signed-in account's display name for the default Windows user, returning a status for
 * each field, plus a helper that shrinks and re-encodes an image to JPEG. ReadAsync first checks
 * that the API exists and that the process context qualifies, then reads the name and photo one
 * after another. Each field keeps its own status, so one can be available while the other is
 * denied or failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.System;

namespace EvdeVio.Services;

internal sealed partial class WindowsAccountIdentityProvider : IWindowsAccountIdentityProvider
{
    private const int AccessDenied = unchecked((int)0x80070005);
    public async Task<AccountIdentityResult> ReadAsync(CancellationToken cancellationToken)
    {
        // Every early return reports both fields as unavailable with a single status; no user
        // property is read.
        if (!ApiInformation.IsMethodPresent("Windows.System.User", "GetDefault")) return AccountIdentityResult.Unavailable(AccountFieldStatus.Unsupported);
        if (!IsTrustedInteractiveContext()) return AccountIdentityResult.Unavailable(AccountFieldStatus.ContextUnsupported);
        var user = User.GetDefault();
        if (user == null) return AccountIdentityResult.Unavailable(AccountFieldStatus.Unsupported);
        var (nameStatus, name) = await ReadNameAsync(user, cancellationToken);
        var (photoStatus, photo) = await ReadPhotoAsync(user, cancellationToken);
        return new AccountIdentityResult(nameStatus, name, photoStatus, photo);
    }
    /// <summary>
    /// Rejects non-interactive processes, session 0, a thread that is impersonating
    /// (GetCurrent(true) returns non-null only then), and any identity in the Administrators role.
    /// </summary>
    private static bool IsTrustedInteractiveContext()
    {
        if (!Environment.UserInteractive || Process.GetCurrentProcess().SessionId == 0) return false;
        if (System.Security.Principal.WindowsIdentity.GetCurrent(true) != null) return false;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return !principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
    /// <summary>
    /// Access-denied errors, whether managed or a COM error carrying the AccessDenied HRESULT,
    /// become Denied; every other caught error becomes Failed.
    /// </summary>
    private static AccountFieldStatus MapFailure(Exception ex) => ex is UnauthorizedAccessException || ex is COMException { HResult: AccessDenied } ? AccountFieldStatus.Denied : AccountFieldStatus.Failed;
    private static async Task<(AccountFieldStatus Status, string? Name)> ReadNameAsync(User user, CancellationToken cancellationToken)
    {
        try
        {
            object value = await user.GetPropertyAsync(KnownUserProperties.DisplayName).AsTask(cancellationToken);
            // A non-string value or one the policy rejects is reported as Empty rather than as a
            // failure.
            return ProfileNamePolicy.TryNormalize(value as string, out var name) ? (AccountFieldStatus.Available, name) : (AccountFieldStatus.Empty, null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException or InvalidOperationException) { return (MapFailure(ex), null); }
    }
    private static async Task<byte[]> ReencodeAsync(byte[] source, CancellationToken cancellationToken)
    {
        using InMemoryRandomAccessStream input = new();
        await input.WriteAsync(source.AsBuffer()).AsTask(cancellationToken);
        input.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(input).AsTask(cancellationToken);
        uint max = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
        // The longer side is capped at 208 pixels with the aspect ratio kept: 416x300 scales by
        // 0.5 to 208x150, and 100x50 stays as it is.
        double scale = max > 208u ? 208d / max : 1d;
        // Math.Max keeps a very thin image from collapsing to zero: 10000x20 scales the short side
        // to 0.416, which truncates to 0 and is raised to 1.
        var transform = new BitmapTransform { ScaledWidth = Math.Max(1, (uint)(decoder.PixelWidth * scale)), ScaledHeight = Math.Max(1, (uint)(decoder.PixelHeight * scale)) };
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask(cancellationToken);
        using InMemoryRandomAccessStream output = new();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output).AsTask(cancellationToken);
        // The pixels are written at the scaled size from the transform, at 96 DPI, with alpha
        // ignored because JPEG carries none.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform.ScaledWidth, transform.ScaledHeight, 96d, 96d, pixels.DetachPixelData());
        await encoder.FlushAsync().AsTask(cancellationToken);
        byte[] bytes = new byte[(int)output.Size];
        output.Seek(0);
        using DataReader reader = new(output);
        await reader.LoadAsync((uint)bytes.Length).AsTask(cancellationToken);
        reader.ReadBytes(bytes);
        // Detaching leaves the output stream to its own using, so disposing the reader does not
        // close it.
        reader.DetachStream();
        return bytes;
    }
}
