namespace SelvaVia.Shared.Inference;

/// <summary>Where the Hugging Face hub keeps downloaded model repositories.</summary>
public static class HuggingFaceHubCache
{
    /// <summary>
    /// <c>HF_HUB_CACHE</c> (or the older <c>HUGGINGFACE_HUB_CACHE</c>), else <c>HF_HOME/hub</c>,
    /// else <c>XDG_CACHE_HOME/huggingface/hub</c>, else <c>~/.cache/huggingface/hub</c>. Blank
    /// variables count as unset.
    /// </summary>
    public static string ResolveCacheRoot()
    {
        if ((Variable("HF_HUB_CACHE") ?? Variable("HUGGINGFACE_HUB_CACHE")) is { } hubCache)
        {
            return Path.GetFullPath(hubCache);
        }
        if (Variable("HF_HOME") is { } home)
        {
            return Path.GetFullPath(Path.Combine(home, "hub"));
        }
        string cache = Variable("XDG_CACHE_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        return Path.GetFullPath(Path.Combine(cache, "huggingface", "hub"));
    }

    private static string? Variable(string name)
        => Environment.GetEnvironmentVariable(name) is { } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
