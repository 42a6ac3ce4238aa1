using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Themes;

namespace EvdeVio.Theming;

/// <summary>Evaluates the probe document with the trusted inspector in a WebView2 that is never shown.</summary>
internal sealed class WebViewBuiltinThemeProbe : IBuiltinThemeProbe
{
    public async Task<string> ResolveAsync(string document, IReadOnlyList<string> themeIds, CancellationToken cancellationToken)
    {
        var view = new WebView2();
        try
        {
            await view.EnsureCoreWebView2Async();
            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            view.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) loaded.TrySetResult();
                else loaded.TrySetException(new IOException($"The probe document did not load ({e.WebErrorStatus})."));
            };
            view.CoreWebView2.NavigateToString(document);
            await loaded.Task.WaitAsync(cancellationToken);
            await view.CoreWebView2.ExecuteScriptAsync(ThemeProbe.Script);
            var result = await view.CoreWebView2.ExecuteScriptAsync(ThemeProbe.ResolveExpression(themeIds));
            return JsonSerializer.Deserialize<string>(result) ?? throw new FormatException("The probe returned no result.");
        }
        finally
        {
            view.Close();
        }
    }
}
