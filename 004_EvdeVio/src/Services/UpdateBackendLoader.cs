/*
 * Builds the update backend from a factory on the first Load and reuses it afterwards, but after a
 * recorded dependency failure Load returns null without calling the factory again. Only exceptions
 * that IsDependencyFailure accepts are caught; any other exception from the factory reaches the
 * caller.
 */
namespace EvdeVio.Services;

/// <summary>
/// Loads the optional Updatum backend lazily and permanently caches its dependency-load failure.
/// </summary>
internal sealed class UpdateBackendLoader
{
    private readonly Func<IUpdateBackend> _factory;
    private IUpdateBackend? _backend;

    internal const string ReleasesUrl = "https://github.com/selvavia/selvavia-windows-node/releases/latest";

    public UpdateBackendLoader(Func<IUpdateBackend> factory)
    {
        _factory = factory;
    }

    public Exception? Failure { get; private set; }

    public IUpdateBackend? Load()
    {
        // Failure is never reset, so one recorded failure disables every later Load.
        if (Failure is not null)
        {
            return null;
        }

        try
        {
            // If the factory throws, _backend stays null, so after a non-dependency exception the
            // next Load calls the factory again.
            return _backend ??= _factory();
        }
        catch (Exception ex) when (IsDependencyFailure(ex))
        {
            MarkUnavailable(ex);
            return null;
        }
    }

    public void MarkUnavailable(Exception error)
    {
        Failure = error;
        // Clearing the cached backend stops an instance that already failed from being reused.
        _backend = null;
    }

    public static bool IsDependencyFailure(Exception error)
    {
        // A TypeInitializationException counts only when its inner exception is itself a
        // dependency failure.
        return error switch
        {
            System.IO.FileLoadException ex => IsAssemblyName(ex.FileName),
            System.IO.FileNotFoundException ex => IsAssemblyName(ex.FileName),
            BadImageFormatException => true,
            TypeLoadException => true,
            MissingMemberException => true,
            TypeInitializationException { InnerException: { } inner } => IsDependencyFailure(inner),
            _ => false,
        };
    }

    // FileNotFoundException.FileName/FileLoadException.FileName report intended refs, not the resolved file.
    private static bool IsAssemblyName(string? name)
        => string.IsNullOrEmpty(name)
            || name.Contains(", Version=", StringComparison.OrdinalIgnoreCase)
            || name.Contains(", Culture=", StringComparison.OrdinalIgnoreCase)
            || name.Contains(", PublicKeyToken=", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            || (!Path.IsPathRooted(name) && string.IsNullOrEmpty(Path.GetExtension(name)));
}
