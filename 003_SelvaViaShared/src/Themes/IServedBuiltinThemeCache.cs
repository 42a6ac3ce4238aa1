/*
 * Keeps served built-in theme entries: load one by key, load the last saved, or save one.
 */
namespace SelvaVia.Shared.Themes;

public interface IServedBuiltinThemeCache
{
    ServedThemeCacheEntry? TryLoad(string key);
    ServedThemeCacheEntry? TryLoadLast();
    void Save(ServedThemeCacheEntry entry);
}
