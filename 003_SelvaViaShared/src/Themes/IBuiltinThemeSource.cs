/*
 * Looks up a resolved theme by id, reporting through its bool result whether one was found.
 */
namespace SelvaVia.Shared.Themes;

public interface IBuiltinThemeSource
{
    bool TryGet(string id, out ResolvedTheme theme);
}
