/*
 * Builds a Windows request context by running the base capture and then protecting companion
 * package data folders, using the current user's installed packages and a local app data path
 * taken from the shell.
 */
using System.Runtime.InteropServices;
using SelvaVia.Shared.Mxc;

namespace EvdeVio.Services;

internal static class MxcWindowsRequestContext
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id,
        uint flags,
        nint token,
        out nint path);

    /// <summary>
    /// Method groups are passed so enumeration and path lookup run inside the protected-path step,
    /// where their failures are wrapped.
    /// </summary>
    internal static MxcRequestContext Capture(string settingsDirectory) =>
        MxcCompanionPackagePaths.Capture(
            MxcRequestContext.Capture(settingsDirectory),
            EnumeratePackages,
            UnredirectedLocalAppData);

    /// <summary>
    /// Lazy iterator; an empty user security ID lists packages for the current user, and framework
    /// and resource packages are skipped here as well as in the caller.
    /// </summary>
    private static IEnumerable<MxcCompanionPackage> EnumeratePackages()
    {
        foreach (var package in new global::Windows.Management.Deployment.PackageManager()
            .FindPackagesForUser(string.Empty))
        {
            if (package.IsFramework || package.IsResourcePackage)
            {
                continue;
            }
            var id = package.Id;
            yield return new MxcCompanionPackage(
                id.Name, id.Publisher, id.FamilyName);
        }
    }

    /// <summary>
    /// Asks the shell for the known folder with the given ID and flag; the shell-allocated string
    /// is freed in finally whenever a pointer came back, including on failure.
    /// </summary>
    private static string UnredirectedLocalAppData()
    {
        var result = SHGetKnownFolderPath(
            new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091"),
            0x10000,
            nint.Zero,
            out var pointer);
        try
        {
            if (result != 0 || pointer == nint.Zero)
            {
                throw new InvalidOperationException(
                    $"Windows local app data resolution failed (0x{result:X8}).");
            }
            return Marshal.PtrToStringUni(pointer)
                ?? throw new InvalidOperationException(
                    "Windows local app data resolution returned no path.");
        }
        finally
        {
            if (pointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(pointer);
            }
        }
    }
}
