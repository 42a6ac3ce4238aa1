/*
 * Declares the theme probe and gateway built-in theme contracts, plus the backdrop choice, whose
 * default is System (0).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

internal interface IBuiltinThemeProbe
{
    Task<string> ResolveAsync(string document, IReadOnlyList<string> themeIds, CancellationToken cancellationToken);
}

internal interface IGatewayBuiltinThemes : IBuiltinThemeSource
{
    /// <summary>
    /// Changed carries no theme data, so handlers reread Available.
    /// </summary>
    event EventHandler Changed;
    IReadOnlyList<ResolvedTheme> Available { get; }
}

internal enum ThemeBackdrop
{
    System = 0,
    Opaque = 1,
}
